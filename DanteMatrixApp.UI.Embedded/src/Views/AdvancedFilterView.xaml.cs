/*
 * Hosts the advanced filter layout, optionally bound to a supplied view model.
 */
using System.Windows.Controls;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views;

/// <summary>
/// 고급 필터 뷰
/// </summary>
public partial class AdvancedFilterView : UserControl
{
    public AdvancedFilterView()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Chaining through this() loads the XAML layout before the view model becomes the DataContext.
    /// </summary>
    public AdvancedFilterView(AdvancedFilterViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
