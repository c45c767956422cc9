/*
 * Loads the Dante matrix control's XAML layout when constructed; its constructor does nothing
 * else.
 */
using System.Windows.Controls;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views;

/// <summary>
/// Dante 매트릭스 컨트롤
/// </summary>
public partial class DanteMatrixControl : UserControl
{
    public DanteMatrixControl()
    {
        InitializeComponent();
    }
}
