/*
 * Shows fault records for one device session in a dockable document, in one of two exclusive
 * modes: current fault, built live from the alarm monitor snapshot, or history, loaded from the
 * project's stored fault records. The constructor and ApplyNavigation bind a session through
 * BindCurrentDevice, which picks which collection FaultRecords shows. Session, alarm-monitor and
 * history-recorder events then drive RefreshFaultRecords, which branches by mode and keeps
 * AlarmSummary up to date. All handlers attached in the constructor and BindCurrentDevice are
 * removed in Dispose. Fault text is resolved through localized fault catalogs, falling back to raw
 * codes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.Project.Projects;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Faults;
using Inverter.UI.Services.Monitoring;

namespace Inverter.UI.ViewModel.FaultRecord;

public sealed partial class FaultRecordViewModel : DockDocumentViewModel
{
    /// <summary>
    /// A page argument equal to this value, compared case-insensitively, opens the page in
    /// current-fault mode.
    /// </summary>
    public const string CurrentFaultNavigationArgument = "CurrentFault";
    public const string PageKey = "FaultRecord";
    private readonly InverterApplicationHost _applicationHost;
    private readonly AlarmMonitorBackgroundService _alarmMonitorService;
    /// <summary>
    /// These three services are the event sources; every subscription made on them must be undone
    /// in Dispose.
    /// </summary>
    private readonly FaultHistoryRecorderService _faultHistoryRecorder;
    [ObservableProperty]
    private bool _isCurrentFaultMode;

    /// <summary>
    /// Passes the key string unchanged to the shared UI language service; every user-visible text
    /// in this class goes through it.
    /// </summary>
    private static string T(string keyWithFallback)
    {
        return UiLanguageService.Instance.Translate(keyWithFallback);
    }

    /// <summary>
    /// Looks in the English catalog only when the UI is English, and falls back to the default
    /// catalog when that lookup misses. For a non-English UI the default catalog is the only
    /// source.
    /// </summary>
    private static bool TryGetLocalizedFaultDefinition(
        long faultCode,
        out FaultCodeDefinition? definition)
    {
        if (UiLanguageService.Instance.IsEnglish &&
            FaultCodeEnglishCatalog.TryGet(faultCode, out definition))
        {
            return true;
        }

        return FaultCodeCatalog.TryGet(faultCode, out definition);
    }
    /// <summary>
    /// The bound session; its SessionUpdated handler is attached only while it is held here, and is
    /// detached before it is replaced.
    /// </summary>
    private IDeviceSession? _session;
    private string? _currentSessionId;
    /// <summary>
    /// Holds at most one row, the live fault. It is kept separate from the history list so that
    /// switching modes only swaps which collection FaultRecords points at.
    /// </summary>
    private ObservableCollection<FaultRecordRowViewModel> _currentFaultRecords = new();
    /// <summary>
    /// Rebuilt from the project store whenever the session changes, the language changes or the
    /// recorder reports new history for this session.
    /// </summary>
    private ObservableCollection<FaultRecordRowViewModel> _historyFaultRecords = new();
    [ObservableProperty]
    private string _currentDeviceName = string.Empty;
    [ObservableProperty]
    private string _searchText = string.Empty;
    /// <summary>
    /// The collection bound to the view; it is always one of the two backing collections or a fresh
    /// empty one when there is no session.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<FaultRecordRowViewModel> _faultRecords = new();
    [ObservableProperty]
    private bool _isHistoryFaultMode = true;
    [ObservableProperty]
    private string _alarmSummary = ComposeAlarmSummary(T("Ui.FaultRecord.Alarm.NoAlarm|无报警"));


    /// <summary>
    /// Event handlers are attached before the first bind, so updates raised after construction
    /// reach this instance. ApplyRequestedMode runs after binding, so a current-fault request
    /// switches modes over already loaded data.
    /// </summary>
    public FaultRecordViewModel(
        InverterApplicationHost applicationHost,
        AlarmMonitorBackgroundService alarmMonitorService,
        FaultHistoryRecorderService faultHistoryRecorder,
        DocumentNavigationRequest request)
        : base(
            PageKey,
            ComposeTitle(request.DeviceName),
            request.ResolveRegion(DockDocumentRegion.Center),
            true)
    {
        _applicationHost = applicationHost;
        _alarmMonitorService = alarmMonitorService;
        _faultHistoryRecorder = faultHistoryRecorder;
        _applicationHost.Sessions.SessionsChanged += Sessions_SessionsChanged;
        _applicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;
        _alarmMonitorService.SnapshotChanged += AlarmMonitorService_SnapshotChanged;
        _faultHistoryRecorder.FaultHistoryChanged += FaultHistoryRecorder_FaultHistoryChanged;
        BindCurrentDevice(request.SessionId);
        ApplyRequestedMode(request.PageArgument);
    }

    public string? CurrentSessionId => _currentSessionId;

    /// <summary>
    /// Reuses the same bind-then-mode sequence as the constructor when the page is navigated to
    /// again.
    /// </summary>
    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        BindCurrentDevice(request.SessionId);
        ApplyRequestedMode(request.PageArgument);
    }

    /// <summary>
    /// Only switches into current-fault mode; any other argument, including null, leaves the
    /// present mode unchanged.
    /// </summary>
    private void ApplyRequestedMode(string? pageArgument)
    {
        if (string.Equals(pageArgument, CurrentFaultNavigationArgument, StringComparison.OrdinalIgnoreCase))
        {
            IsCurrentFaultMode = true;
        }
    }

    /// <summary>
    /// Re-resolves the same session id. If that session was removed, the bind falls back to the
    /// host's current session.
    /// </summary>
    private void Sessions_SessionsChanged(object? sender, EventArgs e)
    {
        BindCurrentDevice(_currentSessionId);
    }

    private void Sessions_CurrentSessionChanged(object? sender, EventArgs e)
    {
        BindCurrentDevice(_applicationHost.Sessions.CurrentSession?.SessionId);
    }

    /// <summary>
    /// Resolves the session by preferred id, falling back to the host's current session when the id
    /// is blank or not found. History is reloaded only when the resolved id differs
    /// case-insensitively from the previous one. For example, rebinding "Dev1" to "dev1" keeps the
    /// existing rows.
    /// </summary>
    private void BindCurrentDevice(string? preferredSessionId)
    {
        var previousSessionId = _currentSessionId;
        // Detaching first keeps the handler from being attached twice when the same session is
        // bound again.
        if (_session is not null)
        {
            _session.SessionUpdated -= Session_SessionUpdated;
        }

        _session = !string.IsNullOrWhiteSpace(preferredSessionId)
            ? _applicationHost.Sessions.GetSession(preferredSessionId)
            : null;

        _session ??= _applicationHost.Sessions.CurrentSession;
        _currentSessionId = _session?.SessionId;
        CurrentDeviceName = _session?.DisplayName ?? string.Empty;
        Title = ComposeTitle(CurrentDeviceName);

        // A real session change discards the old device's live row and loads that device's stored
        // history.
        if (!string.Equals(previousSessionId, _currentSessionId, StringComparison.OrdinalIgnoreCase))
        {
            _currentFaultRecords = new ObservableCollection<FaultRecordRowViewModel>();
            _historyFaultRecords = LoadLocalFaultRecords(_currentSessionId);
        }

        FaultRecords = IsCurrentFaultMode ? _currentFaultRecords : _historyFaultRecords;
        if (_session is not null)
        {
            _session.SessionUpdated += Session_SessionUpdated;
        }

        // Runs after the new subscription, so the view shows the new session's state at once
        // rather than waiting for an update event.
        RefreshFaultRecords();
    }


    /// <summary>
    /// With device "A1" the title becomes "A1-" followed by the translated title. With no device
    /// name it is the translated title alone.
    /// </summary>
    private static string ComposeTitle(string deviceName)
    {
        var title = T("Ui.FaultRecord.Title|故障记录");
        return string.IsNullOrWhiteSpace(deviceName)
            ? title
            : $"{deviceName}-{title}";
    }

    /// <summary>
    /// The text is translated again here, so callers may pass either a key string or text that has
    /// already been translated.
    /// </summary>
    private static string ComposeAlarmSummary(string text)
    {
        return $"{T("Ui.FaultRecord.Alarm.Prefix|当前报警")}：{UiLanguageService.Instance.Translate(text)}";
    }

    private static string ExtractAlarmSummaryText(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return T("Ui.FaultRecord.Alarm.NoAlarm|无报警");
        }

        var parts = summary.Split(new[] { '：', ':' }, 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? parts[1] : summary.Trim();
    }

    /// <summary>
    /// Row text is translated when rows are built, so both lists are rebuilt. The current list
    /// starts empty and is refilled by the RefreshFaultRecords call that follows.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        Title = ComposeTitle(CurrentDeviceName);
        _historyFaultRecords = LoadLocalFaultRecords(_currentSessionId);
        _currentFaultRecords = new ObservableCollection<FaultRecordRowViewModel>();
        FaultRecords = IsCurrentFaultMode ? _currentFaultRecords : _historyFaultRecords;
        RefreshFaultRecords();
    }

    /// <summary>
    /// SessionUpdated may be raised off the UI thread. In that case the refresh is queued on the
    /// dispatcher at background priority; otherwise it runs inline, including when no WPF
    /// application exists.
    /// </summary>
    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshFaultRecords();
            return;
        }

        dispatcher.BeginInvoke(new Action(RefreshFaultRecords), DispatcherPriority.Background);
    }

    /// <summary>
    /// Ignores history changes for other sessions. In current-fault mode only the backing list is
    /// replaced, so the displayed live row stays put.
    /// </summary>
    private void FaultHistoryRecorder_FaultHistoryChanged(object? sender, string sessionId)
    {
        if (_session is null ||
            !string.Equals(_session.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _historyFaultRecords = LoadLocalFaultRecords(sessionId);

        if (!IsCurrentFaultMode)
        {
            FaultRecords = _historyFaultRecords;
        }

        RefreshCurrentAlarmSummary(_session);
    }

    /// <summary>
    /// Filters to the bound session before any dispatcher work, then refreshes the same way as
    /// Session_SessionUpdated.
    /// </summary>
    private void AlarmMonitorService_SnapshotChanged(
        object? sender,
        AlarmMonitorSnapshotChangedEventArgs e)
    {
        if (_session is null ||
            !string.Equals(_session.SessionId, e.Snapshot.SessionId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshFaultRecords();
            return;
        }

        dispatcher.BeginInvoke(new Action(RefreshFaultRecords), DispatcherPriority.Background);
    }

    /// <summary>
    /// Central refresh. With no session, every list is reset and the summary shows the no-device
    /// text. Until actual parameters have been loaded, existing rows are kept and the waiting text
    /// appears only when nothing is shown.
    /// </summary>
    private void RefreshFaultRecords()
    {
        if (_session is null)
        {
            _currentFaultRecords = new ObservableCollection<FaultRecordRowViewModel>();
            _historyFaultRecords = new ObservableCollection<FaultRecordRowViewModel>();
            FaultRecords = new ObservableCollection<FaultRecordRowViewModel>();
            AlarmSummary = ComposeAlarmSummary(T("Ui.FaultRecord.Alarm.NoDevice|无设备"));
            return;
        }

        if (!_session.HasLoadedActualParameters)
        {
            if (FaultRecords.Count == 0)
            {
                AlarmSummary = ComposeAlarmSummary(T("Ui.FaultRecord.Alarm.WaitingForRead|等待读取"));
            }

            return;
        }

        if (IsCurrentFaultMode)
        {
            RefreshCurrentFaultRecord(_session);
            return;
        }

        RefreshHistoryFaultRecords(_session);
    }

    /// <summary>
    /// Online, or offline with an empty list, this shows the stored history. Offline with rows
    /// already shown, it only updates the summary.
    /// </summary>
    private void RefreshHistoryFaultRecords(IDeviceSession session)
    {
        // 离线阶段保留最后一次历史记录，和当前故障查询页“断线时保留上一条”的体验保持一致。
        if (!session.IsOnline && FaultRecords.Count > 0)
        {
            RefreshCurrentAlarmSummary(session);
            return;
        }

        FaultRecords = _historyFaultRecords;
        RefreshCurrentAlarmSummary(session);
    }

    /// <summary>
    /// Offline, or with no active fault, the current list is emptied instead of showing stale data.
    /// Otherwise the single live row is updated in place.
    /// </summary>
    private void RefreshCurrentFaultRecord(IDeviceSession session)
    {
        if (!session.IsOnline)
        {
            ClearCurrentFaultRecords();
            RefreshCurrentAlarmSummary(session);
            return;
        }

        var currentRow = BuildCurrentFaultRecordRow(session);
        if (currentRow is null)
        {
            ClearCurrentFaultRecords();
            RefreshCurrentAlarmSummary(session);
            return;
        }

        UpdateCurrentFaultRecord(currentRow);
        RefreshCurrentAlarmSummary(session);
    }

    /// <summary>
    /// Keeps exactly one row. An identical row causes no change, which avoids needless collection
    /// notifications; otherwise the row is added, or replaces index 0. For example, with three rows
    /// present, index 0 is replaced and two are removed from the end.
    /// </summary>
    private void UpdateCurrentFaultRecord(FaultRecordRowViewModel row)
    {
        if (!ReferenceEquals(FaultRecords, _currentFaultRecords))
        {
            FaultRecords = _currentFaultRecords;
        }

        if (_currentFaultRecords.Count == 1 && AreSameFaultRecord(_currentFaultRecords[0], row))
        {
            return;
        }

        if (_currentFaultRecords.Count == 0)
        {
            _currentFaultRecords.Add(row);
            return;
        }

        _currentFaultRecords[0] = row;
        while (_currentFaultRecords.Count > 1)
        {
            _currentFaultRecords.RemoveAt(_currentFaultRecords.Count - 1);
        }
    }

    /// <summary>
    /// Points the view at the current list before clearing it, so current mode shows an empty table
    /// rather than history rows.
    /// </summary>
    private void ClearCurrentFaultRecords()
    {
        if (!ReferenceEquals(FaultRecords, _currentFaultRecords))
        {
            FaultRecords = _currentFaultRecords;
        }

        if (_currentFaultRecords.Count > 0)
        {
            _currentFaultRecords.Clear();
        }
    }

    /// <summary>
    /// Compares all of the row type's properties by value. Because DateTimeText is included, a live
    /// row stamped with DateTime.Now when no raise time is known differs from the last one once the
    /// displayed second changes.
    /// </summary>
    private static bool AreSameFaultRecord(
        FaultRecordRowViewModel left,
        FaultRecordRowViewModel right)
    {
        return left.DateTimeText == right.DateTimeText
               && left.FunctionCode == right.FunctionCode
               && left.Name == right.Name
               && left.Value == right.Value
               && left.Unit == right.Unit
               && left.FaultReason == right.FaultReason
               && left.Solution == right.Solution
               && left.RawFaultCode == right.RawFaultCode
               && left.RecordName == right.RecordName
               && left.FaultType == right.FaultType
               && left.RunningFrequency == right.RunningFrequency
               && left.OutputCurrent == right.OutputCurrent
               && left.BusVoltage == right.BusVoltage
               && left.InputTerminalState == right.InputTerminalState
               && left.OutputTerminalState == right.OutputTerminalState
               && left.DriveState == right.DriveState
               && left.PowerOnTime == right.PowerOnTime
               && left.RunningTime == right.RunningTime
               && left.PositionInfo == right.PositionInfo;
    }

    /// <summary>
    /// Reads the alarm monitor's snapshot rather than the session, so the summary follows the
    /// monitor's own online and alarm flags.
    /// </summary>
    private void RefreshCurrentAlarmSummary(IDeviceSession session)
    {
        var snapshot = _alarmMonitorService.GetSnapshot(session.SessionId);
        var summaryText = !snapshot.IsOnline
            ? T("离线")
            : snapshot.HasAlarm
                ? ResolveFaultTypeText(snapshot.FaultCode, snapshot.FaultText)
                : T("Ui.FaultRecord.Alarm.NoAlarm|无报警");
        AlarmSummary = ComposeAlarmSummary(summaryText);
    }

    /// <summary>
    /// Drops stored entries whose RawFaultCode is zero or negative before mapping them to rows.
    /// </summary>
    private ObservableCollection<FaultRecordRowViewModel> LoadLocalFaultRecords(string? sessionId)
    {
        return new ObservableCollection<FaultRecordRowViewModel>(
            _applicationHost.Projects.GetFaultRecords(sessionId)
                .Where(record => record.RawFaultCode > 0)
                .Select(FromProjectFaultRecord));
    }

    /// <summary>
    /// Returns null unless the snapshot is online, has an alarm and carries a positive fault code.
    /// The parameter catalog entry for the snapshot's function code supplies the display-name
    /// fallback and the unit.
    /// </summary>
    private FaultRecordRowViewModel? BuildCurrentFaultRecordRow(IDeviceSession session)
    {
        var snapshot = _alarmMonitorService.GetSnapshot(session.SessionId);
        if (!snapshot.IsOnline || !snapshot.HasAlarm || snapshot.FaultCode <= 0)
        {
            return null;
        }

        // Falls back to the local time now when the monitor has no raise time.
        var timestamp = snapshot.AlarmRaisedAt ?? DateTime.Now;
        var definition = TryGetDefinition(session, snapshot.FunctionCode);
        var faultTypeText = ResolveFaultTypeText(snapshot.FaultCode, snapshot.FaultText);
        var faultDescription = ResolveFaultDescription(snapshot.FaultCode, faultTypeText);

        var currentFaultRow = new FaultRecordRowViewModel
        {
            DateTimeText = timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture),
            FunctionCode = snapshot.FunctionCode,
            Name = ResolveFaultName(
                snapshot.FaultCode,
                snapshot.FaultText,
                definition?.DisplayName ?? T("Ui.FaultRecord.Record.CurrentFault|当前故障")),
            Value = faultTypeText,
            Unit = definition?.Unit ?? string.Empty,
            FaultReason = faultDescription.FaultReason,
            Solution = faultDescription.Solution,
            RecordName = T("Ui.FaultRecord.Record.CurrentFault|当前故障"),
            FaultType = faultTypeText,
            RawFaultCode = snapshot.FaultCode
        };

        // Only when the drive's newest history record has the same fault code are its operating
        // values copied onto the live row.
        var latestDriveHistoryRow = TryBuildLatestDriveHistoryRow(session, snapshot.FaultCode);
        return latestDriveHistoryRow is null
            ? currentFaultRow
            : ApplySnapshotFields(currentFaultRow, latestDriveHistoryRow);
    }

    /// <summary>
    /// Converts one stored record into a display row, translating the state fields and resolving
    /// name, type and description through the fault catalogs.
    /// </summary>
    private static FaultRecordRowViewModel FromProjectFaultRecord(
        InverterProjectFaultRecordValue record)
    {
        var faultType = ResolveFaultTypeText(record.RawFaultCode, record.FaultType);
        var faultDescription = ResolveFaultDescription(record.RawFaultCode, faultType);

        return new FaultRecordRowViewModel
        {
            DateTimeText = record.DateTimeText,
            FunctionCode = record.FunctionCode,
            Name = ResolveFaultName(record.RawFaultCode, record.Name, record.Name),
            Value = faultType,
            Unit = record.Unit,
            FaultReason = faultDescription.FaultReason,
            Solution = faultDescription.Solution,
            RawFaultCode = record.RawFaultCode,
            RecordName = ResolveRecordName(record),
            FaultType = faultType,
            RunningFrequency = record.RunningFrequency,
            OutputCurrent = record.OutputCurrent,
            BusVoltage = record.BusVoltage,
            InputTerminalState = T(record.InputTerminalState),
            OutputTerminalState = T(record.OutputTerminalState),
            DriveState = T(record.DriveState),
            PowerOnTime = record.PowerOnTime,
            RunningTime = record.RunningTime,
            PositionInfo = T(record.PositionInfo)
        };
    }

    /// <summary>
    /// The function code is upper-cased, so "p7-00" maps like "P7-00" to the first recent entry.
    /// For other codes, a record name containing either online-append marker, in any case, gets the
    /// translated online-append label; any other name is translated as it stands.
    /// </summary>
    private static string ResolveRecordName(InverterProjectFaultRecordValue record)
    {
        var normalizedFunctionCode = record.FunctionCode.ToUpperInvariant();
        return normalizedFunctionCode switch
        {
            "P7-00" => T("Ui.FaultRecord.Record.Recent1|最近1次"),
            "P7-01" => T("Ui.FaultRecord.Record.Recent2|最近2次"),
            "P7-02" => T("Ui.FaultRecord.Record.Recent3|最近3次"),
            _ => record.RecordName.Contains("在线追加", StringComparison.OrdinalIgnoreCase)
                || record.RecordName.Contains("Online Append", StringComparison.OrdinalIgnoreCase)
                ? T("Ui.FaultRecord.Record.OnlineAppend|在线追加")
                : T(record.RecordName)
        };
    }

    /// <summary>
    /// The first record returned is taken as the newest. When no record exists, the
    /// null-conditional comparison yields null, which never equals the current code, so null is
    /// returned.
    /// </summary>
    private static FaultRecordRowViewModel? TryBuildLatestDriveHistoryRow(
        IDeviceSession session,
        long currentFaultCode)
    {
        var latestRecord = FaultRecordHistorySyncService.ReadDriveHistoryRecords(session).FirstOrDefault();
        if (latestRecord?.RawFaultCode != currentFaultCode)
        {
            return null;
        }

        return FromProjectFaultRecord(latestRecord);
    }

    /// <summary>
    /// Identity and description come from the live row, and operating values such as frequency,
    /// current, voltage, terminal states and times come from the drive record.
    /// </summary>
    private static FaultRecordRowViewModel ApplySnapshotFields(
        FaultRecordRowViewModel currentRow,
        FaultRecordRowViewModel snapshotRow)
    {
        return new FaultRecordRowViewModel
        {
            DateTimeText = currentRow.DateTimeText,
            FunctionCode = currentRow.FunctionCode,
            Name = currentRow.Name,
            Value = currentRow.Value,
            Unit = currentRow.Unit,
            FaultReason = currentRow.FaultReason,
            Solution = currentRow.Solution,
            RawFaultCode = currentRow.RawFaultCode,
            RecordName = currentRow.RecordName,
            FaultType = currentRow.FaultType,
            RunningFrequency = snapshotRow.RunningFrequency,
            OutputCurrent = snapshotRow.OutputCurrent,
            BusVoltage = snapshotRow.BusVoltage,
            InputTerminalState = snapshotRow.InputTerminalState,
            OutputTerminalState = snapshotRow.OutputTerminalState,
            DriveState = snapshotRow.DriveState,
            PowerOnTime = snapshotRow.PowerOnTime,
            RunningTime = snapshotRow.RunningTime,
            PositionInfo = snapshotRow.PositionInfo
        };
    }

    /// <summary>
    /// Returns null when the session's parameter catalog has no entry for the key.
    /// </summary>
    private static ParameterDefinition? TryGetDefinition(IDeviceSession session, string key)
    {
        return session.Catalog.TryGetDefinition(key, out var definition)
            ? definition
            : null;
    }

    /// <summary>
    /// With a catalog entry, the reason is the entry's reason, or otherwise the fallback text, or
    /// "fault code N" when the fallback is blank. The solution is the entry's countermeasure.
    /// Without an entry, the solution is empty. Callers pass the fault-type text, so for an unknown
    /// code 7 the reason becomes "Err07".
    /// </summary>
    private static (string FaultReason, string Solution) ResolveFaultDescription(
        long faultCode,
        string fallbackText)
    {
        if (TryGetLocalizedFaultDefinition(faultCode, out var definition) &&
            definition is not null)
        {
            var fallbackReason = string.IsNullOrWhiteSpace(fallbackText)
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    T("Ui.FaultRecord.FaultCode|故障码{0}"),
                    faultCode)
                : fallbackText;

            return (
                T(string.IsNullOrWhiteSpace(definition.Reason) ? fallbackReason : definition.Reason),
                T(definition.Countermeasure));
        }

        return (
            string.IsNullOrWhiteSpace(fallbackText)
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    T("Ui.FaultRecord.FaultCode|故障码{0}"),
                    faultCode)
                : T(fallbackText),
            string.Empty);
    }

    /// <summary>
    /// The order of preference is the catalog name, then the translated fallback text, then
    /// defaultName, which is returned untranslated.
    /// </summary>
    private static string ResolveFaultName(
        long faultCode,
        string fallbackText,
        string defaultName)
    {
        if (TryGetLocalizedFaultDefinition(faultCode, out var definition) &&
            !string.IsNullOrWhiteSpace(definition?.Name))
        {
            return T(definition!.Name);
        }

        return !string.IsNullOrWhiteSpace(fallbackText)
            ? T(fallbackText)
            : defaultName;
    }

    /// <summary>
    /// For code 5 with a catalog entry whose code text is blank and whose name is X, this gives
    /// "Err05-X". With no entry and a blank fallback it gives "Err05". The "00" format only pads,
    /// so 123 gives "Err123".
    /// </summary>
    private static string ResolveFaultTypeText(long faultCode, string fallbackText)
    {
        if (TryGetLocalizedFaultDefinition(faultCode, out var definition) &&
            definition is not null)
        {
            var faultCodeText = string.IsNullOrWhiteSpace(definition.FaultCode)
                ? $"Err{faultCode:00}"
                : definition.FaultCode;

            return string.IsNullOrWhiteSpace(definition.Name)
                ? faultCodeText
                : $"{faultCodeText}-{T(definition.Name)}";
        }

        return string.IsNullOrWhiteSpace(fallbackText)
            ? $"Err{faultCode:00}"
            : T(fallbackText);
    }

    /// <summary>
    /// Matches case-insensitively against the id of the session currently bound, not the id the
    /// page was opened with.
    /// </summary>
    public override bool BelongsToSession(string sessionId)
    {
        return string.Equals(_currentSessionId, sessionId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Updates the name and title only, without rebinding, because the session itself is unchanged.
    /// </summary>
    public override void RefreshSessionDisplayName(SessionDisplayNameChangedEventArgs e)
    {
        if (!BelongsToSession(e.SessionId))
        {
            return;
        }

        CurrentDeviceName = e.DisplayName;
        Title = ComposeTitle(e.DisplayName);
    }

    /// <summary>
    /// Detaches every handler attached in the constructor and the bound session's handler, so the
    /// services stop holding this instance.
    /// </summary>
    public override void Dispose()
    {
        _applicationHost.Sessions.SessionsChanged -= Sessions_SessionsChanged;
        _applicationHost.Sessions.CurrentSessionChanged -= Sessions_CurrentSessionChanged;
        _alarmMonitorService.SnapshotChanged -= AlarmMonitorService_SnapshotChanged;
        _faultHistoryRecorder.FaultHistoryChanged -= FaultHistoryRecorder_FaultHistoryChanged;
        if (_session is not null)
        {
            _session.SessionUpdated -= Session_SessionUpdated;
        }

        base.Dispose();
    }

    /// <summary>
    /// Keeps exactly one mode active. Clearing current mode while history is off turns it back on,
    /// and setting it turns history off. The history handler then sees current mode already on and
    /// does not reset it.
    /// </summary>
    partial void OnIsCurrentFaultModeChanged(bool value)
    {
        if (!value)
        {
            if (!IsHistoryFaultMode)
            {
                IsCurrentFaultMode = true;
            }

            return;
        }

        if (IsHistoryFaultMode)
        {
            IsHistoryFaultMode = false;
        }

        FaultRecords = _currentFaultRecords;
        RefreshFaultRecords();
    }

    /// <summary>
    /// Mirror of the current-mode handler: history can only be turned off by turning current mode
    /// on.
    /// </summary>
    partial void OnIsHistoryFaultModeChanged(bool value)
    {
        if (!value)
        {
            if (!IsCurrentFaultMode)
            {
                IsHistoryFaultMode = true;
            }

            return;
        }

        if (IsCurrentFaultMode)
        {
            IsCurrentFaultMode = false;
        }

        FaultRecords = _historyFaultRecords;
        RefreshFaultRecords();
    }
}

/// <summary>
/// Immutable display row; every property is set once through an initializer. The string properties
/// default to empty, so fields that are not set show blank rather than null.
/// </summary>
public sealed class FaultRecordRowViewModel
{
    public long RawFaultCode { get; init; }

    public string DateTimeText { get; init; } = string.Empty;

    public string FunctionCode { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public string FaultReason { get; init; } = string.Empty;

    public string Solution { get; init; } = string.Empty;

    public string RecordName { get; init; } = string.Empty;

    public string FaultType { get; init; } = string.Empty;

    public string RunningFrequency { get; init; } = string.Empty;

    public string OutputCurrent { get; init; } = string.Empty;

    public string BusVoltage { get; init; } = string.Empty;

    public string InputTerminalState { get; init; } = string.Empty;

    public string OutputTerminalState { get; init; } = string.Empty;

    public string DriveState { get; init; } = string.Empty;

    public string PowerOnTime { get; init; } = string.Empty;

    public string RunningTime { get; init; } = string.Empty;

    public string PositionInfo { get; init; } = string.Empty;
}
