/*
 * Code-behind for a preset saving dialog. Save asks for a file path through a localized save
 * dialog, then has the view model write the preset to that path. The dialog closes with a true
 * result only if saving succeeds.
 */
using System.Windows;
using Microsoft.Win32;
using DanteMatrixApp.UI.Embedded.Localization;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views
{
    /// <summary>
    /// プリセット保存ダイアログ
    /// </summary>
    public partial class SavePresetWindow : Window
    {
        private readonly SavePresetViewModel _viewModel;
        private readonly ILocalizationService _loc;

        /// <summary>コンストラクタ</summary>
        public SavePresetWindow(SavePresetViewModel viewModel, ILocalizationService loc)
        {
            _viewModel = viewModel;
            _loc = loc;
            InitializeComponent();
            DataContext = _viewModel;
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name is the preset name, or preset when the name is blank.
            var dialog = new SaveFileDialog
            {
                Title = _loc["SavePreset_DialogTitle"],
                Filter = _loc["SavePreset_FileFilter"],
                DefaultExt = ".xml",
                FileName = string.IsNullOrWhiteSpace(_viewModel.PresetName) ? "preset" : _viewModel.PresetName
            };

            // Cancelling the file dialog leaves this dialog open and unchanged.
            if (dialog.ShowDialog(this) != true) return;

            SaveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            try
            {
                var success = await _viewModel.SaveAsync(dialog.FileName);
                if (success)
                {
                    DialogResult = true;
                }
            }
            finally
            {
                // After a failed save, Save is re-enabled from the view model's CanSave instead of
                // unconditionally, so the button follows the view model's state.
                SaveButton.IsEnabled = _viewModel.CanSave;
                CancelButton.IsEnabled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
