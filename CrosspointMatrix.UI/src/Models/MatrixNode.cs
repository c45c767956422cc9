using CommunityToolkit.Mvvm.ComponentModel;

namespace CrosspointMatrix.UI.Models
{
    /// <summary>
    /// A device or channel heading of the crosspoint matrix; a channel's parent is its device.
    /// </summary>
    public partial class MatrixNode : ObservableObject
    {
        /// <summary>
        /// Only a device node is expanded or collapsed; cells read it to decide what they show.
        /// </summary>
        [ObservableProperty]
        private bool _isExpanded;

        public MatrixNode(string name, MatrixItemType itemType, MatrixNode? parent = null)
        {
            Name = name;
            ItemType = itemType;
            Parent = parent;
        }

        public string Name { get; }

        public MatrixItemType ItemType { get; }

        public MatrixNode? Parent { get; }
    }
}
