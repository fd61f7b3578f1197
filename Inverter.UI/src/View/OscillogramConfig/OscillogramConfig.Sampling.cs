/*
 * Runs the sampling side of the oscilloscope and curve-acquisition page. It chooses which device
 * sessions and catalog channels can be sampled, works out the sample interval and baud rate, runs
 * a background loop that reads batches from a sample source, and stops that loop in a fixed order.
 * The loop only queues batches under _sampleLock; DrainPendingSamples hands them over, and the
 * stop sequence flushes what is left into the display buffers. Repeated stop requests share one
 * sequence through _isStoppingSampling and _stopSamplingTask. After a stop, the source is reset to
 * a default one, the full curve is shown and status monitoring resumes.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.OscillogramConfig
{
    /// <summary>
    /// OscillogramConfig.xaml 的交互逻辑
    /// </summary>
    public partial class OscillogramConfig : BaseUserControl
    {
        /// <summary>
        /// Uses the top four bits of the channel code to choose the word length: 3, 4 or 5 give 4,
        /// and anything else gives 2.
        /// </summary>
        private static int GetServoCurveChannelWordLength(ushort channelCode)
        {
            // Example: 0x3010 >> 12 is 3, so the length is 4; 0x1010 >> 12 is 1, so the length is
            // 2.
            byte prefix = (byte)(channelCode >> 12);
            return prefix is 3 or 4 or 5 ? 4 : 2;
        }

        private static int GetEffectiveSamplingBaudRate(IDeviceSession session, DeviceProtocolKind protocol)
        {
            // The legacy protocol always samples at the fixed concurrent rate; other protocols keep
            // the session's current serial baud rate.
            return protocol == DeviceProtocolKind.LegacyInverter
                ? RequiredConcurrentSamplingBaudRate
                : session.Profile.SerialPort.BaudRate;
        }

        /// <summary>
        /// Writes one baud rate into the configured serial profile of every session behind the
        /// configured channels. Each channel's session is found by session id first, then by device
        /// name. Channels with no session are dropped, and DistinctBy makes sure a session shared
        /// by several channels is updated only once.
        /// </summary>
        private static void SyncConfiguredSamplingBaudRate(
            OscillogramConfigViewModel viewModel,
            IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels,
            int baudRate)
        {
            foreach (IDeviceSession session in configuredChannels
                .Select(channel => FindSessionForSelection(viewModel, channel.SessionId) ?? viewModel.FindSessionByDeviceName(channel.DeviceName))
                .Where(session => session is not null)
                .Cast<IDeviceSession>()
                .DistinctBy(session => session.SessionId)
                .ToList())
            {
                // Sessions that do not use serial transport are left alone, and so are sessions
                // already at the target rate, so they get no update call.
                if (!session.ConfiguredProfile.UsesSerialTransport ||
                    session.ConfiguredProfile.SerialPort.BaudRate == baudRate)
                {
                    continue;
                }

                // The record `with` expressions copy the configured profile and change only
                // BaudRate, so every other serial setting stays as it was. The live Profile is not
                // touched.
                session.UpdateConfiguredProfile(session.ConfiguredProfile with
                {
                    SerialPort = session.ConfiguredProfile.SerialPort with { BaudRate = baudRate }
                });
            }
        }

        private static IReadOnlyList<OscilloscopeDeviceSelection> GetAvailableOscilloscopeDevices(
            OscillogramConfigViewModel viewModel)
        {
            // The curve-acquisition page lists only servo-curve sessions; the plain oscilloscope
            // page lists sessions that speak Modbus RTU or the legacy protocol.
            bool isCurveAcquisitionPage = viewModel is CurveAcquisitionConfigViewModel;
            return viewModel.ProjectSessions
                .Where(session => isCurveAcquisitionPage
                    ? ServoCurveOscilloscopeCatalog.IsServoCurveSession(session)
                    : IsSupportedOscilloscopeSession(session))
                .Select(session => new OscilloscopeDeviceSelection(
                    session.SessionId,
                    session.DisplayName,
                    session))
                .ToList();
        }

        /// <summary>
        /// Merges the channel catalogs of all devices into one list. Entries with a zero channel
        /// code, no positive address and no parameter key are dropped. Duplicate keys are compared
        /// case-insensitively and the first one wins, so the earliest device's entry is kept.
        /// Example: two devices that both return the standard catalog give each key twice, and one
        /// copy survives.
        /// </summary>
        private static IReadOnlyList<RealOscilloscopeChannelDefinition> GetOscilloscopeCatalogChannels(
            IReadOnlyList<OscilloscopeDeviceSelection> devices,
            bool useServoCatalog)
        {
            return devices
                .SelectMany(device => GetChannelCatalog(device.Session, useServoCatalog))
                .Where(channel => channel.ChannelCode != 0 ||
                                  channel.ParameterAddress > 0 ||
                                  !string.IsNullOrWhiteSpace(channel.ParameterKey))
                .GroupBy(channel => channel.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        private static IReadOnlyList<RealOscilloscopeChannelDefinition> GetChannelCatalog(
            Inverter.Core.Sessions.IDeviceSession session,
            bool useServoCatalog)
        {
            // Outside the servo catalog, every session gets the same static channel list.
            return useServoCatalog
                ? ServoCurveOscilloscopeCatalog.GetChannels(session)
                : RealOscilloscopeChannelCatalog.Channels;
        }

        /// <summary>
        /// Turns each channel row into a device and channel-definition pair that can be sampled.
        /// Rows whose device is no longer among the available devices give no entry, so the result
        /// can be shorter than viewModel.Channels.
        /// </summary>
        private static IReadOnlyList<SelectedOscilloscopeChannel> BuildSelectedOscilloscopeChannels(
            OscillogramConfigViewModel viewModel,
            IReadOnlyList<OscilloscopeDeviceSelection> devices,
            bool useServoCatalog)
        {
            var channels = new List<SelectedOscilloscopeChannel>();
            foreach (OscilloscopeChannelRowViewModel row in viewModel.Channels)
            {
                // A row matches its device by session id or, failing that, by display name, so rows
                // loaded by name still find a live session. Rows with no matching device are skipped.
                OscilloscopeDeviceSelection? device = devices.FirstOrDefault(item =>
                    string.Equals(item.SessionId, row.SessionId, StringComparison.OrdinalIgnoreCase))
                    ?? devices.FirstOrDefault(item =>
                    string.Equals(item.DeviceName, row.DeviceName, StringComparison.OrdinalIgnoreCase));
                if (device is null)
                {
                    continue;
                }

                // A catalog entry matches when its key equals the row's raw key, or when the row
                // has a nonzero code and the same positive address, or when it has a nonzero code
                // and the same parameter key. A row with code 0 therefore matches by key alone. If
                // nothing matches, a custom-channel definition is built from the row's own stored
                // fields.
                RealOscilloscopeChannelDefinition channel = GetChannelCatalog(device.Session, useServoCatalog).FirstOrDefault(channel =>
                          string.Equals(channel.Key, row.RawChannelKey, StringComparison.OrdinalIgnoreCase) ||
                          (row.ChannelCode != 0 &&
                           row.ParameterAddress > 0 &&
                           channel.ParameterAddress == row.ParameterAddress) ||
                          (row.ChannelCode != 0 &&
                           !string.IsNullOrWhiteSpace(row.ParameterKey) &&
                           string.Equals(channel.ParameterKey, row.ParameterKey, StringComparison.OrdinalIgnoreCase))) ??
                    new RealOscilloscopeChannelDefinition(
                        T("Ui.Oscilloscope.AddChannel.CustomChannel|自定义通道"),
                        row.ChannelName,
                        row.ChannelCode,
                        row.Unit,
                        row.UnitCoefficient,
                        row.YMinimum,
                        row.YMaximum,
                        row.BitStart,
                        row.BitLength,
                        row.ParameterKey,
                        row.ParameterAddress);

                channels.Add(new SelectedOscilloscopeChannel(device, channel));
            }

            return channels;
        }

        private static bool IsSupportedOscilloscopeSession(Inverter.Core.Sessions.IDeviceSession session)
        {
            // A session counts as supported if either its live protocol or its configured protocol
            // is one the page samples: Modbus RTU or the legacy inverter protocol.
            return IsSupportedOscilloscopeProtocol(session.Profile.Protocol) ||
                   IsSupportedOscilloscopeProtocol(session.ConfiguredProfile.Protocol);
        }

        private static bool IsSupportedOscilloscopeProtocol(
            Inverter.Core.Connections.DeviceProtocolKind protocol)
        {
            return protocol == Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu ||
                   protocol == Inverter.Core.Connections.DeviceProtocolKind.LegacyInverter;
        }

        /// <summary>
        /// Sets _sampleIntervalMilliseconds for the current page and reports the chosen policy in
        /// the status line. The curve page takes the interval from the configured channels; the
        /// oscilloscope page snaps it to a sample-interval code.
        /// </summary>
        private void ApplySamplingPolicy()
        {
            var isCurveAcquisition = DataContext is CurveAcquisitionConfigViewModel;
            IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels = DataContext is OscillogramConfigViewModel viewModel
                ? GetConfiguredSampleChannels(viewModel)
                : Array.Empty<OscilloscopeChannelRowViewModel>();

            _sampleIntervalMilliseconds = isCurveAcquisition
                ? GetServoCurveSampleIntervalMilliseconds(configuredChannels)
                : ResolveStandardOscilloscopeSampleIntervalMilliseconds();

            // The baud rate is only shown in the oscilloscope status text; it does not affect the
            // interval.
            var baudRate = ResolveBaudRate(_baudRateCode);
            // Counts rows with a nonzero channel code, with a floor of 1, so the status never
            // reports zero channels.
            var configuredChannelCount = DataContext is OscillogramConfigViewModel configurationViewModel
                ? Math.Max(1, configurationViewModel.Channels.Count(channel => channel.ChannelCode != 0))
                : 1;
            if (isCurveAcquisition)
            {
                StatusTextSafe($"采样策略：曲线采集，{configuredChannelCount}通道，频率 {_samplingSettings.ServoCurveFrequencyHz}Hz，点数 {_samplingSettings.ServoCurveSampleCount}，采样周期 {_sampleIntervalMilliseconds:0.###}ms");
            }
            else
            {
                StatusTextSafe($"采样策略：示波器，{baudRate}bps，{configuredChannelCount}通道，频率 {_samplingSettings.ServoCurveFrequencyHz}Hz，点数 {_samplingSettings.ServoCurveSampleCount}，采样档位 {_sampleIntervalCode}，采样周期 {_sampleIntervalMilliseconds:0}ms");
            }
        }

        /// <summary>
        /// Picks the code from 1 to 8 whose interval is closest to 1000 / frequency and stores it
        /// in _sampleIntervalCode, which the status text reads. Example: 100 Hz asks for 10 ms. A
        /// frequency of 0 or less is clamped to 1 Hz, which asks for 1000 ms. OrderBy is stable, so
        /// on a tie the lower code wins.
        /// </summary>
        private double ResolveStandardOscilloscopeSampleIntervalMilliseconds()
        {
            int targetFrequencyHz = Math.Max(1, _samplingSettings.ServoCurveFrequencyHz);
            double requestedIntervalMilliseconds = 1000d / targetFrequencyHz;
            _sampleIntervalCode = Enumerable.Range(1, 8)
                .Select(value => (byte)value)
                .OrderBy(code => Math.Abs(GetSampleIntervalMilliseconds(code) - requestedIntervalMilliseconds))
                .First();
            return GetSampleIntervalMilliseconds(_sampleIntervalCode);
        }

        /// <summary>
        /// 停止采样按钮
        /// </summary>
        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // The stop is awaited first, so the channel snapshot is refreshed against the stopped
            // state.
            await StopSamplingAsync();
            RefreshChannelSnapshot();
        }

        private void StartCollecting(IOscilloscopeSampleSource source)
        {
            // Cancelling the previous token first makes any earlier loop exit before a new one
            // starts with a fresh token.
            _sampleCts?.Cancel();
            _sampleCts = new CancellationTokenSource();
            CancellationToken token = _sampleCts.Token;
            _sampleTask = Task.Run(() => CollectSamplesAsync(source, token), token);
        }

        /// <summary>
        /// Runs on a worker thread until cancelled or until a read fails. Each batch is queued for
        /// the UI to drain, and the source status is passed on after every read, even for empty
        /// batches.
        /// </summary>
        private async Task CollectSamplesAsync(IOscilloscopeSampleSource source, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    OscilloscopeSampleBatch sample = await source.ReadAsync(token);
                    if (sample.Channels.Count > 0)
                    {
                        AddPendingSample(sample);
                    }
                    UpdateSampleSourceStatus(source);
                    // Offline sources are paced by the sample interval; online sampling reads
                    // again right away. The cast truncates, so 12.7 ms waits 12 ms.
                    if (!_isOnlineSampling)
                    {
                        await Task.Delay(
                            (int)_sampleIntervalMilliseconds,
                            token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A failure that comes after cancellation is part of a normal stop, so it only
                    // ends the loop.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    // The stop touches UI state, so it is queued onto the dispatcher thread. The
                    // loop ends at once without waiting for it.
                    _ = Dispatcher.BeginInvoke(new Action(() =>
                        _ = StopSamplingAfterReadFailureAsync(ex)));
                    break;
                }
            }
        }

        /// <summary>
        /// The failure message is set after the stop finishes. The stop's own final step only
        /// replaces its in-progress text, so this message stays visible.
        /// </summary>
        private async Task StopSamplingAfterReadFailureAsync(Exception exception)
        {
            await StopSamplingAsync();
            StatusTextSafe("在线采样已停止：" + exception.Message);
        }

        /// <summary>
        /// Same ordering as the read-failure path: stop first, then show the prompt, so the prompt
        /// comes after the stop's status updates.
        /// </summary>
        private async Task StopSamplingAfterMaximumDurationAsync()
        {
            await StopSamplingAsync();
            ShowOscilloscopePrompt(
                $"示波器已连续采集 {MaximumSamplingDuration.TotalMinutes:0} 分钟，已自动停止。当前曲线数据仍保留，请按需要使用“保存数据”自行保存。");
        }

        /// <summary>
        /// _sampleLock is shared by the worker loop, which adds batches, and the UI, which drains
        /// or clears them.
        /// </summary>
        private void AddPendingSample(OscilloscopeSampleBatch sample)
        {
            lock (_sampleLock)
            {
                _pendingSamples.Add(sample);
            }
        }

        /// <summary>
        /// Copying and clearing inside one lock means each batch is handed over exactly once, even
        /// while the loop keeps adding.
        /// </summary>
        private List<OscilloscopeSampleBatch> DrainPendingSamples()
        {
            var samples = new List<OscilloscopeSampleBatch>();
            lock (_sampleLock)
            {
                samples.AddRange(_pendingSamples);
                _pendingSamples.Clear();
            }

            return samples;
        }

        private void ClearPendingSamples()
        {
            lock (_sampleLock)
            {
                _pendingSamples.Clear();
            }
        }

        /// <summary>
        /// While a stop is running, callers get the same task; when nothing is sampling and no loop
        /// or token exists, the call finishes at once.
        /// </summary>
        private Task StopSamplingAsync()
        {
            if (_isStoppingSampling)
            {
                return _stopSamplingTask ?? Task.CompletedTask;
            }

            if (!_isSampling && _sampleTask is null && _sampleCts is null)
            {
                return Task.CompletedTask;
            }

            _stopSamplingTask = StopSamplingCoreAsync();
            return _stopSamplingTask;
        }

        /// <summary>
        /// Stops sampling in order. It flips the flags and refreshes commands, lets the UI render,
        /// captures the loop and token, tells the source to stop, cancels and awaits the loop, and
        /// flushes the remaining batches. The finally block then resets state, whatever failed
        /// along the way.
        /// </summary>
        private async Task StopSamplingCoreAsync()
        {
            // The flags are set before any await, so a second stop call returns this task and the
            // sampling commands are disabled straight away.
            _isStoppingSampling = true;
            _sampleTimer.Stop();
            _isSampling = false;
            UpdateSamplingStateToViewModel();
            RefreshSamplingCommandState();
            StatusTextSafe("示波器采集已停止，正在完成设备收尾...");
            // Yielding at Render priority lets the status text and button states paint before the
            // device stop, which may be slow.
            await Dispatcher.Yield(DispatcherPriority.Render);

            IOscilloscopeSampleSource sampleSource = _sampleSource;
            OscillogramConfigViewModel? viewModel = DataContext as OscillogramConfigViewModel;
            bool wasOnlineSampling = _isOnlineSampling;
            CancellationTokenSource? cts = _sampleCts;
            Task? task = _sampleTask;
            // The fields are cleared here so later code sees no running loop, while the captured
            // locals finish the stop.
            _sampleCts = null;
            _sampleTask = null;

            try
            {
                if (task is not null)
                {
                    try
                    {
                        // The source's stop call is started before the loop's token is cancelled,
                        // and awaited after. Errors are reported in the status line but do not end
                        // the stop sequence.
                        Task stopTask = sampleSource.StopAsync();
                        cts?.Cancel();
                        await stopTask;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        StatusTextSafe("示波器停止指令执行异常：" + ex.Message);
                    }
                }
                else
                {
                    // Even with no loop task running, the source is still told to stop.
                    try
                    {
                        await sampleSource.StopAsync();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        StatusTextSafe("示波器停止指令执行异常：" + ex.Message);
                    }
                }

                if (task is not null)
                {
                    try
                    {
                        // Awaiting the loop ensures it can add no more batches before the final
                        // flush.
                        await task;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        StatusTextSafe("示波器停止时采样线程已退出：" + ex.Message);
                    }
                }

                // Moves batches the UI has not drained yet into the buffers, so the last readings
                // are not lost.
                FlushPendingSamplesToBuffers();
            }
            finally
            {
                _isOnlineSampling = false;
                // The source falls back to a default one, so later code always has a non-null
                // source.
                _sampleSource = new DefaultBusVoltageSampleSource();
                _isStoppingSampling = false;
                UpdateSamplingStateToViewModel();
                _stopSamplingTask = null;
                // The captured token is cancelled again before disposal, which is harmless if it
                // was already cancelled.
                if (cts is not null)
                {
                    cts.Cancel();
                    cts.Dispose();
                }
                RefreshSamplingCommandState();
                _lastSamplingStoppedAt = DateTime.Now;
                CaptureCompletedCurveSaveGuard();
                if (TryApplyFullCurveRange(false))
                {
                    RefreshDisplayState();
                }
                // Only the in-progress text is replaced, so an error set during the stop stays on
                // screen.
                if (string.Equals(_statusMessage, "示波器采集已停止，正在完成设备收尾...", StringComparison.Ordinal))
                {
                    StatusTextSafe("示波器采样已停止。");
                }

                if (viewModel is not null)
                {
                    // Resuming is fire-and-forget. It waits only if online sampling was active.
                    _ = ResumeStatusMonitoringAfterStopAsync(viewModel, wasOnlineSampling);
                }
            }
        }

        /// <summary>
        /// For each session that has frequency channels, reads parameter P0-11 from the device and
        /// applies the resolved decimal-point mode to those channels. If no actual value comes
        /// back, the parameter's default is used. Sessions without frequency channels or without a
        /// P0-11 definition are skipped. An unresolvable mode throws, which stops the remaining
        /// sessions from being processed.
        /// </summary>
        private static async Task ApplyFrequencyDecimalPointModesAsync(
            OscillogramConfigViewModel viewModel,
            IReadOnlyList<IDeviceSession> sessions)
        {
            foreach (IDeviceSession session in sessions)
            {
                List<OscilloscopeChannelRowViewModel> frequencyChannels = viewModel.Channels
                    .Where(channel =>
                        string.Equals(channel.SessionId, session.SessionId, StringComparison.OrdinalIgnoreCase) &&
                        channel.UsesFrequencyDecimalPoint)
                    .ToList();
                if (frequencyChannels.Count == 0 ||
                    !session.Catalog.TryGetDefinition(
                        "P0-11",
                        out ParameterDefinition? control) ||
                    control is null)
                {
                    continue;
                }

                await session.RefreshAsync(new[] { control });
                if (!session.Runtime.TryGetActualValue(control.Key, out long rawDecimalPointMode))
                {
                    rawDecimalPointMode = control.DefaultValue;
                }

                int? decimalPointMode = FrequencyDecimalPointParameterPolicy.ResolveDecimalPointMode(rawDecimalPointMode);
                if (!decimalPointMode.HasValue)
                {
                    throw new InvalidOperationException(
                        "P0-11 频率小数点模式无效，无法启动频率通道采样。");
                }

                foreach (OscilloscopeChannelRowViewModel channel in frequencyChannels)
                {
                    channel.ApplyFrequencyDecimalPointMode(decimalPointMode);
                }
            }
        }

        private async Task ResumeStatusMonitoringAfterStopAsync(
            OscillogramConfigViewModel viewModel,
            bool delayForDeviceStability)
        {
            if (delayForDeviceStability)
            {
                await Task.Delay(ResumeMonitoringDelayAfterStopMilliseconds);
            }

            // The check runs after the delay, so a sampling run started during the wait keeps
            // status monitoring paused.
            if (_isSampling || _isStoppingSampling)
            {
                return;
            }

            viewModel.ResumeStatusMonitoring();
        }

        /// <summary>
        /// Shows the finished recording for review. The view is anchored at the last history slot,
        /// the width is chosen by ResolveCompletedCurveReviewVisibleCount, and auto-follow is
        /// turned off. Returns false when no full-curve buffers could be built.
        /// </summary>
        private bool TryApplyCompletedCurveReviewWindow(bool preserveCurrentWindowWidth)
        {
            if (!TryBuildFullCurveDisplayBuffers(out int recordedSampleCount, out _))
            {
                UpdateTimeSliderAvailability();
                return false;
            }

            int displayCount = recordedSampleCount;
            int visibleCount = ResolveCompletedCurveReviewVisibleCount(
                displayCount,
                preserveCurrentWindowWidth);

            _viewEndIndex = WaveHistoryCapacity - 1;
            // The window starts visibleCount slots before the end, but never before the first
            // valid sample.
            _viewStartIndex = Math.Max(GetFirstValidSampleIndex(), _viewEndIndex - visibleCount + 1);
            _isXAxisAutoFollow = false;
            if (displayCount > 1)
            {
                // The time-axis step spreads the elapsed time over the recorded intervals.
                // Example: 10 s over 1001 samples gives 0.01 s. The 1 µs floor keeps it positive.
                _timeAxisIntervalOverrideSeconds = Math.Max(_elapsedSeconds / (displayCount - 1), 0.000001);
            }
            else
            {
                _timeAxisIntervalOverrideSeconds = null;
            }
            _useFullHistoryForVisibleWindow = false;
            _timeWindowSeconds = GetVisibleDurationSeconds();
            ApplyYAxisRange();
            KeepXCursorsVisibleAfterViewChange();
            UpdateTimeSliderAvailability();
            return true;
        }

        /// <summary>
        /// Works out how many samples the review window shows. The configured count is round(window
        /// / interval) + 1. Example: a 5 s window at 0.01 s gives 501. When preserving, the smaller
        /// of the current and configured counts is used. The result is clamped to the range from 2
        /// to the recorded count, so a 300-sample recording shows at most 300.
        /// </summary>
        private int ResolveCompletedCurveReviewVisibleCount(
            int displayCount,
            bool preserveCurrentWindowWidth)
        {
            displayCount = Math.Max(2, displayCount);
            int currentVisibleCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            double effectiveIntervalSeconds = GetSampleIntervalSeconds();
            int configuredVisibleCount = Math.Max(2,
                (int)Math.Round(_configuredTimeWindowSeconds / Math.Max(effectiveIntervalSeconds, 0.000001)) + 1);
            int desiredVisibleCount = preserveCurrentWindowWidth
                ? Math.Min(currentVisibleCount, configuredVisibleCount)
                : configuredVisibleCount;

            return Math.Clamp(desiredVisibleCount, 2, displayCount);
        }

        /// <summary>
        /// Called from the worker loop. Only sources that provide a status message are considered,
        /// and a message that matches the last one case-insensitively is not shown again. New
        /// messages are posted to the dispatcher thread.
        /// </summary>
        private void UpdateSampleSourceStatus(IOscilloscopeSampleSource source)
        {
            if (source is not IOscilloscopeStatusProvider statusProvider ||
                string.IsNullOrWhiteSpace(statusProvider.LastStatusMessage))
            {
                return;
            }

            string message = statusProvider.LastStatusMessage;
            if (string.Equals(message, _lastSampleSourceStatusMessage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastSampleSourceStatusMessage = message;
            _ = Dispatcher.BeginInvoke(new Action(() => StatusTextSafe(message)));
        }

        /// <summary>
        /// 载入波形按钮 - 读取之前保存的数据
        /// </summary>
        private void LoadWaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Loading is refused while sampling or stopping, because loaded data would mix with
            // incoming batches.
            if (_isSampling || _isStoppingSampling)
            {
                AppMessageBox.ShowInfo(T("请先停止当前采集，再载入曲线数据。"), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = UiLanguageService.Instance.Translate("载入示波器曲线数据"),
                Filter = UiLanguageService.Instance.TranslateFileDialogFilter("示波器曲线文件|*.ivw|JSON 文件|*.json|所有文件|*.*"),
                InitialDirectory = ResolveDefaultCurveDataDirectory()
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                // Any exception thrown during loading is shown both in a message box and in the
                // status line.
                LoadCurveDataFromFile(dialog.FileName);
                StatusTextSafe("已载入曲线数据：" + Path.GetFileName(dialog.FileName));
            }
            catch (Exception exception)
            {
                AppMessageBox.ShowInfo(T("曲线数据载入失败：" + exception.Message), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
                StatusTextSafe("曲线数据载入失败：" + exception.Message);
            }
        }

        /// <summary>
        /// 保存图像按钮 - 转为保存曲线数据
        /// </summary>
        private void SaveImageButton_Click(object sender, RoutedEventArgs e)
        {
            // The image button goes through the same validated path as saving data.
            SaveCurveDataButton_Click(sender, e);
        }

        private void SaveCurveDataButton_Click(object sender, RoutedEventArgs e)
        {
            // When saving is not allowed yet, the validation message is shown and no dialog opens.
            if (!TryValidateCurveDataCanSave(out string message))
            {
                AppMessageBox.ShowInfo(T(message), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
                StatusTextSafe(message);
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = UiLanguageService.Instance.Translate("保存示波器曲线数据"),
                Filter = UiLanguageService.Instance.TranslateFileDialogFilter("示波器曲线文件|*.ivw"),
                FileName = BuildCurveDataDefaultFileName(),
                InitialDirectory = ResolveDefaultCurveDataDirectory()
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                SaveCurveDataToFile(dialog.FileName);
                StatusTextSafe("已保存曲线数据：" + Path.GetFileName(dialog.FileName));
            }
            catch (Exception exception)
            {
                AppMessageBox.ShowInfo(T("曲线数据保存失败：" + exception.Message), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
                StatusTextSafe("曲线数据保存失败：" + exception.Message);
            }
        }

        private string BuildCurveDataDefaultFileName()
        {
            var deviceName = (DataContext as OscillogramConfigViewModel)?.DeviceName ?? "oscilloscope";
            // The default name is the device name plus a yyyyMMdd_HHmmss timestamp. It falls back
            // to "oscilloscope" when there is no view model or the device name is null, and
            // SanitizeExportFileName receives the whole name.
            return SanitizeExportFileName($"{deviceName}_{DateTime.Now:yyyyMMdd_HHmmss}.ivw");
        }
    }
}
