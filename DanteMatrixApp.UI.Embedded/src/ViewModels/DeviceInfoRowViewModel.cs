/*
 * Holds one device's details as observable properties for a device table row, so bound cells
 * refresh when a field is set. It implements ISortableRow, and DeviceNameKey exposes the device
 * name as its key.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using DanteMatrixApp.UI.Embedded.Filtering;
using DanteMatrixApp.UI.Embedded.Sorting;
using Dante.Core.DeviceInfo.Models;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

public partial class DeviceInfoRowViewModel : ObservableObject, ISortableRow
{
    [ObservableProperty]
    private string _deviceName = string.Empty;

    [ObservableProperty]
    private string? _modelName;

    [ObservableProperty]
    private string? _productVersion;

    [ObservableProperty]
    private string? _danteVersion;

    [ObservableProperty]
    private DeviceLockState _lockState;

    [ObservableProperty]
    private string? _primaryAddress;

    [ObservableProperty]
    private string? _primaryLinkSpeed;

    [ObservableProperty]
    private string? _secondaryAddress;

    [ObservableProperty]
    private string? _secondaryLinkSpeed;

    [ObservableProperty]
    private int _numInterfaces;

    /// <summary>
    /// Starts as an empty array rather than null, so bindings and readers need no null check.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _channelNames = Array.Empty<string>();

    [ObservableProperty]
    private DeviceMediaCapabilities _capabilities = DeviceMediaCapabilities.Empty;

    /// <summary>
    /// Computed from DeviceName but not listed for change notification, so a change to DeviceName
    /// raises no event for this property.
    /// </summary>
    public string DeviceNameKey => DeviceName;
}
