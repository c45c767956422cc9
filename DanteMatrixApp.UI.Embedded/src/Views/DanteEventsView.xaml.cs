using System.Windows.Controls;

namespace DanteMatrixApp.UI.Embedded.Views;

/// <summary>
/// 🔔 Events View - 이벤트 로그
/// </summary>
public partial class DanteEventsView : UserControl
{
    /// <summary>
    /// Parameterless, so XAML can create it; its DataContext comes from the parent.
    /// </summary>
    public DanteEventsView()
    {
        InitializeComponent();
    }
}
