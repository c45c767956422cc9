/*
 * Code-behind for a window that edits transmit channel names in place. A double-click on a name
 * starts editing, and the edit text box takes focus and selects its text when it loads or becomes
 * visible. Enter commits the rename and moves editing to the next row, or to the previous row with
 * Shift. Escape cancels, and losing focus commits. All editing state lives in the TransmitChannels
 * view model; the window only routes input to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views
{
    /// <summary>
    /// 指定デバイスの実行状態ウィンドウ
    /// </summary>
    public partial class DeviceViewWindow : Window
    {
        /// <summary>コンストラクタ</summary>
        public DeviceViewWindow()
        {
            InitializeComponent();
        }

        private DeviceViewModel? ViewModel => DataContext as DeviceViewModel;

        private void ChannelNameTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click or more starts editing; single clicks are left unhandled.
            if (e.ClickCount < 2) return;
            if (sender is not FrameworkElement { DataContext: TransmitChannelRowViewModel row }) return;
            ViewModel?.TransmitChannels.BeginEdit(row);
            e.Handled = true;
        }

        private void ChannelNameTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            FocusEditingTextBox(sender);
        }

        private void ChannelNameTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusEditingTextBox(sender);
        }

        private static void FocusEditingTextBox(object? sender)
        {
            if (sender is not TextBox textBox) return;
            // Only the text box of a row in edit mode takes focus, so rows that load or become
            // visible while not editing leave focus where it is.
            if (textBox.DataContext is not TransmitChannelRowViewModel { IsEditing: true }) return;

            textBox.Focus();
            textBox.SelectAll();
        }

        private async void ChannelNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: TransmitChannelRowViewModel row }) return;

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Shift is read before awaiting the commit, so the direction matches the key state
                // at the moment Enter was pressed.
                var isShiftDown = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

                var vm = ViewModel?.TransmitChannels;
                if (vm == null) return;

                await vm.CommitRenameAsync(row);

                // 確定に成功した（編集終了＆エラーなし）場合に限って、隣接行へフォーカスを移す。
                // 競合などで編集状態が維持された場合は遷移しない。
                if (!row.IsEditing && string.IsNullOrEmpty(row.ValidationError))
                {
                    var target = isShiftDown ? vm.GetPreviousRow(row) : vm.GetNextRow(row);
                    if (target != null)
                    {
                        vm.BeginEdit(target);
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                ViewModel?.TransmitChannels.CancelEdit(row);
            }
        }

        private async void ChannelNameTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: TransmitChannelRowViewModel row }) return;
            // Rows not in edit mode are skipped, so losing focus after editing has already ended
            // commits nothing.
            if (!row.IsEditing) return;

            // フォーカス外れ時はコミット（失敗時は編集状態が維持される）
            await (ViewModel?.TransmitChannels.CommitRenameAsync(row) ?? Task.CompletedTask);
        }
    }
}
