using CommunityToolkit.Mvvm.ComponentModel;
using Dante.Core.Routing;
using Dante.Core.Services;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// One Tx channel of the device view. While <see cref="IsEditing"/> the name is edited in
/// <see cref="EditName"/>; <see cref="ValidationError"/> explains a commit that failed.
/// </summary>
public sealed partial class TransmitChannelRowViewModel : ObservableObject
{
    public TransmitChannelRowViewModel(PeerChannelInfo channel)
    {
        ChannelId = channel.Id;
        MediaType = channel.MediaType;
        _name = channel.Name;
        _editName = channel.Name;
    }

    public ushort ChannelId { get; }

    public MediaType MediaType { get; }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _editName;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string? _validationError;

    /// <summary>Null until telemetry reports the channel.</summary>
    [ObservableProperty]
    private AudioSignalLevel? _signalLevel;

    /// <summary>Set while a rename is sent, so a second commit (focus loss) does not start another.</summary>
    internal bool IsCommitting { get; set; }
}
