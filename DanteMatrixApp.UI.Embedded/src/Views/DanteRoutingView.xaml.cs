/*
 * Loads the Dante routing view's XAML layout when the control is constructed.
 */
using System.Windows.Controls;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views;

/// <summary>
/// Dante 라우팅 뷰
/// </summary>
public partial class DanteRoutingView : UserControl
{
    public DanteRoutingView()
    {
        InitializeComponent();
    }
}
