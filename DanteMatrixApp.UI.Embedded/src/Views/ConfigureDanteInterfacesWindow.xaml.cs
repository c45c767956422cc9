using System.Windows;
using DanteMatrixApp.UI.Embedded.Models;
using DanteMatrixApp.UI.Embedded.Services;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views
{
    /// <summary>
    /// Dialog that chooses the primary and secondary Dante interfaces. It opens on the stored
    /// choice, and OK stores the new one, which the link status service reads on its next check.
    /// </summary>
    public partial class ConfigureDanteInterfacesWindow : Window
    {
        private readonly ConfigureDanteInterfacesViewModel _viewModel;
        private readonly INetworkInterfaceSettingsStore _store;

        public ConfigureDanteInterfacesWindow(ConfigureDanteInterfacesViewModel viewModel, INetworkInterfaceSettingsStore store)
        {
            _viewModel = viewModel;
            _store = store;
            InitializeComponent();
            _viewModel.ApplyExisting(_store.Load());
            DataContext = _viewModel;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _store.Save(new NetworkInterfaceSettings(_viewModel.SelectedPrimaryId, _viewModel.SelectedSecondaryId));
            DialogResult = true;
        }
    }
}
