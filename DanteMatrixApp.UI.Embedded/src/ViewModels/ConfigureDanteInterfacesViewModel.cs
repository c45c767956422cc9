/*
 * Builds two selectable lists from the interfaces the provider returns, with a localized "none"
 * entry ahead of the real interfaces in the secondary list only. The two selected options feed
 * computed properties for IP and MAC text, a same-subnet warning, a link-local warning on the
 * secondary, and the CanConfirm gate. ContinueAnyway holds the user's acknowledgement of the
 * link-local warning and is cleared whenever the secondary changes. ApplyExisting restores saved
 * choices by interface Id and falls back to defaults when no Id matches.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DanteMatrixApp.UI.Embedded.Localization;
using DanteMatrixApp.UI.Embedded.Services;
using DanteMatrixApp.UI.Embedded.Models;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

public partial class ConfigureDanteInterfacesViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;

    /// <summary>
    /// The warnings and CanConfirm keep no state of their own, so every dependent name listed here
    /// must be raised when the selection changes, or the view would show stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryIpText), nameof(PrimaryMacText),
        nameof(HasSubnetWarning), nameof(HasSecondaryLinkLocalWarning),
        nameof(HasAnyWarning), nameof(ActiveWarningText),
        nameof(ShowContinueAnyway), nameof(CanConfirm))]
    private NetworkInterfaceOption? _selectedPrimary;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecondaryIpText), nameof(SecondaryMacText),
        nameof(HasSubnetWarning), nameof(HasSecondaryLinkLocalWarning),
        nameof(HasAnyWarning), nameof(ActiveWarningText),
        nameof(ShowContinueAnyway), nameof(CanConfirm))]
    private NetworkInterfaceOption? _selectedSecondary;

    /// <summary>
    /// Only CanConfirm reads this flag, so it has an effect only when the link-local warning is the
    /// sole warning.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private bool _continueAnyway;

    public ConfigureDanteInterfacesViewModel(INetworkInterfaceProvider provider, ILocalizationService loc)
    {
        _loc = loc;
        IReadOnlyList<NetworkInterfaceInfo> interfaces = provider.GetInterfaces();

        PrimaryOptions = new ObservableCollection<NetworkInterfaceOption>();
        // The none entry always sits at index 0, which ApplyExisting uses as the secondary
        // fallback; the primary list has no such entry and stays empty if the provider returns no
        // interfaces.
        SecondaryOptions = new ObservableCollection<NetworkInterfaceOption>
        {
            NetworkInterfaceOption.None(_loc["NetworkInterfaces_None"])
        };
        // Each interface gets a separate option object in each list, so the two lists share no
        // instances.
        foreach (NetworkInterfaceInfo info in interfaces)
        {
            PrimaryOptions.Add(new NetworkInterfaceOption(info));
            SecondaryOptions.Add(new NetworkInterfaceOption(info));
        }
    }

    public ObservableCollection<NetworkInterfaceOption> PrimaryOptions { get; }
    public ObservableCollection<NetworkInterfaceOption> SecondaryOptions { get; }

    public string PrimaryIpText => FormatIp(SelectedPrimary);
    public string PrimaryMacText => FormatMac(SelectedPrimary);

    public string SecondaryIpText => FormatIp(SelectedSecondary);
    public string SecondaryMacText => FormatMac(SelectedSecondary);

    public bool HasSubnetWarning
    {
        get
        {
            NetworkInterfaceInfo? p = SelectedPrimary?.Info;
            NetworkInterfaceInfo? s = SelectedSecondary?.Info;
            // The subnet comparison runs only when both selections carry interface info; otherwise
            // there is nothing to compare.
            if (p is null || s is null) return false;
            return SubnetUtility.AreInSameSubnet(
                p.IPv4Address, p.IPv4PrefixLength,
                s.IPv4Address, s.IPv4PrefixLength);
        }
    }

    public bool HasSecondaryLinkLocalWarning
    {
        get
        {
            NetworkInterfaceInfo? s = SelectedSecondary?.Info;
            if (s is null) return false;
            return SubnetUtility.IsLinkLocal(s.IPv4Address);
        }
    }

    public bool HasAnyWarning => HasSubnetWarning || HasSecondaryLinkLocalWarning;

    public string ActiveWarningText
    {
        get
        {
            // A subnet clash takes precedence, so only one message shows even when both warnings
            // apply.
            if (HasSubnetWarning) return _loc["NetworkInterfaces_SameSubnetWarning"];
            if (HasSecondaryLinkLocalWarning) return _loc["NetworkInterfaces_SecondaryLinkLocalWarning"];
            return string.Empty;
        }
    }

    /// <summary>
    /// A subnet clash blocks confirmation no matter what, so the checkbox is offered only when the
    /// link-local warning is the only one.
    /// </summary>
    public bool ShowContinueAnyway => !HasSubnetWarning && HasSecondaryLinkLocalWarning;

    /// <summary>
    /// Example: no subnet clash, link-local secondary and ContinueAnyway false gives false; ticking
    /// the box makes it true.
    /// </summary>
    public bool CanConfirm =>
        !HasSubnetWarning && (!HasSecondaryLinkLocalWarning || ContinueAnyway);

    public string? SelectedPrimaryId => SelectedPrimary?.Info?.Id;

    public string? SelectedSecondaryId => SelectedSecondary?.Info?.Id;

    partial void OnSelectedSecondaryChanged(NetworkInterfaceOption? value)
    {
        // Clears the acknowledgement so it does not carry over to a newly chosen secondary.
        ContinueAnyway = false;
    }

    /// <summary>
    /// With null settings or an unmatched Id, the primary becomes the first option (null if the
    /// list is empty) and the secondary becomes the none entry.
    /// </summary>
    public void ApplyExisting(NetworkInterfaceSettings? settings)
    {
        SelectedPrimary = FindById(PrimaryOptions, settings?.PrimaryNicId) ?? PrimaryOptions.FirstOrDefault();
        SelectedSecondary = FindById(SecondaryOptions, settings?.SecondaryNicId) ?? SecondaryOptions[0];
    }

    private static NetworkInterfaceOption? FindById(IEnumerable<NetworkInterfaceOption> options, string? id)
    {
        // A null or empty Id skips the search, so the caller's fallback applies.
        if (string.IsNullOrEmpty(id)) return null;
        return options.FirstOrDefault(o => o.Info?.Id == id);
    }

    private string FormatIp(NetworkInterfaceOption? option)
    {
        return option?.Info?.IPv4Address ?? _loc["NetworkInterfaces_NoAddress"];
    }

    private string FormatMac(NetworkInterfaceOption? option)
    {
        // All-zero placeholder shown when the option has no interface info or no MAC.
        return option?.Info?.MacAddress ?? "00:00:00:00:00:00";
    }
}
