using System.Windows;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views
{
    /// <summary>
    /// Read-only flow information of the device view's device: video and audio flow counts against
    /// their capacity. The view model belongs to the device view, which disposes it.
    /// </summary>
    public partial class FlowInformationWindow : Window
    {
        public FlowInformationWindow(FlowInformationViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
