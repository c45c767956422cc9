using System.Windows.Controls;

namespace DanteMatrixApp.UI.Embedded.Views;

/// <summary>
/// 🕰️ Clock Status View - Master/Slave 상태 표시
/// </summary>
public partial class DanteClockStatusView : UserControl
{
    /// <summary>
    /// Parameterless, so XAML can create it; its DataContext comes from the parent.
    /// </summary>
    public DanteClockStatusView()
    {
        InitializeComponent();
    }
}
