/*
 * Wraps one device session as a target row for a batch parameter download. The constructor copies
 * identity and online state from the session. The online, version-match and source-device flags
 * then decide whether the row may be checked or compared, and any change that makes it ineligible
 * unchecks it. Per-parameter results are grouped by definition group, and HasDownloadDetails is
 * re-raised after each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Inverter.UI.ViewModel.ParamConfig;

public sealed partial class BatchDownloadTargetDeviceItemViewModel : BaseViewModel
{
    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isOnline;

    [ObservableProperty]
    private bool _isVersionMatched;

    [ObservableProperty]
    private bool _isSourceDevice;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _successRateText;

    [ObservableProperty]
    private string _compareText;

    [ObservableProperty]
    private double _progressValue;

    public ObservableCollection<BatchDownloadResultGroupItemViewModel> DownloadResultGroups { get; } = [];

    [ObservableProperty]
    private bool _isVisible = true;

    public BatchDownloadTargetDeviceItemViewModel(IDeviceSession session)
    {
        Session = session;
        SessionId = session.SessionId;
        DisplayName = session.DisplayName;
        // A blank or whitespace identity text falls back to the bare display name; otherwise it is
        // appended, e.g. "Inv1" with "SN7" gives "Inv1 (SN7)".
        DeviceText = string.IsNullOrWhiteSpace(session.DeviceIdentity.DisplayText)
            ? session.DisplayName
            : $"{session.DisplayName} ({session.DeviceIdentity.DisplayText})";
        CatalogId = session.Catalog.CatalogId;
        // Backing fields are assigned directly, so the change hooks and their CanSelect
        // notifications do not run during construction.
        _isOnline = session.IsOnline;
        _statusText = UiLanguageService.Instance.Translate(session.IsOnline ? "等待匹配" : "设备离线");
        _compareText = "-";
        _successRateText = "-";
    }

    public IDeviceSession Session { get; }

    public string SessionId { get; }

    public string DisplayName { get; }

    public string DeviceText { get; }

    public string CatalogId { get; }

    public bool CanSelect => IsOnline && IsVersionMatched && !IsSourceDevice;

    public bool CanCompare => IsOnline && IsVersionMatched && !IsSourceDevice;

    /// <summary>
    /// This value is computed, so ClearDownloadDetails and AddDownloadResult raise its change
    /// notification themselves.
    /// </summary>
    public bool HasDownloadDetails => DownloadResultGroups.Any(group => group.Parameters.Count > 0);

    public void ClearDownloadDetails()
    {
        DownloadResultGroups.Clear();
        OnPropertyChanged(nameof(HasDownloadDetails));
    }

    public void AddDownloadResult(ParameterDefinition definition, string resultText, bool success)
    {
        // Blank groups collect under "-", and matching is case-insensitive: "Motor" then "motor"
        // share one group named "Motor".
        string groupKey = string.IsNullOrWhiteSpace(definition.Group) ? "-" : definition.Group;
        BatchDownloadResultGroupItemViewModel? group = DownloadResultGroups.FirstOrDefault(item => string.Equals(item.Group, groupKey, StringComparison.OrdinalIgnoreCase));
        if (group is null)
        {
            group = new BatchDownloadResultGroupItemViewModel(groupKey);
            DownloadResultGroups.Add(group);
        }

        group.Parameters.Add(new BatchDownloadResultParameterItemViewModel(definition.Key, resultText, success));
        OnPropertyChanged(nameof(HasDownloadDetails));
    }

    partial void OnIsCheckedChanged(bool value)
    {
        // A check on an ineligible row is undone at once; the nested set re-enters this hook with
        // false, which then does nothing.
        if (!CanSelect && value)
        {
            IsChecked = false;
        }
    }

    partial void OnIsOnlineChanged(bool value)
    {
        HandleSelectableStateChanged();
    }

    partial void OnIsVersionMatchedChanged(bool value)
    {
        HandleSelectableStateChanged();
    }

    partial void OnIsSourceDeviceChanged(bool value)
    {
        HandleSelectableStateChanged();
    }

    private void HandleSelectableStateChanged()
    {
        // Both flags are computed from the three inputs, so bindings only refresh through these
        // notifications; a row that has become ineligible, such as one that went offline, is then
        // unchecked.
        OnPropertyChanged(nameof(CanSelect));
        OnPropertyChanged(nameof(CanCompare));
        if (!CanSelect && IsChecked)
        {
            IsChecked = false;
        }
    }
}
