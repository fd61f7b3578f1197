/*
 * Handles the sampling side of the curve acquisition control: checking device sessions before a
 * run, picking the channel catalog, working out the sample period, running the background read
 * loop and stopping it. The checks require at least one session, a single protocol that is Modbus
 * RTU, and a shared effective baud rate. StartCollecting runs CollectSamplesAsync on the thread
 * pool; that loop puts each non-empty batch into a pending list guarded by a lock, and
 * DrainPendingSamples later takes the batches out. StopSamplingAsync merges overlapping stop
 * requests into one StopSamplingCoreAsync run. That run stops the source, cancels the loop and
 * waits for it, then puts a default sample source back and resumes status monitoring.
 */
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.OscillogramConfig;
using Inverter.UI.ViewModel.OscillogramConfig;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Inverter.UI.View.CurveAcquisition
{
    /// <summary>
    /// CurveAcquisitionConfig.xaml 的交互逻辑
    /// </summary>
    public partial class CurveAcquisitionConfig : BaseUserControl
    {
        private static bool TryValidateSessionsOnline(System.Collections.Generic.IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions, out System.Collections.Generic.List<string> offlineDeviceNames)
        {
            // Collects the display names of every session whose IsOnline is false. An empty result
            // means all sessions are online, and an empty session list passes.
            offlineDeviceNames = sessions
                .Where(session => !session.IsOnline)
                .Select(session => session.DisplayName)
                .ToList();

            return offlineDeviceNames.Count == 0;
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first failure, returning its message:
        /// the list is not empty, all sessions use one protocol, that protocol is Modbus RTU, and
        /// when there are several devices their serial baud rates agree.
        /// </summary>
        private static bool TryValidateSamplingCommunicationConsistency(System.Collections.Generic.IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (sessions.Count == 0)
            {
                errorMessage = "没有可采样的驱动器。";
                return false;
            }

            // Distinct collapses equal protocols, so two Modbus RTU sessions give one entry and a
            // mix of protocols gives two.
            var protocols = sessions.Select(session => session.Profile.Protocol).Distinct().ToList();
            if (protocols.Count != 1)
            {
                errorMessage = "多台驱动器一起采样时，通讯方式必须一致，不能混用自定义串口通讯和 Modbus RTU。";
                return false;
            }

            var protocol = protocols[0];
            if (protocol != Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu)
            {
                errorMessage = "当前通讯方式不支持曲线采集。";
                return false;
            }

            if (sessions.Count > 1)
            {
                // Only sessions on serial transport take part in the baud-rate comparison, and
                // each rate comes from GetEffectiveSamplingBaudRate rather than straight from the
                // profile.
                var baudRates = sessions
                    .Where(session => session.Profile.UsesSerialTransport)
                    .Select(session => GetEffectiveSamplingBaudRate(session, protocol))
                    .Distinct()
                    .ToList();

                if (baudRates.Count > 1)
                {
                    // The error detail lists every session with its effective rate, joined by the
                    // Chinese enumeration comma, so the user can see which devices differ.
                    var detail = string.Join("、", sessions.Select(session => $"{session.DisplayName}={GetEffectiveSamplingBaudRate(session, protocol)}bps"));
                    errorMessage = $"多台驱动器一起采样时，波特率必须一致，当前 {detail}。";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the protocol from the first session, so the list must not be empty;
        /// TryValidateSamplingCommunicationConsistency has already required one shared protocol.
        /// </summary>
        private static Inverter.Core.Connections.DeviceProtocolKind ResolveSamplingProtocol(IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions)
        {
            return sessions[0].Profile.Protocol;
        }

        private bool IsServoCurveSamplingRequested()
        {
            // True only because of the type of the page's view model; the sessions are not looked
            // at.
            return DataContext is CurveAcquisitionConfigViewModel;
        }

        private bool ShouldUseServoCurveSampling(IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions)
        {
            // The Count check is needed because All returns true for an empty sequence.
            return DataContext is CurveAcquisitionConfigViewModel &&
                   sessions.Count > 0 &&
                   sessions.All(ServoCurveOscilloscopeCatalog.IsServoCurveSession);
        }

        private static bool TryValidateServoCurveSampling(
            IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions,
            out string errorMessage)
        {
            errorMessage = string.Empty;
            // Servo curve sampling accepts exactly one session, and that session must be
            // recognised by the servo curve catalog.
            if (sessions.Count != 1)
            {
                errorMessage = "曲线采集模式当前只支持单台伺服设备。";
                return false;
            }

            if (!ServoCurveOscilloscopeCatalog.IsServoCurveSession(sessions[0]))
            {
                errorMessage = "当前设备不支持当前曲线采集功能。";
                return false;
            }

            return true;
        }

        private int ResolveServoCurveNaturalFrequency(Inverter.Core.Sessions.IDeviceSession session)
        {
            return ServoCurveOscilloscopeCatalog.ResolveNaturalFrequency(session);
        }
        /// <summary>
        /// Period in milliseconds = 1000 × total word length of the used channels ÷ servo curve
        /// frequency. For example, channels 0x3001 (4) and 0x1002 (2) at 1000 Hz give 1000 × 6 /
        /// 1000 = 6 ms. Channels with code 0 are left out. The Math.Max guards stop a divide by
        /// zero when the frequency is 0 and give a floor of one word when no channels are
        /// configured.
        /// </summary>
        private double GetServoCurveSampleIntervalMilliseconds(IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels)
        {
            var channels = configuredChannels
                .Where(channel => channel.ChannelCode != 0)
                .ToList();
            var effectiveWordCount = Math.Max(1, channels.Sum(channel => GetServoCurveChannelWordLength(channel.ChannelCode)));
            return 1000d * effectiveWordCount / Math.Max(1, _samplingSettings.ServoCurveFrequencyHz);
        }

        private static int GetServoCurveChannelWordLength(ushort channelCode)
        {
            // Takes the top four bits of the 16-bit code as the directory. For example, 0x4123 >>
            // 12 = 4 gives 4 words, while 0x1123 >> 12 = 1 gives 2.
            var directoryCode = channelCode >> 12;
            return directoryCode is 0x03 or 0x04 or 0x05 ? 4 : 2;
        }

        /// <summary>
        /// For Modbus RTU the fixed concurrent-sampling baud rate is used, whatever the profile
        /// says; for other protocols the profile's own rate is used.
        /// </summary>
        private static int GetEffectiveSamplingBaudRate(Inverter.Core.Sessions.IDeviceSession session, Inverter.Core.Connections.DeviceProtocolKind protocol)
        {
            return protocol == Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu
                ? RequiredConcurrentSamplingBaudRate
                : session.Profile.SerialPort.BaudRate;
        }

        /// <summary>
        /// Writes the given baud rate into the configured profile of each distinct session that the
        /// channels point to. Only serial-transport sessions whose rate differs are changed, and
        /// each change is a non-destructive copy made with `with` and handed to
        /// UpdateConfiguredProfile.
        /// </summary>
        private static void SyncConfiguredSamplingBaudRate(OscillogramConfigViewModel viewModel, IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels, int baudRate)
        {
            // Channels that resolve to no session are dropped. DistinctBy on SessionId makes
            // several channels on one device update that device once.
            foreach (var session in configuredChannels.Select(channel => ResolveOscilloscopeSession(viewModel, channel))
                         .Where(session => session != null)
                         .Cast<Inverter.Core.Sessions.IDeviceSession>()
                         .DistinctBy(session => session.SessionId)
                         .ToList())
            {
                if (session.ConfiguredProfile.UsesSerialTransport && session.ConfiguredProfile.SerialPort.BaudRate != baudRate)
                {
                    session.UpdateConfiguredProfile(session.ConfiguredProfile with
                    {
                        SerialPort = session.ConfiguredProfile.SerialPort with
                        {
                            BaudRate = baudRate
                        }
                    });
                }
            }
        }
        /// <summary>
        /// Looks a channel's session up by its id first and by its device name when the id finds
        /// none.
        /// </summary>
        private static Inverter.Core.Sessions.IDeviceSession? ResolveOscilloscopeSession(OscillogramConfigViewModel viewModel, OscilloscopeChannelRowViewModel channel)
        {
            return viewModel.FindSessionById(channel.SessionId) ?? viewModel.FindSessionByDeviceName(channel.DeviceName);
        }

        /// <summary>
        /// On the curve acquisition page only servo-curve sessions are offered. On other pages a
        /// session qualifies when its live or configured protocol is Modbus RTU.
        /// </summary>
        private static IReadOnlyList<OscilloscopeDeviceSelection> GetAvailableOscilloscopeDevices(OscillogramConfigViewModel viewModel)
        {
            var isCurveAcquisitionPage = viewModel is CurveAcquisitionConfigViewModel;
            return viewModel.ProjectSessions
                .Where(session => isCurveAcquisitionPage
                    ? ServoCurveOscilloscopeCatalog.IsServoCurveSession(session)
                    : IsSupportedOscilloscopeSession(session))
                .Select(session => new OscilloscopeDeviceSelection(session.SessionId, session.DisplayName, session))
                .ToList();
        }

        private static IReadOnlyList<RealOscilloscopeChannelDefinition> GetOscilloscopeCatalogChannels(
            IReadOnlyList<OscilloscopeDeviceSelection> devices,
            bool useServoCatalog)
        {
            // Flattens the catalogs of all devices and drops entries that have no channel code, no
            // parameter address and no parameter key. Entries are grouped by Key ignoring case and
            // the first one is kept, so a catalog shared by several devices shows each channel
            // once.
            return devices
                .SelectMany(device => GetChannelCatalog(device.Session, useServoCatalog))
                .Where(channel => channel.ChannelCode != 0 || channel.ParameterAddress > 0 || !string.IsNullOrWhiteSpace(channel.ParameterKey))
                .GroupBy(channel => channel.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        private static IReadOnlyList<RealOscilloscopeChannelDefinition> GetChannelCatalog(
            Inverter.Core.Sessions.IDeviceSession? session,
            bool useServoCatalog)
        {
            // The servo catalog is built per session, which is why the session is forced non-null
            // here; the generic catalog is the same static list for every device.
            return useServoCatalog
                ? ServoCurveOscilloscopeCatalog.GetChannels(session!)
                : RealOscilloscopeChannelCatalog.Channels;
        }

        /// <summary>
        /// Builds one selection per channel row, in row order. The row's device is found by session
        /// id, or by device name when the id matches nothing, and rows with no device are skipped.
        /// </summary>
        private static IReadOnlyList<SelectedOscilloscopeChannel> BuildSelectedOscilloscopeChannels(
            OscillogramConfigViewModel viewModel,
            IReadOnlyList<OscilloscopeDeviceSelection> devices,
            bool useServoCatalog)
        {
            var selectedChannels = new List<SelectedOscilloscopeChannel>();
            foreach (var row in viewModel.Channels)
            {
                var device = devices.FirstOrDefault(item =>
                    string.Equals(item.SessionId, row.SessionId, StringComparison.OrdinalIgnoreCase))
                    ?? devices.FirstOrDefault(item =>
                    string.Equals(item.DeviceName, row.DeviceName, StringComparison.OrdinalIgnoreCase));
                if (device == null)
                {
                    continue;
                }

                // A catalog entry matches on its key. For rows with a non-zero channel code it may
                // also match on a positive parameter address or a non-blank parameter key. When
                // nothing matches, a custom channel is built from the row's own settings so the
                // row is still sampled.
                var channel = GetChannelCatalog(device.Session, useServoCatalog)
                    .FirstOrDefault(channel =>
                        string.Equals(channel.Key, row.RawChannelKey, StringComparison.OrdinalIgnoreCase) ||
                        row.ChannelCode != 0 && row.ParameterAddress > 0 && channel.ParameterAddress == row.ParameterAddress ||
                        row.ChannelCode != 0 && !string.IsNullOrWhiteSpace(row.ParameterKey) && string.Equals(channel.ParameterKey, row.ParameterKey, StringComparison.OrdinalIgnoreCase))
                    ?? new RealOscilloscopeChannelDefinition(
                        "自定义通道",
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

                selectedChannels.Add(new SelectedOscilloscopeChannel(device, channel));
            }

            return selectedChannels;
        }

        private static bool IsSupportedOscilloscopeSession(Inverter.Core.Sessions.IDeviceSession session)
        {
            // Either the live profile or the configured profile being Modbus RTU is enough, so a
            // device whose configuration has been changed but not yet applied can still be listed.
            return IsSupportedOscilloscopeProtocol(session.Profile.Protocol) ||
                   IsSupportedOscilloscopeProtocol(session.ConfiguredProfile.Protocol);
        }

        private static bool IsSupportedOscilloscopeProtocol(Inverter.Core.Connections.DeviceProtocolKind protocol)
        {
            return protocol == Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu;
        }

        /// <summary>
        /// Recomputes the sample period from the configured channels and reports the strategy in
        /// the status text. Without an oscillogram view model the period is worked out from no
        /// channels, which is one word at the configured frequency.
        /// </summary>
        private void ApplySamplingPolicy()
        {
            var configuredChannels = DataContext is OscillogramConfigViewModel
                ? GetConfiguredSampleChannels((OscillogramConfigViewModel)DataContext)
                : Array.Empty<OscilloscopeChannelRowViewModel>();

            _sampleIntervalMilliseconds = GetServoCurveSampleIntervalMilliseconds(configuredChannels);

            // The channel count in the message counts rows with a non-zero code and never drops
            // below 1, so it can differ from the list used for the period.
            var configuredChannelCount = DataContext is OscillogramConfigViewModel activeViewModel
                ? Math.Max(1, activeViewModel.Channels.Count(channel => channel.ChannelCode != 0))
                : 1;
            StatusTextSafe($"采样策略：曲线采集，{configuredChannelCount}通道，频率 {_samplingSettings.ServoCurveFrequencyHz}Hz，点数 {_samplingSettings.ServoCurveSampleCount}，采样周期 {_sampleIntervalMilliseconds:0.###}ms");
        }
        /// <summary>
        /// Waits for the stop to finish before refreshing the channel snapshot, so the snapshot
        /// reflects the stopped state.
        /// </summary>
        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            await StopSamplingAsync();
            RefreshChannelSnapshot();
        }

        private void StartCollecting(IOscilloscopeSampleSource source)
        {
            // Cancels any earlier loop's token before creating a new one, so two loops never read
            // with live tokens at the same time.
            _sampleCts?.Cancel();
            _sampleCts = new CancellationTokenSource();

            var token = _sampleCts.Token;
            // The loop runs on the thread pool. Passing the token to Task.Run also cancels the
            // task if the token is cancelled before the loop starts.
            _sampleTask = Task.Run(() => CollectSamplesAsync(source, token), token);
        }

        /// <summary>
        /// Reads batches until cancelled. Empty batches are not queued but still refresh the source
        /// status. When sampling is not online, the loop waits the computed period between reads,
        /// cut to whole milliseconds (6.9 ms waits 6 ms).
        /// </summary>
        private async Task CollectSamplesAsync(IOscilloscopeSampleSource source, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var sample = await source.ReadAsync(token);
                    if (sample.Channels.Count > 0)
                    {
                        AddPendingSample(sample);
                    }

                    UpdateSampleSourceStatus(source);

                    if (!_isOnlineSampling)
                    {
                        await Task.Delay((int)_sampleIntervalMilliseconds, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // An error raised while a cancel is already requested is treated as a normal
                    // exit, not as a read failure.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    // The stop is sent to the dispatcher because stopping touches the timer and UI
                    // state. The loop ends right away and does not wait for that stop.
                    _ = Dispatcher.BeginInvoke(async () =>
                    {
                        await StopSamplingAfterReadFailureAsync(ex);
                    });
                    break;
                }
            }
        }

        private async Task StopSamplingAfterReadFailureAsync(Exception exception)
        {
            await StopSamplingAsync();
            StatusTextSafe($"在线采样已停止：{exception.Message}");
        }

        /// <summary>
        /// Keeps at most 200 batches; when a 201st arrives, the oldest one is dropped.
        /// </summary>
        private void AddPendingSample(OscilloscopeSampleBatch sample)
        {
            lock (_sampleLock)
            {
                _pendingSamples.Add(sample);
                if (_pendingSamples.Count > 200)
                {
                    _pendingSamples.RemoveAt(0);
                }
            }
        }

        private List<OscilloscopeSampleBatch> DrainPendingSamples()
        {
            var result = new List<OscilloscopeSampleBatch>();
            // Copying and clearing happen under the same lock. A batch added at the same moment
            // therefore ends up either in this result or in the next drain, never in both and
            // never lost between them.
            lock (_sampleLock)
            {
                result.AddRange(_pendingSamples);
                _pendingSamples.Clear();
            }

            return result;
        }

        private void ClearPendingSamples()
        {
            lock (_sampleLock)
            {
                _pendingSamples.Clear();
            }
        }

        /// <summary>
        /// A stop already in progress returns its running task, so repeated clicks and a read
        /// failure share one stop. When nothing is running or pending, it finishes at once.
        /// </summary>
        private Task StopSamplingAsync()
        {
            if (_isStoppingSampling)
            {
                return _stopSamplingTask ?? Task.CompletedTask;
            }

            if (!_isSampling && _sampleTask == null && _sampleCts == null)
            {
                return Task.CompletedTask;
            }

            _stopSamplingTask = StopSamplingCoreAsync();
            return _stopSamplingTask;
        }

        /// <summary>
        /// Clears the sampling flags first, then copies the source, token source and loop task into
        /// locals and clears the fields. The rest of the method therefore works on this run's
        /// objects even if a new run sets the fields again.
        /// </summary>
        private async Task StopSamplingCoreAsync()
        {
            _isStoppingSampling = true;
            _sampleTimer.Stop();
            _isSampling = false;
            _statusMessage = null;

            var source = _sampleSource;
            var viewModel = DataContext as OscillogramConfigViewModel;
            var wasOnlineSampling = _isOnlineSampling;
            var cts = _sampleCts;
            var task = _sampleTask;
            _sampleCts = null;
            _sampleTask = null;

            try
            {
                if (task != null)
                {
                    try
                    {
                        // The source's stop command is issued before the loop's token is cancelled
                        // and only awaited afterwards. Cancelling a pending read therefore does
                        // not wait for the stop to complete.
                        var stopTask = source.StopAsync();
                        cts?.Cancel();
                        await stopTask;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        StatusTextSafe($"曲线采集停止指令执行异常：{ex.Message}");
                    }
                }
                else
                {
                    // With no loop running, the source is still told to stop, so any acquisition
                    // started on the device is ended.
                    try
                    {
                        await source.StopAsync();
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        StatusTextSafe($"曲线采集停止指令执行异常：{ex.Message}");
                    }
                }

                if (task != null)
                {
                    try
                    {
                        // Waits for the read loop to finish, so no batch is queued after the stop
                        // completes. Failures here only go to the status text.
                        await task;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        StatusTextSafe($"曲线采集停止时采样线程已退出：{ex.Message}");
                    }
                }
            }
            finally
            {
                // Runs whether the steps above succeeded or threw. It puts the default bus-voltage
                // source back, clears the stopping state so later stops start fresh, and cancels
                // and disposes this run's token source.
                _isOnlineSampling = false;
                _sampleSource = new DefaultBusVoltageSampleSource();
                _isStoppingSampling = false;
                _stopSamplingTask = null;
                if (cts != null)
                {
                    cts.Cancel();
                    cts.Dispose();
                }

                if (viewModel != null)
                {
                    if (wasOnlineSampling)
                    {
                        // After online sampling, status monitoring resumes only after a fixed
                        // delay.
                        await Task.Delay(ResumeMonitoringDelayAfterStopMilliseconds);
                    }

                    viewModel.ResumeStatusMonitoring();
                }
                RefreshSamplingCommandState();
                // Records when sampling stopped, then takes a save guard for the completed curve.
                _lastSamplingStoppedAt = DateTime.Now;
                CaptureCompletedCurveSaveGuard();
            }
        }

        /// <summary>
        /// Runs on the loop's thread. It forwards a status only when the source provides one and
        /// the text differs, ignoring case, from the last one forwarded, so each read does not post
        /// a UI update.
        /// </summary>
        private void UpdateSampleSourceStatus(IOscilloscopeSampleSource source)
        {
            if (source is not IOscilloscopeStatusProvider statusProvider ||
                string.IsNullOrWhiteSpace(statusProvider.LastStatusMessage))
            {
                return;
            }

            var message = statusProvider.LastStatusMessage!;
            if (string.Equals(message, _lastSampleSourceStatusMessage, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _lastSampleSourceStatusMessage = message;
            _ = Dispatcher.BeginInvoke(() => StatusTextSafe(message));
        }

        private void LoadWaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Loading is refused while sampling is running or stopping.
            if (_isSampling || _isStoppingSampling)
            {
                AppMessageBox.ShowInfo("请先停止当前采集，再载入曲线数据。", "曲线采集", Window.GetWindow(this));
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = Inverter.UI.Localization.UiLanguageService.Instance.Translate("载入曲线采集数据"),
                Filter = Inverter.UI.Localization.UiLanguageService.Instance.TranslateFileDialogFilter("曲线采集文件|*.ivw|JSON 文件|*.json|所有文件|*.*"),
                InitialDirectory = ResolveDefaultCurveDataDirectory()
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            try
            {
                // Loading errors are shown in both a message box and the status text; the dialog's
                // start folder comes from ResolveDefaultCurveDataDirectory.
                LoadCurveDataFromFile(dialog.FileName);
                StatusTextSafe($"已载入曲线数据：{Path.GetFileName(dialog.FileName)}");
            }
            catch (Exception ex)
            {
                AppMessageBox.ShowInfo($"曲线数据载入失败：{ex.Message}", "曲线采集", Window.GetWindow(this));
                StatusTextSafe($"曲线数据载入失败：{ex.Message}");
            }
        }

        private void SaveImageButton_Click(object sender, RoutedEventArgs e)
        {
            // Saving an image does the same as saving the curve data.
            SaveCurveDataButton_Click(sender, e);
        }
    }

}
