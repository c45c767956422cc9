using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Dante.Core.Routing;
using Dante.Core.Services;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>Row item in the multicast TX flow list (local TX multicast flows).</summary>
public sealed partial class MulticastTxFlowRowViewModel : ObservableObject
{
	private readonly List<MulticastTxFlowChannel> _channels;

	/// <summary>Initializes a row from a multicast TX flow snapshot.</summary>
	public MulticastTxFlowRowViewModel(MulticastTxFlowInfo flow)
	{
		Id = flow.Id;
		Name = flow.Name;
		MediaType = flow.MediaType;
		IsManual = flow.IsManual;
		// This list is fixed at construction, so later changes to the flow's sequence are not seen
		// here.
		_channels = flow.Channels.ToList();
		ChannelsDisplay = BuildChannelsDisplay(_channels);
		AddressesDisplay = string.Join(", ", flow.MulticastAddresses);
	}

	/// <summary>Flow ID.</summary>
	public ushort Id { get; }

	/// <summary>Flow name.</summary>
	public string Name { get; }

	/// <summary>Media type (audio or video).</summary>
	public MediaType MediaType { get; }

	/// <summary>Whether this is an audio flow.</summary>
	public bool IsAudio => MediaType == MediaType.Audio;

	/// <summary>Whether the flow is configured manually.</summary>
	public bool IsManual { get; }

	/// <summary>Comma-separated multicast destination addresses.</summary>
	public string AddressesDisplay { get; }

	/// <summary>Whether the row is selected.</summary>
	[ObservableProperty]
	private bool _isSelected;

	/// <summary>Comma-separated channel summary.</summary>
	[ObservableProperty]
	private string _channelsDisplay;

	/// <summary>Channels in this flow (mapped from peer TX channel names when available).</summary>
	public IReadOnlyList<MulticastTxFlowChannel> Channels => _channels;

	/// <summary>Applies channel names from TX channel metadata.</summary>
	public void ApplyChannelNames(IReadOnlyList<PeerChannelInfo> txChannels)
	{
		foreach (MulticastTxFlowChannel channel in _channels)
		{
			// A channel takes a name only from an entry with the same media type and ID. If
			// several match, the first wins. If none match, the channel keeps its current name.
			PeerChannelInfo? match = txChannels.FirstOrDefault(c =>
				c.MediaType == MediaType && c.Id == channel.ChannelId);
			if (match is not null)
			{
				channel.ChannelName = match.Name;
			}
		}

		// Renaming channels does not notify the view, so the summary is rebuilt and reassigned
		// here to raise the change.
		ChannelsDisplay = BuildChannelsDisplay(_channels);
	}

	private static string BuildChannelsDisplay(IEnumerable<MulticastTxFlowChannel> channels) =>
		string.Join(", ", channels.Select(FormatChannel));

	private static string FormatChannel(MulticastTxFlowChannel channel)
	{
		if (!string.IsNullOrEmpty(channel.ChannelName))
		{
			return channel.ChannelName;
		}

		// An unnamed channel shows its ID padded to two digits, so 3 becomes "03" and 12 stays
		// "12".
		return channel.ChannelId.ToString("D2");
	}
}
