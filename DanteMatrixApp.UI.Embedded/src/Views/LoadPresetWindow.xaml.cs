/*
 * Code-behind for a preset loading dialog. OK applies the preset through the view model and closes
 * the dialog with a true result only on success. Roles can be dragged from the roles list onto an
 * item in the devices list to assign them to that device. The cancellation source made for the
 * apply call is cancelled and disposed when the window closes, and the window also disposes the
 * view model it was given. The mouse-down position is recorded so each mouse move can check
 * whether it has gone far enough to start a drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DanteMatrixApp.UI.Embedded.ViewModels;

namespace DanteMatrixApp.UI.Embedded.Views
{
    /// <summary>
    /// プリセット読込ダイアログ
    /// </summary>
    public partial class LoadPresetWindow : Window
    {
        private readonly LoadPresetViewModel _viewModel;
        private Point _dragStartPoint;
        private CancellationTokenSource? _applyCts;

        /// <summary>コンストラクタ</summary>
        public LoadPresetWindow(LoadPresetViewModel viewModel)
        {
            _viewModel = viewModel;
            InitializeComponent();
            DataContext = _viewModel;
        }

        private async void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled while the preset is applied so it cannot be started twice
            // or cancelled midway; the finally block restores them and re-reads from the view
            // model whether OK is allowed.
            OkButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            _applyCts = new CancellationTokenSource();
            try
            {
                var success = await _viewModel.ApplyPresetAsync(_applyCts.Token);
                if (success)
                {
                    // Setting DialogResult closes the dialog; on failure it stays open.
                    DialogResult = true;
                }
            }
            finally
            {
                OkButton.IsEnabled = _viewModel.IsOkEnabled;
                CancelButton.IsEnabled = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling here stops an apply that is still running when the window is closed
            // another way, such as from the title bar.
            _applyCts?.Cancel();
            _applyCts?.Dispose();
            _viewModel.Dispose();
            base.OnClosed(e);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void RolesListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void RolesListBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            if (_viewModel.SelectedRole == null) return;

            var currentPosition = e.GetPosition(null);
            var diff = _dragStartPoint - currentPosition;

            // A drag starts only once the cursor has moved at least the system minimum drag
            // distance on either axis, so ordinary clicks still just select items.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var dragData = new DataObject(typeof(LoadPresetViewModel.RoleAssignmentItem), _viewModel.SelectedRole);
            DragDrop.DoDragDrop((DependencyObject)sender, dragData, DragDropEffects.Move);
        }

        private void DevicesListBox_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(LoadPresetViewModel.RoleAssignmentItem)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // カーソル直下のアイテムがヘッダー等でもドロップ可能と判定されないように、
            // ListBoxItem の視覚的な直上にあるかを基準に判定する
            var targetListBox = sender as ListBox;
            var container = FindAncestorOrSelf<ListBoxItem>(
                targetListBox?.InputHitTest(e.GetPosition(targetListBox)) as DependencyObject);

            e.Effects = container != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void DevicesListBox_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(LoadPresetViewModel.RoleAssignmentItem))) return;

            var listBox = sender as ListBox;
            if (listBox == null) return;

            // Drop 時にも ListBoxItem であることを再確認する
            var container = FindAncestorOrSelf<ListBoxItem>(
                listBox.InputHitTest(e.GetPosition(listBox)) as DependencyObject);
            if (container == null) return;

            // 内容がデバイス名文字列の場合のみ受け付ける
            var deviceName = container.Content as string;
            if (deviceName == null) return;

            // The drop target becomes the selected device before the assignment is applied; the
            // dragged data itself is not read here.
            _viewModel.SelectedTargetDevice = deviceName;
            _viewModel.ApplyRoleAssignment();
        }

        /// <summary>
        /// 要素自身、または最も近い祖先から、指定型の要素を探す
        /// </summary>
        private static T? FindAncestorOrSelf<T>(DependencyObject? element)
            where T : DependencyObject
        {
            // Returns the element itself if it matches, otherwise climbs visual parents; null
            // input, or reaching the root without a match, gives null.
            while (element != null)
            {
                if (element is T match) return match;
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            }

            return null;
        }
    }
}
