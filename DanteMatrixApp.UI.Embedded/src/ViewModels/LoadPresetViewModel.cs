using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DantePreset.Core.Models;
using DantePreset.Core.Results;
using DantePreset.Core.Services;
using DanteMatrixApp.UI.Embedded.Localization;
using Microsoft.Extensions.Logging;

namespace DanteMatrixApp.UI.Embedded.ViewModels;

/// <summary>
/// Backs the load preset dialog: loads a preset file, assigns its roles to online devices
/// automatically or by dragging a role onto a device, gates the apply on the assignments and the
/// chosen elements, and applies the preset with progress.
/// </summary>
public sealed partial class LoadPresetViewModel : ObservableObject, IDisposable
{
    private readonly IPresetService _presetService;
    private readonly IRoleAssignmentService _roleAssignmentService;
    private readonly IPresetLoadGatingService _gatingService;
    private readonly Func<CancellationToken, Task<LoadPresetDevicePool>> _devicePoolProvider;
    private readonly ILocalizationService _loc;
    private readonly ILogger<LoadPresetViewModel> _logger;
    private readonly CancellationTokenSource _loadCts = new();
    private DantePreset.Core.Models.DantePreset? _preset;
    private LoadPresetDevicePool? _pool;
    private bool _canApply;
    private bool _isApplying;

    public LoadPresetViewModel(
        IPresetService presetService,
        IRoleAssignmentService roleAssignmentService,
        IPresetLoadGatingService gatingService,
        Func<CancellationToken, Task<LoadPresetDevicePool>> devicePoolProvider,
        ILocalizationService loc,
        ILogger<LoadPresetViewModel> logger)
    {
        _presetService = presetService;
        _roleAssignmentService = roleAssignmentService;
        _gatingService = gatingService;
        _devicePoolProvider = devicePoolProvider;
        _loc = loc;
        _logger = logger;
    }

    public ObservableCollection<PresetElementItem> Elements { get; } = [];

    public ObservableCollection<RoleAssignmentItem> Roles { get; } = [];

    /// <summary>The online devices a role can be dropped on.</summary>
    public ObservableCollection<string> TargetDevices { get; } = [];

    [ObservableProperty]
    private RoleAssignmentItem? _selectedRole;

    /// <summary>The device <see cref="ApplyRoleAssignment"/> gives the selected role.</summary>
    public string? SelectedTargetDevice { get; set; }

    [ObservableProperty]
    private string _statusText = string.Empty;

    public bool IsOkEnabled => _canApply && !_isApplying;

    /// <summary>
    /// Loads the preset and the online devices, offers the elements the preset holds and assigns the
    /// roles automatically. Failures show in <see cref="StatusText"/>; closing the dialog cancels.
    /// </summary>
    public async Task LoadAsync(string filePath)
    {
        StatusText = _loc["LoadPreset_Loading"];
        try
        {
            DantePreset.Core.Models.DantePreset preset = await _presetService.LoadFromFileAsync(filePath, _loadCts.Token).ConfigureAwait(true);
            LoadPresetDevicePool pool = await _devicePoolProvider(_loadCts.Token).ConfigureAwait(true);
            _preset = preset;
            _pool = pool;
            foreach (NetworkDeviceInfo device in pool.AllDevices)
            {
                TargetDevices.Add(device.Name);
            }

            foreach (PresetElementDescriptor descriptor in PresetElementCatalog.Ordered)
            {
                bool available = preset.Devices.Any(device => PresetElementCatalog.IsAvailableForLoad(descriptor, device));
                var element = new PresetElementItem(descriptor, _loc[descriptor.LoadKey]) { IsAvailable = available, IsSelected = available };
                element.PropertyChanged += (_, _) => Evaluate();
                Elements.Add(element);
            }

            foreach (RoleAssignment assignment in _roleAssignmentService.AutoAssign(preset.Devices, pool.AllDevices))
            {
                Roles.Add(new RoleAssignmentItem(assignment));
            }

            Evaluate();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load preset {FilePath}.", filePath);
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Assigns the selected role to <see cref="SelectedTargetDevice"/>. A device serves one role, as in
    /// automatic assignment, so a role that had the device gives it up.
    /// </summary>
    public void ApplyRoleAssignment()
    {
        RoleAssignmentItem? role = SelectedRole;
        string? deviceName = SelectedTargetDevice;
        if (role is null || deviceName is null || _pool is null)
        {
            return;
        }

        foreach (RoleAssignmentItem other in Roles.Where(other => other != role &&
                     string.Equals(other.AssignedDeviceName, deviceName, StringComparison.OrdinalIgnoreCase)))
        {
            other.Assignment = other.Assignment with { AssignedDeviceName = null, Source = AssignmentSource.None, AssignedInstanceId = null };
        }

        NetworkDeviceInfo? device = _pool.AllDevices.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, deviceName, StringComparison.OrdinalIgnoreCase));
        role.Assignment = role.Assignment with
        {
            AssignedDeviceName = deviceName,
            Source = AssignmentSource.Manual,
            AssignedInstanceId = device?.InstanceId,
        };
        Evaluate();
    }

    /// <summary>
    /// Applies the preset's selected elements to the assigned devices. Returns true when every device
    /// succeeded; otherwise <see cref="StatusText"/> lists the failures.
    /// </summary>
    public async Task<bool> ApplyPresetAsync(CancellationToken cancellationToken)
    {
        if (_preset is null || !IsOkEnabled)
        {
            return false;
        }

        SetApplying(true);
        // A report posted to the UI thread may run after the apply has ended; it must not replace the final status.
        var progress = new Progress<PresetApplyProgress>(report =>
        {
            if (_isApplying)
            {
                StatusText = _loc.Format(
                    "LoadPreset_Applying", report.CurrentDeviceName ?? string.Empty, report.Phase, report.Completed, report.Total);
            }
        });
        try
        {
            PresetApplyResult result = await _presetService.ApplyAsync(
                _preset,
                Roles.Select(role => role.Assignment).ToList(),
                progress,
                cancellationToken,
                SelectedElements(),
                new PresetApplyOptions(PresetApplyMode.ThirdPartyFullSequence)).ConfigureAwait(true);
            List<string> failures = result.Outcomes
                .Where(outcome => !outcome.Success)
                .Select(outcome => _loc.Format("LoadPreset_DeviceFailed", outcome.DeviceName, outcome.ErrorMessage ?? string.Empty))
                .ToList();
            StatusText = failures.Count == 0 ? _loc["LoadPreset_Applied"] : string.Join(Environment.NewLine, failures);
            return failures.Count == 0;
        }
        catch (OperationCanceledException)
        {
            StatusText = _loc["LoadPreset_Cancelled"];
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply preset {PresetName}.", _preset.Name);
            StatusText = ex.Message;
            return false;
        }
        finally
        {
            SetApplying(false);
        }
    }

    private PresetCaptureElements SelectedElements() => Elements
        .Where(element => element.IsSelected && element.IsAvailable)
        .Aggregate(PresetCaptureElements.None, (all, element) => all | element.Descriptor.Element);

    /// <summary>Runs the load gating and lists each role's issues in the status text.</summary>
    private void Evaluate()
    {
        if (_pool is null)
        {
            return;
        }

        PresetLoadGatingResult gating = _gatingService.Evaluate(
            Roles.Select(role => role.Assignment).ToList(),
            _pool.AllDevices.Select(device => device.Name).ToList(),
            _pool.TxSourceNames,
            _pool.AuthoritativeDevices,
            SelectedElements());
        _canApply = gating.CanApply;
        OnPropertyChanged(nameof(IsOkEnabled));
        IEnumerable<string> issues = gating.Roles.SelectMany(role => role.Issues.Select(issue => _loc.Format(
            "LoadPreset_RoleIssue", role.Assignment.Role.RoleName, issue.Kind, issue.Code, issue.Arg)));
        StatusText = string.Join(Environment.NewLine, issues.Prepend(_loc[gating.CanApply ? "LoadPreset_Ready" : "LoadPreset_Blocked"]));
    }

    private void SetApplying(bool isApplying)
    {
        _isApplying = isApplying;
        OnPropertyChanged(nameof(IsOkEnabled));
    }

    public void Dispose()
    {
        _loadCts.Cancel();
        _loadCts.Dispose();
    }

    /// <summary>One preset role and the device it is assigned to; also the drag data of a role.</summary>
    public sealed partial class RoleAssignmentItem : ObservableObject
    {
        public RoleAssignmentItem(RoleAssignment assignment)
        {
            _assignment = assignment;
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AssignedDeviceName))]
        private RoleAssignment _assignment;

        public string RoleName => Assignment.Role.RoleName;

        public string? AssignedDeviceName => Assignment.AssignedDeviceName;
    }
}
