/*
 * Code-behind for a network status user control whose data grid rows, when double-clicked, ask the
 * bound view model to open a device view for that row's device name.
 */
using System.Windows.Controls;
using System.Windows.Input;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views
{
    /// <summary>
    /// ネットワーク状態ビュー
    /// </summary>
    public partial class NetworkStatusView : UserControl
    {
        /// <summary>コンストラクタ</summary>
        public NetworkStatusView()
        {
            InitializeComponent();
        }

        /// <summary>行ダブルクリック時の処理</summary>
        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGridRow row) return;
            if (row.Item is not NetworkStatusRowViewModel item) return;
            if (DataContext is not NetworkStatusViewModel vm) return;
            // Rows with a blank or whitespace-only device name raise no request.
            if (string.IsNullOrWhiteSpace(item.DeviceName)) return;

            // If no handler is assigned to the delegate, the double-click does nothing.
            vm.OpenDeviceViewRequested?.Invoke(item.DeviceName);
        }
    }
}
