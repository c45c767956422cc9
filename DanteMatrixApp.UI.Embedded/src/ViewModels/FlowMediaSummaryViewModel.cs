/*
 * Converts a flow media summary into four localized strings for binding; ApplySummary rewrites all
 * four from each summary it is given.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DanteMatrixApp.UI.Embedded.Localization;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

public sealed partial class FlowMediaSummaryViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;

    /// <summary>
    /// The toolkit generates a change-notifying UnicastText property from this field, and does the
    /// same for the fields below.
    /// </summary>
    [ObservableProperty]
    private string _unicastText = string.Empty;

    [ObservableProperty]
    private string _multicastText = string.Empty;

    [ObservableProperty]
    private string _transmitTotalText = string.Empty;

    [ObservableProperty]
    private string _receiveTotalText = string.Empty;

    public FlowMediaSummaryViewModel(ILocalizationService loc)
    {
        _loc = loc;
        // Formats a newly constructed summary so the texts start filled in rather than empty.
        ApplySummary(new Dante.Core.Services.FlowMediaSummary());
    }

    public void ApplySummary(Dante.Core.Services.FlowMediaSummary summary)
    {
        UnicastText = _loc.Format("FlowInformation_Unicast", summary.UnicastTxCount);
        MulticastText = _loc.Format("FlowInformation_Multicast", summary.MulticastTxCount);
        TransmitTotalText = _loc.Format("FlowInformation_Total", summary.TotalTxCount, summary.MaxTxFlows);
        // Uses the same total key as the transmit line, but passes the receive count and limit.
        ReceiveTotalText = _loc.Format("FlowInformation_Total", summary.RxCount, summary.MaxRxFlows);
    }
}
