/*
 * View model for one matrix cell, pairing an RxNode with a TxNode. Setting Status, StatusText or
 * HealthTooltip raises change notifications for the derived TooltipText, and Status also for
 * DisplayStatus. The constructor subscribes to both nodes' PropertyChanged so that expanding or
 * collapsing either node re-raises DisplayStatus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CrosspointMatrix.UI.Models;
using System.ComponentModel;

namespace CrosspointMatrix.UI.ViewModels
{
    public partial class CrosspointCellViewModel : ObservableObject
    {

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TooltipText))]
        [NotifyPropertyChangedFor(nameof(DisplayStatus))]
        private SubscriptionStatus _status;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TooltipText))]
        private string _statusText;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TooltipText))]
        private string _healthTooltip;


        [ObservableProperty]
        private bool _isPreviewHighlight;

        public MatrixNode RxNode { get; }
        public MatrixNode TxNode { get; }

        public SubscriptionStatus DisplayStatus
        {
            get
            {
                if (RxNode.ItemType == MatrixItemType.Channel && TxNode.ItemType == MatrixItemType.Channel)
                {
                    return Status;
                }
                // Channel row against a device column: the status is hidden while that device node
                // is expanded and shown while it is collapsed.
                if (RxNode.ItemType == MatrixItemType.Channel && TxNode.ItemType == MatrixItemType.Device)
                {
                    return TxNode.IsExpanded ? SubscriptionStatus.None : Status;
                }
                // Every other pairing, such as a device row, shows None.
                return SubscriptionStatus.None;
            }
        }

        public string TooltipText
        {
            get
            {
                // A non-empty health tooltip takes priority over the computed channel text.
                if (!string.IsNullOrEmpty(HealthTooltip)) return HealthTooltip;

                // Default to Channel-to-Channel info
                if (RxNode.ItemType == MatrixItemType.Channel && TxNode.ItemType == MatrixItemType.Channel)
                {
                    // A null Parent leaves the part after @ empty.
                    return $"{RxNode.Name}@{RxNode.Parent?.Name} <- {TxNode.Name}@{TxNode.Parent?.Name}";
                }

                // Pairings other than channel-to-channel have no tooltip unless HealthTooltip is
                // set.
                return null;
            }
        }

        public CrosspointCellViewModel(MatrixNode rxNode, MatrixNode txNode, CrosspointViewModel matrix)
        {
            RxNode = rxNode;
            TxNode = txNode;

            // Listen for expansion changes to refresh DisplayStatus
            RxNode.PropertyChanged += OnNodePropertyChanged;
            TxNode.PropertyChanged += OnNodePropertyChanged;
        }

        private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsExpanded changes are relayed; other node property changes raise nothing here.
            if (e.PropertyName == nameof(MatrixNode.IsExpanded))
            {
                OnPropertyChanged(nameof(DisplayStatus));
            }
        }
    }
}
