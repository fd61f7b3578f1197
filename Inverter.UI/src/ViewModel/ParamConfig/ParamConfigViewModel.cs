/*
 * Backs a parameter-editing document bound to one device session. It resolves the session from a
 * navigation request, builds the group list, creates row view models for the selected group and
 * shows them through a filtered collection view. User edits reach the session through StageValue:
 * online they become pending values, offline they become actual values at once. The write commands
 * push pending values to the device, read back the written parameters and any that depend on them,
 * compare the results and save modification records into the project. The refresh commands read
 * parameters behind a progress dialog while background monitoring is paused. A suppression counter
 * stops the session's SessionUpdated events from rebuilding rows while this view model's own reads
 * and writes are running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Projects;
using Inverter.UI.Navigation;
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Services.Dialogs;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.Dialogs;
using Inverter.UI.ViewModel.RecipeExport;
using Microsoft.Win32;

namespace Inverter.UI.ViewModel.ParamConfig
{
    public partial class ParamConfigViewModel : DockDocumentViewModel
    {
        /// <summary>
        /// Gives access to Sessions, for resolving and tracking the current device, and to
        /// Projects, which stores attention codes, modification records and frequent-modification
        /// counts and performs the auto-save.
        /// </summary>
        private readonly InverterApplicationHost _applicationHost;
        /// <summary>
        /// Pauses background monitoring during device reads and writes. The returned lease is held
        /// by a using block, so monitoring stays paused until that block ends.
        /// </summary>
        private readonly MonitoringPauseCoordinatorService _monitoringPauseCoordinatorService;
        /// <summary>
        /// Holds the modified time for each session and parameter. Row creation and row
        /// synchronization read it; it is cleared when pending values are discarded or a
        /// full-device refresh completes.
        /// </summary>
        private readonly ParameterModifiedTimeCache _modifiedTimeCache = new();
        /// <summary>
        /// Set while a view refresh is queued on the dispatcher. ScheduleParameterRowsRefresh uses
        /// it so that repeated calls collapse into one queued refresh.
        /// </summary>
        private bool _isParameterRowsRefreshPending;
        /// <summary>
        /// Nesting counter for suppression. Each BeginSessionRefreshSuppression must be matched by
        /// an EndSessionRefreshSuppression in a finally block; while the counter is above zero,
        /// Session_SessionUpdated ignores events.
        /// </summary>
        private int _sessionRefreshSuppressionDepth;
        /// <summary>
        /// Re-entry guard for ApplyPendingWriteFromEditorAsync. A second editor commit that arrives
        /// while a single-row write is awaiting is dropped.
        /// </summary>
        private bool _isWritingPendingFromEditor;
        /// <summary>
        /// Set while DynamicParameterRangeService adjusts the rows. It stops
        /// ApplyDynamicRangesToCurrentRows from recursing, and it makes StageValue treat values
        /// staged by range clamping as not user-driven.
        /// </summary>
        private bool _isApplyingDynamicRanges;
        /// <summary>
        /// Set while ApplyAttentionCheckState assigns IsChecked on rows, so
        /// ParameterRow_PropertyChanged does not write those programmatic checks back into the
        /// attention list.
        /// </summary>
        private bool _isApplyingAttentionCheckState;
        /// <summary>
        /// Set during ApplyImportedParameters. It makes StageValue skip modification records for
        /// imported values in offline mode.
        /// </summary>
        private bool _isApplyingImportedParameters;
        /// <summary>
        /// True when the page argument resolved to a motor parameter scope. The group list then
        /// holds scope headers instead of catalog groups.
        /// </summary>
        private bool _isMotorParameterScopeMode;
        /// <summary>
        /// True when the page argument carried the manufacturer prefix. Group building and full
        /// refreshes then use Catalog.AllDefinitions instead of Catalog.Definitions.
        /// </summary>
        private bool _isManufacturerParameterMode;
        /// <summary>
        /// Read by CanRefreshParameters, so both manual refresh commands are disabled while one is
        /// running.
        /// </summary>
        private bool _isManualParameterRefreshRunning;
        /// <summary>
        /// The bound session. It is replaced only through BindSession, which also moves the
        /// SessionUpdated subscription to the new session.
        /// </summary>
        private IDeviceSession? _session;
        /// <summary>
        /// Group to select on the next RebuildGroups. ApplyNavigation sets it and every
        /// SelectedGroup change updates it; Sessions_CurrentSessionChanged passes it back in when
        /// the current session changes.
        /// </summary>
        private string? _preferredGroup;
        /// <summary>
        /// Lifetime of the cancellation source used by RefreshSessionParametersAsync. When it
        /// expires, the refresh ends with the timeout status message.
        /// </summary>
        private static readonly TimeSpan ParameterRefreshTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Key passed to the base document, and reused when Sessions_CurrentSessionChanged builds a
        /// new navigation request.
        /// </summary>
        public const string PageKey = "ParamConfig";
        /// <summary>
        /// These four names are not catalog groups. Each one selects a synthetic list: attention
        /// codes, frequently modified codes, modification records, or values that differ from the
        /// default. They are compared case-insensitively by the Is...Group helpers.
        /// </summary>
        public const string AttentionFunctionCodeGroupName = "关注功能码";
        public const string FrequentlyModifiedFunctionCodeGroupName = "常修改功能码";
        public const string ModificationRecordGroupName = "修改记录";
        public const string DefaultValueCompareGroupName = "比较默认值";
        /// <summary>
        /// Marks a manufacturer-mode page argument. Everything after the prefix is the group name;
        /// see CreateManufacturerPageArgument and TryParseManufacturerPageArgument.
        /// </summary>
        private const string ManufacturerPageArgumentPrefix = "__manufacturer__:";
        /// <summary>
        /// Writing one of the values in ParameterInitializationRefreshCommands to this key sends
        /// the post-write path to a full factory-reset refresh instead of a targeted readback.
        /// </summary>
        private const string ParameterInitializationKey = "P8-02";
        /// <summary>
        /// Values of ParameterInitializationKey that count as an initialization command. Other
        /// values written to that key are treated as ordinary writes.
        /// </summary>
        private static readonly HashSet<long> ParameterInitializationRefreshCommands = [1L, 3L, 5L];
        /// <summary>
        /// Title for the write-failure message box, built from a character array.
        /// </summary>
        private static readonly string ParameterWriteFailureTitle = new([
            '\u53c2', '\u6570', '\u5199', '\u5165', '\u5931', '\u8d25']);

        /// <summary>
        /// Callers pass an exception message, a device error message, or a bare parameter key. A
        /// blank message shows no box at all.
        /// </summary>
        private static void ShowParameterWriteFailure(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                AppMessageBox.ShowInfo(message, ParameterWriteFailureTitle, null);
            }
        }

        /// <summary>
        /// Builds the label of the communication-log scope for a post-write readback. A fixed
        /// segment holds the written key range, an optional segment holds the range-dependent keys,
        /// and a P0-11 segment holds the decimal read-back keys. Every range is formatted by
        /// FormatParameterRange.
        /// </summary>
        private static string BuildPostWriteReadBackLogSource(
            IEnumerable<ParameterDefinition> writtenDefinitions,
            IEnumerable<ParameterDefinition> relatedDefinitions,
            IEnumerable<ParameterDefinition> decimalRefreshDefinitions)
        {
            var writtenKeys = FormatParameterRange(writtenDefinitions);
            var source = string.Concat(
                new string(['\u5199', '\u5165', '\u53c2', '\u6570', '\u56de', '\u8bfb']),
                '(',
                writtenKeys,
                ')');
            var relatedKeys = FormatParameterRange(relatedDefinitions);
            // The related segment appears only when dynamic range sources pulled in extra
            // definitions that were not already being read.
            if (!string.IsNullOrWhiteSpace(relatedKeys))
            {
                source += ' ' + new string([
                    '\u5199',
                    '\u5165',
                    '\u53c2',
                    '\u6570',
                    '\u5bfc',
                    '\u81f4',
                    '\u5173',
                    '\u8054',
                    '\u56de',
                    '\u8bfb',
                    '\u53c2',
                    '\u6570']) + '(' + relatedKeys + ')';
            }

            var decimalKeys = FormatParameterRange(decimalRefreshDefinitions);
            // Present only when P0-11 was among the written keys, because only then is
            // decimalRefreshDefinitions filled.
            if (!string.IsNullOrWhiteSpace(decimalKeys))
            {
                return source + ' ' + "P0-11修改更新小数相关参数" + '(' + decimalKeys + ')';
            }

            return source;
        }

        /// <summary>
        /// Sorts by address, then by key, and returns only the two ends of the list. For example,
        /// keys at addresses 7, 1 and 3 give "first~last" of the sorted list, such as
        /// "P0-01~P0-07". The keys in between are not listed and need not be contiguous.
        /// </summary>
        private static string FormatParameterRange(IEnumerable<ParameterDefinition> definitions)
        {
            var keys = definitions
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Empty input yields an empty string, which the caller treats as "omit this segment".
            return keys.Length switch
            {
                0 => string.Empty,
                1 => keys[0].Key,
                _ => $"{keys[0].Key}~{keys[^1].Key}",
            };
        }

        /// <summary>
        /// Inverse of TryParseManufacturerPageArgument. Sessions_CurrentSessionChanged uses it to
        /// keep manufacturer mode when it navigates again.
        /// </summary>
        public static string CreateManufacturerPageArgument(string group) =>
            ManufacturerPageArgumentPrefix + group;

        /// <summary>
        /// The prefix match is ordinal and case-sensitive. For example, "__manufacturer__:P9"
        /// yields group "P9" and returns true, while a plain group name returns false with an empty
        /// group.
        /// </summary>
        public static bool TryParseManufacturerPageArgument(string? pageArgument, out string group)
        {
            if (!string.IsNullOrWhiteSpace(pageArgument)
                && pageArgument.StartsWith(ManufacturerPageArgumentPrefix, StringComparison.Ordinal))
            {
                group = pageArgument[ManufacturerPageArgumentPrefix.Length..];
                // If the argument is the prefix followed by blank text, the blank remainder is
                // still assigned to group but the method returns false. ApplyNavigation still uses
                // that result to set manufacturer mode.
                return !string.IsNullOrWhiteSpace(group);
            }

            group = string.Empty;
            return false;
        }

        /// <summary>
        /// Shown in the title through RefreshDocumentTitle, and passed to the export, import and
        /// print dialogs.
        /// </summary>
        [ObservableProperty]
        private string _deviceDisplayName = "未绑定设备";

        [ObservableProperty]
        private string _connectionStateText = "未绑定设备";

        [ObservableProperty]
        private string _pageHint = "请先在左侧工程树中选择一个设备。";

        /// <summary>
        /// RebuildGroups replaces this collection as a whole rather than editing it in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _groups = [];

        /// <summary>
        /// Setting it runs OnSelectedGroupChanged, which force-rebuilds the rows. RebuildGroups
        /// depends on this and rebuilds directly only when the value does not change.
        /// </summary>
        [ObservableProperty]
        private string? _selectedGroup;

        /// <summary>
        /// Replaced rather than mutated on every rebuild. Row PropertyChanged handlers must be
        /// detached from the old collection first, or discarded rows would keep calling back.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ParameterRowViewModel> _parameterRows = [];

        /// <summary>
        /// Derived from PendingWriteCount in UpdatePendingState; nothing else sets it except
        /// ResetToEmptyState.
        /// </summary>
        [ObservableProperty]
        private bool _hasPendingChanges;

        /// <summary>
        /// Count of entries in the session's pending values. After an offline edit it is normally
        /// zero, because offline edits become actual values.
        /// </summary>
        [ObservableProperty]
        private int _pendingWriteCount;

        /// <summary>
        /// Default collection view of ParameterRows with FilterParameterRow attached.
        /// ResetParameterRowsView recreates it whenever ParameterRows is replaced.
        /// </summary>
        [ObservableProperty]
        private ICollectionView? _parameterRowsView;

        /// <summary>
        /// Seeds the search dialog. Changing it does not filter the rows in this view.
        /// </summary>
        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// Filter flag. A change schedules a view refresh, and while it is set, IsDirty changes on
        /// rows also schedule refreshes.
        /// </summary>
        [ObservableProperty]
        private bool _onlyShowModifiedRows;

        /// <summary>
        /// Filter flag that works like OnlyShowModifiedRows, but tests IsDifferentFromDefault
        /// instead.
        /// </summary>
        [ObservableProperty]
        private bool _onlyShowDifferentFromDefault;

        /// <summary>
        /// This flag and IsWriteImmediatelyMode are kept mutually exclusive by their change
        /// handlers, though both may be false.
        /// </summary>
        [ObservableProperty]
        private bool _isWriteOnEnterMode = true;

        [ObservableProperty]
        private bool _isWriteImmediatelyMode;

        /// <summary>
        /// The title is composed from the request before any session is resolved. The
        /// CurrentSessionChanged subscription made here is removed in Dispose.
        /// </summary>
        public ParamConfigViewModel(
            InverterApplicationHost applicationHost,
            MonitoringPauseCoordinatorService monitoringPauseCoordinatorService,
            DocumentNavigationRequest request)
            : base(
                PageKey,
                ComposeTitle(request.DeviceName, request.PageArgument),
                request.ResolveRegion(DockDocumentRegion.Center),
                true)
        {
            _applicationHost = applicationHost;
            _monitoringPauseCoordinatorService = monitoringPauseCoordinatorService;
            _applicationHost.Sessions.CurrentSessionChanged += Sessions_CurrentSessionChanged;
            ApplyNavigation(request);
        }

        /// <summary>
        /// Computed from SelectedGroup, so it raises no change notification of its own.
        /// OnSelectedGroupChanged, BindSession and ResetToEmptyState raise it by hand.
        /// </summary>
        public bool IsFrequentlyModifiedFunctionCodeMode => IsFrequentlyModifiedFunctionCodeGroup(SelectedGroup);

        public bool IsAttentionFunctionCodeMode => IsAttentionFunctionCodeGroup(SelectedGroup);

        public bool IsModificationRecordMode => IsModificationRecordGroup(SelectedGroup);

        public bool IsDefaultValueCompareMode => IsDefaultValueCompareGroup(SelectedGroup);

        /// <summary>
        /// Covers the default-compare, modification-record and frequently-modified lists. The
        /// attention list is not included.
        /// </summary>
        public bool IsReadOnlyParameterListMode =>
            IsDefaultValueCompareMode || IsModificationRecordMode || IsFrequentlyModifiedFunctionCodeMode;

        /// <summary>
        /// False when no session is bound.
        /// </summary>
        public bool IsOfflineMode => IsOfflineSession(_session);

        /// <summary>
        /// Taken from the request and not from the bound session. It is null or blank when the
        /// request named no session, even if ResolveSession fell back to the current session.
        /// Project lookups here are keyed by this value.
        /// </summary>
        public string? SessionId { get; private set; }

        /// <summary>
        /// Translated each time it is read. OnSelectedGroupChanged and OnLanguageChangedInternal
        /// raise its change notification.
        /// </summary>
        public string ModifiedRecordColumnHeader =>
            T(IsFrequentlyModifiedFunctionCodeMode ? "修改次数" : "修改时间");

        /// <summary>
        /// Resolves the preferred group and session from the request, rebinds, and either resets to
        /// the empty state or rebuilds groups and rows. It may start an automatic full read in the
        /// background.
        /// </summary>
        public override void ApplyNavigation(DocumentNavigationRequest request)
        {
            // Captured before SessionId is overwritten, so ShouldAutoRefreshOnOpen can tell
            // whether navigation switched sessions.
            var previousSessionId = SessionId;
            _isManufacturerParameterMode = TryParseManufacturerPageArgument(
                request.PageArgument,
                out var requestedGroup);
            // In manufacturer mode the scope key is the group after the prefix; otherwise the raw
            // page argument is the key.
            var requestedScopeKey = _isManufacturerParameterMode
                ? requestedGroup
                : request.PageArgument;
            // Checks run in this order: motor scope, then each synthetic group name, then any
            // non-blank key used as a literal group name. A blank key leaves no preference, so
            // RebuildGroups falls back to the current or first group.
            if (MotorParameterGroupScopeCatalog.TryResolveScope(requestedScopeKey, out var motorParameterScope))
            {
                _isMotorParameterScopeMode = true;
                _preferredGroup = motorParameterScope.Header;
            }
            else if (IsAttentionFunctionCodeGroup(requestedScopeKey))
            {
                _isMotorParameterScopeMode = false;
                _preferredGroup = AttentionFunctionCodeGroupName;
            }
            else if (IsFrequentlyModifiedFunctionCodeGroup(requestedScopeKey))
            {
                _isMotorParameterScopeMode = false;
                _preferredGroup = FrequentlyModifiedFunctionCodeGroupName;
            }
            else if (IsModificationRecordGroup(requestedScopeKey))
            {
                _isMotorParameterScopeMode = false;
                _preferredGroup = ModificationRecordGroupName;
            }
            else if (IsDefaultValueCompareGroup(requestedScopeKey))
            {
                _isMotorParameterScopeMode = false;
                _preferredGroup = DefaultValueCompareGroupName;
            }
            else if (!string.IsNullOrWhiteSpace(requestedScopeKey))
            {
                _isMotorParameterScopeMode = false;
                _preferredGroup = requestedScopeKey;
            }
            else
            {
                _isMotorParameterScopeMode = false;
                _preferredGroup = null;
            }

            SessionId = request.SessionId;

            // BindSession runs before the null check, so navigating to a missing session still
            // unsubscribes from the previous one.
            var session = ResolveSession(request);
            BindSession(session);
            if (session is null)
            {
                // Skips group building. The document shows an unbound page titled with the
                // requested device name.
                ResetToEmptyState(request.DeviceName);
                return;
            }

            RefreshDocumentTitle();
            DeviceDisplayName = session.DisplayName;
            ConnectionStateText = BuildConnectionStateText(session);
            // _preferredGroup may not exist in the new group list. RebuildGroups then falls back
            // to the current selection or the first group.
            RebuildGroups(_preferredGroup);
            UpdatePendingState();
            UpdatePageHint();

            // Runs in the background without being awaited. RefreshAllParametersWhenPageOpensAsync
            // catches its own exceptions and checks that the session id is still current before
            // touching the UI.
            if (ShouldAutoRefreshOnOpen(previousSessionId, SessionId, session))
            {
                _ = RefreshAllParametersWhenPageOpensAsync(session, SessionId);
            }
        }

        /// <summary>
        /// Matching is case-insensitive. A document whose request had no session id matches no
        /// session, even when it shows the current session.
        /// </summary>
        public override bool BelongsToSession(string sessionId)
        {
            return !string.IsNullOrWhiteSpace(SessionId)
                && string.Equals(SessionId, sessionId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ignores renames of other sessions. The title is rebuilt from the new name and the
        /// selected group.
        /// </summary>
        public override void RefreshSessionDisplayName(SessionDisplayNameChangedEventArgs e)
        {
            if (!BelongsToSession(e.SessionId))
            {
                return;
            }

            DeviceDisplayName = e.DisplayName;
            RefreshDocumentTitle();
        }

        [RelayCommand]
        private async Task RefreshParametersAsync()
        {
            await RefreshAllParametersAsync();
        }

        [RelayCommand]
        private async Task WritePendingAsync()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可写入的设备";
                return;
            }

            var session = _session;
            // Offline, StageValue has already applied edits as actual values, so nothing is sent.
            // The project is auto-saved and the rows are resynchronized.
            if (IsOfflineSession(session))
            {
                StatusMessage = "离线模式下不执行写入，参数修改只保留在当前离线参数中";
                AutoSaveProjectSnapshot("离线参数修改");
                RefreshFromBoundSession();
                return;
            }

            if (session.Runtime.PendingValues.Count == 0)
            {
                StatusMessage = "当前没有待写参数";
                return;
            }

            try
            {
                IsBusy = true;
                // Keeps the SessionUpdated events raised by the write and readback from rebuilding
                // rows halfway through. The matching End call is in finally.
                BeginSessionRefreshSuppression();
                // Snapshot of the pending values with one entry per key (case-insensitive),
                // keeping the last value. For example, ("p0-01",5) and ("P0-01",7) give
                // {"p0-01":7}. The snapshot is used for verification and records after the session
                // has written its own pending set.
                var pendingWriteValues = session.Runtime.PendingValues
                    .GroupBy(
                        value => value.Key,
                        StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last().Value,
                        StringComparer.OrdinalIgnoreCase);
                // Taken before the write so modification records can show the previous value. A
                // key with no actual value is recorded as 0.
                var oldValues = CaptureActualValues(session, pendingWriteValues.Keys);
                await session.WritePendingAsync();
                // Runs before the readback, so rows showing P0-11 already reflect the write when
                // decimal-dependent parameters are re-read.
                RefreshDecimalPointSelectorAfterWrite(session, pendingWriteValues.Keys);
                var postWriteMismatches = await RefreshPostWriteParametersAsync(session, pendingWriteValues, oldValues);
                // Keys that came back different are left out, so only values confirmed on the
                // device are recorded.
                SaveSuccessfulOnlineModificationRecords(session, pendingWriteValues, oldValues, postWriteMismatches);

                // The user may have switched sessions while the awaits ran. The UI, status and
                // auto-save are updated only if this session is still bound.
                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    StatusMessage = BuildBatchWriteStatusMessage(session, postWriteMismatches, pendingWriteValues);
                    AutoSaveProjectSnapshot("参数写入");
                }
            }
            catch (Exception ex)
            {
                // A failure on a session that is no longer bound is dropped silently. The finally
                // block still releases suppression and IsBusy.
                if (IsCurrentBoundSession(session))
                {
                    ShowParameterWriteFailure(ex.Message);
                    RefreshFromBoundSession();
                    StatusMessage = $"写入参数失败: {ex.Message}";
                }
            }
            finally
            {
                EndSessionRefreshSuppression();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Writes one row's pending value, after an editor commit in write-on-enter or immediate
        /// mode. It returns silently when offline, when there is no row, when busy or re-entered,
        /// or when the row has no pending value.
        /// </summary>
        public async Task ApplyPendingWriteFromEditorAsync(ParameterRowViewModel? row)
        {
            if (_session is null)
            {
                return;
            }

            var session = _session;
            if (IsOfflineSession(session))
            {
                return;
            }

            if (row is null
                || _isWritingPendingFromEditor
                || IsBusy
                || !session.Runtime.TryGetPendingValue(row.Key, out var pendingValue))
            {
                return;
            }

            // The failure box shows only the key, and the detailed reason goes to the status bar.
            if (!session.Catalog.TryGetDefinition(row.Key, out var definition) || definition is null)
            {
                ShowParameterWriteFailure(row.Key);
                StatusMessage = $"参数 {row.Key} 缺少定义，无法写入";
                return;
            }

            _isWritingPendingFromEditor = true;
            try
            {
                IsBusy = true;
                BeginSessionRefreshSuppression();
                // Old value for the single key. It goes into the modification record and sets the
                // previous decimal mode if the key is P0-11.
                var oldValues = CaptureActualValues(session, [row.Key]);
                var results = await session.WriteParametersAsync(
                    [new ParameterWriteRequest(definition, pendingValue)]);
                // An empty result list gives null, which is treated as failure by both checks
                // below.
                var result = results.FirstOrDefault();
                if (result?.Success != true && IsCurrentBoundSession(session))
                {
                    ShowParameterWriteFailure(result?.ErrorMessage ?? row.Key);
                }

                PostWriteVerificationMismatch[] postWriteMismatches = [];
                // Readback and record saving happen only on a confirmed success. On failure,
                // postWriteMismatches stays empty.
                if (result?.Success == true)
                {
                    RefreshDecimalPointSelectorAfterWrite(session, [row.Key]);
                    var mismatches = await RefreshPostWriteParametersAsync(
                        session,
                        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
                        {
                            [row.Key] = pendingValue,
                        },
                        oldValues);
                    postWriteMismatches = [.. mismatches];
                    SaveSuccessfulOnlineModificationRecords(
                        session,
                        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
                        {
                            [row.Key] = pendingValue,
                        },
                        oldValues,
                        postWriteMismatches);
                }

                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    StatusMessage = result?.Success == true
                        ? BuildSingleWriteStatusMessage(session, row.Key, postWriteMismatches, pendingValue)
                        : $"{row.Key} 下载失败: {result?.ErrorMessage ?? "未知错误"}";
                    // Runs after both success and failure, so the project is saved whenever the
                    // session is still bound.
                    AutoSaveProjectSnapshot("参数写入");
                }
            }
            catch (Exception ex)
            {
                if (IsCurrentBoundSession(session))
                {
                    ShowParameterWriteFailure(ex.Message);
                    RefreshFromBoundSession();
                    StatusMessage = $"{row.Key} 下载失败: {ex.Message}";
                }
            }
            finally
            {
                EndSessionRefreshSuppression();
                IsBusy = false;
                // Cleared last, after IsBusy, so another editor commit cannot start before the
                // busy state is released.
                _isWritingPendingFromEditor = false;
            }
        }

        [RelayCommand]
        private void DiscardPending()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可放弃的设备修改";
                return;
            }

            _session.Runtime.DiscardPending();
            _modifiedTimeCache.ClearSession(_session, SessionId);
            RefreshCurrentGroupRows(SelectedGroup);
            StatusMessage = $"已放弃 {_session.DisplayName} 的未写入修改";
        }

        [RelayCommand]
        private void ClearModificationRecords()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可清除修改记录的设备";
                return;
            }

            if (!_applicationHost.Projects.TryClearParameterModificationRecords(_session.SessionId, out var errorMessage))
            {
                StatusMessage = $"清除修改记录失败：{errorMessage}";
                return;
            }

            RefreshCurrentGroupRows(SelectedGroup, forceRebuild: true);
            StatusMessage = $"已清除 {_session.DisplayName} 的修改记录";
        }

        [RelayCommand]
        private Task BatchDownloadAsync()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可批量下载的设备";
                return Task.CompletedTask;
            }

            BatchDownloadDialogService.ShowDialog(_applicationHost, _session);
            return Task.CompletedTask;
        }

        [RelayCommand(CanExecute = nameof(CanRefreshParameters))]
        private Task RefreshCurrentGroupAsync()
        {
            return RefreshSelectedGroupParametersAsync();
        }

        [RelayCommand(CanExecute = nameof(CanRefreshParameters))]
        private Task RefreshAllGroupsAsync()
        {
            return RefreshAllParametersAsync("已刷新全部功能码");
        }

        /// <summary>
        /// Also enables both refresh commands once SetManualParameterRefreshRunning(false) has
        /// posted its notification.
        /// </summary>
        private bool CanRefreshParameters() => !_isManualParameterRefreshRunning;

        /// <summary>
        /// Disabling the commands takes effect at once. Re-enabling is posted at ContextIdle, so it
        /// runs after the dispatcher work queued at higher priority. With no dispatcher, or during
        /// shutdown, the notification is raised directly.
        /// </summary>
        private void SetManualParameterRefreshRunning(bool isRunning)
        {
            if (_isManualParameterRefreshRunning == isRunning)
            {
                return;
            }

            _isManualParameterRefreshRunning = isRunning;
            if (isRunning)
            {
                NotifyRefreshCommandsCanExecuteChanged();
                return;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
            {
                NotifyRefreshCommandsCanExecuteChanged();
                return;
            }

            dispatcher.BeginInvoke(
                new Action(NotifyRefreshCommandsCanExecuteChanged),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void NotifyRefreshCommandsCanExecuteChanged()
        {
            RefreshCurrentGroupCommand.NotifyCanExecuteChanged();
            RefreshAllGroupsCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand]
        private async Task ExportParametersAsync()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可导出参数的设备";
                return;
            }

            var session = _session;
            if (!IsOfflineSession(session))
            {
                var loaded = await RefreshSessionParametersAsync(
                    session,
                    session.Catalog.Definitions,
                    "已读取全部功能码，准备导出");
                if (!loaded)
                {
                    return;
                }
            }

            // BuildExportGroupSnapshots is passed as a callback, so the checked rows are read when
            // the dialog asks for data rather than now. A null count means the dialog was
            // cancelled.
            var exportedCount = ParamExportDialogService.ShowDialog(
                DeviceDisplayName,
                ParameterExportNameHelper.BuildAllGroupsFileName(DeviceDisplayName),
                BuildExportGroupSnapshots);
            if (exportedCount is null)
            {
                return;
            }

            StatusMessage = exportedCount.Value > 0
                ? $"已导出 {exportedCount.Value} 条参数"
                : "当前没有导出任何参数";
        }

        [RelayCommand]
        private async Task ImportParametersAsync()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可导入参数的设备";
                return;
            }

            var session = _session;
            var dialog = new OpenFileDialog
            {
                Title = UiLanguageService.Instance.Translate("导入参数"),
                Filter = UiLanguageService.Instance.TranslateFileDialogFilter(
                    "CSV 文件 (*.csv)|*.csv|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*"),
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var groups = ParameterImportSnapshotBuilder.Build(session, dialog.FileName);
            if (groups.Count == 0)
            {
                StatusMessage = "参数文件里没有可导入的有效记录";
                return;
            }

            // Assigned only if the dialog invokes the callback; otherwise it stays empty.
            IReadOnlyList<ParamImportSelection> importedSelections = Array.Empty<ParamImportSelection>();
            var importedCount = ParamImportDialogService.ShowDialog(
                DeviceDisplayName,
                Path.GetFileName(dialog.FileName),
                groups,
                selections =>
                {
                    importedSelections = selections;
                    // Staging runs inside the dialog callback, before ShowDialog returns, so the
                    // rows already hold the imported values by the time the count is returned.
                    ApplyImportedParameters(selections);
                });
            if (importedCount is null)
            {
                return;
            }

            RefreshCurrentGroupRows(SelectedGroup);
            // Writes follow only for an online session with a positive count. Offline, StageValue
            // has already applied the values as actual values.
            if (importedCount.Value > 0 && !IsOfflineSession(session))
            {
                StatusMessage = $"已导入 {importedCount.Value} 条参数，正在写入驱动器...";
                await WriteImportedParametersAsync(session, importedSelections);
                return;
            }

            StatusMessage = importedCount.Value > 0
                ? $"已导入 {importedCount.Value} 条参数"
                : "参数文件里没有可导入的有效记录";
        }

        /// <summary>
        /// Writes the chosen import values in one batch under a monitoring pause, reads back the
        /// successful ones, saves records, and shows a result dialog with one row per request.
        /// </summary>
        private async Task WriteImportedParametersAsync(
            IDeviceSession session,
            IReadOnlyList<ParamImportSelection> selections)
        {
            // Last value wins for repeated keys, compared case-insensitively, matching how pending
            // values are collapsed in WritePendingAsync.
            var requestedValues = selections
                .GroupBy(selection => selection.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Last().Value,
                    StringComparer.OrdinalIgnoreCase);
            var requests = new List<ParameterWriteRequest>(requestedValues.Count);
            foreach (var (key, value) in requestedValues)
            {
                // Keys with no catalog definition are dropped without a message. They also leave
                // no entry in the result dialog.
                if (!session.Catalog.TryGetDefinition(key, out var definition) || definition is null)
                {
                    continue;
                }

                requests.Add(new ParameterWriteRequest(definition, value));
            }

            if (requests.Count == 0)
            {
                StatusMessage = "当前没有可写入的导入参数";
                return;
            }

            try
            {
                IsBusy = true;
                BeginSessionRefreshSuppression();
                using (await _monitoringPauseCoordinatorService.PauseAsync())
                {
                    var oldValues = CaptureActualValues(
                        session,
                        requests.Select(request => request.Definition.Key));
                    var results = await session.WriteParametersAsync(requests);
                    // Keeps results that succeeded for requested keys, last result per key. The
                    // value stored is the one in the result, not the one that was requested.
                    var successfulValues = results
                        .Where(result => result.Success && requestedValues.ContainsKey(result.Key))
                        .GroupBy(result => result.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(
                            group => group.Key,
                            group => group.Last().Value,
                            StringComparer.OrdinalIgnoreCase);
                    RefreshDecimalPointSelectorAfterWrite(session, successfulValues.Keys);
                    // Readback and records are skipped when nothing succeeded, so a fully rejected
                    // batch does no extra device traffic.
                    var mismatches = successfulValues.Count == 0
                        ? []
                        : await RefreshPostWriteParametersAsync(session, successfulValues, oldValues);
                    if (successfulValues.Count > 0)
                    {
                        SaveSuccessfulOnlineModificationRecords(session, successfulValues, oldValues, mismatches);
                    }

                    // Returning inside the using block still disposes the monitoring lease and
                    // runs the finally block.
                    if (!IsCurrentBoundSession(session))
                    {
                        return;
                    }

                    RefreshFromBoundSession();
                    AutoSaveProjectSnapshot("参数导入");
                    var allResults = BuildImportedParameterResults(session, requests, results, mismatches);
                    var failedResults = allResults.Where(result => result.IsFailed).ToArray();
                    var writtenCount = allResults.Count(result =>
                        result.Kind == MultiRecipeDownloadParameterResultKind.Written);
                    ShowImportedParameterResultDialog(allResults);
                    // With failures present, the status names the first failed key and its reason;
                    // the full list is in the dialog.
                    StatusMessage = failedResults.Length == 0
                        ? string.Format(T("已导入并写入 {0} 条参数"), writtenCount)
                        : string.Format(
                            T("已写入 {0} 条导入参数，{1} 条失败：{2} {3}"),
                            writtenCount,
                            failedResults.Length,
                            failedResults[0].Key,
                            failedResults[0].DisplayReasonText);
                }
            }
            catch (Exception ex)
            {
                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    // When an exception aborts the batch, every request is reported as failed with
                    // the exception message, including any that may have been written before it
                    // was thrown.
                    var failedResults = requests
                        .Select(request => new SessionParameterWriteResult(
                            request.Definition.Key,
                            request.Value,
                            false,
                            ex.Message))
                        .ToArray();
                    ShowImportedParameterResultDialog(BuildImportedParameterResults(
                        session,
                        requests,
                        failedResults,
                        []));
                    StatusMessage = string.Format(T("导入参数写入失败: {0}"), ex.Message);
                }
            }
            finally
            {
                EndSessionRefreshSuppression();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds one result per request, in request order. A readback mismatch gives a failure
        /// showing the read value; a missing device result gives a failure; an unsuccessful result
        /// gives a failure with its error text or a fixed fallback. Anything else is reported as
        /// written.
        /// </summary>
        private static IReadOnlyList<MultiRecipeDownloadParameterResult> BuildImportedParameterResults(
            IDeviceSession session,
            IReadOnlyCollection<ParameterWriteRequest> requests,
            IReadOnlyCollection<SessionParameterWriteResult> writeResults,
            IReadOnlyList<PostWriteVerificationMismatch> mismatches)
        {
            // When a key is repeated, the last write result and the last mismatch for that key are
            // the ones used.
            var resultMap = writeResults
                .GroupBy(result => result.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Last(),
                    StringComparer.OrdinalIgnoreCase);
            var mismatchMap = mismatches
                .GroupBy(mismatch => mismatch.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Last(),
                    StringComparer.OrdinalIgnoreCase);

            return requests.Select(request =>
            {
                var definition = request.Definition;
                // Name and imported value are localized for display; the raw value is not shown.
                var displayName = ParameterLocalizationService.Instance.GetDisplayName(definition);
                var importedValue = ParameterLocalizationService.Instance.GetDisplayValue(definition, request.Value);
                // A mismatch is checked first, so a write the device accepted but read back
                // differently is reported as failed.
                if (mismatchMap.TryGetValue(definition.Key, out var mismatch))
                {
                    var actualValue = ParameterLocalizationService.Instance.GetDisplayValue(
                        definition,
                        mismatch.ActualValue);
                    return new MultiRecipeDownloadParameterResult(
                        session.DisplayName,
                        definition.Key,
                        displayName,
                        importedValue,
                        "\u5199\u5165\u5931\u8d25",
                        $"\u5199\u5165\u540e\u56de\u8bfb\u503c\u4e3a {actualValue}\uff0c\u4e0e\u5bfc\u5165\u503c\u4e0d\u4e00\u81f4\u3002",
                        MultiRecipeDownloadParameterResultKind.Failed);
                }

                if (!resultMap.TryGetValue(definition.Key, out var result))
                {
                    return new MultiRecipeDownloadParameterResult(
                        session.DisplayName,
                        definition.Key,
                        displayName,
                        importedValue,
                        "\u5199\u5165\u5931\u8d25",
                        "\u8bbe\u5907\u672a\u8fd4\u56de\u8be5\u53c2\u6570\u7684\u5199\u5165\u7ed3\u679c\u3002",
                        MultiRecipeDownloadParameterResultKind.Failed);
                }

                if (!result.Success)
                {
                    return new MultiRecipeDownloadParameterResult(
                        session.DisplayName,
                        definition.Key,
                        displayName,
                        importedValue,
                        "\u5199\u5165\u5931\u8d25",
                        result.ErrorMessage ?? "\u8bbe\u5907\u62d2\u7edd\u5199\u5165\u3002",
                        MultiRecipeDownloadParameterResultKind.Failed);
                }

                return new MultiRecipeDownloadParameterResult(
                    session.DisplayName,
                    definition.Key,
                    displayName,
                    importedValue,
                    "\u5199\u5165\u6210\u529f",
                    string.Empty,
                    MultiRecipeDownloadParameterResultKind.Written);
            }).ToArray();
        }

        /// <summary>
        /// Modal. The owner is the first active and visible window, falling back to the main
        /// window, and the dialog is centred on it.
        /// </summary>
        private static void ShowImportedParameterResultDialog(
            IReadOnlyList<MultiRecipeDownloadParameterResult> parameterResults)
        {
            var dialog = new View.RecipeExport.MultiRecipeDownloadResultDialog(
                new ViewModel.RecipeExport.MultiRecipeDownloadResultDialogViewModel(
                    parameterResults,
                    isFunctionCodeImportResult: true))
            {
                Title = UiLanguageService.Instance.Translate("功能码导入结果"),
                Owner = System.Windows.Application.Current?.Windows
                    .OfType<System.Windows.Window>()
                    .FirstOrDefault(window => window.IsActive && window.IsVisible)
                    ?? System.Windows.Application.Current?.MainWindow,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            };
            dialog.ShowDialog();
        }

        [RelayCommand]
        private void PrintParameters()
        {
            var rows = GetToolbarTargetRows().ToList();
            if (rows.Count == 0)
            {
                StatusMessage = "当前没有可打印的参数";
                return;
            }

            var printDialog = new System.Windows.Controls.PrintDialog();
            if (printDialog.ShowDialog() != true)
            {
                return;
            }

            var document = ParameterPrintDocumentBuilder.Build(DeviceDisplayName, SelectedGroup, rows);
            printDialog.PrintDocument(
                ((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator,
                DeviceDisplayName + "-参数表");
            StatusMessage = $"已提交 {rows.Count} 条参数到打印队列";
        }

        [RelayCommand]
        private void OpenParameterCompare()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可比较的设备";
                return;
            }

            ParameterCompareDialogService.ShowDialog(_applicationHost, _session);
        }

        [RelayCommand]
        private void ToggleDisplaySetting()
        {
            OnlyShowModifiedRows = !OnlyShowModifiedRows;
            StatusMessage = OnlyShowModifiedRows
                ? "已开启显示设置，只显示暂存修改过的参数"
                : "已关闭显示设置，恢复显示全部参数";
        }

        [RelayCommand]
        private void CopyParameters()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可拷贝的设备";
                return;
            }

            ParameterCopyDialogService.ShowDialog(_applicationHost, _session);
        }

        [RelayCommand]
        private void SelectVisibleParameters()
        {
            var rows = ParameterRowsView?
                .Cast<object>()
                .OfType<ParameterRowViewModel>()
                .ToList() ?? [];

            foreach (var row in rows)
            {
                row.IsChecked = true;
            }

            StatusMessage = rows.Count == 0
                ? "当前没有可勾选的参数"
                : $"已勾选 {rows.Count} 条参数";
        }

        [RelayCommand]
        private void ClearParameterSelection()
        {
            foreach (var row in ParameterRows)
            {
                row.IsChecked = false;
            }

            StatusMessage = "已取消当前页参数勾选";
        }

        [RelayCommand]
        private void ClearAttentionFunctionCodes()
        {
            if (_session is null)
            {
                StatusMessage = "当前没有可取消关注的设备";
                return;
            }

            if (!IsAttentionFunctionCodeGroup(SelectedGroup))
            {
                return;
            }

            if (!_applicationHost.Projects.TrySetAttentionFunctionCodes(
                    _session.SessionId,
                    [],
                    out var errorMessage))
            {
                StatusMessage = $"关注功能码保存失败：{errorMessage}";
                return;
            }

            foreach (var row in ParameterRows)
            {
                if (row.IsChecked)
                {
                    row.IsChecked = false;
                }
            }

            RefreshCurrentGroupRows(SelectedGroup, forceRebuild: true);
            StatusMessage = "已取消全部关注功能码";
        }

        /// <summary>
        /// Enabled only for a row in the attention list that is not already first.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanMoveAttentionFunctionCodeUp))]
        private void MoveAttentionFunctionCodeUp(ParameterRowViewModel? row)
        {
            MoveAttentionFunctionCode(row, moveUp: true);
        }

        /// <summary>
        /// Enabled only for a row in the attention list that is not already last.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanMoveAttentionFunctionCodeDown))]
        private void MoveAttentionFunctionCodeDown(ParameterRowViewModel? row)
        {
            MoveAttentionFunctionCode(row, moveUp: false);
        }

        [RelayCommand]
        private void ShowParameterHelp(ParameterRowViewModel? row)
        {
            if (row is null)
            {
                StatusMessage = "当前没有可查看帮助的参数";
                return;
            }

            StatusMessage = string.IsNullOrWhiteSpace(row.Comment)
                ? $"{row.Key} 暂无帮助说明"
                : $"{row.Key} - {row.Comment}";
        }

        /// <summary>
        /// An explicit session id is looked up directly. A blank id falls back to whatever session
        /// is current, which may be null.
        /// </summary>
        private IDeviceSession? ResolveSession(DocumentNavigationRequest request)
        {
            return !string.IsNullOrWhiteSpace(request.SessionId)
                ? _applicationHost.Sessions.GetSession(request.SessionId!)
                : _applicationHost.Sessions.CurrentSession;
        }

        /// <summary>
        /// Fills Groups from one of three sources, may add one synthetic list at the front, and
        /// selects a group. The selection triggers the row rebuild.
        /// </summary>
        private void RebuildGroups(string? preferredGroup)
        {
            if (_session is null)
            {
                Groups = [];
                SelectedGroup = null;
                return;
            }

            // Motor mode lists the scope headers that have at least one definition. Manufacturer
            // mode lists function groups from AllDefinitions, ordered by each group's lowest
            // address and then by name. Otherwise Catalog.Groups is used as it is.
            var groups = _isMotorParameterScopeMode
                ? MotorParameterGroupScopeCatalog.GetScopes()
                    .Where(scope => MotorParameterGroupScopeCatalog.HasAnyDefinition(_session.Catalog, scope))
                    .Select(scope => scope.Header)
                    .ToList()
                : _isManufacturerParameterMode
                ? _session.Catalog.AllDefinitions
                    .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                    .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(group => group.Min(definition => definition.Address))
                    .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Key)
                    .ToList()
                : _session.Catalog.Groups.ToList();
            // At most one synthetic list is added, and only the one that is preferred; none is
            // added in motor mode. Selecting another group keeps it only until the next rebuild.
            if (!_isMotorParameterScopeMode && IsAttentionFunctionCodeGroup(preferredGroup))
            {
                groups.Insert(0, AttentionFunctionCodeGroupName);
            }
            else if (!_isMotorParameterScopeMode && IsFrequentlyModifiedFunctionCodeGroup(preferredGroup))
            {
                groups.Insert(0, FrequentlyModifiedFunctionCodeGroupName);
            }
            else if (!_isMotorParameterScopeMode && IsModificationRecordGroup(preferredGroup))
            {
                groups.Insert(0, ModificationRecordGroupName);
            }
            else if (!_isMotorParameterScopeMode && IsDefaultValueCompareGroup(preferredGroup))
            {
                groups.Insert(0, DefaultValueCompareGroupName);
            }

            Groups = new ObservableCollection<string>(groups);

            // Selection precedence is: the preferred group, then the current selection if it is
            // still present, then the first group. It is null when the list is empty.
            var groupToSelect = groups
                .FirstOrDefault(group => string.Equals(group, preferredGroup, StringComparison.OrdinalIgnoreCase))
                ?? groups.FirstOrDefault(group => string.Equals(group, SelectedGroup, StringComparison.OrdinalIgnoreCase))
                ?? groups.FirstOrDefault();

            // Setting an equal value would not run OnSelectedGroupChanged, so the unchanged case
            // force-rebuilds the rows directly.
            if (!string.Equals(SelectedGroup, groupToSelect, StringComparison.OrdinalIgnoreCase))
            {
                SelectedGroup = groupToSelect;
            }
            else
            {
                RefreshCurrentGroupRows(groupToSelect, forceRebuild: true);
            }
        }

        /// <summary>
        /// Clears the rows when there is no session or group. Otherwise it first lets the binder
        /// update the existing rows in place, unless a rebuild is forced, and falls back to
        /// creating new rows.
        /// </summary>
        private void RefreshCurrentGroupRows(string? group, bool forceRebuild = false)
        {
            if (_session is null || string.IsNullOrWhiteSpace(group))
            {
                // Handlers are detached before the collection is dropped, so old rows stop calling
                // back into this view model.
                DetachParameterRowHandlers(ParameterRows);
                ParameterRows = [];
                ResetParameterRowsView();
                UpdatePendingState();
                UpdatePageHint();
                return;
            }

            // Resolves the same way as GetDefinitionsForDisplayGroup, so synthetic lists and motor
            // scopes are handled here too.
            var definitions = GetDefinitionsForDisplayGroup(_session, group).ToList();
            if (!forceRebuild
                && ParameterRowRuntimeBinder.TrySynchronizeExistingRows(
                    _session,
                    SessionId,
                    _modifiedTimeCache,
                    ParameterRows,
                    definitions,
                    GetFrequentModificationCount))
            {
                // Even when rows are reused, ranges, decimal units and record texts are applied
                // again, since the values behind them may have changed.
                ApplyDynamicRangesToCurrentRows(_session, IsOfflineSession(_session));
                ApplyDecimalPointUnitsToCurrentRows(_session);
                ApplyModifiedRecordModeToRows();
                UpdatePendingState();
                UpdatePageHint();
                // Updated values can change which rows pass the filter, so the view is refreshed
                // afterwards.
                ScheduleParameterRowsRefresh();
                return;
            }

            RebuildRows(definitions);
        }

        /// <summary>
        /// Creates fresh rows with StageValue as their edit callback, then applies attention
        /// checks, ranges, decimal units and record texts, and replaces the view.
        /// </summary>
        private void RebuildRows(IReadOnlyList<ParameterDefinition> definitions)
        {
            DetachParameterRowHandlers(ParameterRows);
            if (_session is null)
            {
                return;
            }

            var rows = ParameterRowRuntimeBinder.CreateRows(
                _session,
                SessionId,
                _modifiedTimeCache,
                definitions,
                StageValue,
                GetFrequentModificationCount);
            // Runs before AttachParameterRowHandlers, so the initial IsChecked values cannot reach
            // UpdateAttentionFunctionCode.
            ApplyAttentionCheckState(rows);

            ParameterRows = new ObservableCollection<ParameterRowViewModel>(rows);
            AttachParameterRowHandlers(rows);
            ApplyDynamicRangesToCurrentRows(_session, IsOfflineSession(_session));
            ApplyDecimalPointUnitsToCurrentRows(_session);
            ApplyModifiedRecordModeToRows();
            ResetParameterRowsView();
            UpdatePendingState();
            UpdatePageHint();
        }

        private void AutoSaveProjectSnapshot(string operationName)
        {
            if (!_applicationHost.Projects.TryAutoSave(out _, out var errorMessage))
            {
                StatusMessage = $"{operationName}后自动保存工程失败：{errorMessage}";
            }
        }

        private void ApplyDecimalPointUnitsToCurrentRows(IDeviceSession session)
        {
            var decimalPointUnitMode = ResolveDecimalPointUnitMode(session);
            foreach (var row in ParameterRows)
            {
                row.ApplyDecimalPointUnitMode(decimalPointUnitMode);
            }
        }

        /// <summary>
        /// Resynchronizes the rows showing P0-11 when it was among the written keys and the session
        /// is still bound. The key match ignores case.
        /// </summary>
        private void RefreshDecimalPointSelectorAfterWrite(
            IDeviceSession session,
            IEnumerable<string> writtenParameterKeys)
        {
            if (!IsCurrentBoundSession(session)
                || !writtenParameterKeys.Contains("P0-11", StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            SynchronizeRowsForParameter("P0-11");
            UpdatePendingState();
            UpdatePageHint();
        }

        /// <summary>
        /// Uses the actual P0-11 value, or its default when none has been read. Only 1 or 2 is
        /// passed on; for example, 0 or 3 gives null.
        /// </summary>
        private static int? ResolveDecimalPointUnitMode(IDeviceSession session)
        {
            if (!session.Catalog.TryGetDefinition("P0-11", out var definition) || definition is null)
            {
                return null;
            }

            var value = session.Runtime.TryGetActualValue("P0-11", out var actualValue)
                ? actualValue
                : definition.DefaultValue;
            return value is >= 1
                and <= 2
                ? (int)value
                : null;
        }

        /// <summary>
        /// The flag prevents re-entry if applying ranges stages values that lead back here.
        /// clampOutOfRange is true for offline sessions in the callers here.
        /// </summary>
        private void ApplyDynamicRangesToCurrentRows(IDeviceSession session, bool clampOutOfRange)
        {
            if (_isApplyingDynamicRanges)
            {
                return;
            }

            try
            {
                _isApplyingDynamicRanges = true;
                DynamicParameterRangeService.ApplyToRows(session, ParameterRows, clampOutOfRange);
            }
            finally
            {
                _isApplyingDynamicRanges = false;
            }
        }

        /// <summary>
        /// Reads back the written parameters and those that depend on them, clears their pending
        /// values, and returns requested-versus-actual differences. Offline sessions and empty
        /// input return no mismatches without touching the device.
        /// </summary>
        private async Task<IReadOnlyList<PostWriteVerificationMismatch>> RefreshPostWriteParametersAsync(
            IDeviceSession session,
            IReadOnlyDictionary<string, long> writtenParameterValues,
            IReadOnlyDictionary<string, long>? previousParameterValues = null)
        {
            if (IsOfflineSession(session) || writtenParameterValues.Count == 0)
            {
                return [];
            }

            // An initialization command replaces the targeted readback with the factory-reset
            // refresh dialog. In the mismatch check, the command key itself is skipped, because
            // its value is not expected to read back unchanged.
            if (ContainsParameterInitializationRefreshCommand(writtenParameterValues))
            {
                using (CommunicationLogService.BeginScope("P8-02 parameter initialization refresh"))
                {
                    await ParameterReadProgressDialogService.ShowFactoryResetRefreshAsync(
                        session,
                        $"正在刷新 {session.DisplayName} 的参数");
                }

                // Pending values for the written keys are dropped after the readback, so rows show
                // the device values.
                session.Runtime.DiscardPending(writtenParameterValues.Keys);
                return BuildPostWriteMismatches(
                    session,
                    writtenParameterValues,
                    skipParameterInitializationCommand: true,
                    previousParameterValues);
            }

            var refreshDefinitions = new List<ParameterDefinition>();
            var writtenDefinitions = new List<ParameterDefinition>();
            var sourceAffectedDefinitions = new List<ParameterDefinition>();
            var decimalRefreshDefinitions = new List<ParameterDefinition>();
            // A single case-insensitive set is shared by all three lists, so each definition is
            // read once even when it is both written and range-affected.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in writtenParameterValues.Keys)
            {
                if (session.Catalog.TryGetDefinition(key, out var definition)
                    && definition is not null
                    && visited.Add(definition.Key))
                {
                    refreshDefinitions.Add(definition);
                    writtenDefinitions.Add(definition);
                }

                // Tested with the raw written key, so a range source is expanded even if its own
                // definition is missing from the catalog.
                if (!DynamicParameterRangeService.IsRangeSource(key))
                {
                    continue;
                }

                foreach (var affectedDefinition in DynamicParameterRangeService.GetAffectedDefinitions(
                             session.Catalog,
                             key,
                             true))
                {
                    if (!visited.Add(affectedDefinition.Key))
                    {
                        continue;
                    }

                    refreshDefinitions.Add(affectedDefinition);
                    sourceAffectedDefinitions.Add(affectedDefinition);
                }
            }

            // The match is case-sensitive here, while RefreshDecimalPointSelectorAfterWrite
            // matches P0-11 ignoring case.
            if (writtenParameterValues.ContainsKey("P0-11"))
            {
                AddFrequencyDecimalPointRefreshDefinitions(
                    session,
                    refreshDefinitions,
                    decimalRefreshDefinitions,
                    visited);
            }

            if (refreshDefinitions.Count == 0)
            {
                return [];
            }

            using (CommunicationLogService.BeginScope(BuildPostWriteReadBackLogSource(writtenDefinitions, sourceAffectedDefinitions, decimalRefreshDefinitions)))
            {
                // Read in address order, with key as the tie-breaker, whichever refresh call is
                // used.
                var orderedDefinitions = refreshDefinitions
                    .OrderBy(definition => definition.Address)
                    .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // When P0-11 changed, the definitions are refreshed through
                // RefreshParameterRangesAsync rather than plain RefreshAsync.
                if (decimalRefreshDefinitions.Count > 0)
                {
                    await session.RefreshParameterRangesAsync(orderedDefinitions);
                }
                else
                {
                    await session.RefreshAsync(orderedDefinitions);
                }
            }

            session.Runtime.DiscardPending(writtenParameterValues.Keys);
            return BuildPostWriteMismatches(session, writtenParameterValues, false, previousParameterValues);
        }

        /// <summary>
        /// For each written key, records a mismatch unless the device value is missing, equal, or
        /// judged equivalent under the previous and current decimal modes. For example, if 500 is
        /// requested and 499 is read with no equivalence, the result is (key, 500, 499).
        /// </summary>
        private static IReadOnlyList<PostWriteVerificationMismatch> BuildPostWriteMismatches(
            IDeviceSession session,
            IReadOnlyDictionary<string, long> writtenParameterValues,
            bool skipParameterInitializationCommand,
            IReadOnlyDictionary<string, long>? previousParameterValues = null)
        {
            var mismatches = new List<PostWriteVerificationMismatch>();
            // The previous mode comes from the values captured before the write, so it is known
            // only when P0-11 itself was among the captured keys. The current mode comes from the
            // refreshed session.
            var previousDecimalPointMode = TryResolveDecimalPointMode(previousParameterValues);
            var currentDecimalPointMode = TryResolveDecimalPointMode(session);
            foreach (var (key, requestedValue) in writtenParameterValues)
            {
                if (skipParameterInitializationCommand
                    && IsParameterInitializationRefreshCommand(key, requestedValue))
                {
                    continue;
                }

                // A key the device returned no value for is not reported as a mismatch.
                if (!session.Runtime.TryGetActualValue(key, out var actualValue)
                    || actualValue == requestedValue)
                {
                    continue;
                }

                if (session.Catalog.TryGetDefinition(key, out var definition)
                    && definition is not null
                    && FrequencyDecimalPointParameterPolicy.AreRawValuesEquivalent(
                        definition,
                        requestedValue,
                        actualValue,
                        previousDecimalPointMode,
                        currentDecimalPointMode))
                {
                    continue;
                }

                mismatches.Add(new PostWriteVerificationMismatch(key, requestedValue, actualValue));
            }

            return mismatches;
        }

        private static int? TryResolveDecimalPointMode(
            IReadOnlyDictionary<string, long>? parameterValues)
        {
            return parameterValues is not null
                   && parameterValues.TryGetValue("P0-11", out var value)
                ? FrequencyDecimalPointParameterPolicy.ResolveDecimalPointMode(value)
                : null;
        }

        private static int? TryResolveDecimalPointMode(IDeviceSession session)
        {
            return session.Runtime.TryGetActualValue("P0-11", out var value)
                ? FrequencyDecimalPointParameterPolicy.ResolveDecimalPointMode(value)
                : null;
        }

        /// <summary>
        /// Every read-back definition goes into decimalRefreshDefinitions, even one already queued,
        /// so the log label names them all. Only definitions not yet visited are added to the read
        /// list.
        /// </summary>
        private static void AddFrequencyDecimalPointRefreshDefinitions(
            IDeviceSession session,
            List<ParameterDefinition> refreshDefinitions,
            List<ParameterDefinition> decimalRefreshDefinitions,
            ISet<string> visited)
        {
            foreach (var definition in FrequencyDecimalPointParameterPolicy.GetReadBackDefinitions(session.Catalog))
            {
                decimalRefreshDefinitions.Add(definition);
                if (visited.Add(definition.Key))
                {
                    refreshDefinitions.Add(definition);
                }
            }
        }

        private static bool ContainsParameterInitializationRefreshCommand(
            IReadOnlyDictionary<string, long> writtenParameterValues)
        {
            return writtenParameterValues.Any(pair => IsParameterInitializationRefreshCommand(pair.Key, pair.Value));
        }

        /// <summary>
        /// Matches the key ignoring case, but the value must be one of the listed commands exactly.
        /// </summary>
        private static bool IsParameterInitializationRefreshCommand(string parameterKey, long requestedValue)
        {
            return string.Equals(parameterKey, ParameterInitializationKey, StringComparison.OrdinalIgnoreCase)
                   && ParameterInitializationRefreshCommands.Contains(requestedValue);
        }

        /// <summary>
        /// Picks the initialization wording when any written pair is an initialization command. It
        /// then appends the mismatch summary, if any, and the power-cycle hint.
        /// </summary>
        private static string BuildBatchWriteStatusMessage(
            IDeviceSession session,
            IReadOnlyList<PostWriteVerificationMismatch> mismatches,
            IReadOnlyDictionary<string, long> writtenParameterValues)
        {
            var powerCycleHint = BuildPowerCycleEffectHintSuffix(session, writtenParameterValues.Keys);
            if (ContainsParameterInitializationRefreshCommand(writtenParameterValues))
            {
                return mismatches.Count == 0
                    ? $"已下发 {session.DisplayName} 的参数初始化命令，参数已重新刷新{powerCycleHint}"
                    : $"已下发 {session.DisplayName} 的参数初始化命令，参数已重新刷新，{FormatPostWriteMismatchSummary(mismatches)}{powerCycleHint}";
            }

            return mismatches.Count == 0
                ? $"已写入 {session.DisplayName} 的参数{powerCycleHint}"
                : $"已写入 {session.DisplayName} 的参数，{FormatPostWriteMismatchSummary(mismatches)}{powerCycleHint}";
        }

        private static string BuildSingleWriteStatusMessage(
            IDeviceSession session,
            string parameterKey,
            IReadOnlyList<PostWriteVerificationMismatch> mismatches,
            long requestedValue)
        {
            var powerCycleHint = BuildPowerCycleEffectHintSuffix(session, [parameterKey]);
            if (IsParameterInitializationRefreshCommand(parameterKey, requestedValue))
            {
                return mismatches.Count == 0
                    ? $"{parameterKey} 参数初始化命令已下发，参数已重新刷新{powerCycleHint}"
                    : $"{parameterKey} 参数初始化命令已下发，参数已重新刷新，{FormatPostWriteMismatchSummary(mismatches)}{powerCycleHint}";
            }

            return mismatches.Count == 0
                ? $"{parameterKey} 下载成功{powerCycleHint}"
                : $"{parameterKey} 下载成功，{FormatPostWriteMismatchSummary(mismatches)}{powerCycleHint}";
        }

        /// <summary>
        /// Lists the written keys whose ChangeState is PowerCycleLocked or PowerCycle. For example,
        /// five such keys give the first three joined, followed by a total count of 5. It returns
        /// an empty string when none match.
        /// </summary>
        private static string BuildPowerCycleEffectHintSuffix(
            IDeviceSession session,
            IEnumerable<string> parameterKeys)
        {
            var effectiveDelayedKeys = parameterKeys
                .Where(key => session.Catalog.TryGetDefinition(key, out var definition)
                              && definition is not null
                              && definition.ChangeState is ParameterChangeState.PowerCycleLocked or ParameterChangeState.PowerCycle)
                .ToArray();
            if (effectiveDelayedKeys.Length == 0)
            {
                return string.Empty;
            }

            var displayKeys = string.Join("、", effectiveDelayedKeys.Take(3));
            var summary = effectiveDelayedKeys.Length <= 3
                ? displayKeys
                : $"{displayKeys} 等 {effectiveDelayedKeys.Length} 个参数";
            return $"（{summary} 需重新上电后生效）";
        }

        /// <summary>
        /// Shows at most three mismatches as key, requested value and actual value; the total count
        /// is added when there are more than three.
        /// </summary>
        private static string FormatPostWriteMismatchSummary(
            IReadOnlyList<PostWriteVerificationMismatch> mismatches)
        {
            var summaryItems = mismatches
                .Take(3)
                .Select(item => $"{item.Key} 下发 {item.RequestedValue}，实际 {item.ActualValue}");
            var joined = string.Join("；", summaryItems);
            return mismatches.Count <= 3
                ? $"驱动器实际值已刷新：{joined}"
                : $"驱动器实际值已刷新：{joined} 等 {mismatches.Count} 个参数";
        }

        /// <summary>
        /// A missing actual value is stored as 0. A key repeated with different casing overwrites
        /// the earlier entry.
        /// </summary>
        private static Dictionary<string, long> CaptureActualValues(
            IDeviceSession session,
            IEnumerable<string> parameterKeys)
        {
            var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in parameterKeys)
            {
                values[key] = session.Runtime.TryGetActualValue(key, out var value) ? value : 0;
            }

            return values;
        }

        /// <summary>
        /// Saves a record and increments the frequent count for each verified key. When no old
        /// value was captured, the requested value is used as the old value, and equal values make
        /// SaveParameterModificationRecord skip the record.
        /// </summary>
        private void SaveSuccessfulOnlineModificationRecords(
            IDeviceSession session,
            IReadOnlyDictionary<string, long> requestedValues,
            IReadOnlyDictionary<string, long> oldValues,
            IReadOnlyList<PostWriteVerificationMismatch> mismatches)
        {
            var mismatchKeys = mismatches
                .Select(mismatch => mismatch.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, requestedValue) in requestedValues)
            {
                if (mismatchKeys.Contains(key))
                {
                    continue;
                }

                var oldValue = oldValues.TryGetValue(key, out var cachedOldValue)
                    ? cachedOldValue
                    : requestedValue;
                // One timestamp goes both into the stored record and into the row's modified-time
                // cache.
                var modifiedTime = DateTime.Now;
                SaveParameterModificationRecord(
                    session,
                    key,
                    requestedValue,
                    oldValue,
                    modifiedTime,
                    incrementFrequentModificationCount: true);
                _modifiedTimeCache.UpdateModifiedTime(session, SessionId, key, modifiedTime);
            }
        }

        /// <summary>
        /// Skips unknown keys, equal raw values, and raw values that format to the same display
        /// text. It then upserts the record and, if asked, increments the frequent-modification
        /// count. Each failure is reported in the status bar.
        /// </summary>
        private void SaveParameterModificationRecord(
            IDeviceSession session,
            string parameterKey,
            long newValue,
            long oldValue,
            DateTime modifiedTime,
            bool incrementFrequentModificationCount)
        {
            if (!session.Catalog.TryGetDefinition(parameterKey, out var definition) || definition is null)
            {
                return;
            }

            if (oldValue == newValue)
            {
                return;
            }

            var newDisplayValue = FormatModificationValue(definition, newValue);
            var oldDisplayValue = FormatModificationValue(definition, oldValue);
            if (string.Equals(newDisplayValue, oldDisplayValue, StringComparison.Ordinal))
            {
                return;
            }

            var record = new InverterProjectParameterModificationRecordValue
            {
                FunctionCode = definition.Key,
                Name = ParameterLocalizationService.Instance.GetDisplayName(definition),
                NewValue = newDisplayValue,
                OldValue = oldDisplayValue,
                DefaultValue = FormatModificationValue(definition, definition.DefaultValue),
                MinimumValue = definition.MinimumValue is null
                    ? string.Empty
                    : FormatModificationValue(definition, definition.MinimumValue.Value),
                MaximumValue = definition.MaximumValue is null
                    ? string.Empty
                    : FormatModificationValue(definition, definition.MaximumValue.Value),
                ModifiedDateText = modifiedTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture),
            };
            if (!_applicationHost.Projects.TryUpsertParameterModificationRecord(
                    session.SessionId,
                    record,
                    out var errorMessage))
            {
                StatusMessage = $"修改记录保存失败：{errorMessage}";
                return;
            }

            // The frequent count is incremented only after the record was saved; a failed upsert
            // returns early.
            if (incrementFrequentModificationCount
                && !_applicationHost.Projects.TryIncrementFrequentModificationRecord(
                    session.SessionId,
                    parameterKey,
                    record.ModifiedDateText,
                    out errorMessage))
            {
                StatusMessage = $"常修改功能码保存失败：{errorMessage}";
            }
        }

        private static string FormatModificationValue(ParameterDefinition definition, long value) =>
            ParameterLocalizationService.Instance.GetDisplayValue(definition, value);

        /// <summary>
        /// Edit callback for every row. Offline, the value becomes an actual value at once and is
        /// recorded if user-driven. Online, it becomes a pending value. The affected rows, ranges,
        /// units and counters are then updated.
        /// </summary>
        private void StageValue(string parameterKey, long value, DateTime? modifiedTime)
        {
            if (_session is null)
            {
                return;
            }

            var offline = IsOfflineSession(_session);
            // User-driven means a timestamp was given and the call comes neither from range
            // clamping nor from an import. Only such offline edits create modification records.
            var isUserDrivenValue = modifiedTime.HasValue
                                    && !_isApplyingDynamicRanges
                                    && !_isApplyingImportedParameters;
            if (offline)
            {
                // Read before ApplyActualValues overwrites it; a missing value counts as 0.
                var oldValue = _session.Runtime.TryGetActualValue(parameterKey, out var cachedOldValue)
                    ? cachedOldValue
                    : 0;
                _session.Runtime.ApplyActualValues(
                [
                    new ParameterValue(parameterKey, value),
                ]);
                if (isUserDrivenValue)
                {
                    // The fallback to now is never used here, because isUserDrivenValue requires
                    // modifiedTime to have a value.
                    var savedModifiedTime = modifiedTime ?? DateTime.Now;
                    SaveParameterModificationRecord(_session, parameterKey, value, oldValue, savedModifiedTime,
                        incrementFrequentModificationCount: false);
                    _modifiedTimeCache.UpdateModifiedTime(
                        _session,
                        SessionId,
                        parameterKey,
                        savedModifiedTime);
                }
            }
            else
            {
                _session.Runtime.StageValue(parameterKey, value);
            }

            SynchronizeRowsForParameter(parameterKey);
            // These two lists are built from records that this edit may have changed, so they are
            // rebuilt rather than synchronized.
            if (IsFrequentlyModifiedFunctionCodeGroup(SelectedGroup)
                || IsModificationRecordGroup(SelectedGroup))
            {
                RefreshCurrentGroupRows(SelectedGroup, forceRebuild: true);
            }
            // Reapplied after every edit, because the edited key may be a range source for other
            // rows.
            ApplyDynamicRangesToCurrentRows(_session, offline);
            if (string.Equals(parameterKey, "P0-11", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDecimalPointUnitsToCurrentRows(_session);
            }

            UpdatePendingState();
            UpdatePageHint();
            if (offline)
            {
                AutoSaveProjectSnapshot("离线参数修改");
            }
        }

        /// <summary>
        /// Updates every row with this key (the match ignores case) from the session's actual and
        /// pending values, the cached modified time and the frequent count.
        /// </summary>
        private void SynchronizeRowsForParameter(string parameterKey)
        {
            if (_session is null || string.IsNullOrWhiteSpace(parameterKey))
            {
                return;
            }

            foreach (var row in ParameterRows.Where(row =>
                         string.Equals(row.Key, parameterKey, StringComparison.OrdinalIgnoreCase)))
            {
                var valueState = ParameterRuntimeValueResolver.GetValueState(_session, row.Key);
                row.SynchronizeRuntimeState(
                    valueState.ActualValue,
                    valueState.PendingValue,
                    _modifiedTimeCache.GetModifiedTime(_session, SessionId, row.Key),
                    GetFrequentModificationCount(row.Key));
                row.ApplyModifiedRecordMode(IsFrequentlyModifiedFunctionCodeMode);
            }
        }

        /// <summary>
        /// In modification-record mode, each row shows the time and old value of the last stored
        /// record for its key, or blanks if there is none. Otherwise the old-value text is cleared,
        /// and counts are refreshed only in frequently-modified mode.
        /// </summary>
        private void ApplyModifiedRecordModeToRows()
        {
            if (IsModificationRecordMode)
            {
                var modificationRecords = _applicationHost.Projects.GetParameterModificationRecords(SessionId)
                    .Where(record => !string.IsNullOrWhiteSpace(record.FunctionCode))
                    .GroupBy(record => record.FunctionCode, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last(),
                        StringComparer.OrdinalIgnoreCase);
                foreach (var row in ParameterRows)
                {
                    if (modificationRecords.TryGetValue(row.Key, out var modificationRecord))
                    {
                        row.ApplyModifiedRecordText(modificationRecord.ModifiedDateText);
                        row.ApplyModificationOldValueText(modificationRecord.OldValue);
                    }
                    else
                    {
                        row.ApplyModifiedRecordText(string.Empty);
                        row.ApplyModificationOldValueText(string.Empty);
                    }
                }

                return;
            }

            var showsFrequentModificationCount = IsFrequentlyModifiedFunctionCodeMode;
            foreach (var row in ParameterRows)
            {
                row.ApplyModificationOldValueText(string.Empty);
                if (showsFrequentModificationCount)
                {
                    row.SynchronizeModifiedCount(GetFrequentModificationCount(row.Key));
                }

                row.ApplyModifiedRecordMode(showsFrequentModificationCount);
            }
        }

        /// <summary>
        /// Reports false without reading when no session is bound. A custom success message
        /// replaces the default one.
        /// </summary>
        private async Task<bool> RefreshAllParametersAsync(string? successMessage = null)
        {
            if (!TryGetRefreshSession(out var session))
            {
                return false;
            }

            return await RefreshSessionParametersAsync(
                session!,
                GetAllRefreshDefinitions(session!),
                successMessage ?? $"已刷新 {session!.DisplayName} 的参数");
        }

        /// <summary>
        /// Only function groups are read in both modes. Manufacturer mode draws them from
        /// AllDefinitions, otherwise from Definitions.
        /// </summary>
        private IReadOnlyList<ParameterDefinition> GetAllRefreshDefinitions(IDeviceSession session)
        {
            if (!_isManufacturerParameterMode)
            {
                return session.Catalog.Definitions
                    .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                    .ToArray();
            }

            return session.Catalog.AllDefinitions
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
                .ToArray();
        }

        /// <summary>
        /// Auto-reads only for an online-capable session that is not loaded and not already
        /// loading, and only when navigation moved to a different session id. Reopening the same
        /// session does not read again.
        /// </summary>
        private static bool ShouldAutoRefreshOnOpen(
            string? previousSessionId,
            string? currentSessionId,
            IDeviceSession? session)
        {
            if (session is null)
            {
                return false;
            }

            if (session.Profile.Kind == ConnectionKind.Offline)
            {
                return false;
            }

            if (session.HasLoadedActualParameters)
            {
                return false;
            }

            if (session.IsActualParameterLoading)
            {
                return false;
            }

            return !string.Equals(previousSessionId, currentSessionId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Automatic full read on open. expectedSessionId guards against the document having moved
        /// to another session while the dialog ran; in that case the results leave the rows, status
        /// and busy flag untouched.
        /// </summary>
        private async Task RefreshAllParametersWhenPageOpensAsync(IDeviceSession session, string? expectedSessionId)
        {
            if (session.IsActualParameterLoading)
            {
                return;
            }

            try
            {
                IsBusy = true;
                BeginSessionRefreshSuppression();
                using (await _monitoringPauseCoordinatorService.PauseAsync())
                {
                    // Reads the session's full set through RefreshAsync with the progress dialog,
                    // and does not use the timeout applied to manual refreshes.
                    await ParameterReadProgressDialogService.ShowAsync(
                        $"正在读取 {session.DisplayName} 的参数",
                        progress => session.RefreshAsync(progress),
                        ParameterReadProgressDialogStyle.DownloadProgress,
                        0);
                    if (!string.Equals(SessionId, expectedSessionId, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Pending values are cleared for all of Catalog.Definitions. When those keys
                    // cover the device, this is a full refresh that also clears the modified-time
                    // cache.
                    ClearPendingForRefreshedDefinitions(session, session.Catalog.Definitions);
                    RefreshFromBoundSession();
                    StatusMessage = $"已刷新 {session.DisplayName} 的参数";
                    AutoSaveProjectSnapshot("参数读取");
                }
            }
            catch (Exception ex)
            {
                if (string.Equals(SessionId, expectedSessionId, StringComparison.OrdinalIgnoreCase))
                {
                    RefreshFromBoundSession();
                    StatusMessage = $"刷新参数失败: {ex.Message}";
                }
            }
            finally
            {
                EndSessionRefreshSuppression();
                // IsBusy is cleared only if the document still shows this session. Suppression is
                // released either way.
                if (string.Equals(SessionId, expectedSessionId, StringComparison.OrdinalIgnoreCase))
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Refreshes the definitions of the selected list. A synthetic list refreshes just the
        /// parameters it currently contains.
        /// </summary>
        private Task<bool> RefreshSelectedGroupParametersAsync()
        {
            if (!TryGetRefreshSession(out var session))
            {
                return Task.FromResult(false);
            }

            var definitionsToRefresh = NormalizeRefreshDefinitions(GetCurrentGroupDefinitions(session!));
            if (definitionsToRefresh.Count == 0)
            {
                StatusMessage = "当前没有可刷新的参数组";
                return Task.FromResult(false);
            }

            return RefreshSessionParametersAsync(session!, definitionsToRefresh, "已刷新当前组功能码");
        }

        /// <summary>
        /// Shared manual refresh. It deduplicates the set, rejects offline or already-loading
        /// sessions, then reads under a progress dialog with a timeout. Inside the dialog,
        /// monitoring is paused, P0-11 is read first, the set may grow with decimal read-backs, and
        /// a whole-group read is used when possible.
        /// </summary>
        private async Task<bool> RefreshSessionParametersAsync(
            IDeviceSession session,
            IReadOnlyCollection<ParameterDefinition> definitions,
            string successMessage,
            int minimumProgressVisibleMilliseconds = 0)
        {
            var refreshDefinitions = NormalizeRefreshDefinitions(definitions);
            if (refreshDefinitions.Count == 0)
            {
                if (IsCurrentBoundSession(session))
                {
                    StatusMessage = "当前没有可刷新的参数";
                }

                return false;
            }

            if (IsOfflineSession(session))
            {
                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    StatusMessage = "离线模式不读取设备参数，只显示当前离线参数";
                }

                return false;
            }

            if (session.IsActualParameterLoading)
            {
                StatusMessage = $"{session.DisplayName} 正在读取参数，请稍候";
                return false;
            }

            SetManualParameterRefreshRunning(true);
            // Declared with using var, so it is disposed after the finally block has run.
            using var refreshTimeoutCancellation = new CancellationTokenSource(ParameterRefreshTimeout);
            try
            {
                IsBusy = true;
                BeginSessionRefreshSuppression();
                // Keeps the set the caller asked for. refreshDefinitions may grow inside the
                // lambda, but only this original set has its pending values cleared afterwards.
                var requestedRefreshDefinitions = refreshDefinitions;
                await ParameterReadProgressDialogService.ShowAsync(
                    BuildRefreshDialogTitle(session, requestedRefreshDefinitions),
                    async progress =>
                    {
                        progress.Report(new(
                            session.DisplayName,
                            0,
                            requestedRefreshDefinitions.Count,
                            string.Empty,
                            string.Empty,
                            "正在暂停后台监控，准备读取参数..."));
                        // Paused without waiting for monitoring to stop. The lease ends when the
                        // lambda returns or throws.
                        using var monitoringPauseLease = _monitoringPauseCoordinatorService.PauseWithoutWaiting();
                        progress.Report(new(
                            session.DisplayName,
                            0,
                            requestedRefreshDefinitions.Count,
                            string.Empty,
                            string.Empty,
                            "后台监控已暂停，正在读取参数..."));
                        // If P0-11 is newly known or changed, its dependent read-back definitions
                        // are merged in and deduplicated again, so their scaled values are reread.
                        if (await RefreshDecimalPointSelectorAndDetectChangeAsync(session, progress, refreshTimeoutCancellation.Token))
                        {
                            refreshDefinitions = NormalizeRefreshDefinitions(
                                refreshDefinitions.Concat(
                                    FrequencyDecimalPointParameterPolicy.GetReadBackDefinitions(session.Catalog)));
                        }

                        var refreshGroup = TryResolveOptimizedRefreshGroup(session, refreshDefinitions);
                        if (string.IsNullOrWhiteSpace(refreshGroup))
                        {
                            // Used when the set is not exactly one whole function group.
                            await session.RefreshAsync(refreshDefinitions, progress, refreshTimeoutCancellation.Token);
                        }
                        else
                        {
                            await session.RefreshGroupAsync(
                                refreshGroup,
                                progress,
                                refreshTimeoutCancellation.Token);
                        }
                    },
                    ParameterReadProgressDialogStyle.DownloadProgress,
                    minimumProgressVisibleMilliseconds);
                ClearPendingForRefreshedDefinitions(session, requestedRefreshDefinitions);
                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    StatusMessage = successMessage;
                    AutoSaveProjectSnapshot("参数读取");
                }

                return true;
            }
            catch (OperationCanceledException) when (refreshTimeoutCancellation.IsCancellationRequested)
            {
                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    StatusMessage = $"刷新 {session.DisplayName} 参数超时，请检查设备连接后重试";
                }

                return false;
            }
            catch (Exception ex)
            {
                if (IsCurrentBoundSession(session))
                {
                    RefreshFromBoundSession();
                    StatusMessage = $"刷新参数失败: {ex.Message}";
                }

                return false;
            }
            finally
            {
                EndSessionRefreshSuppression();
                IsBusy = false;
                SetManualParameterRefreshRunning(false);
            }
        }

        /// <summary>
        /// Reads P0-11 alone and reports whether it is now known and either was unknown before or
        /// differs. For example, previous 1 and current 2 gives true, and no value after the read
        /// gives false. A catalog without P0-11 gives false.
        /// </summary>
        private static async Task<bool> RefreshDecimalPointSelectorAndDetectChangeAsync(
            IDeviceSession session,
            IProgress<ParameterReadProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            if (!session.Catalog.TryGetDefinition("P0-11", out var selectorDefinition) || selectorDefinition is null)
            {
                return false;
            }

            var hadPreviousValue = session.Runtime.TryGetActualValue(
                selectorDefinition.Key,
                out var previousValue);
            await session.RefreshAsync(
                [selectorDefinition],
                progress,
                cancellationToken);
            return session.Runtime.TryGetActualValue(selectorDefinition.Key, out var currentValue)
                && (!hadPreviousValue || currentValue != previousValue);
        }

        /// <summary>
        /// A set whose count equals Catalog.Definitions gets the all-parameters title. Otherwise
        /// the first non-blank group name is used, so a set mixing groups is named after one of
        /// them.
        /// </summary>
        private string BuildRefreshDialogTitle(
            IDeviceSession session,
            IReadOnlyCollection<ParameterDefinition> definitions)
        {
            if (definitions.Count == session.Catalog.Definitions.Count)
            {
                return $"正在读取 {session.DisplayName} 的全部参数";
            }

            var groupName = definitions
                .Select(item => item.Group)
                .FirstOrDefault(group => !string.IsNullOrWhiteSpace(group));
            return string.IsNullOrWhiteSpace(groupName)
                ? $"正在读取 {session.DisplayName} 的参数"
                : $"正在读取 {session.DisplayName} 的 {groupName} 组参数";
        }

        /// <summary>
        /// Keeps one definition per key, ignoring case, choosing the lowest address, and returns
        /// them in address order. For example, P1-02 at 9 and p1-02 at 4 collapse to the one at 4.
        /// </summary>
        private static IReadOnlyCollection<ParameterDefinition> NormalizeRefreshDefinitions(
            IEnumerable<ParameterDefinition> definitions)
        {
            return definitions
                .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(definition => definition.Address).ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase).First())
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Discards pending values only for the keys that were read. When those keys cover every
        /// device definition, all pending values and the session's modified times are cleared
        /// instead.
        /// </summary>
        private void ClearPendingForRefreshedDefinitions(
            IDeviceSession session,
            IReadOnlyCollection<ParameterDefinition> definitions)
        {
            var refreshedKeys = definitions
                .Select(definition => definition.Key)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (refreshedKeys.Length == 0)
            {
                return;
            }

            if (IsFullDeviceRefresh(session, refreshedKeys))
            {
                session.Runtime.DiscardPending();
                _modifiedTimeCache.ClearSession(session, session.SessionId);
                return;
            }

            session.Runtime.DiscardPending(refreshedKeys);
        }

        /// <summary>
        /// Requires equal counts and every device key present, so a set of the same size with
        /// different keys is not a full refresh.
        /// </summary>
        private static bool IsFullDeviceRefresh(
            IDeviceSession session,
            IReadOnlyCollection<string> refreshedKeys)
        {
            var allDeviceKeys = session.Catalog.Definitions
                .Select(definition => definition.Key)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return refreshedKeys.Count == allDeviceKeys.Length
                   && allDeviceKeys.All(key => refreshedKeys.Contains(key, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a group name only when all definitions share one non-blank function group and
        /// their count equals that group's size in the catalog. For example, 5 of a 12-parameter
        /// group gives null, and a list read is used.
        /// </summary>
        private static string? TryResolveOptimizedRefreshGroup(
            IDeviceSession session,
            IReadOnlyCollection<ParameterDefinition> definitions)
        {
            var groups = definitions
                .Select(definition => definition.Group)
                .Where(group => !string.IsNullOrWhiteSpace(group))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (groups.Length != 1)
            {
                return null;
            }

            var group = groups[0];
            if (!ParameterGroupPolicy.IsFunctionGroup(group))
            {
                return null;
            }

            return session.Catalog.GetDefinitionsForGroup(group).Count == definitions.Count
                ? group
                : null;
        }

        /// <summary>
        /// On failure the out value is null and the status says no device is bound.
        /// </summary>
        private bool TryGetRefreshSession(out IDeviceSession? session)
        {
            session = _session;
            if (_session is null)
            {
                StatusMessage = "当前没有可刷新的设备";
                return false;
            }

            session = _session;
            return true;
        }

        private IReadOnlyCollection<ParameterDefinition> GetCurrentGroupDefinitions(IDeviceSession session)
        {
            if (string.IsNullOrWhiteSpace(SelectedGroup))
            {
                return [];
            }

            return GetDefinitionsForDisplayGroup(session, SelectedGroup);
        }

        /// <summary>
        /// Resolves a motor scope first, then the synthetic lists, then the catalog group, using
        /// AllDefinitions lookups in manufacturer mode.
        /// </summary>
        private IReadOnlyCollection<ParameterDefinition> GetDefinitionsForDisplayGroup(
            IDeviceSession session,
            string group)
        {
            if (MotorParameterGroupScopeCatalog.TryResolveScope(group, out var motorParameterScope))
            {
                return MotorParameterGroupScopeCatalog.GetDefinitions(session.Catalog, motorParameterScope);
            }

            if (IsAttentionFunctionCodeGroup(group))
            {
                return GetAttentionDefinitions(session);
            }

            if (IsFrequentlyModifiedFunctionCodeGroup(group))
            {
                return GetFrequentlyModifiedDefinitions(session);
            }

            if (IsModificationRecordGroup(group))
            {
                return GetModificationRecordDefinitions(session);
            }

            if (IsDefaultValueCompareGroup(group))
            {
                return GetDefaultValueDifferentDefinitions(session);
            }

            return _isManufacturerParameterMode
                ? session.Catalog.GetAllDefinitionsForGroup(group)
                : session.Catalog.GetDefinitionsForGroup(group);
        }

        private IReadOnlyList<string> GetAttentionFunctionCodeKeys() =>
            _applicationHost.Projects.GetAttentionFunctionCodes(SessionId);

        private static bool IsAttentionFunctionCodeGroup(string? group) =>
            string.Equals(group, AttentionFunctionCodeGroupName, StringComparison.OrdinalIgnoreCase);

        private static bool IsFrequentlyModifiedFunctionCodeGroup(string? group) =>
            string.Equals(group, FrequentlyModifiedFunctionCodeGroupName, StringComparison.OrdinalIgnoreCase);

        private static bool IsModificationRecordGroup(string? group) =>
            string.Equals(group, ModificationRecordGroupName, StringComparison.OrdinalIgnoreCase);

        private static bool IsDefaultValueCompareGroup(string? group) =>
            string.Equals(group, DefaultValueCompareGroupName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps the saved order of the attention list, which the move commands edit, and skips
        /// keys the catalog does not know.
        /// </summary>
        private IReadOnlyCollection<ParameterDefinition> GetAttentionDefinitions(IDeviceSession session)
        {
            var keys = GetAttentionFunctionCodeKeys();
            if (keys.Count == 0)
            {
                return [];
            }

            var definitions = new List<ParameterDefinition>();
            foreach (var key in keys)
            {
                if (session.Catalog.TryGetDefinition(key, out var definition) && definition is not null)
                {
                    definitions.Add(definition);
                }
            }

            return definitions;
        }

        /// <summary>
        /// Uses records with a positive count, the last record per key. Definitions are ordered by
        /// count, highest first, then by address and key.
        /// </summary>
        private IReadOnlyCollection<ParameterDefinition> GetFrequentlyModifiedDefinitions(IDeviceSession session)
        {
            var records = _applicationHost.Projects.GetFrequentModificationRecords(SessionId)
                .Where(record => !string.IsNullOrWhiteSpace(record.FunctionCode) && record.Count > 0)
                .GroupBy(record => record.FunctionCode, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToArray();
            if (records.Length == 0)
            {
                return [];
            }

            var definitions = new List<(ParameterDefinition Definition, int Count)>();
            foreach (var record in records)
            {
                if (session.Catalog.TryGetDefinition(record.FunctionCode, out var definition) && definition is not null)
                {
                    definitions.Add((definition, record.Count));
                }
            }

            return definitions
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Definition.Address)
                .ThenBy(item => item.Definition.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => item.Definition)
                .ToArray();
        }

        /// <summary>
        /// Highest count among the records for this key, or 0 when there are none.
        /// </summary>
        private int GetFrequentModificationCount(string parameterKey)
        {
            return _applicationHost.Projects.GetFrequentModificationRecords(SessionId)
                .Where(record => string.Equals(record.FunctionCode, parameterKey, StringComparison.OrdinalIgnoreCase))
                .Select(record => record.Count)
                .DefaultIfEmpty(0)
                .Max();
        }

        /// <summary>
        /// Uses the last record per key and sorts newest first. Times that cannot be parsed become
        /// MinValue and sort to the end.
        /// </summary>
        private IReadOnlyCollection<ParameterDefinition> GetModificationRecordDefinitions(IDeviceSession session)
        {
            var records = _applicationHost.Projects.GetParameterModificationRecords(SessionId)
                .Where(record => !string.IsNullOrWhiteSpace(record.FunctionCode))
                .GroupBy(record => record.FunctionCode, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.Last())
                .ToArray();
            if (records.Length == 0)
            {
                return [];
            }

            var definitions = new List<(ParameterDefinition Definition, DateTime ModifiedTime)>();
            foreach (var record in records)
            {
                if (session.Catalog.TryGetDefinition(record.FunctionCode, out var definition) && definition is not null)
                {
                    definitions.Add((definition, ParseModificationRecordTime(record.ModifiedDateText)));
                }
            }

            return definitions
                .OrderByDescending(item => item.ModifiedTime)
                .ThenBy(item => item.Definition.Address)
                .ThenBy(item => item.Definition.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => item.Definition)
                .ToArray();
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture, before giving up with
        /// MinValue.
        /// </summary>
        private static DateTime ParseModificationRecordTime(string modifiedDateText)
        {
            return DateTime.TryParse(modifiedDateText, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsedTime)
                || DateTime.TryParse(modifiedDateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedTime)
                    ? parsedTime
                    : DateTime.MinValue;
        }

        /// <summary>
        /// Function-group definitions whose current value (pending, actual or default, as resolved
        /// by ParameterRuntimeValueResolver) differs from the default, in address order.
        /// </summary>
        private static IReadOnlyCollection<ParameterDefinition> GetDefaultValueDifferentDefinitions(IDeviceSession session)
        {
            return session.Catalog.Definitions
                .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group)
                                     && ParameterRuntimeValueResolver.GetCurrentValueOrDefault(session, definition) != definition.DefaultValue)
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        private void ApplyAttentionCheckState(IEnumerable<ParameterRowViewModel> rows)
        {
            if (_session is null)
            {
                return;
            }

            // The flag is set so these assignments do not trigger attention saves, even if
            // handlers are already attached.
            var checkedKeys = GetAttentionFunctionCodeKeys().ToHashSet(StringComparer.OrdinalIgnoreCase);
            _isApplyingAttentionCheckState = true;
            try
            {
                foreach (var row in rows)
                {
                    row.IsChecked = checkedKeys.Contains(row.Key);
                }
            }
            finally
            {
                _isApplyingAttentionCheckState = false;
            }
        }

        private void AttachParameterRowHandlers(IEnumerable<ParameterRowViewModel> rows)
        {
            foreach (var row in rows)
            {
                row.PropertyChanged += ParameterRow_PropertyChanged;
            }
        }

        private void DetachParameterRowHandlers(IEnumerable<ParameterRowViewModel> rows)
        {
            foreach (var row in rows)
            {
                row.PropertyChanged -= ParameterRow_PropertyChanged;
            }
        }

        /// <summary>
        /// An IsChecked change from the user updates the attention list. IsDirty or CurrentValue
        /// changes schedule a view refresh, but only while a filter that depends on them is active.
        /// </summary>
        private void ParameterRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!_isApplyingAttentionCheckState
                && sender is ParameterRowViewModel row
                && e.PropertyName == nameof(ParameterRowViewModel.IsChecked))
            {
                UpdateAttentionFunctionCode(row);
            }

            if (!ShouldRefreshRowsForStateChange())
            {
                return;
            }

            if (e.PropertyName is nameof(ParameterRowViewModel.IsDirty)
                or nameof(ParameterRowViewModel.CurrentValue))
            {
                ScheduleParameterRowsRefresh();
            }
        }

        /// <summary>
        /// Adds the key at the end when checked, or removes every case-insensitive copy when
        /// unchecked, then saves. A save failure is reported but does not stop the row mirroring
        /// and rebuild that follow.
        /// </summary>
        private void UpdateAttentionFunctionCode(ParameterRowViewModel row)
        {
            if (_session is null)
            {
                return;
            }

            var keys = GetAttentionFunctionCodeKeys().ToList();
            if (row.IsChecked)
            {
                if (!keys.Contains(row.Key, StringComparer.OrdinalIgnoreCase))
                {
                    keys.Add(row.Key);
                }
            }
            else
            {
                keys.RemoveAll(key => string.Equals(key, row.Key, StringComparison.OrdinalIgnoreCase));
            }

            if (!_applicationHost.Projects.TrySetAttentionFunctionCodes(_session.SessionId, keys, out var errorMessage))
            {
                StatusMessage = $"关注功能码保存失败：{errorMessage}";
            }

            // Keeps other rows with the same key in step, for example when a key appears more than
            // once in the current list.
            SynchronizeCheckedRowsByKey(row.Key, row.IsChecked);
            // In the attention list, unchecking a row removes it, so the list is force-rebuilt.
            if (IsAttentionFunctionCodeGroup(SelectedGroup))
            {
                RefreshCurrentGroupRows(SelectedGroup, forceRebuild: true);
            }
        }

        private bool CanMoveAttentionFunctionCodeUp(ParameterRowViewModel? row)
        {
            return TryGetAttentionFunctionCodeIndex(row, out var index, out _) && index > 0;
        }

        private bool CanMoveAttentionFunctionCodeDown(ParameterRowViewModel? row)
        {
            return TryGetAttentionFunctionCodeIndex(row, out var index, out var keys) && index >= 0 && index < keys.Count - 1;
        }

        /// <summary>
        /// Swaps the row's key with its neighbour in the saved attention order, saves, and
        /// rebuilds. For example, moving B up turns [A,B,C] into [B,A,C].
        /// </summary>
        private void MoveAttentionFunctionCode(ParameterRowViewModel? row, bool moveUp)
        {
            if (!TryGetAttentionFunctionCodeIndex(row, out var index, out var keys))
            {
                return;
            }

            var targetIndex = moveUp ? index - 1 : index + 1;
            if (targetIndex < 0 || targetIndex >= keys.Count)
            {
                return;
            }

            (keys[index], keys[targetIndex]) = (keys[targetIndex], keys[index]);
            // TryGetAttentionFunctionCodeIndex has already rejected a null session, so _session is
            // non-null here.
            if (!_applicationHost.Projects.TrySetAttentionFunctionCodes(_session!.SessionId, keys, out var errorMessage))
            {
                StatusMessage = $"关注功能码保存失败：{errorMessage}";
                return;
            }

            RefreshCurrentGroupRows(SelectedGroup, forceRebuild: true);
            StatusMessage = moveUp ? $"已将 {row!.Key} 上移" : $"已将 {row!.Key} 下移";
        }

        /// <summary>
        /// Succeeds only in the attention list and when the row's key is in the saved list. keys
        /// receives a mutable copy that the caller may reorder and save.
        /// </summary>
        private bool TryGetAttentionFunctionCodeIndex(
            ParameterRowViewModel? row,
            out int index,
            out List<string> keys)
        {
            keys = [];
            index = -1;
            if (_session is null || row is null || !IsAttentionFunctionCodeGroup(SelectedGroup))
            {
                return false;
            }

            keys = GetAttentionFunctionCodeKeys().ToList();
            index = keys.FindIndex(key => string.Equals(key, row.Key, StringComparison.OrdinalIgnoreCase));
            return index >= 0;
        }

        private void SynchronizeCheckedRowsByKey(string key, bool isChecked)
        {
            foreach (var matchingRow in ParameterRows.Where(row => string.Equals(row.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                // Only differing rows are assigned, which avoids redundant IsChecked
                // notifications.
                if (matchingRow.IsChecked != isChecked)
                {
                    matchingRow.IsChecked = isChecked;
                }
            }
        }

        /// <summary>
        /// True when FilterParameterRow depends on row state that can change without a rebuild.
        /// </summary>
        private bool ShouldRefreshRowsForStateChange() =>
            OnlyShowModifiedRows
            || OnlyShowDifferentFromDefault
            || IsDefaultValueCompareMode;

        /// <summary>
        /// Takes the default view of the current ParameterRows instance, so it must run after every
        /// replacement of that collection.
        /// </summary>
        private void ResetParameterRowsView()
        {
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ParameterRows);
            if (view is not null)
            {
                view.Filter = FilterParameterRow;
            }

            ParameterRowsView = view;
            ScheduleParameterRowsRefresh();
        }

        /// <summary>
        /// Records the selection as the preferred group, retitles the document, raises the mode
        /// properties that depend on it, and force-rebuilds the rows for the new group.
        /// </summary>
        partial void OnSelectedGroupChanged(string? value)
        {
            _preferredGroup = value;
            RefreshDocumentTitle();
            OnPropertyChanged(nameof(IsAttentionFunctionCodeMode));
            OnPropertyChanged(nameof(IsFrequentlyModifiedFunctionCodeMode));
            OnPropertyChanged(nameof(IsDefaultValueCompareMode));
            OnPropertyChanged(nameof(IsReadOnlyParameterListMode));
            OnPropertyChanged(nameof(ModifiedRecordColumnHeader));
            RefreshCurrentGroupRows(value, forceRebuild: true);
            UpdatePageHint();
        }

        partial void OnSearchTextChanged(string value)
        {
        }

        partial void OnOnlyShowModifiedRowsChanged(bool value)
        {
            ScheduleParameterRowsRefresh();
        }

        partial void OnOnlyShowDifferentFromDefaultChanged(bool value)
        {
            ScheduleParameterRowsRefresh();
        }

        /// <summary>
        /// Turning this mode on turns the other off. Turning it off leaves the other unchanged, so
        /// both can end up off.
        /// </summary>
        partial void OnIsWriteOnEnterModeChanged(bool value)
        {
            if (!value)
            {
                return;
            }

            if (IsWriteImmediatelyMode)
            {
                IsWriteImmediatelyMode = false;
            }
        }

        /// <summary>
        /// Mirror of OnIsWriteOnEnterModeChanged for the other mode.
        /// </summary>
        partial void OnIsWriteImmediatelyModeChanged(bool value)
        {
            if (!value)
            {
                return;
            }

            if (IsWriteOnEnterMode)
            {
                IsWriteOnEnterMode = false;
            }
        }

        /// <summary>
        /// Coalesces refresh requests into one dispatcher callback at the given priority. The
        /// pending flag is cleared inside the callback, so requests made during the refresh queue a
        /// new one.
        /// </summary>
        private void ScheduleParameterRowsRefresh(System.Windows.Threading.DispatcherPriority priority = System.Windows.Threading.DispatcherPriority.Background)
        {
            if (_isParameterRowsRefreshPending)
            {
                return;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without an application dispatcher the view is refreshed synchronously.
            if (dispatcher is null)
            {
                RefreshParameterRowsViewNow();
                return;
            }

            _isParameterRowsRefreshPending = true;
            dispatcher.BeginInvoke(new Action(() =>
            {
                _isParameterRowsRefreshPending = false;
                RefreshParameterRowsViewNow();
            }), priority);
        }

        private void RefreshParameterRowsViewNow()
        {
            try
            {
                // ICollectionView.Refresh throws InvalidOperationException when called during an
                // add or edit transaction.
                ParameterRowsView?.Refresh();
            }
            catch (InvalidOperationException)
            {
                // Retries at ApplicationIdle, the lower priority, rather than losing the refresh.
                ScheduleParameterRowsRefresh(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// A row must pass every active filter. The default-compare list always hides rows that
        /// equal their default, even when both filter flags are off.
        /// </summary>
        private bool FilterParameterRow(object? item)
        {
            if (item is not ParameterRowViewModel row)
            {
                return false;
            }

            if (OnlyShowModifiedRows && !row.IsDirty)
            {
                return false;
            }

            if (OnlyShowDifferentFromDefault && !row.IsDifferentFromDefault)
            {
                return false;
            }

            if (IsDefaultValueCompareMode && !row.IsDifferentFromDefault)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The dialog starts with the stored search text and searches the whole session through
        /// SearchAllParameters, not just the rows shown.
        /// </summary>
        public ParamSearchDialogViewModel CreateSearchDialogViewModel()
        {
            return new ParamSearchDialogViewModel(SearchText, SearchAllParameters);
        }

        /// <summary>
        /// Clears both filters, leaves motor scope mode and selects the group. The group list is
        /// not rebuilt, so a group missing from Groups is still selected.
        /// </summary>
        public void NavigateToParameterGroup(string group)
        {
            if (string.IsNullOrWhiteSpace(group))
            {
                return;
            }

            OnlyShowModifiedRows = false;
            OnlyShowDifferentFromDefault = false;
            _isMotorParameterScopeMode = false;
            if (!string.Equals(SelectedGroup, group, StringComparison.OrdinalIgnoreCase))
            {
                SelectedGroup = group;
            }
        }

        /// <summary>
        /// Searches the bound session, which may be null; ParameterSearchResultBuilder receives it
        /// as it is.
        /// </summary>
        private IReadOnlyList<ParamSearchResultRowViewModel> SearchAllParameters(string keyword)
        {
            return ParameterSearchResultBuilder.Search(_session, keyword);
        }

        private IReadOnlyList<ParamExportGroupSnapshot> BuildExportGroupSnapshots()
        {
            // The query is deferred, so rows are read when the export builder enumerates it.
            var checkedKeys = ParameterRows
                .Where(row => row.IsChecked)
                .Select(row => row.Key);
            return ParameterExportSnapshotBuilder.Build(_session, checkedKeys);
        }

        /// <summary>
        /// Checked rows take precedence. Without any, the rows the filter currently shows are used,
        /// in view order.
        /// </summary>
        private IReadOnlyList<ParameterRowViewModel> GetToolbarTargetRows()
        {
            var checkedRows = ParameterRows.Where(row => row.IsChecked).ToList();
            if (checkedRows.Count > 0)
            {
                return checkedRows;
            }

            return ParameterRowsView?.Cast<object>().OfType<ParameterRowViewModel>().ToList() ?? [];
        }

        /// <summary>
        /// Stages each selection with one shared timestamp. The import flag makes these calls count
        /// as not user-driven, so offline imports write no modification records.
        /// </summary>
        private void ApplyImportedParameters(IReadOnlyList<ParamImportSelection> selections)
        {
            var assumedModifiedTime = DateTime.Now;
            try
            {
                _isApplyingImportedParameters = true;
                foreach (var selection in selections)
                {
                    StageValue(selection.Key, selection.Value, assumedModifiedTime);
                }
            }
            finally
            {
                _isApplyingImportedParameters = false;
            }
        }

        /// <summary>
        /// Counts the session's pending entries; zero when no session is bound.
        /// </summary>
        private void UpdatePendingState()
        {
            PendingWriteCount = _session?.Runtime.PendingValues.Count ?? 0;
            HasPendingChanges = PendingWriteCount > 0;
        }

        private void UpdatePageHint()
        {
            if (_session is null)
            {
                PageHint = "请先在左侧工程树中选择一个设备。";
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedGroup))
            {
                PageHint = $"当前设备 {DeviceDisplayName} 暂无可显示参数组";
                return;
            }

            // The offline wording refers to edits applied locally, but the number shown is still
            // PendingWriteCount.
            PageHint = _session.Profile.Kind == ConnectionKind.Offline
                ? $"当前显示 {DeviceDisplayName} 的 {SelectedGroup} 组参数。当前为离线模式，只操作本地参数，不读取设备参数，已修改 {PendingWriteCount} 项"
                : $"当前显示 {DeviceDisplayName} 的 {SelectedGroup} 组参数，待写 {PendingWriteCount} 项";
        }

        /// <summary>
        /// Puts the document into its unbound state. Handlers are detached before the rows are
        /// dropped, and every computed mode property is raised.
        /// </summary>
        private void ResetToEmptyState(string? deviceName)
        {
            DetachParameterRowHandlers(ParameterRows);
            Title = ComposeTitle(deviceName);
            DeviceDisplayName = string.IsNullOrWhiteSpace(deviceName) ? T("未绑定设备") : deviceName;
            ConnectionStateText = T("未绑定设备");
            Groups = [];
            SelectedGroup = null;
            ParameterRows = [];
            ResetParameterRowsView();
            HasPendingChanges = false;
            PendingWriteCount = 0;
            OnPropertyChanged(nameof(IsOfflineMode));
            OnPropertyChanged(nameof(IsAttentionFunctionCodeMode));
            OnPropertyChanged(nameof(IsFrequentlyModifiedFunctionCodeMode));
            OnPropertyChanged(nameof(IsDefaultValueCompareMode));
            OnPropertyChanged(nameof(IsReadOnlyParameterListMode));
            OnPropertyChanged(nameof(ModifiedRecordColumnHeader));
            UpdatePageHint();
        }

        /// <summary>
        /// Prefers the session's display name, then DeviceDisplayName, then the translated
        /// fallback.
        /// </summary>
        private void RefreshDocumentTitle()
        {
            Title = ComposeTitle(GetTitleDeviceName(_session, DeviceDisplayName), SelectedGroup);
        }

        /// <summary>
        /// Row texts are localized when rows are created, so a language change forces a rebuild to
        /// apply the new language.
        /// </summary>
        protected override void OnLanguageChangedInternal()
        {
            RefreshDocumentTitle();
            RefreshCurrentGroupRows(SelectedGroup, forceRebuild: true);
            OnPropertyChanged(nameof(ModifiedRecordColumnHeader));
        }

        private static string T(string keyOrText)
        {
            return UiLanguageService.Instance.Translate(keyOrText);
        }

        private static string GetTitleDeviceName(IDeviceSession? session, string? fallbackName = null)
        {
            if (!string.IsNullOrWhiteSpace(session?.DisplayName))
            {
                return session.DisplayName;
            }

            return string.IsNullOrWhiteSpace(fallbackName)
                ? T("功能码")
                : fallbackName;
        }

        /// <summary>
        /// The group name is translated but the device name is not. For example, ("Drive1", " P0 ")
        /// gives "Drive1-" followed by the translation of "P0". A blank part becomes the translated
        /// fallback text.
        /// </summary>
        private static string ComposeTitle(string? deviceName, string? groupName = null)
        {
            var normalizedDeviceName = string.IsNullOrWhiteSpace(deviceName)
                ? T("功能码")
                : deviceName.Trim();
            var normalizedGroupName = string.IsNullOrWhiteSpace(groupName)
                ? T("功能码")
                : T(groupName.Trim());

            return $"{normalizedDeviceName}-{normalizedGroupName}";
        }

        /// <summary>
        /// An offline profile takes precedence over the IsOnline flag.
        /// </summary>
        private static string BuildConnectionStateText(IDeviceSession session)
        {
            if (session.Profile.Kind == ConnectionKind.Offline)
            {
                return T("离线设备");
            }

            return session.IsOnline
                ? T("在线")
                : T("未连接");
        }

        /// <summary>
        /// Does nothing when the same instance is bound again. Otherwise it moves the
        /// SessionUpdated subscription to the new session and raises the properties that depend on
        /// the session.
        /// </summary>
        private void BindSession(IDeviceSession? session)
        {
            if (ReferenceEquals(_session, session))
            {
                return;
            }

            if (_session is not null)
            {
                _session.SessionUpdated -= Session_SessionUpdated;
            }

            _session = session;
            OnPropertyChanged(nameof(IsOfflineMode));
            OnPropertyChanged(nameof(IsFrequentlyModifiedFunctionCodeMode));
            OnPropertyChanged(nameof(IsDefaultValueCompareMode));
            OnPropertyChanged(nameof(IsReadOnlyParameterListMode));
            OnPropertyChanged(nameof(ModifiedRecordColumnHeader));
            if (_session is not null)
            {
                _session.SessionUpdated += Session_SessionUpdated;
            }
        }

        private void BeginSessionRefreshSuppression()
        {
            _sessionRefreshSuppressionDepth++;
        }

        private void EndSessionRefreshSuppression()
        {
            // Never goes below zero, so an unmatched End call cannot leave the counter negative.
            if (_sessionRefreshSuppressionDepth > 0)
            {
                _sessionRefreshSuppressionDepth--;
            }
        }

        private static bool IsOfflineSession(IDeviceSession? session)
        {
            return session is not null && session.Profile.Kind == ConnectionKind.Offline;
        }

        /// <summary>
        /// Reference equality, so a session object replaced under the same id does not count as
        /// bound.
        /// </summary>
        private bool IsCurrentBoundSession(IDeviceSession session)
        {
            return ReferenceEquals(_session, session);
        }

        /// <summary>
        /// Dropped while suppression is active. Otherwise the rows are resynchronized at Background
        /// priority on the dispatcher, or directly when no dispatcher exists.
        /// </summary>
        private void Session_SessionUpdated(object? sender, EventArgs e)
        {
            if (_sessionRefreshSuppressionDepth > 0)
            {
                return;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                RefreshFromBoundSession();
                return;
            }

            _ = dispatcher.BeginInvoke(
                new Action(RefreshFromBoundSession),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Updates the connection text and resynchronizes the selected group's rows in place; a
        /// full rebuild happens only if synchronization falls back to one.
        /// </summary>
        private void RefreshFromBoundSession()
        {
            if (_session is null)
            {
                return;
            }

            ConnectionStateText = BuildConnectionStateText(_session);
            RefreshCurrentGroupRows(SelectedGroup);
        }

        /// <summary>
        /// Navigates again to whatever session is now current, keeping the preferred group and the
        /// region. The manufacturer prefix is re-added so the mode survives the switch.
        /// </summary>
        private void Sessions_CurrentSessionChanged(object? sender, EventArgs e)
        {
            var session = _applicationHost.Sessions.CurrentSession;
            ApplyNavigation(new DocumentNavigationRequest(
                PageKey,
                session?.DisplayName,
                session?.SessionId,
                _isManufacturerParameterMode && !string.IsNullOrWhiteSpace(_preferredGroup)
                    ? CreateManufacturerPageArgument(_preferredGroup)
                    : _preferredGroup,
                Region));
        }

        /// <summary>
        /// Unsubscribes from the host and the session, and detaches row handlers, before base
        /// disposal.
        /// </summary>
        public override void Dispose()
        {
            _applicationHost.Sessions.CurrentSessionChanged -= Sessions_CurrentSessionChanged;
            BindSession(null);
            DetachParameterRowHandlers(ParameterRows);
            base.Dispose();
        }

        /// <summary>
        /// A written key whose read-back value differs from the requested value and is not judged
        /// equivalent under the decimal-point policy.
        /// </summary>
        private sealed record PostWriteVerificationMismatch(string Key, long RequestedValue, long ActualValue);
    }
}
