/*
 * Runs a drive self-learning page for one device session. It builds setting, run-control and
 * result sections of wizard fields from the session's parameter catalog, and it writes edited
 * settings back to the drive. A learning run first takes a monitoring-pause lease and issues a
 * forward run. It then polls the fault and running-status parameters every 800 ms until the
 * learning bit rises and falls, issues a deceleration stop and waits for the drive to stop.
 * Terminate and fault-reset buttons go through the run-control coordinator; a terminate request
 * reaches the polling loop through shared flags. Monitoring resumes only after three stopped,
 * readable polls in a row; otherwise the lease moves to a background retry loop, which ends on
 * success, a session change, navigation or disposal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.RunControl;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.ParameterWizard;

namespace Inverter.UI.ViewModel.SelfLearning;

public sealed partial class SelfLearningViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Supplies the session registry used to resolve the target session, and the project store that
    /// is auto-saved after a successful write.
    /// </summary>
    private readonly InverterApplicationHost _applicationHost;
    /// <summary>
    /// Hands out leases that keep background monitoring paused until each lease is disposed;
    /// StartLearningAsync holds one for the whole run.
    /// </summary>
    private readonly MonitoringPauseCoordinatorService _monitoringPauseCoordinatorService;
    /// <summary>
    /// Issues the forward run, deceleration stop and fault reset commands; its results report
    /// Success or Skipped, and Skipped is treated as acceptable everywhere in this class.
    /// </summary>
    private readonly RunControlCoordinatorService _runControlCoordinator;
    /// <summary>
    /// The session whose SessionUpdated event this page listens to; it is changed only through
    /// BindSession so the handler is never left attached to an old session.
    /// </summary>
    private IDeviceSession? _boundSession;
    /// <summary>
    /// True while RefreshDefinitionsAsync is reading from the drive, so ApplyFieldValueAsync
    /// refuses writes that would race the read.
    /// </summary>
    private bool _isRefreshingFields;
    /// <summary>
    /// Guards ApplyFieldValueAsync against a second write starting before the first completes.
    /// </summary>
    private bool _isApplyingFieldValue;
    /// <summary>
    /// True from the start of StartLearningAsync until its finally block; it disables settings,
    /// enables the terminate button and keeps session events handled while the page is inactive.
    /// </summary>
    private bool _isLearningInProgress;
    /// <summary>
    /// Set by TerminateLearningCoreAsync and polled by RunLearningWorkflowAsync, which then
    /// switches from normal progress checks to waiting for the drive to stop.
    /// </summary>
    private bool _isLearningTerminationRequested;
    /// <summary>
    /// Drives LearningStatusText; reset to Idle on navigation, and every other state maps to a
    /// fixed status text in BuildLearningOperationStatusText.
    /// </summary>
    private LearningOperationState _learningOperationState;
    /// <summary>
    /// UTC time of the accepted terminate command; the workflow measures
    /// TerminationConfirmationTimeout from it.
    /// </summary>
    private DateTime? _learningTerminationRequestedAt;
    /// <summary>
    /// A pause lease that outlived a learning run because communication had not settled; while
    /// non-null, StartLearningAsync refuses to begin a new run.
    /// </summary>
    private IDisposable? _deferredMonitoringPauseLease;
    /// <summary>
    /// Cancels the background loop that owns _deferredMonitoringPauseLease; set and cleared
    /// together with that lease.
    /// </summary>
    private CancellationTokenSource? _deferredMonitoringResumeCancellation;

    /// <summary>
    /// Catalog key of the current-fault parameter; a raw value of zero means no fault.
    /// </summary>
    private const string CurrentFaultParameterKey = "U0-33";
    /// <summary>
    /// Catalog key of the running status word, tested bitwise by IsLearningRunning, IsDriveRunning
    /// and IsDecelerationStopping.
    /// </summary>
    private const string RunningStatusWordParameterKey = "U0-76";
    /// <summary>
    /// Status-word bit that is set while the drive is performing self-learning.
    /// </summary>
    private const long LearningRunningStatusBit = 0x08;
    /// <summary>
    /// Status-word bit that is set while the drive is running at all, including while decelerating
    /// to a stop.
    /// </summary>
    private const long DriveRunningStatusBit = 0x01;
    /// <summary>
    /// SpeedStageMask selects two status-word bits; when the masked value equals
    /// DecelerationStageBits the drive is in its deceleration stage. For example, 0x41 masks to
    /// 0x40 and counts as decelerating, while 0x61 masks to 0x60 and does not.
    /// </summary>
    private const long SpeedStageMask = 0x60;
    private const long DecelerationStageBits = 0x40;
    /// <summary>
    /// Number of consecutive polls that must read the drive as stopped, without an error, before
    /// monitoring may resume.
    /// </summary>
    private const int RequiredStableMonitoringReadCount = 3;
    /// <summary>
    /// Poll period of the learning loop; with EnterLearningTimeout of 15 s, the learning bit must
    /// appear within about 19 polls (15000 / 800 = 18.75), plus read time.
    /// </summary>
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromMilliseconds(800);
    private static readonly TimeSpan EnterLearningTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LearningOverallTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan TerminationConfirmationTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan OnlineProbeResumeDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MonitoringResumeCheckInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Pause between readiness attempts in the deferred resume loop; each attempt can itself take
    /// up to MonitoringResumeConfirmationTimeout.
    /// </summary>
    private static readonly TimeSpan DeferredMonitoringResumeInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MonitoringResumeConfirmationTimeout = TimeSpan.FromSeconds(20);

    public const string PageKey = "SelfLearning";

    /// <summary>
    /// The toolkit source generator turns each of these fields into a public property that raises
    /// change notifications for the view.
    /// </summary>
    [ObservableProperty]
    private string deviceName = T("未选择设备");

    [ObservableProperty]
    private ObservableCollection<ParameterWizardSectionViewModel> settingSections = new();

    [ObservableProperty]
    private ObservableCollection<ParameterWizardSectionViewModel> runSections = new();

    [ObservableProperty]
    private ObservableCollection<ParameterWizardSectionViewModel> resultSections = new();

    [ObservableProperty]
    private string learningStatusText = string.Empty;

    [ObservableProperty]
    private string learningResultText = string.Empty;

    /// <summary>
    /// Untranslated text behind LearningResultText, kept so OnLanguageChangedInternal can translate
    /// it again into the new language.
    /// </summary>
    private string _learningResultSourceText = "等待运行。";

    /// <summary>
    /// The base constructor receives the document id, title and dock region; ApplyNavigation then
    /// repeats the per-request setup, binds the session and builds the fields.
    /// </summary>
    public SelfLearningViewModel(
        InverterApplicationHost applicationHost,
        MonitoringPauseCoordinatorService monitoringPauseCoordinatorService,
        RunControlCoordinatorService runControlCoordinator,
        DocumentNavigationRequest request)
        : base(
            request.ComposeDocumentId(),
            BuildTitle(request.DeviceName),
            request.ResolveRegion(DockDocumentRegion.Center))
    {
        _applicationHost = applicationHost;
        _monitoringPauseCoordinatorService = monitoringPauseCoordinatorService;
        _runControlCoordinator = runControlCoordinator;
        SessionId = request.SessionId;
        DeviceName = string.IsNullOrWhiteSpace(request.DeviceName) ? T("未选择设备") : request.DeviceName;
        LearningStatusText = T("未启动");
        SetLearningResultText("等待运行。");
        ApplyNavigation(request);
    }

    /// <summary>
    /// Id of the target session; when null or blank, ResolveSession falls back to the host's
    /// current session and BelongsToSession matches nothing.
    /// </summary>
    public string? SessionId { get; private set; }

    /// <summary>
    /// Repoints the page at a possibly different device. A deferred monitoring pause is released
    /// first so a lease tied to the old session cannot keep monitoring paused. The fields are built
    /// and filled from cached values straight away; when the session is online, a fire-and-forget
    /// read then refreshes them from the drive. That read goes through the Safely variant, so
    /// errors end up in StatusMessage rather than in an unobserved task.
    /// </summary>
    public override void ApplyNavigation(DocumentNavigationRequest request)
    {
        ReleaseDeferredMonitoringPause();
        SessionId = request.SessionId;
        DeviceName = string.IsNullOrWhiteSpace(request.DeviceName) ? T("未选择设备") : request.DeviceName;
        Title = BuildTitle(request.DeviceName);
        _learningOperationState = LearningOperationState.Idle;
        _learningTerminationRequestedAt = null;
        LearningStatusText = T("未启动");
        SetLearningResultText("等待运行。");

        var session = ResolveSession(request);
        BindSession(session);
        RebuildSections(session);
        RefreshFieldsFromSession(session);
        if (session is { IsOnline: true })
        {
            _ = RefreshAllRelevantParametersSafelyAsync(
                session,
                "已读取自学习相关参数。",
                "读取自学习相关参数失败");
        }
    }

    /// <summary>
    /// A blank id never matches; otherwise the comparison ignores case.
    /// </summary>
    public override bool BelongsToSession(string sessionId)
    {
        return !string.IsNullOrWhiteSpace(sessionId)
               && string.Equals(SessionId, sessionId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the display name and title change; fields and learning state are left as they are.
    /// </summary>
    public override void RefreshSessionDisplayName(SessionDisplayNameChangedEventArgs e)
    {
        if (!BelongsToSession(e.SessionId))
        {
            return;
        }

        DeviceName = e.DisplayName;
        Title = BuildTitle(e.DisplayName);
    }

    /// <summary>
    /// Releasing the deferred lease resumes background monitoring and cancels its retry loop;
    /// BindSession(null) detaches the session event handler before the base cleanup.
    /// </summary>
    public override void Dispose()
    {
        ReleaseDeferredMonitoringPause();
        BindSession(null);
        base.Dispose();
    }

    /// <summary>
    /// Rebuilding the sections regenerates every translated label, option and hint. It also
    /// replaces every field view model, so edits not yet committed are dropped. Values are then
    /// reloaded from the session cache.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        var session = _boundSession;
        DeviceName = string.IsNullOrWhiteSpace(session?.DisplayName) ? T("未选择设备") : session!.DisplayName;
        Title = BuildTitle(session?.DisplayName);
        RebuildSections(session);
        RefreshFieldsFromSession(session);
        SetLearningResultText(_learningResultSourceText);
    }

    /// <summary>
    /// Concurrent executions are allowed so the toolkit keeps this command executable while an
    /// earlier call, such as an awaited learning run, is still pending. That lets the terminate and
    /// reset buttons work during a run. The field key picks the action; unknown keys do nothing.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ExecuteFieldActionAsync(ParameterWizardFieldViewModel? field)
    {
        if (field is not { IsActionButton: true })
        {
            return;
        }

        var session = _boundSession;
        if (session is null)
        {
            StatusMessage = "当前没有可操作的设备。";
            return;
        }

        if (!session.IsOnline)
        {
            StatusMessage = $"{session.DisplayName} 当前离线，不能执行 {field.Label}。";
            return;
        }

        if (string.Equals(field.Key, "RUN", StringComparison.OrdinalIgnoreCase))
        {
            await StartLearningAsync(session);
            return;
        }

        if (string.Equals(field.Key, "RESET", StringComparison.OrdinalIgnoreCase))
        {
            await ResetFaultAsync(session);
            return;
        }

        if (string.Equals(field.Key, "TERMINATE_TUNING", StringComparison.OrdinalIgnoreCase))
        {
            await TerminateLearningCoreAsync(session);
        }
    }

    /// <summary>
    /// Variant for the terminate button that also requires a learning run to be in progress and no
    /// terminate request to be already accepted. This keeps a second click from sending another
    /// stop.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ExecuteTerminateLearningAsync(ParameterWizardFieldViewModel? field)
    {
        if (field is not { IsActionButton: true }
            || !string.Equals(field.Key, "TERMINATE_TUNING", StringComparison.OrdinalIgnoreCase)
            || !_isLearningInProgress
            || _isLearningTerminationRequested)
        {
            return;
        }

        var session = _boundSession;
        if (session is null)
        {
            StatusMessage = "当前没有可操作的设备。";
            return;
        }

        if (!session.IsOnline)
        {
            StatusMessage = $"{session.DisplayName} 当前离线，不能执行 {field.Label}。";
            return;
        }

        await TerminateLearningCoreAsync(session);
    }

    /// <summary>
    /// Writes one edited field to the drive and returns true when the device ends up holding the
    /// value. It returns false without touching the drive when the field is not writable, when a
    /// refresh or another write is running, or during learning. Offline sessions, invalid input and
    /// failed writes each show a message box and revert the field to the cached session value.
    /// </summary>
    public async Task<bool> ApplyFieldValueAsync(ParameterWizardFieldViewModel? field)
    {
        if (field is null
            || field.Definition is null
            || field.IsReadOnly
            || field.IsActionButton
            || !field.IsEnabled
            || _isRefreshingFields
            || _isApplyingFieldValue
            || _isLearningInProgress)
        {
            return false;
        }

        var session = _boundSession;
        if (session is null)
        {
            StatusMessage = "当前没有可写入的设备。";
            return false;
        }

        if (!session.IsOnline)
        {
            var offlineMessage = $"{session.DisplayName} 当前离线，不能写入 {field.DisplayName}。";
            AppMessageBox.ShowInfo(T(offlineMessage), T("自学习"));
            RefreshSingleFieldFromSession(field, session);
            StatusMessage = offlineMessage;
            return false;
        }

        if (!TryResolveFieldWriteValue(field, out var targetValue, out var normalizedValueText, out var validationError))
        {
            AppMessageBox.ShowInfo(T(validationError), T("自学习"));
            RefreshSingleFieldFromSession(field, session);
            StatusMessage = validationError;
            return false;
        }

        // The value to compare against is the cached actual value, or the catalog default when
        // nothing has been read yet; an unchanged value is committed locally without a write.
        var currentValue = session.Runtime.TryGetActualValue(field.Key, out var actualValue)
            ? actualValue
            : field.Definition.DefaultValue;
        if (currentValue == targetValue)
        {
            field.CommitEditedValue(normalizedValueText);
            RefreshFieldsFromSession(session);
            return true;
        }

        _isApplyingFieldValue = true;
        try
        {
            StatusMessage = $"正在写入 {field.DisplayName}...";
            // Only the first failed result is taken; the write is treated as successful when every
            // result reports Success.
            var writeResult = (await session.WriteParametersAsync(
                    new[]
                    {
                        new ParameterWriteRequest(field.Definition, targetValue)
                    }))
                .FirstOrDefault(result => !result.Success);
            if (writeResult is not null)
            {
                var errorMessage = writeResult.ErrorMessage ?? $"{field.DisplayName} 写入失败。";
                AppMessageBox.ShowInfo(T(errorMessage), T("自学习"));
                RefreshSingleFieldFromSession(field, session);
                StatusMessage = errorMessage;
                return false;
            }

            field.CommitEditedValue(normalizedValueText);
            // Reading the parameter back after the write refreshes the session cache, so the
            // refreshed fields show what the drive actually accepted.
            await RefreshDefinitionsAsync(session, new[] { field.Definition });
            RefreshFieldsFromSession(session);
            // The auto-save outcome and its message are discarded; a failed save does not affect
            // the returned result.
            _applicationHost.Projects.TryAutoSave(out _, out _);
            StatusMessage = $"{field.DisplayName} 写入成功。";
            return true;
        }
        catch (Exception ex)
        {
            AppMessageBox.ShowInfo(T(ex.Message), T("自学习"));
            RefreshSingleFieldFromSession(field, session);
            StatusMessage = $"{field.DisplayName} 写入失败：{ex.Message}";
            return false;
        }
        finally
        {
            _isApplyingFieldValue = false;
        }
    }

    /// <summary>
    /// Entry point for the RUN button. It refuses to start while a run is active or a deferred
    /// monitoring pause still holds its lease. The monitoring pause lease is owned locally and
    /// disposed in finally, unless it is handed to the deferred resume loop, in which case the
    /// local reference is cleared first so finally leaves it alone.
    /// </summary>
    private async Task StartLearningAsync(IDeviceSession session)
    {
        if (_isLearningInProgress || _deferredMonitoringPauseLease is not null)
        {
            if (_deferredMonitoringPauseLease is not null)
            {
                StatusMessage = T("正在等待驱动器通讯稳定，后台监控保持暂停。");
            }

            return;
        }

        _isLearningInProgress = true;
        _isLearningTerminationRequested = false;
        _learningTerminationRequestedAt = null;
        IsBusy = true;
        // Entering Preparing before any await lets the finally block tell that the run never
        // reached a final state, for example when PauseAsync throws, and then mark it Failed.
        SetLearningOperationState(LearningOperationState.Preparing);
        SetLearningResultText("学习进行中...");
        RefreshActionStates();

        IDisposable? monitoringPauseLease = null;
        try
        {
            monitoringPauseLease = await _monitoringPauseCoordinatorService.PauseAsync().ConfigureAwait(true);
            var result = await RunLearningWorkflowAsync(session);
            SetLearningResultText(result.Message);
            // A terminate outcome already set its own final state, so only other failures are
            // turned into Failed here.
            if (!result.Success
                && _learningOperationState is not LearningOperationState.Terminated
                    and not LearningOperationState.TerminationConfirmationTimedOut)
            {
                SetLearningOperationState(LearningOperationState.Failed);
            }
            await RefreshAllRelevantParametersSafelyAsync(
                session,
                result.Success ? "学习完成，已刷新学习结果。" : "学习结束，已刷新当前参数。",
                "刷新自学习参数失败");
            // Only resume background monitoring after the drive is stopped and fresh
            // reads prove the connection has recovered.
            if (!await WaitForMonitoringResumeReadinessAsync(session, MonitoringResumeConfirmationTimeout).ConfigureAwait(true))
            {
                StatusMessage = T("自学习结束，但驱动器通讯尚未稳定；后台监控保持暂停并将自动重试。");
                // Ownership of the lease moves to the background loop; clearing the local
                // reference keeps the finally block from resuming monitoring early.
                StartDeferredMonitoringResume(session, monitoringPauseLease);
                monitoringPauseLease = null;
                return;
            }

            // Waits OnlineProbeResumeDelay after the readiness check has passed, then lets finally
            // dispose the lease and resume monitoring.
            await Task.Delay(OnlineProbeResumeDelay).ConfigureAwait(true);
        }
        finally
        {
            monitoringPauseLease?.Dispose();
            _isLearningInProgress = false;
            IsBusy = false;
            // A state still at Preparing or Learning here means the workflow exited without a
            // final state, so the run is marked Failed.
            if (_learningOperationState is LearningOperationState.Preparing
                or LearningOperationState.Learning)
            {
                SetLearningOperationState(LearningOperationState.Failed);
            }
            RefreshActionStates();
        }
    }

    /// <summary>
    /// Returns true once RequiredStableMonitoringReadCount polls in a row each read the status word
    /// without error and find neither the learning nor the running bit. Any running bit or failed
    /// read resets the count. With 500 ms between polls, three good reads need at least about a
    /// second plus read time; false is returned when the timeout expires first. Cancelling the
    /// token makes the delay throw OperationCanceledException to the caller.
    /// </summary>
    private async Task<bool> WaitForMonitoringResumeReadinessAsync(
        IDeviceSession session,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        var stableReadCount = 0;
        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                await RefreshMonitorFieldsAsync(session).ConfigureAwait(true);
                var statusWord = ReadRawValue(session, RunningStatusWordParameterKey);
                if (!IsLearningRunning(statusWord) && !IsDriveRunning(statusWord))
                {
                    stableReadCount++;
                    if (stableReadCount >= RequiredStableMonitoringReadCount)
                    {
                        return true;
                    }
                }
                else
                {
                    stableReadCount = 0;
                }
            }
            catch
            {
                stableReadCount = 0;
                // A failed refresh means the line is still unstable. Do not resume
                // monitoring until the drive is both stopped and readable again.
            }

            await Task.Delay(MonitoringResumeCheckInterval, cancellationToken).ConfigureAwait(true);
        }

        return false;
    }

    /// <summary>
    /// The stored lease and token source belong to the started loop until
    /// CompleteDeferredMonitoringResume or ReleaseDeferredMonitoringPause takes them over.
    /// </summary>
    private void StartDeferredMonitoringResume(IDeviceSession session, IDisposable monitoringPauseLease)
    {
        _deferredMonitoringPauseLease = monitoringPauseLease;
        _deferredMonitoringResumeCancellation = new CancellationTokenSource();
        _ = ResumeMonitoringWhenReadyAsync(session, monitoringPauseLease, _deferredMonitoringResumeCancellation);
    }

    /// <summary>
    /// Keeps monitoring paused and retries the readiness check every
    /// DeferredMonitoringResumeInterval while this page is still bound to the same online session.
    /// The loop ends and the lease is released on success, on cancellation, on a session change or
    /// when the session goes offline.
    /// </summary>
    private async Task ResumeMonitoringWhenReadyAsync(
        IDeviceSession session,
        IDisposable monitoringPauseLease,
        CancellationTokenSource cancellationSource)
    {
        try
        {
            while (!cancellationSource.IsCancellationRequested
                   && ReferenceEquals(_boundSession, session)
                   && session.IsOnline)
            {
                if (await WaitForMonitoringResumeReadinessAsync(
                        session,
                        MonitoringResumeConfirmationTimeout,
                        cancellationSource.Token).ConfigureAwait(true))
                {
                    await Task.Delay(OnlineProbeResumeDelay, cancellationSource.Token).ConfigureAwait(true);
                    // Checked again after the probe delay so that a cancellation arriving in that
                    // window does not announce a resume that ReleaseDeferredMonitoringPause is
                    // already performing.
                    if (!cancellationSource.IsCancellationRequested)
                    {
                        StatusMessage = T("驱动器通讯已稳定，已恢复后台监控。");
                        CompleteDeferredMonitoringResume(monitoringPauseLease, cancellationSource);
                        return;
                    }
                }

                await Task.Delay(DeferredMonitoringResumeInterval, cancellationSource.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
        {
        }
        finally
        {
            // The lease is completed here only if the fields still refer to it; when
            // ReleaseDeferredMonitoringPause has already taken and disposed it, the fields no
            // longer match and nothing is disposed twice.
            if (ReferenceEquals(_deferredMonitoringPauseLease, monitoringPauseLease))
            {
                CompleteDeferredMonitoringResume(monitoringPauseLease, cancellationSource);
            }
        }
    }

    /// <summary>
    /// Clears the shared fields only when they still point at this lease, so a newer deferred lease
    /// is never cleared by an older loop. The given token source and lease are always disposed;
    /// disposing the lease lets background monitoring resume.
    /// </summary>
    private void CompleteDeferredMonitoringResume(
        IDisposable monitoringPauseLease,
        CancellationTokenSource cancellationSource)
    {
        if (ReferenceEquals(_deferredMonitoringPauseLease, monitoringPauseLease))
        {
            _deferredMonitoringPauseLease = null;
            _deferredMonitoringResumeCancellation = null;
        }

        cancellationSource.Dispose();
        monitoringPauseLease.Dispose();
    }

    /// <summary>
    /// The fields are cleared before cancelling, so the finally block of the resume loop finds no
    /// matching lease and leaves disposal to this method.
    /// </summary>
    private void ReleaseDeferredMonitoringPause()
    {
        var cancellationSource = _deferredMonitoringResumeCancellation;
        var monitoringPauseLease = _deferredMonitoringPauseLease;
        _deferredMonitoringResumeCancellation = null;
        _deferredMonitoringPauseLease = null;
        cancellationSource?.Cancel();
        cancellationSource?.Dispose();
        monitoringPauseLease?.Dispose();
    }

    /// <summary>
    /// A failed reset command is reported through its result message; exceptions are shown in
    /// StatusMessage. In both cases the fault and status fields are re-read when the call does not
    /// throw.
    /// </summary>
    private async Task ResetFaultAsync(IDeviceSession session)
    {
        try
        {
            var resetResult = await _runControlCoordinator.FaultResetAsync(session);
            StatusMessage = resetResult.Message;
            await RefreshMonitorFieldsAsync(session);
        }
        catch (Exception ex)
        {
            StatusMessage = $"故障复位失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Sends a deceleration stop and, when it is accepted or skipped, raises the flags that
    /// RunLearningWorkflowAsync polls. The workflow then waits for the drive to stop. A rejected
    /// stop leaves the run going and only updates the result text.
    /// </summary>
    private async Task TerminateLearningCoreAsync(IDeviceSession session)
    {
        try
        {
            var stopResult = await _runControlCoordinator.DecelerationStopAsync(session);
            StatusMessage = stopResult.Message;
            if (stopResult.Success || stopResult.Skipped)
            {
                _isLearningTerminationRequested = true;
                _learningTerminationRequestedAt = DateTime.UtcNow;
                SetLearningOperationState(LearningOperationState.TerminationRequested);
                SetLearningResultText("终止命令已下发，正在等待驱动器停止。");
            }
            else
            {
                SetLearningResultText($"终止调谐下发失败：{stopResult.Message}");
            }

            await RefreshMonitorFieldsAsync(session);
        }
        catch (Exception ex)
        {
            StatusMessage = $"终止调谐失败：{ex.Message}";
            SetLearningResultText($"终止调谐失败：{ex.Message}");
        }
        finally
        {
            RefreshActionStates();
        }
    }

    /// <summary>
    /// Runs the learning sequence and reports its outcome as a LearningOperationResult instead of
    /// throwing. The fault parameter is checked before the forward run and on every poll. Seeing
    /// the learning bit rise and then clear triggers one deceleration stop, and the run succeeds
    /// once the running bit clears. Example: polls reading 0x09, then 0x01, then 0x00 give
    /// Learning, then a stop is issued with Stopping, then Completed.
    /// </summary>
    private async Task<LearningOperationResult> RunLearningWorkflowAsync(IDeviceSession session)
    {
        try
        {
            await RefreshMonitorFieldsAsync(session);
            if (!IsNoFault(ReadRawValue(session, CurrentFaultParameterKey)))
            {
                var faultText = BuildFaultDisplayText(session);
                StatusMessage = $"启动前存在报警：{faultText}";
                return new LearningOperationResult(false, $"当前已有报警，不能启动：{faultText}");
            }

            var runResult = await _runControlCoordinator.ForwardRunAsync(session);
            StatusMessage = runResult.Message;
            if (!runResult.Success && !runResult.Skipped)
            {
                return new LearningOperationResult(false, $"正转运行下发失败：{runResult.Message}");
            }

            var startedAt = DateTime.UtcNow;
            var hasEnteredLearning = false;
            var stopIssued = false;
            while (true)
            {
                await Task.Delay(MonitorInterval);
                await RefreshMonitorAndResultFieldsAsync(session);
                var statusWord = ReadRawValue(session, RunningStatusWordParameterKey);

                // While termination is pending, fault and progress checks are skipped; the loop
                // ends only when the drive reads stopped or when TerminationConfirmationTimeout
                // has passed since the request.
                if (_isLearningTerminationRequested)
                {
                    if (!IsLearningRunning(statusWord) && !IsDriveRunning(statusWord))
                    {
                        SetLearningOperationState(LearningOperationState.Terminated);
                        StatusMessage = $"{session.DisplayName} {T("自学习已终止，驱动器已停机。")}";
                        return new LearningOperationResult(false, "自学习已终止，驱动器已停机。");
                    }

                    if (_learningTerminationRequestedAt is { } requestedAt
                        && DateTime.UtcNow - requestedAt >= TerminationConfirmationTimeout)
                    {
                        SetLearningOperationState(LearningOperationState.TerminationConfirmationTimedOut);
                        StatusMessage = $"{session.DisplayName} {T("终止确认超时：驱动器仍未停止。")}";
                        return new LearningOperationResult(false, "终止确认超时：驱动器仍未停止。");
                    }

                    // Shows Stopping while the running bit is still set, otherwise
                    // TerminationRequested while only the learning bit remains.
                    SetLearningOperationState(IsDriveRunning(statusWord)
                        ? LearningOperationState.Stopping
                        : LearningOperationState.TerminationRequested);
                    continue;
                }

                if (!IsNoFault(ReadRawValue(session, CurrentFaultParameterKey)))
                {
                    var faultText = BuildFaultDisplayText(session);
                    StatusMessage = $"自学习因报警结束：{faultText}";
                    return new LearningOperationResult(false, $"自学习过程中出现报警：{faultText}");
                }

                if (IsLearningRunning(statusWord))
                {
                    hasEnteredLearning = true;
                    SetLearningOperationState(LearningOperationState.Learning);
                }
                else if (hasEnteredLearning && !stopIssued)
                {
                    var stopResult = await _runControlCoordinator.DecelerationStopAsync(session);
                    StatusMessage = stopResult.Message;
                    if (!stopResult.Success && !stopResult.Skipped)
                    {
                        return new LearningOperationResult(false, $"减速停机下发失败：{stopResult.Message}");
                    }

                    stopIssued = true;
                    SetLearningOperationState(LearningOperationState.Stopping);
                }

                if (stopIssued && !IsDriveRunning(statusWord))
                {
                    SetLearningOperationState(LearningOperationState.Completed);
                    StatusMessage = $"{session.DisplayName} 自学习完成。";
                    return new LearningOperationResult(true, "自学习完成，已减速停机。");
                }

                var elapsed = DateTime.UtcNow - startedAt;
                // If the learning bit never appears within 15 s of the run command, a deceleration
                // stop is issued and the run is failed.
                if (!hasEnteredLearning && elapsed >= EnterLearningTimeout)
                {
                    // The result of this stop is ignored, since the run is reported as failed
                    // either way.
                    await _runControlCoordinator.DecelerationStopAsync(session);
                    StatusMessage = $"{session.DisplayName} 未进入自学习运行。";
                    return new LearningOperationResult(false, "正转运行已下发，但驱动器未进入自学习状态。");
                }

                // LearningOverallTimeout is counted from the run command; reaching it leaves the
                // loop and returns the timeout failure below.
                if (elapsed >= LearningOverallTimeout)
                {
                    break;
                }
            }

            StatusMessage = $"{session.DisplayName} 自学习超时。";
            return new LearningOperationResult(false, "自学习超时，驱动器长时间未结束。");
        }
        catch (Exception ex)
        {
            StatusMessage = $"自学习失败：{ex.Message}";
            return new LearningOperationResult(false, $"自学习失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Reads every parameter shown on the page, with whole function groups fetched in one call
    /// where possible, then redraws the fields from the refreshed cache.
    /// </summary>
    private async Task RefreshAllRelevantParametersAsync(IDeviceSession session, string successStatus)
    {
        var definitions = CollectRefreshDefinitions();
        if (definitions.Count == 0)
        {
            return;
        }

        await RefreshDefinitionsByWholeGroupsAsync(session, definitions);
        RefreshFieldsFromSession(session);
        StatusMessage = successStatus;
    }

    /// <summary>
    /// Catches any failure and reports it with the given prefix, so callers can fire and forget
    /// this without unobserved exceptions.
    /// </summary>
    private async Task RefreshAllRelevantParametersSafelyAsync(IDeviceSession session, string successStatus, string failurePrefix)
    {
        try
        {
            await RefreshAllRelevantParametersAsync(session, successStatus);
        }
        catch (Exception ex)
        {
            StatusMessage = $"{failurePrefix}：{ex.Message}";
            RefreshActionStates();
        }
    }

    /// <summary>
    /// Reads only the fault and status-word parameters that the catalog defines, then redraws just
    /// the two monitor fields and LearningStatusText.
    /// </summary>
    private async Task RefreshMonitorFieldsAsync(IDeviceSession session)
    {
        var definitions = new List<ParameterDefinition>();
        var faultDefinition = TryGetDefinition(session, CurrentFaultParameterKey);
        if (faultDefinition is not null)
        {
            definitions.Add(faultDefinition);
        }

        var statusDefinition = TryGetDefinition(session, RunningStatusWordParameterKey);
        if (statusDefinition is not null)
        {
            definitions.Add(statusDefinition);
        }

        await RefreshDefinitionsAsync(session, definitions);
        RefreshMonitorFieldValues(session);
    }

    /// <summary>
    /// Same as RefreshMonitorFieldsAsync but also reads the result parameters in the same call, so
    /// result values update live while learning runs.
    /// </summary>
    private async Task RefreshMonitorAndResultFieldsAsync(IDeviceSession session)
    {
        var definitions = new List<ParameterDefinition>();
        var faultDefinition = TryGetDefinition(session, CurrentFaultParameterKey);
        if (faultDefinition is not null)
        {
            definitions.Add(faultDefinition);
        }

        var statusDefinition = TryGetDefinition(session, RunningStatusWordParameterKey);
        if (statusDefinition is not null)
        {
            definitions.Add(statusDefinition);
        }

        definitions.AddRange(CollectResultDefinitions());
        await RefreshDefinitionsAsync(session, definitions);
        RefreshMonitorFieldValues(session);
        RefreshResultFieldValues(session);
    }

    /// <summary>
    /// An empty list returns without touching the drive; otherwise _isRefreshingFields is held for
    /// the duration of the read, and cleared in finally even when the read throws.
    /// </summary>
    private async Task RefreshDefinitionsAsync(IDeviceSession session, IReadOnlyCollection<ParameterDefinition> definitions)
    {
        if (definitions.Count == 0)
        {
            return;
        }

        _isRefreshingFields = true;
        try
        {
            await session.RefreshParameterRangesAsync(definitions);
        }
        finally
        {
            _isRefreshingFields = false;
        }
    }

    /// <summary>
    /// Creates new field view models for all three section groups, each bound to the session's
    /// catalog definition for its key. A key missing from the catalog yields a disabled field with
    /// an unavailability hint. The hard-coded option lists are used only when the catalog entry has
    /// no options of its own.
    /// </summary>
    private void RebuildSections(IDeviceSession? session)
    {
        SettingSections = new ObservableCollection<ParameterWizardSectionViewModel>
        {
            new ParameterWizardSectionViewModel(
                "基础参数",
                [
                    BuildSelectField(session, "P0-25", "电机参数组选择",
                        [
                            new ParameterOption(0, "电机参数组 1", null),
                            new ParameterOption(1, "电机参数组 2", null)
                        ],
                        hint: "自学习前先确认当前操作的电机参数组。"),
                    BuildSelectField(session, "P0-02", "速度模式运行命令通道选择",
                        [
                            new ParameterOption(0, "操作面板", null),
                            new ParameterOption(1, "控制端子", null),
                            new ParameterOption(2, "通讯", null)
                        ],
                        hint: "规格书要求自学习前切到对应的运行命令通道。"),
                    BuildSelectField(session, "P0-01", "第一电机控制方式选择",
                        [
                            new ParameterOption(0, "VF 控制", null),
                            new ParameterOption(1, "无 PG 矢量控制", null),
                            new ParameterOption(2, "有 PG 矢量控制", null)
                        ]),
                    BuildSelectField(session, "P1-35", "电机参数自学习",
                        [
                            new ParameterOption(0, "不动作", null),
                            new ParameterOption(1, "静止自学习", null),
                            new ParameterOption(2, "旋转自学习", null)
                        ])
                ],
                "先完成参数设置，再在中间点击正转运行。"),
            new ParameterWizardSectionViewModel(
                "电机参数",
                [
                    BuildSelectField(session, "P1-00", "电机类型选择",
                        [
                            new ParameterOption(0, "异步机", null),
                            new ParameterOption(1, "同步机", null)
                        ]),
                    BuildTextField(session, "P1-01", "电机额定功率", "", "0.1kW"),
                    BuildTextField(session, "P1-02", "电机额定电压", "", "1V"),
                    BuildTextField(session, "P1-03", "电机额定电流", "", "0.01A"),
                    BuildTextField(session, "P1-04", "电机额定频率", "", "0.01Hz"),
                    BuildTextField(session, "P1-05", "电机额定转速", "", "1rpm")
                ],
                "这些参数决定自学习模型，建议先按铭牌值确认。"),
            new ParameterWizardSectionViewModel(
                "编码器参数",
                [
                    BuildSelectField(session, "P1-25", "编码器类型",
                        [
                            new ParameterOption(0, "无编码器", null),
                            new ParameterOption(1, "增量编码器", null),
                            new ParameterOption(2, "旋变", null)
                        ]),
                    BuildTextField(session, "P1-26", "编码器脉冲线数", ""),
                    BuildTextField(session, "P1-27", "编码器安装角", "", "0.1°"),
                    BuildSelectField(session, "P1-28", "ABZ 增量式编码器相序",
                        [
                            new ParameterOption(0, "正相序", null),
                            new ParameterOption(1, "反相序", null)
                        ])
                ],
                "有编码器场景下请先确认编码器类型和安装参数。")
        };

        // Each action button carries a numeric action value; the handlers in this class pick the
        // command by field key, not by that value.
        RunSections = new ObservableCollection<ParameterWizardSectionViewModel>
        {
            new ParameterWizardSectionViewModel(
                "运行控制",
                [
                    BuildActionButtonField(session, "RUN", "正转运行", "正转运行", 1, "点击后先下发正转运行，自学习结束后自动减速停机。"),
                    BuildActionButtonField(session, "TERMINATE_TUNING", "终止调谐", "终止调谐", 5, "学习过程中需要中止时，写入 0x1100=5 减速停机。"),
                    BuildActionButtonField(session, "RESET", "故障复位", "故障复位", 7, "学习前如有报警，可先复位后再重新开始。")
                ],
                "运行命令由本页中间区域统一下发，自学习结束后会自动减速停机。"),
            new ParameterWizardSectionViewModel(
                "学习监控",
                [
                    BuildReadOnlyField(session, RunningStatusWordParameterKey, "运行状态", string.Empty),
                    BuildReadOnlyField(session, CurrentFaultParameterKey, "当前报警", string.Empty)
                ],
                "运行过程中按 U0-76 和当前报警自动结束并刷新参数。")
        };

        ResultSections = new ObservableCollection<ParameterWizardSectionViewModel>
        {
            new ParameterWizardSectionViewModel(
                "异步机结果",
                [
                    BuildReadOnlyField(session, "P1-06", "异步机定子电阻", string.Empty),
                    BuildReadOnlyField(session, "P1-07", "异步机转子电阻", string.Empty),
                    BuildReadOnlyField(session, "P1-08", "异步机漏感", string.Empty),
                    BuildReadOnlyField(session, "P1-09", "异步机互感", string.Empty),
                    BuildReadOnlyField(session, "P1-10", "异步机空载电流", string.Empty)
                ],
                "学习完成后按驱动器当前值刷新。"),
            new ParameterWizardSectionViewModel(
                "同步机结果",
                [
                    BuildReadOnlyField(session, "P1-15", "同步机定子电阻", string.Empty),
                    BuildReadOnlyField(session, "P1-16", "同步机 d 轴电感", string.Empty),
                    BuildReadOnlyField(session, "P1-17", "同步机 q 轴电感", string.Empty),
                    BuildReadOnlyField(session, "P1-18", "同步机参数 4", string.Empty),
                    BuildReadOnlyField(session, "P1-19", "同步机参数 5", string.Empty)
                ],
                "不同电机类型只会更新对应结果项。")
        };

        // The builders set initial enabled states; this call applies the learning-state rules to
        // the new fields at once.
        RefreshActionStates();
    }

    /// <summary>
    /// Fills every field from the session cache, then the monitor and result displays, then the
    /// enabled states; no device read happens here.
    /// </summary>
    private void RefreshFieldsFromSession(IDeviceSession? session)
    {
        foreach (var field in EnumerateFields())
        {
            RefreshSingleFieldFromSession(field, session);
        }

        RefreshMonitorFieldValues(session);
        RefreshResultFieldValues(session);
        RefreshActionStates();
    }

    /// <summary>
    /// Shows the cached actual value, or the catalog default when no value has been read. Fields
    /// being edited are left alone so refreshes do not overwrite typing. The two monitor keys are
    /// skipped because RefreshMonitorFieldValues shows them as text. The selected option falls back
    /// from the matching value to the default's option to the first option.
    /// </summary>
    private void RefreshSingleFieldFromSession(ParameterWizardFieldViewModel field, IDeviceSession? session)
    {
        if (field.IsEditing || field.IsActionButton)
        {
            return;
        }

        if (string.Equals(field.Key, CurrentFaultParameterKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(field.Key, RunningStatusWordParameterKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var definition = field.Definition;
        if (definition is null || session is null)
        {
            // Without a definition or session the field is disabled and keeps its committed text.
            field.IsEnabled = false;
            field.ApplyRuntimeValue(field.CommittedValueText, field.SelectedOption);
            return;
        }

        var effectiveValue = session.Runtime.TryGetActualValue(field.Key, out var actualValue)
            ? actualValue
            : definition.DefaultValue;
        var valueText = ParameterValueTextHelper.FormatRawValue(definition, effectiveValue);
        var selectedOption = field.Options.FirstOrDefault(option => option.Value == effectiveValue)
                             ?? field.Options.FirstOrDefault(option => option.Value == definition.DefaultValue)
                             ?? field.Options.FirstOrDefault();
        field.IsEnabled = !field.IsReadOnly && IsFieldInteractive(session);
        field.ApplyRuntimeValue(valueText, selectedOption);
    }

    /// <summary>
    /// The monitor fields show decoded text rather than raw numbers, so they are filled here
    /// instead of by RefreshSingleFieldFromSession.
    /// </summary>
    private void RefreshMonitorFieldValues(IDeviceSession? session)
    {
        var statusField = FindField(RunningStatusWordParameterKey);
        if (statusField is not null)
        {
            statusField.ApplyRuntimeValue(BuildLearningStatusDisplayText(session), null);
        }

        LearningStatusText = BuildLearningOperationStatusText(session);
        var faultField = FindField(CurrentFaultParameterKey);
        if (faultField is not null)
        {
            faultField.ApplyRuntimeValue(BuildFaultDisplayText(session), null);
        }
    }

    private void RefreshResultFieldValues(IDeviceSession? session)
    {
        foreach (var field in ResultSections.SelectMany(section => section.Fields))
        {
            RefreshSingleFieldFromSession(field, session);
        }
    }

    /// <summary>
    /// Editable settings are enabled only with a definition, an online session and no run in
    /// progress; read-only fields are not touched. Terminate is enabled only during a run with no
    /// terminate request accepted yet, and the other buttons only when no run is active.
    /// </summary>
    private void RefreshActionStates()
    {
        foreach (var field in SettingSections.SelectMany(section => section.Fields))
        {
            if (!field.IsReadOnly && !field.IsActionButton)
            {
                field.IsEnabled = field.Definition is not null && IsFieldInteractive(_boundSession);
            }
        }

        foreach (var field in RunSections.SelectMany(section => section.Fields).Where(item => item.IsActionButton))
        {
            var isOnline = _boundSession?.IsOnline ?? false;
            field.IsEnabled = string.Equals(field.Key, "TERMINATE_TUNING", StringComparison.OrdinalIgnoreCase)
                ? isOnline && _isLearningInProgress && !_isLearningTerminationRequested
                : isOnline && !_isLearningInProgress;
        }
    }

    /// <summary>
    /// Rebinding the same session is a no-op, which keeps the handler from being subscribed twice.
    /// </summary>
    private void BindSession(IDeviceSession? session)
    {
        if (ReferenceEquals(_boundSession, session))
        {
            return;
        }

        if (_boundSession is not null)
        {
            _boundSession.SessionUpdated -= Session_SessionUpdated;
        }

        _boundSession = session;
        if (_boundSession is not null)
        {
            _boundSession.SessionUpdated += Session_SessionUpdated;
        }
    }

    /// <summary>
    /// Ignores events from sessions other than the bound one, and events while the page is inactive
    /// unless a run is in progress. The refresh runs directly when already on the UI thread or when
    /// there is no application dispatcher. Otherwise it is queued at Background priority, since the
    /// field view models are bound to the UI.
    /// </summary>
    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        if (sender is not IDeviceSession session
            || !ReferenceEquals(session, _boundSession)
            || (!IsActive && !_isLearningInProgress))
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            RefreshFieldsFromSession(session);
            return;
        }

        dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => RefreshFieldsFromSession(session)));
    }

    /// <summary>
    /// A request with a session id looks that session up and may yield null; only a blank id falls
    /// back to the current session.
    /// </summary>
    private IDeviceSession? ResolveSession(DocumentNavigationRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.SessionId))
        {
            return _applicationHost.Sessions.GetSession(request.SessionId);
        }

        return _applicationHost.Sessions.CurrentSession;
    }

    /// <summary>
    /// Settings come first, then run controls, then results; FindField relies on this order and
    /// returns the first field whose key matches.
    /// </summary>
    private IEnumerable<ParameterWizardFieldViewModel> EnumerateFields()
    {
        return SettingSections
            .Concat(RunSections)
            .Concat(ResultSections)
            .SelectMany(section => section.Fields);
    }

    /// <summary>
    /// Removes duplicate keys ignoring case and sorts by address, then by key, so reads go out in
    /// address order.
    /// </summary>
    private IReadOnlyCollection<ParameterDefinition> CollectRefreshDefinitions()
    {
        var definitions = new List<ParameterDefinition>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in EnumerateFields())
        {
            if (field.Definition is not null && keys.Add(field.Definition.Key))
            {
                definitions.Add(field.Definition);
            }
        }

        return definitions
            .OrderBy(definition => definition.Address)
            .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Result definitions without duplicates, kept in display order; used for the per-poll read
    /// while learning.
    /// </summary>
    private IReadOnlyCollection<ParameterDefinition> CollectResultDefinitions()
    {
        var definitions = new List<ParameterDefinition>();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in ResultSections.SelectMany(section => section.Fields))
        {
            if (field.Definition is not null && keys.Add(field.Definition.Key))
            {
                definitions.Add(field.Definition);
            }
        }

        return definitions;
    }

    /// <summary>
    /// Groups that the policy marks as function groups are read whole, one RefreshGroupAsync call
    /// each, in alphabetical order. Only definitions outside those groups, or with no group, go
    /// through the range read. For example, if the policy accepts group P1, every P1 definition is
    /// covered by its group call and only the rest reach RefreshParameterRangesAsync.
    /// </summary>
    private static async Task RefreshDefinitionsByWholeGroupsAsync(
        IDeviceSession session,
        IReadOnlyCollection<ParameterDefinition> definitions)
    {
        var functionGroups = definitions
            .Select(definition => definition.Group)
            .Where(group => !string.IsNullOrWhiteSpace(group) && ParameterGroupPolicy.IsFunctionGroup(group))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var group in functionGroups)
        {
            await session.RefreshGroupAsync(group);
        }

        var groupSet = functionGroups.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var remainingDefinitions = definitions
            .Where(definition => string.IsNullOrWhiteSpace(definition.Group) || !groupSet.Contains(definition.Group))
            .ToArray();
        if (remainingDefinitions.Length != 0)
        {
            await session.RefreshParameterRangesAsync(remainingDefinitions);
        }
    }

    private ParameterWizardFieldViewModel? FindField(string key)
    {
        return EnumerateFields().FirstOrDefault(field => string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns the field's current input into a raw value and its canonical text. Option fields take
    /// the selected option's value. Text fields are trimmed and parsed by the localization service,
    /// then checked against sign, minimum and maximum in that order. For example, an unsigned field
    /// with input -5 is rejected as negative before any range check. On failure errorMessage is set
    /// and normalizedValueText stays the committed text.
    /// </summary>
    internal static bool TryResolveFieldWriteValue(
        ParameterWizardFieldViewModel field,
        out long targetValue,
        out string normalizedValueText,
        out string errorMessage)
    {
        targetValue = 0;
        normalizedValueText = field.CommittedValueText;
        errorMessage = string.Empty;
        var definition = field.Definition;
        if (definition is null)
        {
            errorMessage = $"{field.DisplayName} 缺少参数定义，无法写入。";
            return false;
        }

        if (field.HasOptions)
        {
            if (field.SelectedOption is null)
            {
                errorMessage = $"{field.DisplayName} 还未选择有效选项。";
                return false;
            }

            targetValue = field.SelectedOption.Value;
            normalizedValueText = ParameterValueTextHelper.FormatRawValue(definition, targetValue);
            return true;
        }

        var valueText = field.ValueText?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(valueText))
        {
            errorMessage = $"{field.DisplayName} 不能为空。";
            return false;
        }

        if (!ParameterLocalizationService.Instance.TryParseDisplayValue(definition, valueText, out targetValue))
        {
            errorMessage = field.IsHex
                ? $"{field.DisplayName} 输入格式无效，请输入十六进制整数。"
                : $"{field.DisplayName} 输入格式无效，请输入整数。";
            return false;
        }

        if (definition.IsUnsigned && targetValue < 0)
        {
            errorMessage = $"{field.DisplayName} 不允许输入负数。";
            return false;
        }

        if (definition.MinimumValue is { } minimum && targetValue < minimum)
        {
            errorMessage = $"{field.DisplayName} 超出范围，最小值为 {ParameterValueTextHelper.FormatRawValue(definition, minimum)}。";
            return false;
        }

        if (definition.MaximumValue is { } maximum && targetValue > maximum)
        {
            errorMessage = $"{field.DisplayName} 超出范围，最大值为 {ParameterValueTextHelper.FormatRawValue(definition, maximum)}。";
            return false;
        }

        normalizedValueText = ParameterValueTextHelper.FormatRawValue(definition, targetValue);
        return true;
    }

    /// <summary>
    /// Options come from the catalog definition when it has any, otherwise from fallbackOptions,
    /// and there are none at all when the key is missing. Labels are translated here. The initial
    /// selection is the option matching the definition's default, or the first option.
    /// </summary>
    private ParameterWizardFieldViewModel BuildSelectField(
        IDeviceSession? session,
        string key,
        string label,
        IReadOnlyList<ParameterOption> fallbackOptions,
        string? unitText = null,
        string? rangeText = null,
        string? hint = null)
    {
        var definition = TryGetDefinition(session, key);
        var isAvailable = definition is not null;
        IReadOnlyList<ParameterOption> sourceOptions = isAvailable
            ? definition!.Options?.Count > 0 ? definition.Options : fallbackOptions
            : Array.Empty<ParameterOption>();
        var options = sourceOptions
            .Select(option => new ParameterOption(option.Value, T(option.Label), null))
            .ToArray();

        var field = new ParameterWizardFieldViewModel(
            key,
            ResolveLabel(definition, label),
            ResolveDefaultValueText(definition, string.Empty, options),
            isAvailable ? ParameterLocalizationService.Instance.GetUnit(definition!, null) : T(unitText),
            isAvailable ? ResolveRangeText(definition) : rangeText ?? string.Empty,
            ResolveUnavailableHint(key, hint, isAvailable),
            isAvailable && definition!.IsHex,
            false,
            isAvailable && IsFieldInteractive(session),
            ResolveInitialValueText(definition, string.Empty),
            options,
            ParameterWizardFieldControlKind.Editor,
            "",
            0,
            definition);

        if (field.Options.Count > 0)
        {
            long? selectedValue = definition?.DefaultValue;
            field.SelectedOption = selectedValue.HasValue
                ? field.Options.FirstOrDefault(option => option.Value == selectedValue.Value) ?? field.Options.FirstOrDefault()
                : field.Options.FirstOrDefault();
        }

        return field;
    }

    /// <summary>
    /// The resulting field has no options, so TryResolveFieldWriteValue parses its typed text.
    /// </summary>
    private ParameterWizardFieldViewModel BuildTextField(
        IDeviceSession? session,
        string key,
        string label,
        string valueText,
        string? unitText = null,
        string? rangeText = null,
        string? hint = null)
    {
        var definition = TryGetDefinition(session, key);
        var isAvailable = definition is not null;
        return new ParameterWizardFieldViewModel(
            key,
            ResolveLabel(definition, label),
            ResolveDefaultValueText(definition, valueText),
            isAvailable ? ParameterLocalizationService.Instance.GetUnit(definition!, null) : T(unitText),
            isAvailable ? ResolveRangeText(definition) : rangeText ?? string.Empty,
            ResolveUnavailableHint(key, hint, isAvailable),
            isAvailable && definition!.IsHex,
            false,
            isAvailable && IsFieldInteractive(session),
            ResolveInitialValueText(definition, string.Empty),
            Array.Empty<ParameterOption>(),
            ParameterWizardFieldControlKind.Editor,
            "",
            0,
            definition);
    }

    /// <summary>
    /// Passing true for the read-only flag keeps these fields out of ApplyFieldValueAsync and out
    /// of the setting enable rules.
    /// </summary>
    private ParameterWizardFieldViewModel BuildReadOnlyField(
        IDeviceSession? session,
        string key,
        string label,
        string valueText,
        string? unitText = null,
        string? rangeText = null,
        string? hint = null)
    {
        var definition = TryGetDefinition(session, key);
        var isAvailable = definition is not null;
        return new ParameterWizardFieldViewModel(
            key,
            ResolveLabel(definition, label),
            ResolveDefaultValueText(definition, string.Empty),
            isAvailable ? ParameterLocalizationService.Instance.GetUnit(definition!, null) : T(unitText),
            isAvailable ? ResolveRangeText(definition) : rangeText ?? string.Empty,
            ResolveUnavailableHint(key, hint, isAvailable),
            isAvailable && definition!.IsHex,
            true,
            false,
            ResolveInitialValueText(definition, valueText),
            Array.Empty<ParameterOption>(),
            ParameterWizardFieldControlKind.Editor,
            "",
            0,
            definition);
    }

    /// <summary>
    /// Action buttons have no definition; they start enabled whenever the session is online, and
    /// RefreshActionStates refines this afterwards.
    /// </summary>
    private static ParameterWizardFieldViewModel BuildActionButtonField(
        IDeviceSession? session,
        string key,
        string label,
        string buttonText,
        long actionValue,
        string? hint = null)
    {
        return new ParameterWizardFieldViewModel(
            key,
            T(label),
            string.Empty,
            string.Empty,
            string.Empty,
            T(hint),
            false,
            true,
            session?.IsOnline ?? false,
            string.Empty,
            Array.Empty<ParameterOption>(),
            ParameterWizardFieldControlKind.ActionButton,
            T(buttonText),
            actionValue,
            null);
    }

    /// <summary>
    /// Returns null when there is no session or the catalog lacks the key; callers treat null as
    /// unavailable.
    /// </summary>
    private static ParameterDefinition? TryGetDefinition(IDeviceSession? session, string key)
    {
        if (session is null || !session.Catalog.TryGetDefinition(key, out var definition))
        {
            return null;
        }

        return definition;
    }

    private static string BuildTitle(string? deviceName)
    {
        return string.IsNullOrWhiteSpace(deviceName)
            ? T("自学习")
            : $"{T("自学习")} - {deviceName}";
    }

    /// <summary>
    /// Null is stored as empty text; the untranslated source is kept so it can be translated again
    /// later.
    /// </summary>
    private void SetLearningResultText(string? sourceText)
    {
        _learningResultSourceText = sourceText ?? string.Empty;
        LearningResultText = T(_learningResultSourceText);
    }

    /// <summary>
    /// Recomputes LearningStatusText immediately so the view follows every state change.
    /// </summary>
    private void SetLearningOperationState(LearningOperationState state)
    {
        _learningOperationState = state;
        LearningStatusText = BuildLearningOperationStatusText(_boundSession);
    }

    /// <summary>
    /// Idle has no fixed text and falls back to a description decoded from the current status word.
    /// </summary>
    private string BuildLearningOperationStatusText(IDeviceSession? session)
    {
        return _learningOperationState switch
        {
            LearningOperationState.Preparing => T("准备开始学习"),
            LearningOperationState.Learning => T("自学习中"),
            LearningOperationState.TerminationRequested => T("终止中，等待驱动器退出自学习。"),
            LearningOperationState.Stopping => T("减速停机中"),
            LearningOperationState.Completed => T("自学习完成"),
            LearningOperationState.Terminated => T("自学习已终止，驱动器已停机。"),
            LearningOperationState.TerminationConfirmationTimedOut => T("终止确认超时：驱动器仍未停止。"),
            LearningOperationState.Failed => T("自学习失败"),
            _ => BuildLearningStatusDisplayText(session)
        };
    }

    private static string T(string? sourceText)
    {
        return UiLanguageService.Instance.Translate(sourceText);
    }

    /// <summary>
    /// Shared rule for whether editable settings accept input: the session must exist and be
    /// online, and no run may be in progress.
    /// </summary>
    private bool IsFieldInteractive(IDeviceSession? session)
    {
        return session is not null && session.IsOnline && !_isLearningInProgress;
    }

    private static string ResolveLabel(ParameterDefinition? definition, string fallbackLabel)
    {
        return T(string.IsNullOrWhiteSpace(definition?.DisplayName) ? fallbackLabel : definition!.DisplayName);
    }

    private static string ResolveDefaultValueText(
        ParameterDefinition? definition,
        string fallbackValueText,
        IReadOnlyList<ParameterOption>? options = null)
    {
        if (definition is not null)
        {
            return ParameterValueTextHelper.FormatRawValue(definition, definition.DefaultValue);
        }

        return string.Empty;
    }

    private static string ResolveInitialValueText(ParameterDefinition? definition, string fallbackValueText)
    {
        if (definition is not null)
        {
            return ParameterValueTextHelper.FormatRawValue(definition, definition.DefaultValue);
        }

        return string.Empty;
    }

    /// <summary>
    /// Produces "min~max" when both bounds exist, "&gt;=min" or "&lt;=max" when only one does, and
    /// empty text when neither does; each bound is formatted by ParameterValueTextHelper.
    /// </summary>
    internal static string ResolveRangeText(ParameterDefinition? definition)
    {
        if (definition?.MinimumValue is { } minimum && definition.MaximumValue is { } maximum)
        {
            return $"{ParameterValueTextHelper.FormatRawValue(definition, minimum)}~{ParameterValueTextHelper.FormatRawValue(definition, maximum)}";
        }

        if (definition?.MinimumValue is { } lowerBound)
        {
            return ">=" + ParameterValueTextHelper.FormatRawValue(definition, lowerBound);
        }

        if (definition?.MaximumValue is { } upperBound)
        {
            return "<=" + ParameterValueTextHelper.FormatRawValue(definition, upperBound);
        }

        return string.Empty;
    }

    /// <summary>
    /// For a missing key the unavailability notice is appended after the translated hint, or stands
    /// alone when there is no hint.
    /// </summary>
    private static string ResolveUnavailableHint(string key, string? hint, bool isAvailable)
    {
        if (isAvailable)
        {
            return T(hint);
        }

        var unavailableText = T($"当前所选固件未提供 {key}，本参数不可用。");
        if (!string.IsNullOrWhiteSpace(hint))
        {
            return $"{T(hint)} {unavailableText}";
        }

        return unavailableText;
    }

    /// <summary>
    /// Returns the cached actual value, the catalog default when nothing has been read, or 0 when
    /// the catalog lacks the key. With 0, a missing fault key passes IsNoFault and a missing status
    /// key reads as stopped.
    /// </summary>
    private static long ReadRawValue(IDeviceSession? session, string key)
    {
        var definition = TryGetDefinition(session, key);
        if (definition is null)
        {
            return 0;
        }

        return session!.Runtime.TryGetActualValue(key, out var actualValue)
            ? actualValue
            : definition.DefaultValue;
    }

    private static bool IsNoFault(long faultCode)
    {
        return faultCode == 0;
    }

    private static bool IsLearningRunning(long runningStatusWord)
    {
        return (runningStatusWord & LearningRunningStatusBit) != 0;
    }

    private static bool IsDriveRunning(long runningStatusWord)
    {
        return (runningStatusWord & DriveRunningStatusBit) != 0;
    }

    /// <summary>
    /// True only when the two masked bits are exactly DecelerationStageBits; any other combination
    /// counts as a different running stage.
    /// </summary>
    private static bool IsDecelerationStopping(long runningStatusWord)
    {
        return (runningStatusWord & SpeedStageMask) == DecelerationStageBits;
    }

    /// <summary>
    /// Falls back to showing the key itself when the catalog has no definition for it.
    /// </summary>
    private static string FormatRuntimeValue(IDeviceSession? session, string key)
    {
        var definition = TryGetDefinition(session, key);
        if (definition is null)
        {
            return key;
        }

        var rawValue = ReadRawValue(session, key);
        return ParameterLocalizationService.Instance.GetDisplayValue(definition, rawValue);
    }

    /// <summary>
    /// Priority order: no session, offline, learning bit, running bit, stopped. A running drive is
    /// further split by the deceleration stage.
    /// </summary>
    private static string BuildLearningStatusDisplayText(IDeviceSession? session)
    {
        if (session is null)
        {
            return T("无设备");
        }

        if (!session.IsOnline)
        {
            return T("离线");
        }

        var statusWord = ReadRawValue(session, RunningStatusWordParameterKey);
        if (IsLearningRunning(statusWord))
        {
            return T("自学习中");
        }

        if (IsDriveRunning(statusWord))
        {
            return IsDecelerationStopping(statusWord) ? T("减速停机中") : T("正转运行中");
        }

        return T("未启动");
    }

    /// <summary>
    /// Unlike ReadRawValue, this uses no default: with no cached fault value it reports no alarm.
    /// Otherwise it joins the alarm code resolved from the raw value and the localized display
    /// value with a hyphen.
    /// </summary>
    private static string BuildFaultDisplayText(IDeviceSession? session)
    {
        if (session is null)
        {
            return T("无设备");
        }

        if (!session.IsOnline)
        {
            return T("离线");
        }

        if (!session.Runtime.TryGetActualValue(CurrentFaultParameterKey, out var faultCode) || IsNoFault(faultCode))
        {
            return T("无报警");
        }

        var alarmCode = AlarmMonitorBackgroundService.ResolveAlarmCode(faultCode);
        var faultText = FormatRuntimeValue(session, CurrentFaultParameterKey);
        return $"{alarmCode}-{faultText}";
    }

    /// <summary>
    /// Message holds untranslated text, which StartLearningAsync passes through
    /// SetLearningResultText.
    /// </summary>
    private sealed record LearningOperationResult(bool Success, string Message);

    /// <summary>
    /// Idle until a run starts, then Preparing and Learning. The run ends in Stopping followed by
    /// Completed, or in TerminationRequested or Stopping followed by Terminated or
    /// TerminationConfirmationTimedOut. Any other exit ends in Failed.
    /// </summary>
    private enum LearningOperationState
    {
        Idle,
        Preparing,
        Learning,
        TerminationRequested,
        Stopping,
        Completed,
        Terminated,
        TerminationConfirmationTimedOut,
        Failed
    }
}
