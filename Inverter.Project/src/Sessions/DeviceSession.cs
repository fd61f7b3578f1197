/*
 * Manages one inverter's session. It switches between a live connection built from the configured
 * profile and an offline connection that lasts for the whole session. It reads parameters into the
 * runtime and writes parameters to the device. Device reads and writes run under a single-permit
 * semaphore, and parameter loads are collapsed so that a second load request awaits the one
 * already running. Connect, refresh and write paths bring the device online first when needed and
 * check its identity against the model catalog. After reads and writes, the runtime's actual
 * values are copied into the offline connection as a snapshot.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Devices;
using Inverter.Project.Parameters;
using System.Text.Json;

namespace Inverter.Project.Sessions;

/// <summary>
/// Serves both the session interface and the exclusive-access interface. The exclusive side (leases
/// and the RunExclusive and RunCurrent methods) uses the same semaphore as parameter loads and
/// writes, so only one of them talks to the device at a time.
/// </summary>
public sealed class DeviceSession : IDeviceSession, IExclusiveDeviceSessionAccess
{
    /// <summary>
    /// Keys, matched case-insensitively, whose written value must be a decimal number made only of
    /// the digits 0 and 1. The number is the maximum digit count accepted by IsBinaryDigitValue.
    /// For a length of 5, the value 10110 passes, 10210 fails on the 2, and 101101 fails on length.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> BinaryDigitParameterLengths =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["A1-05"] = 5,
            ["A1-06"] = 5,
            ["A1-21"] = 5,
            ["A1-10"] = 3,
            ["P2-16"] = 5,
            ["P3-11"] = 5,
            ["P7-39"] = 2,
            ["P7-45"] = 5,
            ["P7-46"] = 5,
            ["P7-47"] = 5,
            ["P8-05"] = 2
        };

    /// <summary>
    /// Keys whose value, shown in hexadecimal and left-padded to Length digits, may contain only
    /// the digits MinimumDigit to MaximumDigit. For P2-54 (3, 1, 5), 0x135 (309) becomes 135 and
    /// passes. 0x13 (19) pads to 013 and fails on the leading 0.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HexDigitInputRule> HexDigitParameterRules =
        new Dictionary<string, HexDigitInputRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["P2-54"] = new HexDigitInputRule(3, 1, 5),
            ["P2-55"] = new HexDigitInputRule(3, 0, 1)
        };

    private readonly IDeviceConnectionFactory _connectionFactory;
    private readonly IInverterModelCatalog _modelCatalog;
    /// <summary>
    /// Identity given at construction and never reassigned. Detected devices are compared against
    /// its catalog id, and it is restored into DeviceIdentity after a rejected connection or a
    /// failed probe.
    /// </summary>
    private readonly DeviceIdentity _expectedDeviceIdentity;
    /// <summary>
    /// Created once from the initial offline profile and kept for the session's lifetime. It is the
    /// fallback value of _connection and the target of every offline snapshot write.
    /// </summary>
    private readonly IDeviceConnection _offlineConnection;
    /// <summary>
    /// Lock object for _currentParameterLoadTask and IsActualParameterLoading. Checking for a
    /// running load and registering a new one happen together under this lock, so two callers
    /// cannot both start a load.
    /// </summary>
    private readonly object _parameterLoadSyncRoot = new();
    /// <summary>
    /// Single permit that serialises communication. Exclusive operations, parameter loads,
    /// TryRefreshAsync and connection leases all take it. IsCommunicationBusy reports it as taken
    /// while its count is zero.
    /// </summary>
    private readonly SemaphoreSlim _parameterOperationSemaphore = new(1, 1);
    /// <summary>
    /// Offline profile named after DisplayName and carrying the configured endpoint. It is rebuilt
    /// when the configured profile or the display name changes.
    /// </summary>
    private ConnectionProfile _offlineProfile;
    /// <summary>
    /// Connection in current use: either _offlineConnection or a live connection. Disconnects,
    /// communication failures, rejected identity checks and probes put it back to
    /// _offlineConnection.
    /// </summary>
    private IDeviceConnection _connection;
    /// <summary>
    /// Profile that matches _connection. When its Kind is Offline, the session counts as not live
    /// whatever ConfiguredProfile says.
    /// </summary>
    private ConnectionProfile _profile;
    /// <summary>
    /// Load started by RunSingleParameterLoadAsync, or null when none is running. Callers who
    /// arrive while it is unfinished receive this same task.
    /// </summary>
    private Task? _currentParameterLoadTask;
    /// <summary>
    /// Last progress snapshot, recorded even when no progress sink is given. Failure and timeout
    /// messages read it to name the last group or parameter reached.
    /// </summary>
    private ParameterReadProgressInfo? _lastParameterReadProgress;
    /// <summary>
    /// Largest span, in words counted from the first definition's address, that one chunk may cover
    /// in a progress-reporting read.
    /// </summary>
    private const int MaxProgressReadWordCountPerChunk = 32;
    /// <summary>
    /// Delay used to coalesce SessionUpdated events raised while incremental status values arrive.
    /// </summary>
    private const int StatusMonitorUiRefreshIntervalMilliseconds = 75;
    /// <summary>
    /// Pause between consecutive single-parameter legacy writes, and before each retry of a related
    /// write.
    /// </summary>
    private const int LegacyParameterWriteIntervalMilliseconds = 50;
    /// <summary>
    /// Flag that is either 0 or 1 and is changed with Interlocked, so at most one delayed status
    /// refresh is pending at a time.
    /// </summary>
    private int _statusMonitorUiRefreshScheduled;

    /// <summary>
    /// Builds the session without connecting. An offline starting profile becomes the offline
    /// profile itself. A live profile gets a matching offline profile (same name and endpoint) plus
    /// an unconnected live connection. The runtime is initialised from the catalog before any read,
    /// so later ApplyActualValues calls have definitions to match against.
    /// </summary>
    public DeviceSession(
        string sessionId,
        string displayName,
        ConnectionProfile profile,
        ConnectionProfile configuredProfile,
        DeviceIdentity deviceIdentity,
        IParameterCatalog catalog,
        IParameterRuntime runtime,
        IInverterModelCatalog modelCatalog,
        IDeviceConnectionFactory connectionFactory)
    {
        SessionId = sessionId;
        DisplayName = displayName;
        _profile = profile;
        ConfiguredProfile = configuredProfile;
        DeviceIdentity = deviceIdentity;
        _expectedDeviceIdentity = deviceIdentity;
        Catalog = catalog;
        Runtime = runtime;
        _modelCatalog = modelCatalog;
        _connectionFactory = connectionFactory;
        _offlineProfile = profile.Kind == ConnectionKind.Offline
            ? profile
            : ConnectionProfile.CreateOffline(displayName, profile.Endpoint);
        _offlineConnection = _connectionFactory.Create(_offlineProfile);
        // With an offline starting profile, _connection and _offlineConnection are the same
        // object. ReferenceEquals checks elsewhere depend on this.
        _connection = profile.Kind == ConnectionKind.Offline
            ? _offlineConnection
            : _connectionFactory.Create(profile);
        Runtime.Initialize(catalog);
    }

    public event EventHandler? SessionUpdated;

    public event EventHandler<SessionDisplayNameChangedEventArgs>? DisplayNameChanged;

    public string SessionId { get; }

    public string DisplayName { get; private set; }

    public ConnectionProfile Profile => _profile;

    public ConnectionProfile ConfiguredProfile { get; private set; }

    public DeviceIdentity DeviceIdentity { get; private set; }

    public DeviceConnectionState ConnectionState => _connection.State;

    /// <summary>
    /// Needs a non-offline active profile as well as a Connected state. Being on the offline
    /// connection therefore never counts as online, whatever state that connection reports.
    /// </summary>
    public bool IsOnline => Profile.Kind != ConnectionKind.Offline && ConnectionState == DeviceConnectionState.Connected;

    public string? LastConnectionMessage { get; private set; }

    public bool HasLoadedActualParameters { get; private set; }

    public bool IsActualParameterLoading { get; private set; }

    /// <summary>
    /// True while an exclusive operation, a load, a status poll or a lease holds the permit. The
    /// value is a snapshot and can change right after it is read.
    /// </summary>
    public bool IsCommunicationBusy => _parameterOperationSemaphore.CurrentCount == 0;

    public IParameterCatalog Catalog { get; }

    public IParameterRuntime Runtime { get; }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        return ConnectAsync(progress: null, cancellationToken);
    }

    /// <summary>
    /// Runs the connect sequence as a parameter load, so it shares the single-load guard and the
    /// semaphore with refreshes. The progress total is the number of function-group definitions,
    /// which is what a successful connect reads.
    /// </summary>
    public async Task ConnectAsync(IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken = default)
    {
        var totalCount = GetInitialConnectionReadDefinitions().Count;
        await RunSingleParameterLoadAsync(
            () => ConnectCoreAsync(progress, cancellationToken),
            progress,
            totalCount,
            cancellationToken);
    }

    /// <summary>
    /// Runs with the semaphore already held by the load wrapper. On the offline profile it builds a
    /// fresh connection from ConfiguredProfile and adopts it only after identity validation and the
    /// function-group read succeed. On a live profile it reconnects and revalidates the existing
    /// connection instead. A validation failure returns normally after falling back to offline, so
    /// callers must check IsOnline to know whether the connect worked.
    /// </summary>
    private async Task ConnectCoreAsync(IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        using var connectScope = CommunicationLogService.BeginScope("连接设备");

        // A device configured as offline has nothing real to read. The method reports an empty
        // progress step and returns without raising SessionUpdated.
        if (ConfiguredProfile.Kind == ConnectionKind.Offline)
        {
            LastConnectionMessage = null;
            ReportProgress(progress, 0, 0, string.Empty, string.Empty, "当前设备为离线模式，无需读取真实参数。");
            return;
        }

        // A serial profile with no port name is skipped with a message rather than attempting to
        // open a blank port. Subscribers are notified so the message can be shown.
        if (ConfiguredProfile.Kind == ConnectionKind.SerialPort && string.IsNullOrWhiteSpace(ConfiguredProfile.Endpoint))
        {
            LastConnectionMessage = "当前设备串口未配置，已跳过连接。";
            ReportProgress(progress, 0, 0, string.Empty, string.Empty, LastConnectionMessage);
            RaiseSessionUpdated();
            return;
        }

        LastConnectionMessage = null;
        ReportProgress(
            progress,
            0,
            GetInitialConnectionReadDefinitions().Count,
            string.Empty,
            string.Empty,
            "正在建立设备连接...");

        // The candidate connection stays separate from _connection. If validation or the initial
        // read fails, the session stays on its offline connection and the candidate is closed.
        if (Profile.Kind == ConnectionKind.Offline)
        {
            var nextConnection = _connectionFactory.Create(ConfiguredProfile);

            await nextConnection.ConnectAsync(cancellationToken);

            try
            {
                var validationMessage = await TryRefreshDeviceIdentityAsync(nextConnection, cancellationToken);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    // Rejected identity: the candidate is closed and the session falls back to
                    // offline. Returning here leaves _connection unchanged.
                    await HandleConnectionValidationFailureAsync(nextConnection, validationMessage, cancellationToken);
                    return;
                }

                var initialReadDefinitions = GetInitialConnectionReadDefinitions();
                await RefreshDefinitionsWithGroupOptimizationAsync(nextConnection, initialReadDefinitions, progress, cancellationToken);
                // _connection and _profile switch only after the identity check and the
                // function-group read both succeeded. Any exception above reaches the catch, which
                // closes the candidate and rethrows.
                _connection = nextConnection;
                _profile = ConfiguredProfile;
                RaiseSessionUpdated();
            }
            catch
            {
                await SafeDisconnectAsync(nextConnection, cancellationToken);
                throw;
            }
            return;
        }

        // Already on a live profile: the same connection object is reconnected, revalidated and
        // read again. On a validation failure it is closed and replaced by the offline connection.
        await _connection.ConnectAsync(cancellationToken);

        var validationError = await TryRefreshDeviceIdentityAsync(_connection, cancellationToken);
        if (!string.IsNullOrWhiteSpace(validationError))
        {
            await HandleConnectionValidationFailureAsync(_connection, validationError, cancellationToken);
            return;
        }

        var currentConnectionReadDefinitions = GetInitialConnectionReadDefinitions();
        await RefreshDefinitionsWithGroupOptimizationAsync(_connection, currentConnectionReadDefinitions, progress, cancellationToken);
        RaiseSessionUpdated();
    }

    /// <summary>
    /// Catalog definitions whose group passes ParameterGroupPolicy.IsFunctionGroup, materialised
    /// into an array. Both the connect read and the full refresh use this set, and its count is
    /// their progress total.
    /// </summary>
    private IReadOnlyCollection<ParameterDefinition> GetInitialConnectionReadDefinitions()
    {
        return Catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
            .ToArray();
    }

    /// <summary>
    /// Runs under the semaphore. A live connection is closed and the offline snapshot refreshed.
    /// The finally block switches back to the offline connection and profile even if disconnecting
    /// or syncing throws, so the session is not left pointing at the live connection.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await RunExclusiveParameterOperationAsync(async () =>
        {
            LastConnectionMessage = null;

            // Already offline: only the offline connection is disconnected, and no SessionUpdated
            // is raised.
            if (Profile.Kind == ConnectionKind.Offline)
            {
                await _offlineConnection.DisconnectAsync(cancellationToken);
                return;
            }

            try
            {
                await _connection.DisconnectAsync(cancellationToken);
                await SyncOfflineSnapshotAsync(cancellationToken);
            }
            finally
            {
                _connection = _offlineConnection;
                _profile = _offlineProfile;
                RaiseSessionUpdated();
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Does not take the semaphore, so it can be called while an operation holding the permit is
    /// failing without waiting on it. It switches to offline at once and closes the old live
    /// connection on a background task that nothing awaits. A blank message keeps the existing
    /// LastConnectionMessage.
    /// </summary>
    public void MarkOfflineDueToCommunicationFailure(string? message = null)
    {
        IDeviceConnection? connectionToRelease = null;
        // Returns early only when the session is both on an offline profile and the offline
        // connection reports Disconnected. Otherwise it falls back again, which also notifies
        // subscribers.
        if (Profile.Kind == ConnectionKind.Offline && ConnectionState == DeviceConnectionState.Disconnected)
        {
            return;
        }

        LastConnectionMessage = string.IsNullOrWhiteSpace(message)
            ? LastConnectionMessage
            : message;

        // On an offline-started session _connection may be _offlineConnection itself. That object
        // must not be disconnected here, because it remains in use.
        if (!ReferenceEquals(_connection, _offlineConnection))
        {
            connectionToRelease = _connection;
        }

        _connection = _offlineConnection;
        _profile = _offlineProfile;
        RaiseSessionUpdated();

        if (connectionToRelease is not null)
        {
            // Fire-and-forget close. SafeDisconnectAsync swallows errors, so the discarded task
            // does not fault.
            _ = Task.Run(() => SafeDisconnectAsync(connectionToRelease, CancellationToken.None));
        }
    }

    /// <summary>
    /// Stores the new profile under the current DisplayName and rebuilds the offline profile from
    /// its endpoint. The active profile is replaced only while offline, so a live connection keeps
    /// its current profile until it falls back.
    /// </summary>
    public void UpdateConfiguredProfile(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var normalizedProfile = profile with { Name = DisplayName };
        ConfiguredProfile = normalizedProfile;
        _offlineProfile = ConnectionProfile.CreateOffline(DisplayName, normalizedProfile.Endpoint);
        if (_profile.Kind == ConnectionKind.Offline)
        {
            _profile = _offlineProfile;
        }

        RaiseSessionUpdated();
    }

    /// <summary>
    /// Uses an ordinal comparison, so a name that differs only in case counts as a change. The new
    /// name is pushed into the configured, offline and active profiles. DisplayNameChanged fires
    /// with the old and new names before SessionUpdated.
    /// </summary>
    public void UpdateDisplayName(string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        if (string.Equals(DisplayName, displayName, StringComparison.Ordinal))
        {
            return;
        }

        var previousDisplayName = DisplayName;
        DisplayName = displayName;
        ConfiguredProfile = ConfiguredProfile with { Name = displayName };
        _offlineProfile = ConnectionProfile.CreateOffline(displayName, ConfiguredProfile.Endpoint);
        _profile = _profile with { Name = displayName };

        DisplayNameChanged?.Invoke(
            this,
            new SessionDisplayNameChangedEventArgs(SessionId, previousDisplayName, displayName));
        RaiseSessionUpdated();
    }

    /// <summary>
    /// Tests a candidate profile under the semaphore without adopting it. A temporary connection is
    /// opened, identity is checked with the candidate's own protocol, and a blank validation
    /// message means true.
    /// </summary>
    public Task<bool> ProbeConnectionAsync(ConnectionProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);

        return RunExclusiveParameterOperationAsync(
            () => ProbeConnectionCoreAsync(profile, cancellationToken),
            cancellationToken);
    }

    private async Task<bool> ProbeConnectionCoreAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        // An offline candidate cannot be probed. The method returns false without changing any
        // state or raising events.
        if (profile.Kind == ConnectionKind.Offline)
        {
            return false;
        }

        var connection = _connectionFactory.Create(profile);

        try
        {
            await connection.ConnectAsync(cancellationToken);

            // A successful probe leaves LastConnectionMessage null and may have updated
            // DeviceIdentity to the detected device.
            var validationMessage = await TryRefreshDeviceIdentityAsync(connection, profile.Protocol, cancellationToken);
            LastConnectionMessage = validationMessage;
            return string.IsNullOrWhiteSpace(validationMessage);
        }
        catch (OperationCanceledException)
        {
            LastConnectionMessage = "启动自动通讯超时，已跳过该设备。";
            return false;
        }
        catch (Exception exception)
        {
            LastConnectionMessage = exception.Message;
            return false;
        }
        finally
        {
            await SafeDisconnectAsync(connection, CancellationToken.None);
            _connection = _offlineConnection;
            _profile = _offlineProfile;

            if (!string.IsNullOrWhiteSpace(LastConnectionMessage))
            {
                DeviceIdentity = _expectedDeviceIdentity;
            }

            RaiseSessionUpdated();
        }
    }

    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        return RefreshAsync(progress: null, cancellationToken);
    }

    /// <summary>
    /// Rereads every function-group definition as one load. The set is captured before the load
    /// starts, so the progress total and the definitions read are the same collection.
    /// </summary>
    public async Task RefreshAsync(IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken = default)
    {
        var functionDefinitions = GetInitialConnectionReadDefinitions();
        await RunSingleParameterLoadAsync(
            () => RefreshAllCoreAsync(functionDefinitions, progress, cancellationToken),
            progress,
            functionDefinitions.Count,
            cancellationToken);
    }

    /// <summary>
    /// EnsureReadyForRefreshAsync returns true only when it had to connect, and that connect
    /// already read the function groups, so the read is not repeated. For a device configured as
    /// offline it returns false, and the read goes to the offline connection.
    /// </summary>
    private async Task RefreshAllCoreAsync(IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        if (await EnsureReadyForRefreshAsync(progress, cancellationToken))
        {
            return;
        }

        await RefreshCurrentConnectionAsync(definitions, progress, cancellationToken);
        RaiseSessionUpdated();
    }

    public Task RefreshAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken = default)
    {
        return RefreshAsync(definitions, progress: null, cancellationToken);
    }

    public async Task RefreshAsync(IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // An empty set reports a zero-of-zero progress step and returns without starting a load or
        // touching the semaphore.
        if (definitions.Count == 0)
        {
            ReportProgress(progress, 0, 0, string.Empty, string.Empty, "当前没有需要读取的参数。");
            return;
        }

        await RunSingleParameterLoadAsync(
            () => RefreshDefinitionsCoreAsync(definitions, progress, cancellationToken),
            progress,
            definitions.Count,
            cancellationToken);
    }

    /// <summary>
    /// Reads without a progress sink and groups the definitions by parameter group; see
    /// RefreshCurrentConnectionByParameterRangesAsync. An empty set returns at once.
    /// </summary>
    public async Task RefreshParameterRangesAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        if (definitions.Count == 0)
        {
            return;
        }

        await RunSingleParameterLoadAsync(
            () => RefreshParameterRangesCoreAsync(definitions, cancellationToken),
            null,
            definitions.Count,
            cancellationToken);
    }

    public Task RefreshGroupAsync(string group, CancellationToken cancellationToken = default)
    {
        return RefreshGroupAsync(group, progress: null, cancellationToken);
    }

    /// <summary>
    /// A blank group name or a group with no catalog definitions only reports a progress message.
    /// Otherwise the whole catalog group is read as one load.
    /// </summary>
    public async Task RefreshGroupAsync(string group, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(group))
        {
            ReportProgress(progress, 0, 0, string.Empty, string.Empty, "当前没有可读取的参数组。");
            return;
        }

        var definitions = Catalog.GetDefinitionsForGroup(group);
        if (definitions.Count == 0)
        {
            ReportProgress(progress, 0, 0, string.Empty, group, $"参数组 {group} 当前没有可读取参数。");
            return;
        }

        await RunSingleParameterLoadAsync(
            () => RefreshGroupDefinitionsCoreAsync(group, definitions, progress, cancellationToken),
            progress,
            definitions.Count,
            cancellationToken);
    }

    /// <summary>
    /// Non-blocking status read intended for repeated polling. It returns true at once for an empty
    /// set. It returns false without reading when a load is running or the permit is taken, and
    /// true after a completed read. It does not start or join a load task, and read errors
    /// propagate as exceptions rather than as false.
    /// </summary>
    public async Task<bool> TryRefreshAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        if (definitions.Count == 0)
        {
            return true;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // This check covers a load that is registered but still waiting for the permit, which the
        // zero-timeout wait below would not see.
        lock (_parameterLoadSyncRoot)
        {
            if (_currentParameterLoadTask is not null && !_currentParameterLoadTask.IsCompleted)
            {
                return false;
            }
        }

        // A zero timeout makes WaitAsync return false at once instead of queuing behind the
        // current holder.
        if (!await _parameterOperationSemaphore.WaitAsync(0, cancellationToken))
        {
            return false;
        }

        try
        {
            await RefreshStatusMonitorDefinitionsAsync(definitions, cancellationToken);
            return true;
        }
        finally
        {
            _parameterOperationSemaphore.Release();
        }
    }

    /// <summary>
    /// Requires the session to be online already and never connects. It picks the most capable read
    /// the connection offers: incremental (values applied as they arrive), optimised status reads,
    /// or a plain read. Values are applied, the snapshot is synced and subscribers are notified
    /// before failures are judged.
    /// </summary>
    private async Task RefreshStatusMonitorDefinitionsAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken)
    {
        EnsureCurrentConnectionAvailable();

        using var scope = CommunicationLogService.BeginScope("读取参数");
        using var detailScope = CommunicationLogService.BeginScope(BuildReadParameterLogSource(definitions));

        IReadOnlyCollection<ParameterValue> values;

        // Each incremental value is applied once through the callback and then again with the
        // whole collection below. The second pass also stores values the callback skipped because
        // they failed.
        if (_connection is IIncrementalStatusMonitorConnection incrementalStatusMonitorConnection)
        {
            values = await incrementalStatusMonitorConnection.ReadStatusMonitorIncrementalAsync(
                definitions,
                ApplyIncrementalStatusMonitorValue,
                cancellationToken);
        }
        else if (_connection is IStatusMonitorOptimizedConnection statusMonitorOptimizedConnection)
        {
            values = await statusMonitorOptimizedConnection.ReadStatusMonitorAsync(definitions, cancellationToken);
        }
        else
        {
            values = await _connection.ReadAsync(definitions, cancellationToken);
        }

        Runtime.ApplyActualValues(values);
        UpdateLastReadMessage(values);
        MarkActualParametersLoaded();
        await SyncOfflineSnapshotAsync(cancellationToken);
        RaiseSessionUpdated();

        // Throws only when every returned value failed. For example, 3 failures out of 3 throws,
        // while 2 out of 3 or an empty result does not. The message comes from
        // LastConnectionMessage, which UpdateLastReadMessage has just set from the first failure.
        var failureCount = values.Count(value => !value.IsSuccess);
        if (failureCount > 0 && failureCount == values.Count)
        {
            var failedValue = values.First(value => !value.IsSuccess);
            throw new InvalidOperationException(
                LastConnectionMessage ?? $"状态参数 {failedValue.Key} 读取失败。",
                failedValue.ErrorMessage is null ? null : new InvalidOperationException(failedValue.ErrorMessage));
        }
    }

    /// <summary>
    /// Callback run for each value during an incremental read. Failed values are ignored; a
    /// successful value goes into the runtime at once and a throttled UI refresh is queued.
    /// </summary>
    private void ApplyIncrementalStatusMonitorValue(ParameterValue value)
    {
        if (!value.IsSuccess)
        {
            return;
        }

        Runtime.ApplyActualValues([value]);
        QueueStatusMonitorUiRefresh();
    }

    /// <summary>
    /// Coalesces bursts of values. The first call sets the flag and schedules one SessionUpdated 75
    /// ms later on a thread-pool thread, and calls inside that window return at once. The flag is
    /// cleared before the event is raised, so a value arriving during the raise schedules a new
    /// refresh.
    /// </summary>
    private void QueueStatusMonitorUiRefresh()
    {
        if (Interlocked.CompareExchange(ref _statusMonitorUiRefreshScheduled, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(StatusMonitorUiRefreshIntervalMilliseconds);
            Interlocked.Exchange(ref _statusMonitorUiRefreshScheduled, 0);
            RaiseSessionUpdated();
        });
    }

    /// <summary>
    /// As in RefreshAllCoreAsync, a connect made here counts as the refresh. The connect reads the
    /// function groups, and the requested definitions are not read separately in that case.
    /// </summary>
    private async Task RefreshDefinitionsCoreAsync(IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        if (await EnsureReadyForRefreshAsync(progress, cancellationToken))
        {
            return;
        }

        await RefreshCurrentConnectionAsync(definitions, progress, cancellationToken);
        RaiseSessionUpdated();
    }

    /// <summary>
    /// Same connect-first rule as the other refresh cores, then a group-by-group read of the
    /// requested definitions.
    /// </summary>
    private async Task RefreshParameterRangesCoreAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken)
    {
        if (await EnsureReadyForRefreshAsync(progress: null, cancellationToken))
        {
            return;
        }

        await RefreshCurrentConnectionByParameterRangesAsync(definitions, cancellationToken);
        RaiseSessionUpdated();
    }

    private async Task RefreshGroupDefinitionsCoreAsync(string group, IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        if (await EnsureReadyForRefreshAsync(progress, cancellationToken))
        {
            return;
        }

        await RefreshCurrentGroupConnectionAsync(group, definitions, progress, cancellationToken);
        RaiseSessionUpdated();
    }

    /// <summary>
    /// Sends the runtime's pending edits under the semaphore. Unlike WriteParametersAsync,
    /// validation is all-or-nothing: the first invalid request throws before anything is sent.
    /// </summary>
    public async Task WritePendingAsync(CancellationToken cancellationToken = default)
    {
        await RunExclusiveParameterOperationAsync(
            () => WritePendingCoreAsync(cancellationToken),
            cancellationToken);
    }

    private async Task WritePendingCoreAsync(CancellationToken cancellationToken)
    {
        var pendingValues = Runtime.GetPendingWrites();
        if (pendingValues.Count == 0)
        {
            return;
        }

        // A pending key with no catalog definition aborts the whole write with an exception.
        var writeRequests = pendingValues
            .Select(item =>
            {
                if (!Catalog.TryGetDefinition(item.Key, out var definition) || definition is null)
                {
                    throw new InvalidOperationException($"参数 {item.Key} 缺少定义，无法下发到设备。");
                }

                return new ParameterWriteRequest(definition, item.Value);
            })
            .ToArray();

        // The map holds every value in this batch, so ResolveRange can use the other values being
        // written together with this one when it resolves a limit.
        var requestValues = BuildRequestValueMap(writeRequests);
        foreach (var writeRequest in writeRequests)
        {
            EnsureWriteRequestIsValid(writeRequest, requestValues);
        }

        // The range service decides the send order of the batch; the same ordered sequence is used
        // by both the legacy path and the batch path below.
        var orderedWriteRequests = DynamicParameterRangeValidationService.OrderWriteRequests(writeRequests);

        // A device configured as live but not currently connected is connected first, which also
        // reads the function groups. If it is still offline afterwards, the write is abandoned
        // with the connect message.
        if (ConfiguredProfile.Kind != ConnectionKind.Offline &&
            (Profile.Kind == ConnectionKind.Offline || ConnectionState != DeviceConnectionState.Connected))
        {
            await ConnectCoreAsync(progress: null, cancellationToken);

            if (!IsOnline)
            {
                throw new InvalidOperationException(LastConnectionMessage ?? $"设备 {DisplayName} 当前未在线，无法写入参数。");
            }
        }

        // Legacy protocol: each parameter is written on its own. Keys that succeed leave the
        // pending set and are synced even when others fail, and the failures are then thrown as
        // one message joining key and error pairs.
        if (ConfiguredProfile.Protocol == DeviceProtocolKind.LegacyInverter)
        {
            var individualWriteResults = await WriteLegacyParametersIndividuallyAsync(
                orderedWriteRequests,
                cancellationToken);

            var appliedKeys = individualWriteResults
                .Where(result => result.Success)
                .Select(result => result.Key)
                .ToArray();
            if (appliedKeys.Length > 0)
            {
                Runtime.DiscardPending(appliedKeys);
                await SyncOfflineSnapshotAsync(cancellationToken);
                RaiseSessionUpdated();
            }

            var failedResults = individualWriteResults
                .Where(result => !result.Success)
                .ToArray();
            if (failedResults.Length > 0)
            {
                throw new InvalidOperationException(
                    string.Join(
                        "；",
                        failedResults.Select(result => $"{result.Key}: {result.ErrorMessage ?? "写入失败"}")));
            }

            return;
        }

        // Other protocols send the ordered batch in a single call. If it throws, nothing is
        // committed and all edits stay pending; on success every pending edit is committed and the
        // snapshot is synced.
        using (CommunicationLogService.BeginScope("写入参数"))
        using (CommunicationLogService.BeginScope(BuildWriteParameterLogSource(orderedWriteRequests)))
        {
            await _connection.WriteAsync(orderedWriteRequests, cancellationToken);
        }

        Runtime.CommitPending();
        await SyncOfflineSnapshotAsync(cancellationToken);
        RaiseSessionUpdated();
    }

    /// <summary>
    /// Returns one result per request instead of throwing on validation errors. Invalid requests
    /// fail with their validation message, valid ones are written, and progress counts across both
    /// phases up to the request count.
    /// </summary>
    public async Task<IReadOnlyList<SessionParameterWriteResult>> WriteParametersAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        IProgress<SessionParameterWriteProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return await RunExclusiveParameterOperationAsync(
            () => WriteParametersCoreAsync(requests, progress, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Applies values to the offline connection and the runtime only, never to the device, using
    /// the same validation as device writes. Each applied key leaves the pending set.
    /// </summary>
    public async Task<IReadOnlyList<SessionParameterWriteResult>> ReplaceLocalParametersAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        IProgress<SessionParameterWriteProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return await RunExclusiveParameterOperationAsync(
            () => ReplaceLocalParametersCoreAsync(requests, progress, cancellationToken),
            cancellationToken);
    }

    private async Task<IReadOnlyList<SessionParameterWriteResult>> ReplaceLocalParametersCoreAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        IProgress<SessionParameterWriteProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (requests.Count == 0)
        {
            return Array.Empty<SessionParameterWriteResult>();
        }

        var requestList = requests.ToList();
        var requestValues = BuildRequestValueMap(requestList);
        var writableRequests = new List<ParameterWriteRequest>(requestList.Count);
        var results = new List<SessionParameterWriteResult>(requestList.Count);
        var completedCount = 0;

        foreach (var request in requestList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var validationError = GetWriteValidationError(request, requestValues);
            if (validationError is null)
            {
                writableRequests.Add(request);
                continue;
            }

            var result = new SessionParameterWriteResult(request.Definition.Key, request.Value, false, validationError);
            results.Add(result);
            progress?.Report(new SessionParameterWriteProgress(
                result.Key,
                ++completedCount,
                requestList.Count,
                result.Success,
                result.ErrorMessage));
        }

        // Valid requests are written to the offline connection, applied as actual values and
        // removed from pending. Their results follow all validation failures and use the service's
        // order, so results are not in request order.
        if (writableRequests.Count > 0)
        {
            var orderedWritableRequests = DynamicParameterRangeValidationService.OrderWriteRequests(writableRequests);
            await _offlineConnection.WriteAsync(orderedWritableRequests, cancellationToken);
            Runtime.ApplyActualValues(orderedWritableRequests.Select(request =>
                new ParameterValue(request.Definition.Key, request.Value)));
            Runtime.DiscardPending(orderedWritableRequests.Select(request => request.Definition.Key));

            foreach (var writableRequest in orderedWritableRequests)
            {
                var result = new SessionParameterWriteResult(writableRequest.Definition.Key, writableRequest.Value, true, null);
                results.Add(result);
                progress?.Report(new SessionParameterWriteProgress(
                    result.Key,
                    ++completedCount,
                    requestList.Count,
                    result.Success,
                    result.ErrorMessage));
            }

            RaiseSessionUpdated();
        }

        return results;
    }

    private async Task<IReadOnlyList<SessionParameterWriteResult>> WriteParametersCoreAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        IProgress<SessionParameterWriteProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (requests.Count == 0)
        {
            return Array.Empty<SessionParameterWriteResult>();
        }

        var requestList = requests.ToList();
        var results = new List<SessionParameterWriteResult>(requestList.Count);
        var completedCount = 0;

        var writableRequests = new List<ParameterWriteRequest>(requestList.Count);
        var requestValues = BuildRequestValueMap(requestList);
        foreach (var request in requestList)
        {
            var validationError = GetWriteValidationError(request, requestValues);
            if (validationError is null)
            {
                writableRequests.Add(request);
                continue;
            }

            var result = new SessionParameterWriteResult(request.Definition.Key, request.Value, false, validationError);
            results.Add(result);
            progress?.Report(new SessionParameterWriteProgress(
                result.Key,
                ++completedCount,
                requestList.Count,
                result.Success,
                result.ErrorMessage));
        }

        // If every request failed validation, the failures are returned without connecting to the
        // device.
        if (writableRequests.Count == 0)
        {
            return results;
        }

        var orderedWritableRequests = DynamicParameterRangeValidationService.OrderWriteRequests(writableRequests);

        // Same connect-first rule as WritePendingCoreAsync. If the device stays offline, this
        // throws rather than returning per-request failures.
        if (ConfiguredProfile.Kind != ConnectionKind.Offline &&
            (Profile.Kind == ConnectionKind.Offline || ConnectionState != DeviceConnectionState.Connected))
        {
            await ConnectCoreAsync(progress: null, cancellationToken);

            if (!IsOnline)
            {
                throw new InvalidOperationException(LastConnectionMessage ?? $"设备 {DisplayName} 当前未在线，无法写入参数。");
            }
        }

        IReadOnlyList<SessionParameterWriteResult> writeResults;
        if (ConfiguredProfile.Protocol == DeviceProtocolKind.LegacyInverter)
        {
            writeResults = await WriteLegacyParametersIndividuallyAsync(
                orderedWritableRequests,
                cancellationToken);
        }
        else
        {
            // A batch exception does not fail every request. BuildWriteFailureResultsAsync reads
            // the parameters back to learn which values actually took effect. Cancellation is
            // rethrown unchanged.
            try
            {
                using (CommunicationLogService.BeginScope("写入参数"))
                using (CommunicationLogService.BeginScope(BuildWriteParameterLogSource(orderedWritableRequests)))
                {
                    await _connection.WriteAsync(orderedWritableRequests, cancellationToken);
                }

                Runtime.ApplyActualValues(orderedWritableRequests.Select(request => new ParameterValue(request.Definition.Key, request.Value)));
                writeResults = orderedWritableRequests
                    .Select(request => new SessionParameterWriteResult(request.Definition.Key, request.Value, true))
                    .ToArray();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                writeResults = await BuildWriteFailureResultsAsync(orderedWritableRequests, exception, cancellationToken);
            }
        }

        // completedCount continues from the validation phase. For example, with 5 requests of
        // which 2 were invalid, the write results are reported as steps 3, 4 and 5 of 5.
        foreach (var writeResult in writeResults)
        {
            results.Add(writeResult);
            progress?.Report(new SessionParameterWriteProgress(
                writeResult.Key,
                ++completedCount,
                requestList.Count,
                writeResult.Success,
                writeResult.ErrorMessage));
        }

        // Only successful keys leave pending here. Keys that BuildWriteFailureResultsAsync
        // confirmed with a different value were already discarded there, and unknown ones remain
        // pending.
        if (results.Any(item => item.Success))
        {
            Runtime.DiscardPending(results.Where(item => item.Success).Select(item => item.Key));
            await SyncOfflineSnapshotAsync(cancellationToken);
            RaiseSessionUpdated();
        }

        return results;
    }

    /// <summary>
    /// Writes each request alone in service order, with a pause between sends and none after the
    /// last. Failed requests whose keys are among the related keys are then retried in rounds. For
    /// example, if related keys A and B both fail, a round retries both; if A succeeds, the next
    /// round retries only B. A round with no success ends the loop, and B keeps its last failure
    /// result.
    /// </summary>
    private async Task<IReadOnlyList<SessionParameterWriteResult>> WriteLegacyParametersIndividuallyAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        CancellationToken cancellationToken)
    {
        var results = new List<SessionParameterWriteResult>(requests.Count);
        // Ordered again here so that result indexes line up with this array when retries replace
        // entries in place.
        var requestList = DynamicParameterRangeValidationService.OrderWriteRequests(requests.ToArray()).ToArray();
        var relatedWriteKeys = DynamicParameterRangeValidationService.GetRelatedWriteKeys(requestList);

        for (var index = 0; index < requestList.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await WriteLegacyParameterOnceAsync(requestList[index], cancellationToken));

            if (index < requestList.Length - 1)
            {
                await Task.Delay(LegacyParameterWriteIntervalMilliseconds, cancellationToken);
            }
        }

        // Only failures on keys returned by GetRelatedWriteKeys are retried. Other failures keep
        // their first-pass result.
        var retryIndexes = Enumerable.Range(0, requestList.Length)
            .Where(index => !results[index].Success && relatedWriteKeys.Contains(requestList[index].Definition.Key))
            .ToList();

        while (retryIndexes.Count > 0)
        {
            var succeededInCurrentRound = false;
            foreach (var resultIndex in retryIndexes.ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(LegacyParameterWriteIntervalMilliseconds, cancellationToken);

                var retryResult = await WriteLegacyParameterOnceAsync(requestList[resultIndex], cancellationToken);
                results[resultIndex] = retryResult;
                if (retryResult.Success)
                {
                    retryIndexes.Remove(resultIndex);
                    succeededInCurrentRound = true;
                }
            }

            if (!succeededInCurrentRound)
            {
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Does not throw for a device error. Success applies the value as actual. Any other exception
    /// except cancellation is turned into one result by a read-back check of this single parameter.
    /// </summary>
    private async Task<SessionParameterWriteResult> WriteLegacyParameterOnceAsync(
        ParameterWriteRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            using (CommunicationLogService.BeginScope("写入参数"))
            using (CommunicationLogService.BeginScope(BuildWriteParameterLogSource([request])))
            {
                await _connection.WriteAsync([request], cancellationToken);
            }

            Runtime.ApplyActualValues([
                new ParameterValue(request.Definition.Key, request.Value)
            ]);
            return new SessionParameterWriteResult(request.Definition.Key, request.Value, true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            var results = await BuildWriteFailureResultsAsync([request], exception, cancellationToken);
            return results[0];
        }
    }

    /// <summary>
    /// After a failed write, reads the same definitions back over the live connection to classify
    /// each request. A missing read-back value means unknown state, and the key stays pending. An
    /// equal value counts as success. A different value is a failure, but that value is applied to
    /// the runtime and the key leaves pending. For example, writing 100 and reading back 80 fails,
    /// the runtime shows 80, and the pending 100 is dropped.
    /// </summary>
    private async Task<IReadOnlyList<SessionParameterWriteResult>> BuildWriteFailureResultsAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        Exception writeException,
        CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyCollection<ParameterValue> readBackValues;
            using (CommunicationLogService.BeginScope("回读确认"))
            using (CommunicationLogService.BeginScope(BuildWriteReadBackLogSource(requests.Select(request => request.Definition))))
            {
                readBackValues = await _connection.ReadAsync(
                    requests.Select(request => request.Definition).ToArray(),
                    cancellationToken);
            }

            // If a key appears more than once in the read-back, the last value wins. Keys are
            // matched case-insensitively against the request keys.
            var readBackMap = readBackValues
                .GroupBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);
            var confirmedValues = new List<ParameterValue>();
            var confirmedKeys = new List<string>();
            var results = new List<SessionParameterWriteResult>(requests.Count);

            foreach (var request in requests)
            {
                if (!readBackMap.TryGetValue(request.Definition.Key, out var actualValue))
                {
                    results.Add(new SessionParameterWriteResult(
                        request.Definition.Key,
                        request.Value,
                        false,
                        "写入状态未知，未读回参数值，请刷新参数确认。通讯异常: " + writeException.Message));
                    continue;
                }

                confirmedKeys.Add(request.Definition.Key);
                if (actualValue == request.Value)
                {
                    confirmedValues.Add(new ParameterValue(request.Definition.Key, request.Value));
                    results.Add(new SessionParameterWriteResult(request.Definition.Key, request.Value, true));
                    continue;
                }

                confirmedValues.Add(new ParameterValue(request.Definition.Key, actualValue));
                results.Add(new SessionParameterWriteResult(
                    request.Definition.Key,
                    request.Value,
                    false,
                    $"写入未确认，读回值 {actualValue} 与下发值 {request.Value} 不一致，已按驱动器实际值刷新界面。" +
                    $"通讯异常: {writeException.Message}"));
            }

            if (confirmedValues.Count > 0)
            {
                Runtime.ApplyActualValues(confirmedValues);
            }

            if (confirmedKeys.Count > 0)
            {
                Runtime.DiscardPending(confirmedKeys);
            }

            return results;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception readBackException)
        {
            var errorMessage = "写入状态未知，读回确认失败，请刷新参数确认。通讯异常: " +
                               writeException.Message +
                               "; 读回异常: " + readBackException.Message;
            return requests
                .Select(request => new SessionParameterWriteResult(
                    request.Definition.Key,
                    request.Value,
                    false,
                    errorMessage))
                .ToArray();
        }
    }

    /// <summary>
    /// Runs caller code against the live connection while holding the semaphore, connecting first
    /// if needed. The permit is released when the action's task completes, and other reads and
    /// writes wait until then.
    /// </summary>
    public Task RunExclusiveConnectionAsync(
        Func<IDeviceConnection, CancellationToken, Task> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        return RunExclusiveParameterOperationAsync(async () =>
        {
            await EnsureReadyForExclusiveConnectionAsync(cancellationToken);
            await action(_connection, cancellationToken);
        }, cancellationToken);
    }

    public Task<TResult> RunExclusiveConnectionAsync<TResult>(
        Func<IDeviceConnection, CancellationToken, Task<TResult>> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        return RunExclusiveParameterOperationAsync(async () =>
        {
            await EnsureReadyForExclusiveConnectionAsync(cancellationToken);
            return await action(_connection, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Like RunExclusiveConnectionAsync, but it never connects: if the session is not already
    /// online it throws before running the action.
    /// </summary>
    public Task RunCurrentConnectionAsync(
        Func<IDeviceConnection, CancellationToken, Task> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        return RunExclusiveParameterOperationAsync(async () =>
        {
            EnsureCurrentConnectionAvailable();
            await action(_connection, cancellationToken);
        }, cancellationToken);
    }

    public Task<TResult> RunCurrentConnectionAsync<TResult>(
        Func<IDeviceConnection, CancellationToken, Task<TResult>> action,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);

        return RunExclusiveParameterOperationAsync(async () =>
        {
            EnsureCurrentConnectionAvailable();
            return await action(_connection, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Takes the permit and hands it to a lease that keeps it until disposed. Reads, writes, loads
    /// and polls wait or return false meanwhile. If the session is not online, the permit is
    /// returned before the exception escapes, so a failed acquire does not leave the semaphore
    /// taken.
    /// </summary>
    public async Task<IExclusiveDeviceConnectionLease> AcquireCurrentConnectionAsync(CancellationToken cancellationToken = default)
    {
        await _parameterOperationSemaphore.WaitAsync(cancellationToken);

        try
        {
            EnsureCurrentConnectionAvailable();
            return new ExclusiveDeviceConnectionLease(this, _connection);
        }
        catch
        {
            _parameterOperationSemaphore.Release();
            throw;
        }
    }

    /// <summary>
    /// Collapses concurrent loads. If one is running, its task is returned: the caller awaits that
    /// load instead of its own action, its progress sink gets only a waiting notice, and its token
    /// is not applied. Otherwise the loading flag is set, the last progress is cleared and the new
    /// load starts inside the lock.
    /// </summary>
    private Task RunSingleParameterLoadAsync(
        Func<Task> action,
        IProgress<ParameterReadProgressInfo>? progress,
        int totalCount,
        CancellationToken cancellationToken)
    {
        lock (_parameterLoadSyncRoot)
        {
            if (_currentParameterLoadTask is not null && !_currentParameterLoadTask.IsCompleted)
            {
                ReportProgress(progress, 0, totalCount, string.Empty, string.Empty, "当前设备正在读取参数，请等待上一轮完成。");
                return _currentParameterLoadTask;
            }

            IsActualParameterLoading = true;
            _lastParameterReadProgress = null;
            // Starting the task inside the lock makes the check above and this assignment atomic.
            // The load's first await is the semaphore wait, so the lock is not held during
            // communication.
            _currentParameterLoadTask = RunParameterLoadCoreAsync(action, progress, totalCount, cancellationToken);
            return _currentParameterLoadTask;
        }
    }

    /// <summary>
    /// Wraps a load. Cancellation from the caller's token records a timeout message and rethrows.
    /// Any other error becomes an InvalidOperationException whose message names the last group or
    /// parameter reached, and a matching progress report is sent. The finally block clears the load
    /// state under the lock so the next request starts a new load.
    /// </summary>
    private async Task RunParameterLoadCoreAsync(
        Func<Task> action,
        IProgress<ParameterReadProgressInfo>? progress,
        int totalCount,
        CancellationToken cancellationToken)
    {
        try
        {
            await RunExclusiveParameterOperationAsync(action, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            LastConnectionMessage = BuildInterruptedReadMessage();
            throw;
        }
        catch (Exception exception)
        {
            LastConnectionMessage = BuildFailedReadMessage(exception.Message);
            ReportFailedReadProgress(progress, totalCount, LastConnectionMessage);
            throw new InvalidOperationException(LastConnectionMessage, exception);
        }
        finally
        {
            lock (_parameterLoadSyncRoot)
            {
                IsActualParameterLoading = false;
                _currentParameterLoadTask = null;
            }
        }
    }

    /// <summary>
    /// Holds the permit for the whole action and opens a log scope naming the device, and releases
    /// the permit even when the action throws. The permit is not reentrant: an action that awaited
    /// another public read or write method of this session would wait on itself.
    /// </summary>
    private async Task RunExclusiveParameterOperationAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        await _parameterOperationSemaphore.WaitAsync(cancellationToken);
        try
        {
            using var deviceScope = CommunicationLogService.BeginScope(BuildDeviceCommunicationLogSource());
            await action();
        }
        finally
        {
            _parameterOperationSemaphore.Release();
        }
    }

    private async Task<TResult> RunExclusiveParameterOperationAsync<TResult>(Func<Task<TResult>> action, CancellationToken cancellationToken)
    {
        await _parameterOperationSemaphore.WaitAsync(cancellationToken);
        try
        {
            using var deviceScope = CommunicationLogService.BeginScope(BuildDeviceCommunicationLogSource());
            return await action();
        }
        finally
        {
            _parameterOperationSemaphore.Release();
        }
    }

    /// <summary>
    /// While offline with a live configuration, log entries use the configured profile so they show
    /// its endpoint and station address. A blank endpoint is replaced with a not-configured label.
    /// </summary>
    private string BuildDeviceCommunicationLogSource()
    {
        var profile = Profile.Kind == ConnectionKind.Offline && ConfiguredProfile.Kind != ConnectionKind.Offline
            ? ConfiguredProfile
            : Profile;
        var displayName = string.IsNullOrWhiteSpace(DisplayName) ? profile.Name : DisplayName;
        var endpoint = string.IsNullOrWhiteSpace(profile.Endpoint) ? "未配置端点" : profile.Endpoint;
        return $"设备:{displayName} [{endpoint}, 站号 {profile.StationAddress}]";
    }

    /// <summary>
    /// Refuses sessions configured as offline and passes sessions already online. Otherwise it
    /// connects, which includes the function-group read, and throws the connect message if the
    /// device is still not online.
    /// </summary>
    private async Task EnsureReadyForExclusiveConnectionAsync(CancellationToken cancellationToken)
    {
        if (ConfiguredProfile.Kind == ConnectionKind.Offline)
        {
            throw new InvalidOperationException($"设备 {DisplayName} 当前为离线模式，无法执行实时示波器通信。");
        }

        if (IsOnline)
        {
            return;
        }

        await ConnectCoreAsync(progress: null, cancellationToken);

        if (!IsOnline)
        {
            throw new InvalidOperationException(LastConnectionMessage ?? $"设备 {DisplayName} 当前未在线，无法执行实时示波器通信。");
        }
    }

    /// <summary>
    /// Synchronous check that never connects. It throws for a session configured as offline, or for
    /// one that is not on a live profile with a Connected state.
    /// </summary>
    private void EnsureCurrentConnectionAvailable()
    {
        if (ConfiguredProfile.Kind == ConnectionKind.Offline)
        {
            throw new InvalidOperationException($"设备 {DisplayName} 当前为离线模式，无法执行实时示波器通信。");
        }

        if (Profile.Kind == ConnectionKind.Offline || ConnectionState != DeviceConnectionState.Connected)
        {
            throw new InvalidOperationException(LastConnectionMessage ?? $"设备 {DisplayName} 当前未保持在线连接，无法继续示波器通信。");
        }
    }

    /// <summary>
    /// Reached only through a lease's first DisposeAsync, which releases the permit that
    /// AcquireCurrentConnectionAsync kept.
    /// </summary>
    private void ReleaseExclusiveConnectionLease()
    {
        _parameterOperationSemaphore.Release();
    }

    /// <summary>
    /// Holds the permit taken by AcquireCurrentConnectionAsync. The Interlocked flag makes disposal
    /// idempotent: repeated DisposeAsync calls release the permit once.
    /// </summary>
    private sealed class ExclusiveDeviceConnectionLease : IExclusiveDeviceConnectionLease
    {
        private readonly DeviceSession _owner;
        private int _disposed;

        public ExclusiveDeviceConnectionLease(DeviceSession owner, IDeviceConnection connection)
        {
            _owner = owner;
            Connection = connection;
        }

        public IDeviceConnection Connection { get; }

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.ReleaseExclusiveConnectionLease();
            }

            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Copies every actual value that has a catalog definition into the offline connection, ordered
    /// by the range service, so the offline side mirrors the last known device state. Values with
    /// unknown keys are dropped, and nothing is written when no values remain.
    /// </summary>
    private async Task SyncOfflineSnapshotAsync(CancellationToken cancellationToken)
    {
        var actualValues = Runtime.ActualValues;
        if (actualValues.Count == 0)
        {
            return;
        }

        var requests = actualValues
            .Select(value =>
            {
                if (!Catalog.TryGetDefinition(value.Key, out var definition) || definition is null)
                {
                    return null;
                }

                return new ParameterWriteRequest(definition, value.Value);
            })
            .Where(request => request is not null)
            .Cast<ParameterWriteRequest>()
            .ToArray();

        if (requests.Length == 0)
        {
            return;
        }

        var orderedOfflineRequests = DynamicParameterRangeValidationService.OrderWriteRequests(requests);
        await _offlineConnection.WriteAsync(orderedOfflineRequests, cancellationToken);
    }

    private async Task RefreshCurrentConnectionAsync(IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        await RefreshDefinitionsWithGroupOptimizationAsync(_connection, definitions, progress, cancellationToken);
    }

    /// <summary>
    /// Requires the session to be online. Definitions are grouped by group name, with a null name
    /// treated as empty, and groups are visited in order of their lowest address. Each group uses
    /// the optimised group read when available and its name is not blank. Values are applied group
    /// by group, so LastConnectionMessage ends up reflecting only the last group read.
    /// </summary>
    private async Task RefreshCurrentConnectionByParameterRangesAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken)
    {
        EnsureCurrentConnectionAvailable();

        using var scope = CommunicationLogService.BeginScope("读取参数");

        foreach (var group in OrderDefinitions(definitions)
                     .GroupBy(definition => definition.Group ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(group => group.Min(definition => definition.Address)))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var groupDefinitions = group
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (groupDefinitions.Length == 0)
            {
                continue;
            }

            using var detailScope = CommunicationLogService.BeginScope(BuildReadParameterLogSource(groupDefinitions));
            IReadOnlyCollection<ParameterValue> values;
            if (_connection is IParameterGroupOptimizedConnection optimizedConnection && !string.IsNullOrWhiteSpace(group.Key))
            {
                values = await optimizedConnection.ReadParameterGroupAsync(groupDefinitions, cancellationToken);
            }
            else
            {
                values = await _connection.ReadAsync(groupDefinitions, cancellationToken);
            }

            Runtime.ApplyActualValues(values);
            UpdateLastReadMessage(values);
        }

        MarkActualParametersLoaded();
        await SyncOfflineSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// Uses per-group plans only when the set covers whole catalog groups exactly. Any partial or
    /// unnamed group sends the whole set to address-chunked reading instead.
    /// </summary>
    private async Task RefreshDefinitionsWithGroupOptimizationAsync(
        IDeviceConnection connection,
        IReadOnlyCollection<ParameterDefinition> definitions,
        IProgress<ParameterReadProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var orderedDefinitions = OrderDefinitions(definitions);
        if (TryBuildCompleteGroupReadPlans(orderedDefinitions, out var groupReadPlans))
        {
            await RefreshDefinitionsByGroupPlansAsync(connection, groupReadPlans, progress, cancellationToken);
            return;
        }

        await RefreshDefinitionsAsync(connection, definitions, progress, cancellationToken);
    }

    /// <summary>
    /// Expects a non-empty set, which RefreshGroupAsync guarantees; indexing the first and last
    /// definitions would fail on an empty one. The whole group is read in one call, and the
    /// optimised group read is used only for function groups. Progress ends with the first failure
    /// or with the completed key range.
    /// </summary>
    private async Task RefreshCurrentGroupConnectionAsync(string group, IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        EnsureCurrentConnectionAvailable();

        using var scope = CommunicationLogService.BeginScope("读取参数");
        var orderedDefinitions = OrderDefinitions(definitions);
        var total = orderedDefinitions.Length;
        var firstDefinition = orderedDefinitions[0];
        var lastDefinition = orderedDefinitions[^1];
        using var detailScope = CommunicationLogService.BeginScope(BuildReadParameterLogSource(orderedDefinitions));

        ReportProgress(progress, 0, total, string.Empty, group, $"正在读取 {group} 组参数...");

        IReadOnlyCollection<ParameterValue> values;
        if (_connection is IParameterGroupOptimizedConnection groupOptimizedConnection &&
            ParameterGroupPolicy.IsFunctionGroup(group))
        {
            values = await groupOptimizedConnection.ReadParameterGroupAsync(definitions, cancellationToken);
        }
        else
        {
            values = await _connection.ReadAsync(definitions, cancellationToken);
        }
        Runtime.ApplyActualValues(values);
        UpdateLastReadMessage(values);
        MarkActualParametersLoaded();
        await SyncOfflineSnapshotAsync(cancellationToken);

        var failed = values.FirstOrDefault(item => !item.IsSuccess);
        if (failed is not null)
        {
            ReportProgress(progress, total, total, failed.Key, group, failed.ErrorMessage);
            return;
        }

        ReportProgress(progress, total, total, lastDefinition.Key, group, $"已完成 {group} 组参数读取：{firstDefinition.Key} ~ {lastDefinition.Key}");
    }

    /// <summary>
    /// Returns true only when it had to connect, because that connect already read the function
    /// groups. Returns false for sessions configured as offline or already online. Throws when the
    /// connect leaves the device offline.
    /// </summary>
    private async Task<bool> EnsureReadyForRefreshAsync(IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        if (ConfiguredProfile.Kind == ConnectionKind.Offline)
        {
            return false;
        }

        if (IsOnline)
        {
            return false;
        }

        await ConnectCoreAsync(progress, cancellationToken);

        if (!IsOnline)
        {
            throw new InvalidOperationException(LastConnectionMessage ?? $"设备 {DisplayName} 当前未在线，无法刷新参数。");
        }

        return true;
    }

    /// <summary>
    /// Without a progress sink, the whole set is read in one call. With a sink, definitions are
    /// sorted by address and read in chunks so progress can advance chunk by chunk. A failed chunk
    /// reports its first failure, and reading goes on with the next chunk.
    /// </summary>
    private async Task RefreshDefinitionsAsync(IDeviceConnection connection, IReadOnlyCollection<ParameterDefinition> definitions, IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken)
    {
        using var scope = CommunicationLogService.BeginScope("读取参数");
        using var detailScope = CommunicationLogService.BeginScope(BuildReadParameterLogSource(definitions));

        if (progress is null)
        {
            var values = await connection.ReadAsync(definitions, cancellationToken);
            Runtime.ApplyActualValues(values);
            UpdateLastReadMessage(values);
            MarkActualParametersLoaded();
            await SyncOfflineSnapshotAsync(cancellationToken);
            return;
        }

        var orderedDefinitions = OrderDefinitions(definitions);
        var total = orderedDefinitions.Length;
        ReportProgress(progress, 0, total, string.Empty, string.Empty, "正在读取参数...");

        var completedCount = 0;
        foreach (var readChunk in BuildProgressReadChunks(orderedDefinitions))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var firstDefinition = readChunk.Definitions[0];
            var lastDefinition = readChunk.Definitions[^1];
            ReportProgress(progress, completedCount, total, firstDefinition.Key, firstDefinition.Group, BuildReadingChunkMessage(readChunk));

            var values = await connection.ReadAsync(readChunk.Definitions, cancellationToken);
            Runtime.ApplyActualValues(values);
            UpdateLastReadMessage(values);

            // The count advances by the chunk's definition count whether the chunk succeeded or
            // not, so progress still reaches the total.
            completedCount += readChunk.Definitions.Count;
            var failed = values.FirstOrDefault(item => !item.IsSuccess);
            if (failed is not null)
            {
                ReportProgress(progress, completedCount, total, failed.Key, firstDefinition.Group, failed.ErrorMessage);
                continue;
            }

            ReportProgress(progress, completedCount, total, lastDefinition.Key, lastDefinition.Group, BuildReadChunkCompletedMessage(readChunk));
        }

        MarkActualParametersLoaded();
        await SyncOfflineSnapshotAsync(cancellationToken);
    }

    /// <summary>
    /// Sets LastConnectionMessage from the first failed value, with its group looked up in the
    /// catalog, or clears it when every value succeeded or the set is empty. A successful read
    /// therefore erases an earlier failure message.
    /// </summary>
    private void UpdateLastReadMessage(IReadOnlyCollection<ParameterValue> values)
    {
        var failed = values.FirstOrDefault(item => !item.IsSuccess);
        if (failed is null)
        {
            LastConnectionMessage = null;
            return;
        }

        var group = string.Empty;
        if (Catalog.TryGetDefinition(failed.Key, out var definition) && definition is not null)
        {
            group = definition.Group;
        }

        LastConnectionMessage = BuildFailedReadMessage(failed.ErrorMessage, group, failed.Key);
    }

    private void EnsureWriteRequestIsValid(
        ParameterWriteRequest request,
        IReadOnlyDictionary<string, long> requestValues)
    {
        var validationError = GetWriteValidationError(request, requestValues);
        if (validationError is not null)
        {
            throw new InvalidOperationException(validationError);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: read-only access, dynamic minimum, dynamic maximum, the decimal
    /// digit rule from the definition's options, the binary digit table, then the hexadecimal digit
    /// table. The first failing check's message is returned, and null means the value may be
    /// written. For a resolved range of 0 to 500, a value of 600 fails on the maximum before any
    /// digit rule runs.
    /// </summary>
    private string? GetWriteValidationError(
        ParameterWriteRequest request,
        IReadOnlyDictionary<string, long> requestValues)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Definition);

        var definition = request.Definition;
        if (definition.Access == ParameterAccess.ReadOnly)
        {
            return $"参数 {definition.Key} 为只读参数，不能下发到设备。";
        }

        // The range is resolved per request from the catalog, the runtime and the batch's values,
        // so one parameter's limits can differ between batches.
        var dynamicRange = DynamicParameterRangeValidationService.ResolveRange(
            Catalog,
            Runtime,
            definition,
            requestValues);
        if (dynamicRange.Minimum.Value.HasValue && request.Value < dynamicRange.Minimum.Value.Value)
        {
            return $"参数 {definition.Key} 的值 {request.Value} 小于最小值 {dynamicRange.Minimum.Text}。";
        }

        if (dynamicRange.Maximum.Value.HasValue && request.Value > dynamicRange.Maximum.Value.Value)
        {
            return $"参数 {definition.Key} 的值 {request.Value} 大于最大值 {dynamicRange.Maximum.Text}。";
        }

        if (DecimalDigitInputRule.TryCreate(definition.Options, out var decimalDigitRule) &&
            !decimalDigitRule.IsValidValue(request.Value))
        {
            return $"参数 {definition.Key} 的值必须为 {decimalDigitRule.Length} 位组合值，且每一位必须符合参数定义。";
        }

        if (TryGetBinaryDigitLength(definition.Key, out var binaryDigitLength) &&
            !IsBinaryDigitValue(request.Value, binaryDigitLength))
        {
            return $"参数 {definition.Key} 的值必须为最多 {binaryDigitLength} 位，且每一位只能是 0 或 1。";
        }

        if (HexDigitParameterRules.TryGetValue(definition.Key, out var hexDigitRule) &&
            !IsHexDigitValue(request.Value, hexDigitRule))
        {
            return $"参数 {definition.Key} 的值必须为 {hexDigitRule.Length} 位，且每一位只能是 {hexDigitRule.MinimumDigit} 至 {hexDigitRule.MaximumDigit}。";
        }

        return null;
    }

    private static bool TryGetBinaryDigitLength(string key, out int length)
    {
        return BinaryDigitParameterLengths.TryGetValue(key, out length);
    }

    /// <summary>
    /// Works on the decimal text of the value. With a length of 3, 101 passes, 0 passes as one
    /// digit, 1001 fails on length and 12 fails on the 2. Negative values are rejected before
    /// conversion.
    /// </summary>
    private static bool IsBinaryDigitValue(long value, int length)
    {
        if (value < 0)
        {
            return false;
        }

        var text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return text.Length <= length &&
               text.All(character => character is '0' or '1');
    }

    /// <summary>
    /// Converts the value to uppercase hexadecimal text. Any digit from A to F fails the 0 to 9
    /// test, and text longer than Length fails before padding. For P2-55 (3, 0, 1), 0x101 (257)
    /// passes, while 0x102 (258) fails on the 2.
    /// </summary>
    private static bool IsHexDigitValue(long value, HexDigitInputRule rule)
    {
        if (value < 0)
        {
            return false;
        }

        var text = value.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
        if (text.Length > rule.Length)
        {
            return false;
        }

        text = text.PadLeft(rule.Length, '0');
        return text.All(character =>
            character >= '0' &&
            character <= '9' &&
            character - '0' >= rule.MinimumDigit &&
            character - '0' <= rule.MaximumDigit);
    }

    /// <summary>
    /// Later duplicates win, matched case-insensitively: requests A=1 then a=2 produce a map
    /// holding 2 under the first key's spelling.
    /// </summary>
    private static IReadOnlyDictionary<string, long> BuildRequestValueMap(IEnumerable<ParameterWriteRequest> requests)
    {
        return requests
            .GroupBy(request => request.Definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Value,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sorts by address, then by key. This order is the one that progress reports and address
    /// chunking rely on.
    /// </summary>
    private static ParameterDefinition[] OrderDefinitions(IReadOnlyCollection<ParameterDefinition> definitions)
    {
        return definitions
            .OrderBy(item => item.Address)
            .ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string BuildReadParameterLogSource(IEnumerable<ParameterDefinition> definitions)
    {
        return $"读取参数({FormatParameterRange(definitions)})";
    }

    private static string BuildWriteParameterLogSource(IEnumerable<ParameterWriteRequest> requests)
    {
        var requestList = requests.ToArray();
        if (requestList.Length == 0)
        {
            return "写入参数";
        }

        return $"写入参数({FormatParameterRange(requestList.Select(request => request.Definition))}) 数据({FormatWriteData(requestList)})";
    }

    private static string BuildWriteReadBackLogSource(IEnumerable<ParameterDefinition> definitions)
    {
        return $"写入参数回读({FormatParameterRange(definitions)})";
    }

    /// <summary>
    /// Null definitions are dropped. The text runs from the lowest-address key to the highest, so
    /// keys at addresses 5, 1 and 3 give the key at 1, then the key at 5.
    /// </summary>
    private static string FormatParameterRange(IEnumerable<ParameterDefinition> definitions)
    {
        var definitionList = definitions
            .Where(definition => definition is not null)
            .OrderBy(definition => definition.Address)
            .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return definitionList.Length switch
        {
            0 => "无",
            1 => definitionList[0].Key,
            _ => $"{definitionList[0].Key}~{definitionList[^1].Key}"
        };
    }

    /// <summary>
    /// A single request logs only its value; several requests log key=value pairs separated by
    /// semicolons.
    /// </summary>
    private static string FormatWriteData(IReadOnlyList<ParameterWriteRequest> requests)
    {
        if (requests.Count == 1)
        {
            return requests[0].Value.ToString();
        }

        return string.Join(';', requests.Select(request => $"{request.Definition.Key}={request.Value}"));
    }

    /// <summary>
    /// Expects definitions sorted by address. Each definition covers Address to Address plus
    /// max(WordLength, 1). A new chunk starts at a gap or when the chunk would exceed 32 words. For
    /// example, A at 0 (1 word), B at 1 (2 words) and C at 5 give the chunk [A, B] covering 0 to 3,
    /// then [C]. A single definition longer than 32 words still forms its own chunk.
    /// </summary>
    private static IReadOnlyList<ParameterReadChunk> BuildProgressReadChunks(IReadOnlyList<ParameterDefinition> definitions)
    {
        var chunks = new List<ParameterReadChunk>();
        if (definitions.Count == 0)
        {
            return chunks;
        }

        var currentDefinitions = new List<ParameterDefinition>();
        var chunkStartAddress = 0;
        var chunkEndAddress = 0;

        foreach (var definition in definitions)
        {
            var definitionStartAddress = definition.Address;
            var definitionEndAddress = definitionStartAddress + Math.Max(definition.WordLength, 1);
            if (currentDefinitions.Count == 0)
            {
                currentDefinitions.Add(definition);
                chunkStartAddress = definitionStartAddress;
                chunkEndAddress = definitionEndAddress;
                continue;
            }

            var mergedEndAddress = Math.Max(chunkEndAddress, definitionEndAddress);
            var mergedWordCount = mergedEndAddress - chunkStartAddress;
            // A start equal to the current end counts as touching, not as a gap, so adjacent
            // definitions merge into one read.
            var shouldStartNewChunk =
                definitionStartAddress > chunkEndAddress ||
                mergedWordCount > MaxProgressReadWordCountPerChunk;

            if (shouldStartNewChunk)
            {
                chunks.Add(new ParameterReadChunk(currentDefinitions.ToArray()));
                currentDefinitions = [definition];
                chunkStartAddress = definitionStartAddress;
                chunkEndAddress = definitionEndAddress;
                continue;
            }

            currentDefinitions.Add(definition);
            chunkEndAddress = mergedEndAddress;
        }

        chunks.Add(new ParameterReadChunk(currentDefinitions.ToArray()));

        return chunks;
    }

    /// <summary>
    /// Succeeds only when every group in the set is named and, after sorting, matches its catalog
    /// group exactly in keys, addresses and word lengths. For example, 9 of a catalog group's 10
    /// definitions makes the whole attempt fail. Plans follow lowest address, and function groups
    /// are flagged for whole-group reads.
    /// </summary>
    private bool TryBuildCompleteGroupReadPlans(
        IReadOnlyList<ParameterDefinition> definitions,
        out IReadOnlyList<ParameterGroupReadPlan> plans)
    {
        plans = Array.Empty<ParameterGroupReadPlan>();

        if (definitions.Count == 0)
        {
            return false;
        }

        var groups = definitions
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ToArray();
        if (groups.Length == 0)
        {
            return false;
        }

        var builtPlans = new List<ParameterGroupReadPlan>(groups.Length);
        foreach (var group in groups)
        {
            var groupName = group.Key;
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return false;
            }

            var actualDefinitions = group
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var catalogDefinitions = Catalog.GetDefinitionsForGroup(groupName)
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (actualDefinitions.Length != catalogDefinitions.Length)
            {
                return false;
            }

            for (var index = 0; index < actualDefinitions.Length; index++)
            {
                var actualDefinition = actualDefinitions[index];
                var catalogDefinition = catalogDefinitions[index];
                if (!string.Equals(actualDefinition.Key, catalogDefinition.Key, StringComparison.OrdinalIgnoreCase)
                    || actualDefinition.Address != catalogDefinition.Address
                    || actualDefinition.WordLength != catalogDefinition.WordLength)
                {
                    return false;
                }
            }

            var useWholeGroupOptimization = ParameterGroupPolicy.IsFunctionGroup(groupName);
            builtPlans.Add(new ParameterGroupReadPlan(groupName, actualDefinitions, useWholeGroupOptimization));
        }

        plans = builtPlans;
        return plans.Count > 0;
    }

    /// <summary>
    /// Reads plan by plan. Flagged plans use a whole-group read on capable connections, others a
    /// per-parameter progress read if supported, else a plain read. The callback captures
    /// completedCount, which is updated only after each plan's read, so the progress index
    /// continues across plans.
    /// </summary>
    private async Task RefreshDefinitionsByGroupPlansAsync(
        IDeviceConnection connection,
        IReadOnlyList<ParameterGroupReadPlan> plans,
        IProgress<ParameterReadProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var total = plans.Sum(plan => plan.Definitions.Count);
        ReportProgress(progress, 0, total, string.Empty, string.Empty, "正在读取参数...");

        var completedCount = 0;
        foreach (var plan in plans)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var firstDefinition = plan.Definitions[0];
            var lastDefinition = plan.Definitions[^1];
            ReportProgress(progress, completedCount, total, firstDefinition.Key, plan.Group, $"正在读取 {plan.Group} 组参数...");

            using var detailScope = CommunicationLogService.BeginScope(BuildReadParameterLogSource(plan.Definitions));
            IReadOnlyCollection<ParameterValue> values;
            if (plan.UseWholeGroupOptimization &&
                connection is IParameterGroupOptimizedConnection groupOptimizedConnection)
            {
                values = await groupOptimizedConnection.ReadParameterGroupAsync(plan.Definitions, cancellationToken);
            }
            else if (connection is IParameterReadProgressConnection optimizedConnection)
            {
                values = await optimizedConnection.ReadAsync(
                    plan.Definitions,
                    (definition, index) =>
                        ReportProgress(
                            progress,
                            completedCount + index,
                            total,
                            definition.Key,
                            definition.Group,
                            $"正在读取 {definition.Key}"),
                    cancellationToken);
            }
            else
            {
                values = await connection.ReadAsync(plan.Definitions, cancellationToken);
            }

            Runtime.ApplyActualValues(values);
            UpdateLastReadMessage(values);
            completedCount += plan.Definitions.Count;

            var failed = values.FirstOrDefault(item => !item.IsSuccess);
            if (failed is not null)
            {
                ReportProgress(progress, completedCount, total, failed.Key, plan.Group, failed.ErrorMessage);
                continue;
            }

            ReportProgress(progress, completedCount, total, lastDefinition.Key, plan.Group, $"已完成 {plan.Group} 组参数读取：{firstDefinition.Key} ~ {lastDefinition.Key}");
        }

        // The flag and the snapshot sync come after all plans, including plans that had failed
        // values.
        MarkActualParametersLoaded();
        await SyncOfflineSnapshotAsync(cancellationToken);
    }

    private static string BuildReadingChunkMessage(ParameterReadChunk chunk)
    {
        return chunk.Definitions.Count == 1
            ? $"正在读取 {chunk.Definitions[0].Key}"
            : $"正在读取 {chunk.Definitions[0].Key} - {chunk.Definitions[^1].Key}";
    }

    private static string BuildReadChunkCompletedMessage(ParameterReadChunk chunk)
    {
        return chunk.Definitions.Count == 1
            ? $"已读取 {chunk.Definitions[0].Key}"
            : $"已读取 {chunk.Definitions[0].Key} - {chunk.Definitions[^1].Key}";
    }

    /// <summary>
    /// Records the snapshot even without a sink, because failure and timeout messages read it
    /// later.
    /// </summary>
    private void ReportProgress(IProgress<ParameterReadProgressInfo>? progress, int current, int total, string currentParameterKey, string currentGroup, string? message)
    {
        var progressInfo = new ParameterReadProgressInfo(DisplayName, current, total, currentParameterKey, currentGroup, message);
        _lastParameterReadProgress = progressInfo;
        if (progress is null)
        {
            return;
        }

        progress.Report(progressInfo);
    }

    /// <summary>
    /// Repeats the last reported position with the failure message. When no positive total had been
    /// reported yet, the caller's total is used instead.
    /// </summary>
    private void ReportFailedReadProgress(IProgress<ParameterReadProgressInfo>? progress, int totalCount, string message)
    {
        var lastProgress = _lastParameterReadProgress;
        ReportProgress(
            progress,
            lastProgress?.Current ?? 0,
            lastProgress?.Total > 0 ? lastProgress.Total : totalCount,
            lastProgress?.CurrentParameterKey ?? string.Empty,
            lastProgress?.CurrentGroup ?? string.Empty,
            message);
    }

    /// <summary>
    /// Locates the failure by the last reported group and parameter, which may be empty if no
    /// progress had been recorded.
    /// </summary>
    private string BuildFailedReadMessage(string errorMessage)
    {
        var lastProgress = _lastParameterReadProgress;
        return BuildFailedReadMessage(
            errorMessage,
            lastProgress?.CurrentGroup ?? string.Empty,
            lastProgress?.CurrentParameterKey ?? string.Empty);
    }

    /// <summary>
    /// A blank error becomes a generic communication-error text. With no location the error text is
    /// returned alone; otherwise it is prefixed with the group and key.
    /// </summary>
    private string BuildFailedReadMessage(string? errorMessage, string currentGroup, string currentParameterKey)
    {
        var locationDescription = BuildReadLocationDescription(currentGroup, currentParameterKey);
        var normalizedError = string.IsNullOrWhiteSpace(errorMessage) ? "通讯异常" : errorMessage.Trim();
        return string.IsNullOrWhiteSpace(locationDescription)
            ? normalizedError
            : $"读取 {locationDescription} 失败：{normalizedError}";
    }

    /// <summary>
    /// Without a recorded progress position, or with an empty one, the timeout text names only the
    /// device. Otherwise it also names the last group and key reached.
    /// </summary>
    private string BuildInterruptedReadMessage()
    {
        var lastProgress = _lastParameterReadProgress;
        if (lastProgress is null)
        {
            return $"连接 {DisplayName} 超时，已自动中断，请检查通讯线、站号、波特率和通讯方式。";
        }

        var locationDescription = BuildReadLocationDescription(lastProgress.CurrentGroup, lastProgress.CurrentParameterKey);
        return string.IsNullOrWhiteSpace(locationDescription)
            ? $"连接 {DisplayName} 超时，已自动中断，请检查通讯线、站号、波特率和通讯方式。"
            : $"连接 {DisplayName} 超时，已自动中断，最后读取到 {locationDescription}，请检查通讯线、站号、波特率和通讯方式。";
    }

    /// <summary>
    /// Prefers group and key together, then the key alone, then the group alone, and returns empty
    /// when both are blank.
    /// </summary>
    private static string BuildReadLocationDescription(string? currentGroup, string? currentParameterKey)
    {
        if (!string.IsNullOrWhiteSpace(currentGroup) && !string.IsNullOrWhiteSpace(currentParameterKey))
        {
            return $"{currentGroup} 组 / {currentParameterKey}";
        }

        if (!string.IsNullOrWhiteSpace(currentParameterKey))
        {
            return currentParameterKey;
        }

        if (!string.IsNullOrWhiteSpace(currentGroup))
        {
            return $"{currentGroup} 组";
        }

        return string.Empty;
    }

    /// <summary>
    /// Only sessions configured as live set the flag, and no code in this class clears it.
    /// </summary>
    private void MarkActualParametersLoaded()
    {
        if (ConfiguredProfile.Kind == ConnectionKind.Offline)
        {
            return;
        }

        HasLoadedActualParameters = true;
    }

    private Task<string?> TryRefreshDeviceIdentityAsync(IDeviceConnection connection, CancellationToken cancellationToken)
    {
        return TryRefreshDeviceIdentityAsync(connection, ConfiguredProfile.Protocol, cancellationToken);
    }

    /// <summary>
    /// Returns null, meaning accepted, when the connection cannot read device info or the protocol
    /// is not one that is checked. Otherwise it resolves the identity through the model catalog and
    /// rejects an unknown product code or a catalog id different from the expected one.
    /// DeviceIdentity changes only when the device is accepted.
    /// </summary>
    private async Task<string?> TryRefreshDeviceIdentityAsync(
        IDeviceConnection connection,
        DeviceProtocolKind protocol,
        CancellationToken cancellationToken)
    {
        using var scope = CommunicationLogService.BeginScope("识别驱动器");

        if (connection is not IInverterDeviceInfoReader reader || !IsIdentityValidationProtocol(protocol))
        {
            return null;
        }

        var info = await reader.ReadDeviceInfoAsync(cancellationToken);
        var actualDeviceIdentity = DeviceIdentityResolver.Resolve(info, _modelCatalog);
        if (actualDeviceIdentity.ProductCode is null)
        {
            return $"当前设备未能在机型表中识别，产品码 {info.ProductCode}，机型号 {info.ModelCode}，功率段 {info.PowerSection}，已拒绝连接。";
        }

        var mismatchMessage = BuildCatalogMismatchMessage(actualDeviceIdentity);
        if (!string.IsNullOrWhiteSpace(mismatchMessage))
        {
            return mismatchMessage;
        }

        DeviceIdentity = actualDeviceIdentity;
        return null;
    }

    /// <summary>
    /// Only the legacy inverter and Modbus RTU protocols are checked; any other protocol connects
    /// without identity validation.
    /// </summary>
    private static bool IsIdentityValidationProtocol(DeviceProtocolKind protocol)
    {
        return protocol == DeviceProtocolKind.LegacyInverter || protocol == DeviceProtocolKind.ModbusRtu;
    }

    /// <summary>
    /// Catalog ids are compared trimmed and case-insensitively, with null and blank both treated as
    /// empty, so two blank ids count as a match.
    /// </summary>
    private string? BuildCatalogMismatchMessage(DeviceIdentity actualDeviceIdentity)
    {
        var actualCatalogId = NormalizeCatalogId(actualDeviceIdentity.CatalogId);
        var expectedCatalogId = NormalizeCatalogId(_expectedDeviceIdentity.CatalogId);
        if (string.Equals(actualCatalogId, expectedCatalogId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return $"当前设备识别为 {actualDeviceIdentity.DisplayText}，与工程配置 {_expectedDeviceIdentity.DisplayText} 不匹配，已拒绝连接。";
    }

    private static string NormalizeCatalogId(string? catalogId)
    {
        return string.IsNullOrWhiteSpace(catalogId)
            ? string.Empty
            : catalogId.Trim();
    }

    /// <summary>
    /// Disconnects with CancellationToken.None and swallows any exception, so cleanup during
    /// failure paths does not replace the original error.
    /// </summary>
    private static async Task SafeDisconnectAsync(IDeviceConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            await connection.DisconnectAsync(CancellationToken.None);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records the rejection reason, closes the rejected connection, and falls back to the offline
    /// connection with the expected identity. Callers return normally afterwards.
    /// </summary>
    private async Task HandleConnectionValidationFailureAsync(IDeviceConnection connection, string validationMessage, CancellationToken cancellationToken)
    {
        LastConnectionMessage = validationMessage;
        await SafeDisconnectAsync(connection, cancellationToken);
        _connection = _offlineConnection;
        _profile = _offlineProfile;
        DeviceIdentity = _expectedDeviceIdentity;
        RaiseSessionUpdated();
    }

    /// <summary>
    /// Invokes each subscriber separately and swallows its exceptions. A failing handler neither
    /// stops the others nor breaks the device operation that raised the event.
    /// </summary>
    private void RaiseSessionUpdated()
    {
        var handler = SessionUpdated;
        if (handler is null)
        {
            return;
        }

        foreach (var invocation in handler.GetInvocationList())
        {
            try
            {
                ((EventHandler)invocation).Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed record HexDigitInputRule(
        int Length,
        int MinimumDigit,
        int MaximumDigit);

    private sealed record ParameterReadChunk(IReadOnlyList<ParameterDefinition> Definitions);

    /// <summary>
    /// Definitions are address-ordered and equal to the catalog group; the flag is set for function
    /// groups, which allows a whole-group read.
    /// </summary>
    private sealed record ParameterGroupReadPlan(
        string Group,
        IReadOnlyList<ParameterDefinition> Definitions,
        bool UseWholeGroupOptimization);
}
