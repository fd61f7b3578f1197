/*
 * Manages the Y value axes, the plot cursors and the start of curve sampling for the curve
 * acquisition view. Y ranges are kept per axis key in _yAxisRanges, and the "左1" and "右1" keys are
 * also mirrored into the _yMin/_yMax and _rightYMin/_rightYMax fields, which the cursor math
 * reads. Auto range, wheel zoom and drag pan all funnel through SetYAxisRange, so the one-unit
 * minimum span and the field sync apply to every path. X cursors are held both as sample indices
 * and as seconds, so they can be re-derived as the history scrolls. The start handler validates
 * channels, devices and protocol in order, picks a sample source, resets the view state and only
 * then starts sampling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.CurveAcquisition;

public partial class CurveAcquisitionConfig : BaseUserControl
{
    /// <summary>
    /// Scans the visible, display-adjusted samples of every channel for a shared minimum and
    /// maximum, then pads both sides; returns false with a 0..0 range when nothing finite is
    /// visible.
    /// </summary>
    private bool TryGetAutoYAxisRange(
        IReadOnlyList<OscilloscopeChannelRowViewModel> channels,
        out double paddedMinimum,
        out double paddedMaximum)
    {
        var hasAnySample = false;
        var globalMinimum = double.MaxValue;
        var globalMaximum = double.MinValue;

        foreach (var channel in channels)
        {
            foreach (var sample in GetVisibleSamples(GetDisplaySamples(channel)))
            {
                // NaN and infinite samples are skipped so a single bad reading cannot stretch the
                // axis to infinity.
                if (double.IsNaN(sample) || double.IsInfinity(sample))
                {
                    continue;
                }

                globalMinimum = Math.Min(globalMinimum, sample);
                globalMaximum = Math.Max(globalMaximum, sample);
                hasAnySample = true;
            }
        }

        if (!hasAnySample)
        {
            paddedMinimum = 0;
            paddedMaximum = 0;
            return false;
        }

        // Padding is proportional to the data span: data from 10 to 50 pads by 40 times the ratio
        // on each side.
        var delta = (globalMaximum - globalMinimum) * YAxisAutoPaddingRatio;
        // A flat signal, such as every sample equal to 5, gives a zero span; the padding then
        // falls back to the larger of 1 and 5 times the ratio, so the axis never collapses to a
        // point.
        if (delta < 0.0001)
        {
            delta = Math.Max(1, Math.Abs(globalMaximum) * YAxisAutoPaddingRatio);
        }

        paddedMinimum = globalMinimum - delta;
        paddedMaximum = globalMaximum + delta;
        return true;
    }

    /// <summary>
    /// Returns true only when the stored range actually changed by at least 0.0001 at either end.
    /// </summary>
    private bool SetYAxisRange(string axisKey, double minimum, double maximum)
    {
        axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
        // Spans under one unit are widened to exactly one around their center: 3.0..3.4 has center
        // 3.2 and becomes 2.7..3.7.
        if (maximum - minimum < 1)
        {
            var center = (maximum + minimum) / 2;
            minimum = center - 0.5;
            maximum = center + 0.5;
        }

        var current = GetYAxisRange(axisKey);
        if (Math.Abs(current.Minimum - minimum) < 0.0001 &&
            Math.Abs(current.Maximum - maximum) < 0.0001)
        {
            return false;
        }

        // The dictionary must be written before the sync, because syncing the "左1" axis recomputes
        // cursor values through GetYAxisRange and must see the new range.
        _yAxisRanges[axisKey] = new YAxisRange(minimum, maximum);
        SyncLegacyYAxisFields(axisKey, minimum, maximum);
        return true;
    }

    /// <summary>
    /// Only the "右1" and "左1" keys have mirror fields; every other key returns without touching
    /// them.
    /// </summary>
    private void SyncLegacyYAxisFields(string axisKey, double minimum, double maximum)
    {
        if (string.Equals(axisKey, "右1", StringComparison.OrdinalIgnoreCase))
        {
            _rightYMin = minimum;
            _rightYMax = maximum;
            return;
        }

        if (!string.Equals(axisKey, "左1", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _yMin = minimum;
        _yMax = maximum;
        // The cursors follow only the "左1" axis, so only its change re-clamps the cursor ratios
        // and recomputes their values.
        EnsureYCursorsVisible();
    }

    private static string GetYAxisKey(OscilloscopeChannelRowViewModel channel)
    {
        return OscilloscopeChannelRowViewModel.NormalizeYAxisSide(channel.YAxisSide);
    }

    /// <summary>
    /// Axes are created lazily: an unknown key gets a default 0..240 range that is stored and
    /// synced on first read.
    /// </summary>
    private YAxisRange GetYAxisRange(string axisKey)
    {
        axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
        if (_yAxisRanges.TryGetValue(axisKey, out var range))
        {
            return range;
        }

        range = new YAxisRange(0, 240);
        // Storing the default before syncing matters: the "左1" sync calls back into this method,
        // and without the stored entry it would keep creating a new range.
        _yAxisRanges[axisKey] = range;
        SyncLegacyYAxisFields(axisKey, range.Minimum, range.Maximum);
        return range;
    }

    private double GetYAxisMinimum(OscilloscopeChannelRowViewModel channel)
    {
        return GetYAxisRange(GetYAxisKey(channel)).Minimum;
    }

    private double GetYAxisMaximum(OscilloscopeChannelRowViewModel channel)
    {
        return GetYAxisRange(GetYAxisKey(channel)).Maximum;
    }

    private void ResetCursorPositionsToVisibleRange()
    {
        ResetXCursorsToVisibleEdges();
        ResetYCursorsToVisibleRange();
    }

    private void ResetXCursorsToVisibleEdges()
    {
        // The left cursor should start at the leftmost sample and the right cursor should
        // start at the rightmost sample.
        _leftCursorIndex = _viewStartIndex;
        // The right cursor stays at least one sample past the left one even when the view spans a
        // single index.
        _rightCursorIndex = Math.Max(_leftCursorIndex + 1, _viewEndIndex);
        // Cursor times are captured right after placement so later scrolling can restore the same
        // moments.
        StoreXCursorSeconds();
    }

    private void ResetYCursorsToVisibleRange()
    {
        // Ratio 0 is the top of the plot and 1 the bottom; the values are taken from the mirrored
        // "左1" bounds.
        _topCursorRatio = 0;
        _bottomCursorRatio = 1;
        _topCursorValue = _yMax;
        _bottomCursorValue = _yMin;
    }

    /// <summary>
    /// Zooms about the range's center: 0..240 with factor 0.5 has center 120 and span 120, giving
    /// 60..180. A factor above 1 zooms out. Both the current and the new span are floored at 1.
    /// </summary>
    private void ScaleYAxisRange(string axisKey, double scaleFactor)
    {
        axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
        var currentRange = GetYAxisRange(axisKey);
        var currentSpan = Math.Max(1, currentRange.Maximum - currentRange.Minimum);
        var center = (currentRange.Maximum + currentRange.Minimum) / 2;
        var span = Math.Max(1, currentSpan * scaleFactor);
        var halfSpan = span / 2;
        SetYAxisRange(axisKey, center - halfSpan, center + halfSpan);
    }

    /// <summary>
    /// With a selected channel only its own axis zooms; otherwise every active axis zooms by the
    /// same factor.
    /// </summary>
    private void ScaleYAxisForMouseWheel(double scaleFactor)
    {
        if (TryGetSelectedScaleChannel() is { } selectedChannel)
        {
            ScaleYAxisRange(GetYAxisKey(selectedChannel), scaleFactor);
            return;
        }

        foreach (var axis in GetActiveYAxisDescriptors())
        {
            ScaleYAxisRange(axis.Key, scaleFactor);
        }
    }

    /// <summary>
    /// Returns the selected scale channel only while it is still in the view model's channel list;
    /// a removed channel clears the selection.
    /// </summary>
    private OscilloscopeChannelRowViewModel? TryGetSelectedScaleChannel()
    {
        if (_selectedScaleChannel is null ||
            DataContext is not OscillogramConfigViewModel viewModel)
        {
            return null;
        }

        if (!viewModel.Channels.Contains(_selectedScaleChannel))
        {
            _selectedScaleChannel = null;
            return null;
        }

        return _selectedScaleChannel;
    }

    /// <summary>
    /// Snapshots every active axis range when a pan begins, so OffsetVisibleYAxes can measure from
    /// that starting point.
    /// </summary>
    private void StorePanStartYAxisRanges()
    {
        _panStartYAxisRanges.Clear();
        foreach (var axis in GetActiveYAxisDescriptors())
        {
            _panStartYAxisRanges[axis.Key] = GetYAxisRange(axis.Key);
        }
    }

    /// <summary>
    /// Each axis shifts by deltaY scaled by its span per plot pixel, applied to the range at pan
    /// start: span 240, plot height 480 and deltaY 48 give an offset of 24, so 0..240 becomes
    /// 24..264. An axis with no snapshot uses its current range.
    /// </summary>
    private void OffsetVisibleYAxes(double deltaY, double plotHeight)
    {
        foreach (var axis in GetActiveYAxisDescriptors())
        {
            var startRange = _panStartYAxisRanges.TryGetValue(axis.Key, out var stored)
                ? stored
                : GetYAxisRange(axis.Key);
            var span = Math.Max(1, startRange.Maximum - startRange.Minimum);
            var offsetY = deltaY * span / plotHeight;
            SetYAxisRange(axis.Key, startRange.Minimum + offsetY, startRange.Maximum + offsetY);
        }
    }

    /// <summary>
    /// Clamps both cursor ratios into 0..1, then turns them back into values on the "左1" axis.
    /// </summary>
    private void EnsureYCursorsVisible()
    {
        _topCursorRatio = Math.Clamp(_topCursorRatio, 0, 1);
        _bottomCursorRatio = Math.Clamp(_bottomCursorRatio, 0, 1);
        UpdateLegacyYCursorValuesFromRatios();
    }

    /// <summary>
    /// A value of 60 on 0..240 gives (240 - 60) / 240 = 0.75. The span floor of 1 avoids dividing
    /// by zero.
    /// </summary>
    private double GetYCursorRatio(double cursorValue)
    {
        // The value axis is rendered with _yMax at the top and _yMin at the bottom,
        // so surface height maps linearly onto the value range.
        var span = Math.Max(1, _yMax - _yMin);
        // Values outside the range pin to the top or bottom edge.
        return Math.Clamp((_yMax - cursorValue) / span, 0, 1);
    }

    /// <summary>
    /// Inverse of GetYCursorRatio on the given axis: ratio 0.25 on 0..240 gives 240 - 60 = 180.
    /// </summary>
    private double GetYCursorValueForAxis(double cursorRatio, string axisKey)
    {
        var range = GetYAxisRange(axisKey);
        return range.Maximum - (Math.Clamp(cursorRatio, 0, 1) * (range.Maximum - range.Minimum));
    }

    /// <summary>
    /// The plot area runs from PlotTop down to PlotBottom above the canvas bottom; the height floor
    /// of 1 keeps a collapsed canvas from dividing by zero.
    /// </summary>
    private double MapCanvasYToCursorRatio(double canvasY)
    {
        var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
        return Math.Clamp((canvasY - PlotTop) / plotHeight, 0, 1);
    }

    private double MapYCursorRatioToCanvasY(double cursorRatio)
    {
        var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
        return PlotTop + (Math.Clamp(cursorRatio, 0, 1) * plotHeight);
    }

    private void UpdateLegacyYCursorValuesFromRatios()
    {
        _topCursorValue = GetYCursorValueForAxis(_topCursorRatio, "左1");
        _bottomCursorValue = GetYCursorValueForAxis(_bottomCursorRatio, "左1");
    }

    private void StoreXCursorSeconds()
    {
        _leftCursorSeconds = GetTimeAtSampleIndex(_leftCursorIndex);
        _rightCursorSeconds = GetTimeAtSampleIndex(_rightCursorIndex);
    }

    /// <summary>
    /// Converts the stored cursor times back into indices after the sample history has moved, then
    /// clamps them into the current view.
    /// </summary>
    private void RestoreXCursorsFromSeconds()
    {
        // Do not snap the cursor being actively dragged onto the sampling grid.
        if (_draggingCursor is PlotCursorDragTarget.Left or PlotCursorDragTarget.Right)
        {
            return;
        }

        _leftCursorIndex = GetSampleIndexAtTime(_leftCursorSeconds);
        _rightCursorIndex = GetSampleIndexAtTime(_rightCursorSeconds);
        EnsureXCursorsVisible();
    }

    /// <summary>
    /// The newest sample sits at index WaveHistoryCapacity - 1 at _elapsedSeconds, and each step
    /// back is one interval. With capacity 1000, elapsed 10 s, interval 0.01 s and a target of 9.5
    /// s, the offset is 50 and the index is 949. Times older than the buffer clamp to 0.
    /// </summary>
    private int GetSampleIndexAtTime(double seconds)
    {
        // The interval is floored at one microsecond so the division stays finite.
        var interval = Math.Max(1e-6, GetTimeAxisIntervalSeconds());
        var offset = (int)Math.Round((_elapsedSeconds - seconds) / interval);
        return Math.Clamp(WaveHistoryCapacity - 1 - offset, 0, WaveHistoryCapacity - 1);
    }

    private void EnsureXCursorsVisible()
    {
        _leftCursorIndex = ClampCursorIndex(_leftCursorIndex, _viewStartIndex, _viewEndIndex);
        _rightCursorIndex = ClampCursorIndex(_rightCursorIndex, _viewStartIndex, _viewEndIndex);
    }

    /// <summary>
    /// Inversion negates the bounds and swaps their order before the vertical offset is added:
    /// YMinimum -10, YMaximum 50, inverted and offset 5 gives -45..15. The matching maximum method
    /// uses the same pair.
    /// </summary>
    private static double GetChannelDisplayMinimum(OscilloscopeChannelRowViewModel channel)
    {
        var displayA = channel.IsInverted ? -channel.YMaximum : channel.YMinimum;
        var displayB = channel.IsInverted ? -channel.YMinimum : channel.YMaximum;
        return Math.Min(displayA, displayB) + channel.VerticalOffset;
    }

    private static double GetChannelDisplayMaximum(OscilloscopeChannelRowViewModel channel)
    {
        var displayA = channel.IsInverted ? -channel.YMaximum : channel.YMinimum;
        var displayB = channel.IsInverted ? -channel.YMinimum : channel.YMaximum;
        return Math.Max(displayA, displayB) + channel.VerticalOffset;
    }

    /// <summary>
    /// Minutes are total minutes and do not wrap at the hour: 75.25 s formats as 01:15:250.
    /// </summary>
    private string FormatTimeTick(double value)
    {
        // Tick labels are formatted as minutes:seconds:milliseconds.
        var timeSpan = TimeSpan.FromSeconds(value);
        return $"{(int)timeSpan.TotalMinutes:00}:{timeSpan.Seconds:00}:{timeSpan.Milliseconds:000}";
    }

    /// <summary>
    /// Builds the request passed to the sample source from the current view model and the cached
    /// sampling fields, so those fields must already be set by the source factory before this runs.
    /// </summary>
    private OscilloscopeSampleConfiguration CreateSampleConfiguration()
    {
        var viewModel = DataContext as OscillogramConfigViewModel;
        // At most the first 8 configured channels are sent, each carrying display bounds that
        // already include inversion and vertical offset.
        var configuredChannels = GetConfiguredSampleChannels(viewModel)
            .Take(8)
            .Select(channel => new OscilloscopeChannelDefinition(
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
            .ToList() ?? new List<OscilloscopeChannelDefinition>();
        var configuredSessions = ResolveConfiguredSampleSessions(viewModel, GetConfiguredSampleChannels(viewModel), out _);
        // Servo options exist only when servo sampling applies, and they take the natural
        // frequency from the first resolved session.
        var servoCurveOptions = ShouldUseServoCurveSampling(configuredSessions)
            ? new ServoCurveSamplingOptions(
                _samplingSettings.ServoCurveFrequencyHz,
                _samplingSettings.ServoCurveSampleCount,
                ResolveServoCurveNaturalFrequency(configuredSessions[0]))
            : null;
        // With no view model or no current session, the protocol defaults to ModbusRtu. The sample
        // count is floored at 1.
        return new OscilloscopeSampleConfiguration(
            viewModel?.SessionId,
            viewModel?.DeviceName,
            viewModel?.CurrentSession?.Profile.Protocol ?? Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu,
            _baudRateCode,
            _sampleIntervalCode,
            _sampleIntervalMilliseconds,
            Math.Max(1, _samplingSettings.ServoCurveSampleCount),
            configuredChannels,
            servoCurveOptions);
    }

    /// <summary>
    /// Each guard below shows a prompt and returns before any sampling state is changed. Only the
    /// try block changes state, and its catch undoes the flags.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while sampling runs; a start that is stopping, or that left a
        // task or token behind, is fully stopped before a new start.
        if (_isSampling)
        {
            return;
        }

        if (_isStoppingSampling || _sampleTask is not null || _sampleCts is not null)
        {
            await StopSamplingAsync();
        }

        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            ShowOscilloscopePrompt("曲线采集页面上下文未就绪。");
            return;
        }

        var currentSession = viewModel.CurrentSession;
        if (currentSession is null)
        {
            ShowOscilloscopePrompt("当前没有绑定设备，曲线采集必须在设备在线时才能启动。");
            return;
        }

        var configuredChannels = GetConfiguredSampleChannels(viewModel);
        if (configuredChannels.Count == 0)
        {
            ShowOscilloscopePrompt("当前没有可采样通道，请先添加通道。");
            return;
        }

        // Checks run in order: channel limits and ranges, device lookup, devices online, servo
        // settings (only when servo sampling is requested), then communication consistency.
        if (!TryValidateConfiguredSampleChannels(configuredChannels, out var channelValidationMessage))
        {
            ShowOscilloscopePrompt($"曲线采集启动失败：{channelValidationMessage}");
            return;
        }

        var configuredSessions = ResolveConfiguredSampleSessions(viewModel, configuredChannels, out var unresolvedDevices);
        if (unresolvedDevices.Count > 0)
        {
            ShowOscilloscopePrompt($"曲线采集启动失败：未找到通道对应的设备 {string.Join("、", unresolvedDevices.Distinct(StringComparer.OrdinalIgnoreCase))}。");
            return;
        }

        if (!TryValidateSessionsOnline(configuredSessions, out var offlineDevices))
        {
            ShowOscilloscopePrompt($"曲线采集启动失败：通道包含离线驱动器 {string.Join("、", offlineDevices.Distinct(StringComparer.OrdinalIgnoreCase))}，无法开始采集。");
            return;
        }

        if (IsServoCurveSamplingRequested() &&
            !TryValidateServoCurveSampling(configuredSessions, out var servoValidationMessage))
        {
            ShowOscilloscopePrompt($"曲线采集启动失败：{servoValidationMessage}");
            return;
        }

        if (!TryValidateSamplingCommunicationConsistency(configuredSessions, out var communicationValidationMessage))
        {
            ShowOscilloscopePrompt($"曲线采集启动失败：{communicationValidationMessage}");
            return;
        }

        var samplingProtocol = ResolveSamplingProtocol(configuredSessions);
        // Under ModbusRtu, channels defined only by a parameter address (channel code 0 with a
        // positive address) are rejected.
        if (samplingProtocol == Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu &&
            configuredChannels.Any(channel => channel.ChannelCode == 0 && channel.ParameterAddress > 0))
        {
            ShowOscilloscopePrompt("曲线采集启动失败：当前曲线采集不支持按参数地址自定义通道。");
            return;
        }

        if (samplingProtocol == Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu)
        {
            // Servo sampling uses the first session's serial baud rate.
            _baudRateCode = ResolveBaudRateCode(configuredSessions[0].Profile.SerialPort.BaudRate);
        }

        // Records whether status monitoring was paused, so the catch resumes only what this start
        // paused.
        var pausedStatusMonitoring = false;
        try
        {
            // The source is created first because its factory sets _isOnlineSampling and the
            // sample interval that the steps below use.
            _sampleSource = CreateSampleSource();
            if (_isOnlineSampling)
            {
                await viewModel.PauseStatusMonitoringAsync();
                pausedStatusMonitoring = true;
            }

            // Buffers, timestamps and the status message are cleared, and auto Y range and X
            // follow are turned back on, before the first sample arrives.
            ClearPendingSamples();
            ResetWaveSamples(true);
            _lastCompletedCurveSaveGuard = null;
            _currentSamplingStartedAt = DateTime.Now;
            _lastSamplingStoppedAt = null;
            _lastSnapshotUpdate = DateTime.MinValue;
            _statusMessage = null;
            _isYAxisAutoRange = true;
            _isXAxisAutoFollow = true;
            ApplySamplingPolicy();
            SetLatestViewWindowSeconds(10);
            ApplyYAxisRange();
            // _isSampling is set only after StartAsync succeeds, so a failed start leaves the
            // re-entry guard open.
            await _sampleSource.StartAsync(CreateSampleConfiguration());
            _isSampling = true;
            StartCollecting(_sampleSource);
            RefreshSamplingCommandState();
            RedrawGridAndAxes();
            RedrawWaveLines();
            _sampleTimer.Start();
            PlotFallback.Visibility = Visibility.Visible;
            StatusTextSafe($"曲线采集中：{currentSession.DisplayName} / {_sampleSource.SourceName}");
        }
        catch (Exception ex)
        {
            _isSampling = false;
            _isOnlineSampling = false;
            if (pausedStatusMonitoring)
            {
                viewModel.ResumeStatusMonitoring();
            }

            RefreshSamplingCommandState();
            ShowOscilloscopePrompt($"曲线采集启动失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Chooses a source by protocol: servo curve sampling for ModbusRtu when it applies, polling
    /// for other ModbusRtu cases, and an exception for any other protocol.
    /// </summary>
    private IOscilloscopeSampleSource CreateSampleSource()
    {
        var viewModel = DataContext as OscillogramConfigViewModel;
        if (viewModel is not null)
        {
            var configuredSessions = ResolveConfiguredSampleSessions(
                viewModel,
                GetConfiguredSampleChannels(viewModel),
                out _);
            if (configuredSessions.Count > 0)
            {
                var protocol = ResolveSamplingProtocol(configuredSessions);
                return protocol switch
                {
                    Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu when ShouldUseServoCurveSampling(configuredSessions) =>
                        CreateServoCurveOscilloscopeSampleSource(configuredSessions[0]),
                    Inverter.Core.Connections.DeviceProtocolKind.ModbusRtu =>
                        CreateModbusPollingOscilloscopeSampleSource(configuredSessions),
                    _ => throw new InvalidOperationException("当前通讯方式不支持曲线采集。")
                };
            }
        }

        // When no channel session resolves, an online current session falls back to a bus voltage
        // source with an interval of at least 200 ms; otherwise starting fails.
        var currentSession = viewModel?.CurrentSession;
        if (currentSession is not null && currentSession.IsOnline)
        {
            _sampleIntervalMilliseconds = Math.Max(
                200,
                GetSampleIntervalMilliseconds(_sampleIntervalCode));
            _isOnlineSampling = true;
            RefreshDisplayState();
            return new SessionBusVoltageSampleSource(currentSession);
        }

        throw new InvalidOperationException("当前设备未在线，无法启动曲线采集。");
    }

    private IOscilloscopeSampleSource CreateLegacyOscilloscopeSampleSource(
        IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions)
    {
        // The interval is set before CreateSampleConfiguration runs, because that configuration
        // carries _sampleIntervalMilliseconds.
        _sampleIntervalMilliseconds = GetSampleIntervalMilliseconds(_sampleIntervalCode);
        _isOnlineSampling = true;
        RefreshDisplayState();
        return new MultiDeviceOscilloscopeSampleSource(sessions, CreateSampleConfiguration());
    }

    private IOscilloscopeSampleSource CreateModbusPollingOscilloscopeSampleSource(
        IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> sessions)
    {
        // Polling is floored at 200 ms: a code that maps to 50 ms still polls every 200 ms. It is
        // set before the configuration is built for the same reason.
        _sampleIntervalMilliseconds = Math.Max(
            200,
            GetSampleIntervalMilliseconds(_sampleIntervalCode));
        _isOnlineSampling = true;
        RefreshDisplayState();
        return new MultiDeviceParameterPollingOscilloscopeSampleSource(sessions, CreateSampleConfiguration());
    }

    private IOscilloscopeSampleSource CreateServoCurveOscilloscopeSampleSource(
        Inverter.Core.Sessions.IDeviceSession session)
    {
        var configuredChannels = GetConfiguredSampleChannels(DataContext as OscillogramConfigViewModel);
        // The servo interval is derived from the configured channels instead of from the interval
        // code.
        _sampleIntervalMilliseconds = GetServoCurveSampleIntervalMilliseconds(configuredChannels);
        _isOnlineSampling = true;
        RefreshDisplayState();
        return new ServoCurveOscilloscopeSampleSource(session);
    }

    /// <summary>
    /// A row counts as configured when it has a nonzero channel code, a positive parameter address
    /// or a nonblank parameter key; blank rows are dropped. A null view model yields an empty list.
    /// </summary>
    private static IReadOnlyList<OscilloscopeChannelRowViewModel> GetConfiguredSampleChannels(
        OscillogramConfigViewModel? viewModel)
    {
        return viewModel?.Channels
            .Where(channel =>
                channel.ChannelCode != 0 ||
                channel.ParameterAddress > 0 ||
                !string.IsNullOrWhiteSpace(channel.ParameterKey))
            .ToList() ?? [];
    }

    /// <summary>
    /// Enforces at most 8 channels in total and at most 4 per device, and requires finite display
    /// bounds with a maximum above the minimum.
    /// </summary>
    private static bool TryValidateConfiguredSampleChannels(
        IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        if (configuredChannels.Count > 8)
        {
            errorMessage = $"通道总数 {configuredChannels.Count} 超过上限 8 条。";
            return false;
        }

        // Channels are grouped by SessionId, falling back to DeviceName when the id is blank,
        // compared case-insensitively; five channels on one session fail.
        var overLimitGroup = configuredChannels
            .GroupBy(channel => string.IsNullOrWhiteSpace(channel.SessionId) ? channel.DeviceName : channel.SessionId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 4);
        if (overLimitGroup is not null)
        {
            var deviceName = overLimitGroup.FirstOrDefault()?.DeviceName ?? overLimitGroup.Key;
            errorMessage = $"设备 {deviceName} 的通道数 {overLimitGroup.Count()} 超过上限 4 条。";
            return false;
        }

        var invalidRange = configuredChannels.FirstOrDefault(channel =>
            double.IsNaN(channel.YMinimum) ||
            double.IsNaN(channel.YMaximum) ||
            double.IsInfinity(channel.YMinimum) ||
            double.IsInfinity(channel.YMaximum) ||
            channel.YMaximum <= channel.YMinimum);
        if (invalidRange is not null)
        {
            errorMessage = $"通道 {invalidRange.DeviceName}/{invalidRange.ChannelName} 的显示范围无效。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finds each channel's session by id, then by device name, and removes duplicates by SessionId
    /// case-insensitively. Channels with no match add their device name to the unresolved list,
    /// possibly more than once, which is why callers apply Distinct.
    /// </summary>
    private static IReadOnlyList<Inverter.Core.Sessions.IDeviceSession> ResolveConfiguredSampleSessions(
        OscillogramConfigViewModel viewModel,
        IReadOnlyList<OscilloscopeChannelRowViewModel> configuredChannels,
        out List<string> unresolvedDeviceNames)
    {
        unresolvedDeviceNames = [];
        var sessions = new Dictionary<string, Inverter.Core.Sessions.IDeviceSession>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in configuredChannels)
        {
            var session = viewModel.FindSessionById(channel.SessionId) ?? viewModel.FindSessionByDeviceName(channel.DeviceName);
            if (session is null)
            {
                unresolvedDeviceNames.Add(channel.DeviceName);
                continue;
            }

            sessions.TryAdd(session.SessionId, session);
        }

        return sessions.Values.ToList();
    }
}
