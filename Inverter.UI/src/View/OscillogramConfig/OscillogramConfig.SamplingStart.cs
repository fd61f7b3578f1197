/*
 * Starts oscilloscope sampling from the configured channel rows and supplies the time, cursor and
 * tick helpers the plot uses. The start handler validates the channels, maps each one to a device
 * session, and checks that those sessions are online and agree on protocol and baud rate. It then
 * asks CreateSampleSource for a source that matches the protocol: the multi-device legacy
 * oscilloscope, Modbus parameter polling, servo curve sampling when the data context is a curve
 * acquisition view model, or a bus-voltage source when no session resolves. Each factory sets
 * _sampleIntervalMilliseconds and _isOnlineSampling as a side effect. CreateSampleConfiguration
 * packs the channels, codes and interval into the object the source starts with.
 */
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.UI.ViewModel.OscillogramConfig;
using System.Windows;

namespace Inverter.UI.View.OscillogramConfig;

public partial class OscillogramConfig
{
    /// <summary>
    /// Converts a time in seconds to a wave buffer index. The interval is floored at 1e-6 s so the
    /// division can never be by zero. In preview mode, negative times count as 0 and the result
    /// stays inside the view window. For example, with an interval of 0.01 s, 0.25 s and
    /// _viewStartIndex 100, the result is 125, capped at _viewEndIndex. Otherwise the offset is
    /// measured from the visible time origin and may be negative. That result is clamped only to
    /// the whole buffer, 0 to WaveHistoryCapacity - 1.
    /// </summary>
    private int GetSampleIndexAtTime(double seconds)
    {
        var intervalSeconds = Math.Max(1e-06, GetTimeAxisIntervalSeconds());
        if (ShouldUsePreviewTimeAxis())
        {
            var previewSampleOffset = (int)Math.Round(Math.Max(0, seconds) / intervalSeconds);
            return Math.Clamp(_viewStartIndex + previewSampleOffset, _viewStartIndex, _viewEndIndex);
        }

        var time0 = GetVisibleTimeOriginSeconds(intervalSeconds);
        var visibleSampleOffset = (int)Math.Round((seconds - time0) / intervalSeconds);
        return Math.Clamp(_viewStartIndex + visibleSampleOffset, 0, WaveHistoryCapacity - 1);
    }

    /// <summary>
    /// Moves both X cursors back inside the current view window, for example after a pan or zoom.
    /// Each index is passed to ClampCursorIndex together with the view bounds.
    /// </summary>
    private void EnsureXCursorsVisible()
    {
        _leftCursorIndex = ClampCursorIndex(_leftCursorIndex, _viewStartIndex, _viewEndIndex);
        _rightCursorIndex = ClampCursorIndex(_rightCursorIndex, _viewStartIndex, _viewEndIndex);
    }

    /// <summary>
    /// Min and Max give an ordered range even when a row holds YMinimum and YMaximum swapped.
    /// </summary>
    private static double GetChannelDisplayMinimum(OscilloscopeChannelRowViewModel channel) => Math.Min(channel.YMinimum, channel.YMaximum);

    private static double GetChannelDisplayMaximum(OscilloscopeChannelRowViewModel channel) => Math.Max(channel.YMinimum, channel.YMaximum);

    /// <summary>
    /// The minutes come from truncated TotalMinutes, so they keep counting past an hour instead of
    /// wrapping. For example, 3725.5 s gives 62:05:500.
    /// </summary>
    private string FormatTimeTick(double value)
    {
        var time = TimeSpan.FromSeconds(value);
        return $"{(int)time.TotalMinutes:00}:{time.Seconds:00}:{time.Milliseconds:000}";
    }

    /// <summary>
    /// Builds the configuration that the sample sources and StartAsync receive. Only the first
    /// eight configured channels are included, which matches the eight-channel limit checked before
    /// start.
    /// </summary>
    private Services.Oscilloscope.OscilloscopeSampleConfiguration CreateSampleConfiguration()
    {
        var viewModel = DataContext as OscillogramConfigViewModel;
        var channels = GetConfiguredSampleChannels(viewModel)
            .Take(8)
            .Select(channel => new Services.Oscilloscope.OscilloscopeChannelDefinition(
                channel.RawChannelKey,
                channel.ChannelName,
                channel.ChannelCode,
                channel.Unit,
                GetChannelDisplayMinimum(channel),
                GetChannelDisplayMaximum(channel),
                channel.UnitCoefficient,
                channel.BitStart,
                channel.BitLength,
                channel.SessionId,
                channel.DeviceName,
                channel.ParameterKey,
                channel.ParameterAddress))
            .ToList();
        // Sessions are resolved from the full channel list, not the truncated one, and unresolved
        // device names are discarded here.
        var sessions = ResolveConfiguredSampleSessions(viewModel, GetConfiguredSampleChannels(viewModel), out _);
        // Servo options are created only when servo curve sampling applies. That condition
        // requires at least one session, so sessions[0] exists.
        var servoCurveOptions = ShouldUseServoCurveSampling(sessions)
            ? new Services.Oscilloscope.ServoCurveSamplingOptions(
                _samplingSettings.ServoCurveFrequencyHz,
                _samplingSettings.ServoCurveSampleCount,
                ResolveServoCurveNaturalFrequency(sessions[0]))
            : null;

        // When there is no current session the protocol falls back to LegacyInverter, and the
        // sample count sent is never below 1.
        return new Services.Oscilloscope.OscilloscopeSampleConfiguration(
            viewModel?.SessionId,
            viewModel?.DeviceName,
            viewModel?.CurrentSession?.Profile.Protocol ?? DeviceProtocolKind.LegacyInverter,
            _baudRateCode,
            _sampleIntervalCode,
            _sampleIntervalMilliseconds,
            Math.Max(1, _samplingSettings.ServoCurveSampleCount),
            channels,
            servoCurveOptions);
    }

    /// <summary>
    /// Runs as an async void handler, so every failure after the awaits is caught below and shown
    /// as a prompt instead of escaping.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click while sampling is already running does nothing.
        if (_isSampling) return;
        // A stop still in progress, or a task or cancellation source left from an earlier run, is
        // awaited through StopSamplingAsync before new state is set up.
        if (_isStoppingSampling || _sampleTask is not null || _sampleCts is not null)
        {
            await StopSamplingAsync();
        }

        // The checks below run in order. Each failure shows a prompt and returns before any
        // sampling state has changed.
        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            ShowOscilloscopePrompt("示波器页面上下文未就绪。");
            return;
        }
        var session = viewModel.CurrentSession;
        if (session is null)
        {
            ShowOscilloscopePrompt("当前没有绑定设备，示波器必须在设备在线时才能启动。");
            return;
        }
        var configuredChannels = GetConfiguredSampleChannels(viewModel);
        if (configuredChannels.Count == 0)
        {
            ShowOscilloscopePrompt("当前没有可采样通道，请先添加通道。");
            return;
        }
        // Rejects more than eight channels, more than four channels on one device, and invalid Y
        // ranges.
        if (!TryValidateConfiguredSampleChannels(configuredChannels, out var validationError))
        {
            ShowOscilloscopePrompt(F("Ui.Oscilloscope.Message.StartFailed|示波器启动失败：{0}", T(validationError)));
            return;
        }
        // The device names of unresolved channels may repeat, so the message removes duplicates
        // case-insensitively.
        var configuredSessions = ResolveConfiguredSampleSessions(viewModel, configuredChannels, out var unresolvedNames);
        if (unresolvedNames.Count > 0)
        {
            ShowOscilloscopePrompt(F("Ui.Oscilloscope.Message.DeviceNotFound|示波器启动失败：未找到通道对应的设备 {0}。", string.Join(", ", unresolvedNames.Distinct(StringComparer.OrdinalIgnoreCase))));
            return;
        }
        if (!TryValidateSessionsOnline(configuredSessions, out var offlineNames))
        {
            ShowOscilloscopePrompt(F("Ui.Oscilloscope.Message.OfflineDevices|示波器启动失败：通道包含离线驱动器 {0}，无法开始采集。", string.Join(", ", offlineNames.Distinct(StringComparer.OrdinalIgnoreCase))));
            return;
        }
        // The servo check runs only when the data context is a curve acquisition view model.
        if (IsServoCurveSamplingRequested() && !TryValidateServoCurveSampling(configuredSessions, out var servoError))
        {
            ShowOscilloscopePrompt(F("Ui.Oscilloscope.Message.StartFailed|示波器启动失败：{0}", T(servoError)));
            return;
        }
        if (!TryValidateSamplingCommunicationConsistency(configuredSessions, out var consistencyError))
        {
            ShowOscilloscopePrompt(F("Ui.Oscilloscope.Message.StartFailed|示波器启动失败：{0}", T(consistencyError)));
            return;
        }
        var samplingProtocol = ResolveSamplingProtocol(configuredSessions);
        // The legacy protocol cannot sample a channel defined only by parameter address, meaning a
        // code of 0 with an address above 0.
        if (samplingProtocol == DeviceProtocolKind.LegacyInverter
            && configuredChannels.Any(channel => channel.ChannelCode == 0 && channel.ParameterAddress > 0))
        {
            ShowOscilloscopePrompt("示波器启动失败：老 OSC 实时示波器不支持按参数地址自定义通道，请改用 Modbus RTU 参数轮询设备。");
            return;
        }
        // Legacy sampling always uses RequiredConcurrentSamplingBaudRate, and that rate is also
        // passed to SyncConfiguredSamplingBaudRate for the configured channels. Modbus takes the
        // first session's serial baud rate instead, which the consistency check has already
        // compared across serial sessions.
        if (samplingProtocol == DeviceProtocolKind.LegacyInverter)
        {
            _baudRateCode = ResolveBaudRateCode(RequiredConcurrentSamplingBaudRate);
            SyncConfiguredSamplingBaudRate(viewModel, configuredChannels, RequiredConcurrentSamplingBaudRate);
        }
        else if (samplingProtocol == DeviceProtocolKind.ModbusRtu)
        {
            _baudRateCode = ResolveBaudRateCode(configuredSessions[0].Profile.SerialPort.BaudRate);
        }

        // Records whether the pause succeeded, so the catch block resumes status monitoring only
        // if it was actually paused.
        var pausedStatusMonitoring = false;
        try
        {
            await viewModel.PauseStatusMonitoringAsync();
            pausedStatusMonitoring = true;
            await ApplyFrequencyDecimalPointModesAsync(viewModel, configuredSessions);
            // The factory also sets _sampleIntervalMilliseconds and _isOnlineSampling, so both are
            // updated before the buffer reset and the view window steps that follow.
            _sampleSource = CreateSampleSource();
            ClearPendingSamples();
            ResetWaveSamples(true);
            _maximumSamplingDurationReached = false;
            _lastCompletedCurveSaveGuard = null;
            _currentSamplingStartedAt = DateTime.Now;
            _lastSamplingStoppedAt = null;
            _lastSnapshotUpdate = DateTime.MinValue;
            _statusMessage = null;
            _isYAxisAutoRange = true;
            _isXAxisAutoFollow = true;
            ApplySamplingPolicy();
            ApplyLatestAutoFollowViewWindow();
            ApplyYAxisRange();
            // A fresh configuration is built for StartAsync. If StartAsync throws, the catch block
            // rolls everything back.
            await _sampleSource.StartAsync(CreateSampleConfiguration());
            // Two start times are kept: the live start is recorded only after the source has
            // started, while _currentSamplingStartedAt was set before the reset.
            _liveSamplingStartedAt = DateTime.Now;
            // _isSampling becomes true only after StartAsync succeeds. Collection and the timer
            // start after the view model has been told.
            _isSampling = true;
            UpdateSamplingStateToViewModel();
            StartCollecting(_sampleSource);
            RefreshSamplingCommandState();
            UpdateTimeSliderAvailability();
            RedrawGridAndAxes();
            RedrawWaveLines();
            _sampleTimer.Start();
            PlotFallback.Visibility = Visibility.Visible;
            StatusTextSafe($"示波器采集中：{session.DisplayName} / {_sampleSource.SourceName}");
        }
        catch (Exception ex)
        {
            // Rolls back the sampling flags and the view model state, then reports the exception
            // message.
            _isSampling = false;
            _isOnlineSampling = false;
            UpdateSamplingStateToViewModel();
            if (pausedStatusMonitoring) viewModel.ResumeStatusMonitoring();
            RefreshSamplingCommandState();
            ShowOscilloscopePrompt(F("Ui.Oscilloscope.Message.StartFailed|示波器启动失败：{0}", ex.Message));
        }
    }

    /// <summary>
    /// Chooses the source from the protocol of the first resolved session. A Modbus session set
    /// uses the servo curve source on its first session when servo sampling applies, and any other
    /// protocol throws.
    /// </summary>
    private Services.Oscilloscope.IOscilloscopeSampleSource CreateSampleSource()
    {
        if (DataContext is OscillogramConfigViewModel viewModel)
        {
            var configuredChannels = GetConfiguredSampleChannels(viewModel);
            var configuredSessions = ResolveConfiguredSampleSessions(viewModel, configuredChannels, out _);
            if (configuredSessions.Count > 0)
            {
                return ResolveSamplingProtocol(configuredSessions) switch
                {
                    DeviceProtocolKind.LegacyInverter => CreateLegacyOscilloscopeSampleSource(configuredSessions),
                    DeviceProtocolKind.ModbusRtu => ShouldUseServoCurveSampling(configuredSessions)
                        ? CreateServoCurveOscilloscopeSampleSource(configuredSessions[0])
                        : CreateModbusPollingOscilloscopeSampleSource(configuredSessions),
                    _ => throw new InvalidOperationException("当前通讯方式不支持示波器采样。")
                };
            }
        }

        // Used only when no channel resolves to a session: it falls back to a bus-voltage source
        // on the current session. This path needs the session to be online and floors the interval
        // at 200 ms.
        var session = (DataContext as OscillogramConfigViewModel)?.CurrentSession;
        if (session is not null && session.IsOnline)
        {
            _sampleIntervalMilliseconds = Math.Max(200, GetSampleIntervalMilliseconds(_sampleIntervalCode));
            _isOnlineSampling = true;
            RefreshDisplayState();
            return new Services.Oscilloscope.SessionBusVoltageSampleSource(session);
        }

        throw new InvalidOperationException("当前设备未在线，无法启动示波器采样。");
    }

    /// <summary>
    /// Uses the interval for the selected code exactly as returned, with no minimum.
    /// </summary>
    private Services.Oscilloscope.IOscilloscopeSampleSource CreateLegacyOscilloscopeSampleSource(IReadOnlyList<IDeviceSession> sessions)
    {
        _sampleIntervalMilliseconds = GetSampleIntervalMilliseconds(_sampleIntervalCode);
        _isOnlineSampling = true;
        RefreshDisplayState();
        return new Services.Oscilloscope.MultiDeviceOscilloscopeSampleSource(
            sessions,
            CreateSampleConfiguration());
    }

    /// <summary>
    /// Parameter polling floors the interval at 200 ms. A code that maps to 50 ms therefore samples
    /// every 200 ms.
    /// </summary>
    private Services.Oscilloscope.IOscilloscopeSampleSource CreateModbusPollingOscilloscopeSampleSource(IReadOnlyList<IDeviceSession> sessions)
    {
        _sampleIntervalMilliseconds = Math.Max(200, GetSampleIntervalMilliseconds(_sampleIntervalCode));
        _isOnlineSampling = true;
        RefreshDisplayState();
        return new Services.Oscilloscope.MultiDeviceParameterPollingOscilloscopeSampleSource(
            sessions,
            CreateSampleConfiguration());
    }

    /// <summary>
    /// The view model is told that sampling is active during a stop as well, not only while
    /// _isSampling is true.
    /// </summary>
    private void UpdateSamplingStateToViewModel()
    {
        if (DataContext is OscillogramConfigViewModel viewModel)
        {
            viewModel.UpdateSamplingActiveState(_isSampling || _isStoppingSampling);
        }
    }

    /// <summary>
    /// Derives the sample interval from the configured channels before the servo curve source is
    /// created.
    /// </summary>
    private Services.Oscilloscope.IOscilloscopeSampleSource CreateServoCurveOscilloscopeSampleSource(IDeviceSession session)
    {
        var configuredChannels = DataContext is OscillogramConfigViewModel viewModel
            ? GetConfiguredSampleChannels(viewModel)
            : Array.Empty<OscilloscopeChannelRowViewModel>();
        _sampleIntervalMilliseconds = GetServoCurveSampleIntervalMilliseconds(configuredChannels);
        _isOnlineSampling = true;
        RefreshDisplayState();
        return new Services.Oscilloscope.ServoCurveOscilloscopeSampleSource(session);
    }
    /// <summary>
    /// A row counts as configured when it has a nonzero channel code, a positive parameter address
    /// or a non-blank parameter key. A null view model yields an empty list.
    /// </summary>
    private static IReadOnlyList<OscilloscopeChannelRowViewModel> GetConfiguredSampleChannels(OscillogramConfigViewModel? viewModel)
    {
        return viewModel?.Channels
            .Where(channel => channel.ChannelCode != 0 || channel.ParameterAddress > 0 || !string.IsNullOrWhiteSpace(channel.ParameterKey))
            .ToList()
            ?? [];
    }

    /// <summary>
    /// Checks three limits in order: at most eight channels in total, at most four per device, and
    /// a finite range with YMaximum above YMinimum. Channels are grouped by SessionId, or by
    /// DeviceName when SessionId is blank, ignoring case. Only the first offending group or channel
    /// is reported. For example, five channels sharing one SessionId fail with a count of 5.
    /// </summary>
    private static bool TryValidateConfiguredSampleChannels(
        IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        if (configuredChannels.Count > 8)
        {
            errorMessage = F(
                "Ui.Oscilloscope.Message.TotalChannelLimit|通道总数 {0} 超过上限 {1} 条。",
                configuredChannels.Count,
                8);
            return false;
        }

        var overCapacityDevice = configuredChannels
            .GroupBy(channel => string.IsNullOrWhiteSpace(channel.SessionId) ? channel.DeviceName : channel.SessionId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 4);
        if (overCapacityDevice is not null)
        {
            var deviceName = overCapacityDevice.FirstOrDefault()?.DeviceName ?? overCapacityDevice.Key;
            errorMessage = F(
                "Ui.Oscilloscope.Message.DeviceChannelLimit|设备 {0} 的通道数 {1} 超过上限 {2} 条。",
                deviceName,
                overCapacityDevice.Count(),
                4);
            return false;
        }

        var invalidRangeChannel = configuredChannels.FirstOrDefault(channel =>
            double.IsNaN(channel.YMinimum)
            || double.IsNaN(channel.YMaximum)
            || double.IsInfinity(channel.YMinimum)
            || double.IsInfinity(channel.YMaximum)
            || channel.YMaximum <= channel.YMinimum);
        if (invalidRangeChannel is not null)
        {
            errorMessage = F(
                "Ui.Oscilloscope.Message.InvalidChannelRange|通道 {0}/{1} 的显示范围无效。",
                invalidRangeChannel.DeviceName,
                invalidRangeChannel.ChannelName);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks up each channel by session id first, then by device name. Sessions are deduplicated by
    /// SessionId ignoring case, so four channels on one device give one session. Channels whose
    /// session cannot be found add their device name to the list, possibly more than once.
    /// </summary>
    private static IReadOnlyList<IDeviceSession> ResolveConfiguredSampleSessions(
        OscillogramConfigViewModel viewModel,
        IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels,
        out List<string> unresolvedDeviceNames)
    {
        unresolvedDeviceNames = [];
        var sessionMap = new Dictionary<string, IDeviceSession>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in configuredChannels)
        {
            var session = viewModel.FindSessionById(channel.SessionId)
                ?? viewModel.FindSessionByDeviceName(channel.DeviceName);
            if (session is null)
            {
                unresolvedDeviceNames.Add(channel.DeviceName);
                continue;
            }

            sessionMap.TryAdd(session.SessionId, session);
        }

        return sessionMap.Values.ToList();
    }

    /// <summary>
    /// Returns true only when the list of offline display names is empty. An empty session list
    /// therefore passes.
    /// </summary>
    private static bool TryValidateSessionsOnline(IReadOnlyList<IDeviceSession> sessions, out List<string> offlineDeviceNames)
    {
        offlineDeviceNames = sessions
            .Where(session => !session.IsOnline)
            .Select(session => session.DisplayName)
            .ToList();
        return offlineDeviceNames.Count == 0;
    }

    /// <summary>
    /// Fails on an empty list, on mixed protocols, and on any protocol other than LegacyInverter or
    /// ModbusRtu. With more than one session, baud rates are compared only among sessions that use
    /// serial transport. The error summary, however, lists the rate of every session.
    /// </summary>
    private static bool TryValidateSamplingCommunicationConsistency(
        IReadOnlyList<IDeviceSession> sessions,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        if (sessions.Count == 0)
        {
            errorMessage = T("没有可采样的驱动器。");
            return false;
        }

        var protocols = sessions.Select(session => session.Profile.Protocol).Distinct().ToList();
        if (protocols.Count != 1)
        {
            errorMessage = T("多台驱动器一起采样时，通讯方式必须一致，不能混用自定义串口通讯和 Modbus RTU。");
            return false;
        }

        var protocol = protocols[0];
        if (protocol != DeviceProtocolKind.LegacyInverter && protocol != DeviceProtocolKind.ModbusRtu)
        {
            errorMessage = T("当前通讯方式不支持示波器采样。");
            return false;
        }

        if (sessions.Count > 1)
        {
            var serialSessions = sessions.Where(session => session.Profile.UsesSerialTransport).ToList();
            var baudRates = serialSessions.Select(session => GetEffectiveSamplingBaudRate(session, protocol)).Distinct().ToList();
            if (baudRates.Count > 1)
            {
                var summary = string.Join("、", sessions.Select(session => $"{session.DisplayName}={GetEffectiveSamplingBaudRate(session, protocol)}bps"));
                errorMessage = F("Ui.Oscilloscope.Message.BaudRateMismatch|多台驱动器一起采样时，波特率必须一致，当前 {0}。", summary);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads only the first session. It stands for the whole set because the consistency check has
    /// already required a single protocol.
    /// </summary>
    private static DeviceProtocolKind ResolveSamplingProtocol(IReadOnlyList<IDeviceSession> sessions) => sessions[0].Profile.Protocol;

    /// <summary>
    /// Depends only on the type of the data context. ShouldUseServoCurveSampling also requires that
    /// every session is a servo curve session.
    /// </summary>
    private bool IsServoCurveSamplingRequested() => DataContext is CurveAcquisitionConfigViewModel;

    private bool ShouldUseServoCurveSampling(IReadOnlyList<IDeviceSession> sessions)
        => DataContext is CurveAcquisitionConfigViewModel
           && sessions.Count > 0
           && sessions.All(Services.Oscilloscope.ServoCurveOscilloscopeCatalog.IsServoCurveSession);

    /// <summary>
    /// Curve acquisition accepts exactly one session, and the catalog must recognise that session
    /// as supporting servo curves.
    /// </summary>
    private static bool TryValidateServoCurveSampling(IReadOnlyList<IDeviceSession> sessions, out string errorMessage)
    {
        errorMessage = string.Empty;
        if (sessions.Count != 1)
        {
            errorMessage = T("曲线采集模式当前只支持单台伺服设备。");
            return false;
        }

        if (!Services.Oscilloscope.ServoCurveOscilloscopeCatalog.IsServoCurveSession(sessions[0]))
        {
            errorMessage = T("当前设备不支持新伺服曲线采集，请切回示波器模式。");
            return false;
        }

        return true;
    }

    private int ResolveServoCurveNaturalFrequency(IDeviceSession session)
        => Services.Oscilloscope.ServoCurveOscilloscopeCatalog.ResolveNaturalFrequency(session);

    /// <summary>
    /// The interval is 1000 times the total word count divided by the servo curve frequency.
    /// Channels with code 0 are skipped, and both the word count and the frequency are floored at
    /// 1. For example, channels of 1 and 2 words at 1000 Hz give 3 ms. With no channels, 1 word at
    /// 500 Hz gives 2 ms.
    /// </summary>
    private double GetServoCurveSampleIntervalMilliseconds(IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels)
    {
        var wordCount = Math.Max(1, configuredChannels
            .Where(channel => channel.ChannelCode != 0)
            .Sum(channel => GetServoCurveChannelWordLength(channel.ChannelCode)));
        return 1000.0 * wordCount / Math.Max(1, _samplingSettings.ServoCurveFrequencyHz);
    }
}
