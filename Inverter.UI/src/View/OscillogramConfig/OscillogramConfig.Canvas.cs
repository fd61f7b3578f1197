/*
 * Turns per-channel sample buffers into arrays of display values for the waveform canvas, converts
 * between sample indices, seconds and canvas coordinates, and keeps per-axis Y ranges and cursor
 * positions in step with the view window. GetVisibleSamples picks one of four sources in order:
 * the full recorded history when rendering is stopped, the full history fitted into a fixed-width
 * frame when a time-axis interval override is set, a left-aligned buffer while the first window is
 * still filling, or the ring buffer itself. Auto-ranging and wheel zoom read those same visible
 * samples, store results in _yAxisRanges, and mirror the "左1" and "右1" axes into the older
 * _yMin/_yMax and _rightYMin/_rightYMax fields. Horizontal cursors are kept as ratios of plot
 * height, while vertical cursors are kept as sample indices plus stored seconds so they can be
 * re-resolved after the view moves.
 */
using Inverter.UI.Base;
using Inverter.UI.ViewModel.OscillogramConfig;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Inverter.UI.View.OscillogramConfig
{
    /// <summary>
    /// 负责波形绘图、横纵光标、缩放拖动以及鼠标交互逻辑。
    /// </summary>
    public partial class OscillogramConfig : BaseUserControl
    {
        /// <summary>
        /// The order of the checks sets priority: stopped full history wins over the override path,
        /// which wins over left-aligned growth, and anything else falls back to the array overload
        /// applied to the masked display buffer.
        /// </summary>
        private double[] GetVisibleSamples(OscilloscopeChannelRowViewModel channel)
        {
            if (_renderStoppedFullHistory &&
                _channelFullSamples.TryGetValue(channel.ChannelKey, out List<double>? stoppedHistory) &&
                stoppedHistory.Count > 0)
            {
                return GetStoppedFullHistorySamples(channel, stoppedHistory);
            }

            if (_useFullHistoryForVisibleWindow &&
                _timeAxisIntervalOverrideSeconds.HasValue &&
                _channelFullSamples.TryGetValue(channel.ChannelKey, out List<double>? history) &&
                history.Count > 0)
            {
                double intervalSeconds = Math.Max(0.000001, GetSampleIntervalSeconds());
                double startSeconds = GetTimeAtSampleIndex(_viewStartIndex);
                double endSeconds = GetTimeAtSampleIndex(_viewEndIndex);
                // Converts the view window's seconds into indices of the full history, and the end
                // index is clamped so it never precedes the start. Example: interval 0.01 s and a
                // window of 1.234 s to 2.0 s give source indices 123 to 200 when the history is
                // long enough.
                int sourceStartIndex = Math.Clamp((int)Math.Floor(startSeconds / intervalSeconds), 0, history.Count - 1);
                int sourceEndIndex = Math.Clamp((int)Math.Ceiling(endSeconds / intervalSeconds), sourceStartIndex, history.Count - 1);
                double visibleDurationSeconds = Math.Max(intervalSeconds, endSeconds - startSeconds);
                // Places the first and last chosen history samples inside the fixed
                // WaveHistoryCapacity-wide frame. In the example above, sample 123 sits at 1.23 s,
                // slightly before 1.234 s, so its negative offset clamps to slot 0. Sample 200 at
                // 2.0 s maps to slot capacity-1, so the whole frame is filled.
                int outputStartIndex = Math.Clamp(
                    (int)Math.Round(((sourceStartIndex * intervalSeconds) - startSeconds) / visibleDurationSeconds * (WaveHistoryCapacity - 1)),
                    0,
                    WaveHistoryCapacity - 1);
                int outputEndIndex = Math.Clamp(
                    (int)Math.Round(((sourceEndIndex * intervalSeconds) - startSeconds) / visibleDurationSeconds * (WaveHistoryCapacity - 1)),
                    outputStartIndex,
                    WaveHistoryCapacity - 1);
                // The number of frame slots covered sets how many values the peak-preserving
                // reduction produces, with a minimum of 1.
                int sourceWindowCount = Math.Max(1, outputEndIndex - outputStartIndex + 1);
                double[] scaledSamples = BuildPeakPreservingSamples(history, sourceStartIndex, sourceEndIndex, sourceWindowCount);
                double[] fixedScaleSamples = new double[WaveHistoryCapacity];
                // Slots outside the covered span stay NaN, and the range calculations in this
                // class skip NaN values.
                Array.Fill(fixedScaleSamples, double.NaN);

                // Relies on BuildPeakPreservingSamples returning no more than sourceWindowCount
                // values, so that outputStartIndex + outputIndex stays inside the frame.
                for (int outputIndex = 0; outputIndex < scaledSamples.Length; outputIndex++)
                {
                    fixedScaleSamples[outputStartIndex + outputIndex] = TransformChannelValue(channel, scaledSamples[outputIndex]);
                }

                return fixedScaleSamples;
            }

            if (ShouldLeftAlignGrowingWaveform() &&
                _channelSampleCounts.TryGetValue(channel.ChannelKey, out int sampleCount) &&
                sampleCount > 0)
            {
                // At least two slots are kept so the plot always has a span. Only the newest
                // samples that fit both the visible slots and the buffer capacity are used.
                int visibleCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
                int availableCount = Math.Min(visibleCount, Math.Min(sampleCount, WaveHistoryCapacity));
                double[] sourceSamples = GetDisplaySamples(channel);
                double[] alignedSamples = new double[visibleCount];
                Array.Fill(alignedSamples, double.NaN);
                // Copies the newest availableCount values from the end of the display buffer to
                // the front of the output, so the trace grows from the left edge. Example: with
                // 500 visible slots and 120 samples so far, the newest 120 values land in slots 0
                // to 119 and the rest stay NaN.
                Array.Copy(sourceSamples, sourceSamples.Length - availableCount, alignedSamples, 0, availableCount);
                return alignedSamples;
            }

            return GetVisibleSamples(GetDisplaySamples(channel));
        }

        /// <summary>
        /// Unlike the override path, the output length here follows the canvas: two points per
        /// pixel of plot width, at least 2, and capped at WaveHistoryCapacity. Example: a plot
        /// width of 800.3 gives ceil(1600.6) = 1601 points. A history of one sample returns a
        /// single transformed value and skips resampling.
        /// </summary>
        private double[] GetStoppedFullHistorySamples(OscilloscopeChannelRowViewModel channel, IReadOnlyList<double> history)
        {
            if (history.Count == 1)
            {
                return new[] { TransformChannelValue(channel, history[0]) };
            }

            double intervalSeconds = GetSampleIntervalSeconds();
            double startSeconds = GetTimeAtSampleIndex(_viewStartIndex);
            double endSeconds = GetTimeAtSampleIndex(_viewEndIndex);
            int sourceStartIndex = Math.Clamp((int)Math.Floor(startSeconds / intervalSeconds), 0, history.Count - 1);
            int sourceEndIndex = Math.Clamp((int)Math.Ceiling(endSeconds / intervalSeconds), sourceStartIndex, history.Count - 1);
            double plotWidth = Math.Max(1, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            int outputCount = Math.Min(WaveHistoryCapacity, Math.Max(2, (int)Math.Ceiling(plotWidth * 2)));
            double[] scaledSamples = BuildPeakPreservingSamples(history, sourceStartIndex, sourceEndIndex, outputCount);
            double[] fixedScaleSamples = new double[scaledSamples.Length];

            for (int outputIndex = 0; outputIndex < scaledSamples.Length; outputIndex++)
            {
                fixedScaleSamples[outputIndex] = TransformChannelValue(channel, scaledSamples[outputIndex]);
            }

            return fixedScaleSamples;
        }

        /// <summary>
        /// Returns true only while sampling with X auto-follow and no interval override, and only
        /// until the first window has filled.
        /// </summary>
        private bool ShouldLeftAlignGrowingWaveform()
        {
            if (!_isSampling ||
                !_isXAxisAutoFollow ||
                _timeAxisIntervalOverrideSeconds.HasValue ||
                _hasCompletedInitialWaveformGrowth)
            {
                return false;
            }

            // Once elapsed time reaches the configured window, the completion flag is latched, and
            // this method never clears it again.
            if (_elapsedSeconds >= _configuredTimeWindowSeconds)
            {
                _hasCompletedInitialWaveformGrowth = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Duration is the index span times the axis interval, and never less than one interval.
        /// Example: indices 0 to 999 at 0.01 s give 9.99 s.
        /// </summary>
        private double GetVisibleDurationSeconds()
        {
            double intervalSeconds = GetTimeAxisIntervalSeconds();
            return Math.Max(intervalSeconds, (_viewEndIndex - _viewStartIndex) * intervalSeconds);
        }

        private double GetVisibleStartTimeSeconds()
        {
            return GetTimeAtSampleIndex(_viewStartIndex);
        }

        /// <summary>
        /// The index is clamped into the buffer first. In preview mode, times are measured from the
        /// view start; otherwise they are offset from the visible time origin. Results are never
        /// negative.
        /// </summary>
        private double GetTimeAtSampleIndex(int sampleIndex)
        {
            int clampedSampleIndex = Math.Clamp(sampleIndex, 0, WaveHistoryCapacity - 1);
            double intervalSeconds = GetTimeAxisIntervalSeconds();

            if (ShouldUsePreviewTimeAxis())
            {
                return Math.Max(0, (clampedSampleIndex - _viewStartIndex) * intervalSeconds);
            }

            double visibleTimeOriginSeconds = GetVisibleTimeOriginSeconds(intervalSeconds);
            return Math.Max(0, visibleTimeOriginSeconds + ((clampedSampleIndex - _viewStartIndex) * intervalSeconds));
        }

        /// <summary>
        /// The newest sample sits at buffer index capacity-1 and corresponds to _elapsedSeconds, so
        /// the view start lies that many intervals earlier. Example: with capacity 1000, view start
        /// 0, 20 s elapsed and a 0.01 s interval, the origin is 20 - 9.99 = 10.01 s, floored at 0.
        /// </summary>
        private double GetVisibleTimeOriginSeconds(double interval)
        {
            int latestSampleIndex = (WaveHistoryCapacity - 1) - _viewStartIndex;
            return Math.Max(0, _elapsedSeconds - (latestSampleIndex * interval));
        }

        private bool ShouldUsePreviewTimeAxis()
        {
            // Preview mode applies only before any time has elapsed and while no channel holds a
            // valid sample.
            return _elapsedSeconds <= 0 && !HasAnyValidSample();
        }

        private double GetTimeAxisIntervalSeconds()
        {
            // An interval override replaces the sampling interval for every time-axis calculation.
            return _timeAxisIntervalOverrideSeconds ?? GetSampleIntervalSeconds();
        }

        private double GetSampleIntervalSeconds()
        {
            // Converts milliseconds to seconds and floors the result at 1 ms, so a zero or
            // negative setting cannot produce a zero divisor.
            return Math.Max(0.001, _sampleIntervalMilliseconds / 1000.0);
        }

        private static double GetSampleIntervalMilliseconds(byte sampleIntervalCode)
        {
            // Dividing by 0.5 doubles the code, with a floor of 2 ms. Example: code 5 gives 10 ms,
            // and code 0 gives 2 ms.
            return Math.Max(2, sampleIntervalCode / 0.5);
        }

        private static int ResolveBaudRate(byte baudRateCode)
        {
            // Codes 1 and 2 are explicit; every other code, including 3 and 0, resolves to 19200.
            return baudRateCode switch
            {
                1 => RequiredConcurrentSamplingBaudRate,
                2 => 57600,
                _ => 19200
            };
        }

        /// <summary>
        /// Maps a rate back to a code by thresholds, so a rate between two thresholds falls to the
        /// lower code. A rate that meets no threshold gets 3, which ResolveBaudRate turns back into
        /// 19200.
        /// </summary>
        private static byte ResolveBaudRateCode(int baudRate)
        {
            if (baudRate >= RequiredConcurrentSamplingBaudRate)
            {
                return 1;
            }

            if (baudRate >= 57600)
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// A vertical cursor outside the visible index window is collapsed rather than drawn at the
        /// edge. Its x position spreads visibleSampleCount-1 gaps across the plot width, and Max(1)
        /// guards the single-sample case. Example: visible index 50 of 101 samples on a 500 px plot
        /// gives PlotLeft + 250.
        /// </summary>
        private void UpdateCursorLine(Line line, int cursorIndex, int visibleSampleCount, double plotWidth, double plotHeight)
        {
            if (!_showCursors || cursorIndex < _viewStartIndex || cursorIndex > _viewEndIndex)
            {
                line.Visibility = Visibility.Collapsed;
                return;
            }

            line.Visibility = Visibility.Visible;
            int visibleIndex = cursorIndex - _viewStartIndex;
            double x = PlotLeft + (visibleIndex * plotWidth / Math.Max(1, visibleSampleCount - 1));
            line.X1 = x;
            line.X2 = x;
            line.Y1 = PlotTop;
            line.Y2 = PlotTop + plotHeight;
        }

        /// <summary>
        /// Needs no range check because MapYCursorRatioToCanvasY clamps the ratio to the plot
        /// height.
        /// </summary>
        private void UpdateHorizontalCursorLine(Line line, double cursorRatio, double plotWidth)
        {
            if (!_showCursors)
            {
                line.Visibility = Visibility.Collapsed;
                return;
            }

            line.Visibility = Visibility.Visible;
            double y = MapYCursorRatioToCanvasY(cursorRatio);
            line.X1 = PlotLeft;
            line.X2 = PlotLeft + plotWidth;
            line.Y1 = y;
            line.Y2 = y;
        }

        private void UpdateCursorLabels(double plotWidth, double plotHeight)
        {
            UpdateCursorLabelVisibility();
            if (!_showCursors)
            {
                return;
            }

            // Measuring with unbounded size makes DesiredSize valid before positioning, even if no
            // layout pass has run yet.
            LeftCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            RightCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            TopCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            BottomCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double leftX = GetCursorCanvasX(_leftCursorIndex);
            double rightX = GetCursorCanvasX(_rightCursorIndex);
            double topY = MapYCursorRatioToCanvasY(_topCursorRatio);
            double bottomY = MapYCursorRatioToCanvasY(_bottomCursorRatio);

            // Vertical-cursor labels are centred above their line, 6 px above the plot, and kept
            // within the plot width.
            Canvas.SetLeft(LeftCursorLabel, ClampLayoutValue(leftX - (LeftCursorLabel.DesiredSize.Width / 2), PlotLeft, PlotLeft + plotWidth - LeftCursorLabel.DesiredSize.Width));
            Canvas.SetTop(LeftCursorLabel, Math.Max(0, PlotTop - LeftCursorLabel.DesiredSize.Height - 6));
            Canvas.SetLeft(RightCursorLabel, ClampLayoutValue(rightX - (RightCursorLabel.DesiredSize.Width / 2), PlotLeft, PlotLeft + plotWidth - RightCursorLabel.DesiredSize.Width));
            Canvas.SetTop(RightCursorLabel, Math.Max(0, PlotTop - RightCursorLabel.DesiredSize.Height - 6));

            // Horizontal-cursor labels sit 6 px right of the plot, centred on their line and kept
            // within the plot height.
            double rightLabelX = PlotLeft + plotWidth + 6;
            Canvas.SetLeft(TopCursorLabel, rightLabelX);
            Canvas.SetTop(TopCursorLabel, ClampLayoutValue(topY - (TopCursorLabel.DesiredSize.Height / 2), PlotTop, PlotTop + plotHeight - TopCursorLabel.DesiredSize.Height));
            Canvas.SetLeft(BottomCursorLabel, rightLabelX);
            Canvas.SetTop(BottomCursorLabel, ClampLayoutValue(bottomY - (BottomCursorLabel.DesiredSize.Height / 2), PlotTop, PlotTop + plotHeight - BottomCursorLabel.DesiredSize.Height));
        }

        /// <summary>
        /// Math.Clamp throws when maximum is below minimum, which happens when a label is larger
        /// than the plot. That case and NaN or infinite input fall back to minimum instead.
        /// </summary>
        private static double ClampLayoutValue(double value, double minimum, double maximum)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return minimum;
            }

            if (maximum < minimum)
            {
                return minimum;
            }

            return Math.Clamp(value, minimum, maximum);
        }

        private void UpdateCursorLabelVisibility()
        {
            Visibility visibility = _showCursors ? Visibility.Visible : Visibility.Collapsed;
            LeftCursorLabel.Visibility = visibility;
            RightCursorLabel.Visibility = visibility;
            TopCursorLabel.Visibility = visibility;
            BottomCursorLabel.Visibility = visibility;
        }

        /// <summary>
        /// The buffer is treated as right-aligned: only the last sampleCount entries are valid, and
        /// earlier slots become NaN. Example: length 1000 with 300 samples masks indices 0 to 699.
        /// A missing count reads as 0 and masks everything, while a count larger than the buffer
        /// masks nothing.
        /// </summary>
        private double[] GetDisplaySamples(OscilloscopeChannelRowViewModel channel)
        {
            double[] samples = GetOrCreateChannelBuffer(channel.ChannelKey);
            double[] transformed = new double[samples.Length];
            _channelSampleCounts.TryGetValue(channel.ChannelKey, out int sampleCount);
            int missingCount = Math.Max(0, samples.Length - sampleCount);

            for (int i = 0; i < samples.Length; i++)
            {
                transformed[i] = i < missingCount ? double.NaN : TransformChannelValue(channel, samples[i]);
            }

            return transformed;
        }

        /// <summary>
        /// Applies the same masking as GetDisplaySamples but leaves values untransformed.
        /// </summary>
        private double[] GetRawValidSamples(OscilloscopeChannelRowViewModel channel)
        {
            double[] samples = GetOrCreateChannelBuffer(channel.ChannelKey);
            double[] raw = new double[samples.Length];
            _channelSampleCounts.TryGetValue(channel.ChannelKey, out int sampleCount);
            int missingCount = Math.Max(0, samples.Length - sampleCount);

            for (int i = 0; i < samples.Length; i++)
            {
                raw[i] = i < missingCount ? double.NaN : samples[i];
            }

            return raw;
        }

        private static double TransformChannelValue(OscilloscopeChannelRowViewModel channel, double value)
        {
            // Returns the input unchanged and ignores the channel, so transformed and raw samples
            // are currently equal.
            return value;
        }
        /// <summary>
        /// Divides the range into six steps from the top down. Index 0 gives the maximum and index
        /// 6 gives the minimum; for 0 to 240, index 1 gives 200.
        /// </summary>
        private static double GetYAxisTickValue(int index, double minimum, double maximum)
        {
            double step = (maximum - minimum) / 6;
            return maximum - (index * step);
        }

        private string FormatYAxisTickValue(double value, string axisKey)
        {
            // Uses the largest ValueDecimalPlaces among channels on this axis that have
            // UsesFrequencyDecimalPoint. The result is -1 when there are none or no view model is
            // bound.
            int displayPrecision = (DataContext as OscillogramConfigViewModel)?.Channels
                .Where(channel => channel.UsesFrequencyDecimalPoint &&
                    string.Equals(GetYAxisKey(channel), axisKey, StringComparison.OrdinalIgnoreCase))
                .Select(channel => channel.ValueDecimalPlaces)
                .DefaultIfEmpty(-1)
                .Max() ?? -1;

            if (displayPrecision >= 0)
            {
                return value.ToString($"F{displayPrecision}");
            }

            // Without a fixed precision, values of magnitude 10 or more are shown as integers and
            // smaller ones get up to three decimals. Example: 12.7 shows as "13" and 2.5 shows as
            // "2.5".
            if (Math.Abs(value) >= 10)
            {
                return value.ToString("0");
            }

            return value.ToString("0.###");
        }

        private bool ApplyYAxisRange()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return false;
            }

            // When no channel is selected, every channel takes part, so the axes still auto-range.
            List<OscilloscopeChannelRowViewModel> activeChannels = viewModel.Channels.Where(channel => channel.IsSelected).ToList();
            if (activeChannels.Count == 0)
            {
                activeChannels = viewModel.Channels.ToList();
            }

            bool changed = false;
            foreach (YAxisDescriptor axis in YAxisDescriptors)
            {
                // Uses |= rather than || so every axis is updated even after an earlier one
                // reports a change.
                changed |= ApplyYAxisRangeForAxis(activeChannels, axis.Key);
            }

            return changed;
        }

        private bool ApplyYAxisRangeForAxis(IReadOnlyList<OscilloscopeChannelRowViewModel> channels, string axisKey)
        {
            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            List<OscilloscopeChannelRowViewModel> channelsForAxis = channels
                .Where(channel => string.Equals(GetYAxisKey(channel), axisKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // An axis with no channels resets to the default 0 to 240 range.
            if (channelsForAxis.Count == 0)
            {
                return SetYAxisRange(axisKey, 0, 240);
            }

            if (TryGetAutoYAxisRange(channelsForAxis, out double paddedMinimum, out double paddedMaximum))
            {
                return SetYAxisRange(axisKey, paddedMinimum, paddedMaximum);
            }

            // When no visible sample is valid, the axis falls back to the channels' own display
            // limits.
            double symbolicMinimum = channelsForAxis.Min(GetChannelDisplayMinimum);
            double symbolicMaximum = channelsForAxis.Max(GetChannelDisplayMaximum);
            return SetYAxisRange(axisKey, symbolicMinimum, symbolicMaximum);
        }

        /// <summary>
        /// Scans the visible samples of every given channel, skipping NaN and infinity, and pads
        /// the min-max span by YAxisAutoPaddingRatio on each side.
        /// </summary>
        private bool TryGetAutoYAxisRange(
            IReadOnlyList<OscilloscopeChannelRowViewModel> channels,
            out double paddedMinimum,
            out double paddedMaximum)
        {
            bool hasValidData = false;
            double minimum = double.MaxValue;
            double maximum = double.MinValue;

            foreach (OscilloscopeChannelRowViewModel channel in channels)
            {
                foreach (double sample in GetVisibleSamples(channel))
                {
                    if (double.IsNaN(sample) || double.IsInfinity(sample))
                    {
                        continue;
                    }

                    minimum = Math.Min(minimum, sample);
                    maximum = Math.Max(maximum, sample);
                    hasValidData = true;
                }
            }

            if (!hasValidData)
            {
                paddedMinimum = 0;
                paddedMaximum = 0;
                return false;
            }

            double padding = (maximum - minimum) * YAxisAutoPaddingRatio;
            // Flat data would get almost no padding, so the padding is derived from the magnitude
            // instead, with at least 1. Example: all samples at 50 give Max(1, 50 × ratio).
            if (padding < 0.0001)
            {
                padding = Math.Max(1, Math.Abs(maximum) * YAxisAutoPaddingRatio);
            }

            paddedMinimum = minimum - padding;
            paddedMaximum = maximum + padding;
            return true;
        }

        /// <summary>
        /// Enforces a span of at least 1 around the same centre. Example: 5 to 5.4 becomes 4.7 to
        /// 5.7. Changes within 0.0001 of the current range return false, so callers only learn of
        /// real updates.
        /// </summary>
        private bool SetYAxisRange(string axisKey, double minimum, double maximum)
        {
            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            if (maximum - minimum < 1)
            {
                double center = (maximum + minimum) / 2;
                minimum = center - 0.5;
                maximum = center + 0.5;
            }

            YAxisRange currentRange = GetYAxisRange(axisKey);
            if (Math.Abs(currentRange.Minimum - minimum) < 0.0001 &&
                Math.Abs(currentRange.Maximum - maximum) < 0.0001)
            {
                return false;
            }

            _yAxisRanges[axisKey] = new YAxisRange(minimum, maximum);
            SyncLegacyYAxisFields(axisKey, minimum, maximum);
            return true;
        }

        /// <summary>
        /// Only "右1" and "左1" have mirrored fields. The left axis also re-clamps the Y cursors and
        /// recomputes their values from the new range.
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
            EnsureYCursorsVisible();
        }

        private static string GetYAxisKey(OscilloscopeChannelRowViewModel channel)
        {
            return OscilloscopeChannelRowViewModel.NormalizeYAxisSide(channel.YAxisSide);
        }

        /// <summary>
        /// Reading an unknown key stores the default 0 to 240 range and syncs the mirrored fields,
        /// so this getter has side effects.
        /// </summary>
        private YAxisRange GetYAxisRange(string axisKey)
        {
            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            if (_yAxisRanges.TryGetValue(axisKey, out YAxisRange? range))
            {
                return range;
            }

            YAxisRange defaultRange = new(0, 240);
            _yAxisRanges[axisKey] = defaultRange;
            SyncLegacyYAxisFields(axisKey, defaultRange.Minimum, defaultRange.Maximum);
            return defaultRange;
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

        /// <summary>
        /// The right cursor is kept at least one index past the left cursor, even when the view
        /// spans a single index.
        /// </summary>
        private void ResetXCursorsToVisibleEdges()
        {
            _leftCursorIndex = _viewStartIndex;
            _rightCursorIndex = Math.Max(_leftCursorIndex + 1, _viewEndIndex);
            StoreXCursorSeconds();
        }

        /// <summary>
        /// Ratio 0 is the plot top and ratio 1 the bottom, so the cursor values are taken from the
        /// mirrored left-axis limits.
        /// </summary>
        private void ResetYCursorsToVisibleRange()
        {
            _topCursorRatio = 0.0;
            _bottomCursorRatio = 1.0;
            _topCursorValue = _yMax;
            _bottomCursorValue = _yMin;
        }

        /// <summary>
        /// Scales the span about its centre, with both current and target spans at least 1.
        /// Example: 0 to 240 with factor 0.5 gives 60 to 180.
        /// </summary>
        private void ScaleYAxisRange(string axisKey, double scaleFactor)
        {
            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            YAxisRange currentRange = GetYAxisRange(axisKey);
            double center = (currentRange.Maximum + currentRange.Minimum) / 2;
            double currentSpan = Math.Max(1, currentRange.Maximum - currentRange.Minimum);
            double targetSpan = Math.Max(1, currentSpan * scaleFactor);

            // When zooming in, close over-zoom gaps by anchoring the scale around the visible data.
            if (scaleFactor < 1 && TryGetVisibleYAxisDataRange(axisKey, out double dataMinimum, out double dataMaximum))
            {
                double dataSpan = dataMaximum - dataMinimum;
                double dataPadding = dataSpan * YAxisAutoPaddingRatio;
                if (dataPadding < 0.0001)
                {
                    dataPadding = Math.Max(1, Math.Abs(dataMaximum) * YAxisAutoPaddingRatio);
                }

                // A zoom-in stops widening past the data once the padded data fills the plot.
                targetSpan = Math.Max(targetSpan, Math.Max(1, dataSpan + dataPadding * 2));
                double halfSpan = targetSpan / 2;
                // Limits the centre so the padded data stays inside the new window. Example: data
                // 100 to 110 with padding 1 and a requested span of 10 gives a target span of 12
                // and both limits at 105, so the result is 99 to 111.
                double centerMinimum = dataMaximum + dataPadding - halfSpan;
                double centerMaximum = dataMinimum - dataPadding + halfSpan;
                // If no centre can satisfy both limits, the window is centred on the data
                // midpoint.
                center = centerMinimum <= centerMaximum
                    ? Math.Clamp(center, centerMinimum, centerMaximum)
                    : (dataMinimum + dataMaximum) / 2;
            }

            double halfRange = targetSpan / 2;
            SetYAxisRange(axisKey, center - halfRange, center + halfRange);
        }

        private bool TryGetVisibleYAxisDataRange(string axisKey, out double minimum, out double maximum)
        {
            minimum = double.MaxValue;
            maximum = double.MinValue;
            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return false;
            }

            bool hasValidData = false;
            // Only selected channels count here, unlike ApplyYAxisRange, which falls back to all
            // channels when none are selected.
            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels.Where(channel =>
                channel.IsSelected && string.Equals(GetYAxisKey(channel), axisKey, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (double sample in GetVisibleSamples(channel))
                {
                    if (double.IsNaN(sample) || double.IsInfinity(sample))
                    {
                        continue;
                    }

                    minimum = Math.Min(minimum, sample);
                    maximum = Math.Max(maximum, sample);
                    hasValidData = true;
                }
            }

            if (hasValidData)
            {
                return true;
            }

            minimum = 0;
            maximum = 0;
            return false;
        }

        private void ScaleYAxisForMouseWheel(double scaleFactor)
        {
            foreach (string axisKey in GetYAxisInteractionKeys())
            {
                ScaleYAxisRange(axisKey, scaleFactor);
            }
        }
        /// <summary>
        /// Drops the remembered channel once it is no longer in the view model's collection, so
        /// later calls return null straight away.
        /// </summary>
        private OscilloscopeChannelRowViewModel? TryGetSelectedScaleChannel()
        {
            if (_selectedScaleChannel == null)
            {
                return null;
            }

            if (DataContext is not OscillogramConfigViewModel viewModel)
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
        /// A selected scale channel limits interaction to its own axis; otherwise every active axis
        /// is affected.
        /// </summary>
        private IReadOnlyList<string> GetYAxisInteractionKeys()
        {
            OscilloscopeChannelRowViewModel? selectedChannel = TryGetSelectedScaleChannel();
            if (selectedChannel != null)
            {
                return new[] { GetYAxisKey(selectedChannel) };
            }

            return GetActiveYAxisDescriptors().Select(axis => axis.Key).ToArray();
        }

        /// <summary>
        /// Snapshots the ranges at drag start so each pan offset is applied to the original range
        /// rather than accumulated on every mouse move.
        /// </summary>
        private void StorePanStartYAxisRanges()
        {
            _panStartYAxisRanges.Clear();
            foreach (string axisKey in GetYAxisInteractionKeys())
            {
                _panStartYAxisRanges[axisKey] = GetYAxisRange(axisKey);
            }
        }
        private void OffsetVisibleYAxes(double deltaY, double plotHeight)
        {
            double totalRange = 6.0;
            // The offset in axis units is deltaY × 6 / plotHeight, the same for every axis
            // regardless of its span. Example: 50 px on a 300 px plot shifts each range by 1.
            double offsetValue = deltaY * totalRange / plotHeight;

            foreach (KeyValuePair<string, YAxisRange> item in _panStartYAxisRanges)
            {
                YAxisRange range = item.Value;
                SetYAxisRange(item.Key, range.Minimum + offsetValue, range.Maximum + offsetValue);
            }
        }

        /// <summary>
        /// Clamps both ratios into the plot, then recomputes the cursor values from the left-axis
        /// range.
        /// </summary>
        private void EnsureYCursorsVisible()
        {
            _topCursorRatio = Math.Clamp(_topCursorRatio, 0, 1);
            _bottomCursorRatio = Math.Clamp(_bottomCursorRatio, 0, 1);
            UpdateLegacyYCursorValuesFromRatios();
        }

        private double GetYCursorRatio(double cursorValue)
        {
            // Maps a value onto the legacy left-axis range, with ratio 0 at _yMax. Example: in 0
            // to 240, a value of 60 gives ratio 0.75.
            double span = Math.Max(1, _yMax - _yMin);
            return Math.Clamp((_yMax - cursorValue) / span, 0, 1);
        }

        private double GetYCursorValueForAxis(double cursorRatio, string axisKey)
        {
            YAxisRange range = GetYAxisRange(axisKey);
            // The inverse of GetYCursorRatio, but using the range of whichever axis is given.
            return range.Maximum - (Math.Clamp(cursorRatio, 0, 1) * (range.Maximum - range.Minimum));
        }

        private double MapCanvasYToCursorRatio(double canvasY)
        {
            // Plot height is floored at 1 so a canvas that has not been laid out yet cannot cause
            // a division by zero.
            double plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
            return Math.Clamp((canvasY - PlotTop) / plotHeight, 0, 1);
        }

        private double MapYCursorRatioToCanvasY(double cursorRatio)
        {
            double plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
            return PlotTop + (Math.Clamp(cursorRatio, 0, 1) * plotHeight);
        }

        private void UpdateLegacyYCursorValuesFromRatios()
        {
            _topCursorValue = GetYCursorValueForAxis(_topCursorRatio, "左1");
            _bottomCursorValue = GetYCursorValueForAxis(_bottomCursorRatio, "左1");
        }

        /// <summary>
        /// Storing seconds lets the cursors keep pointing at the same instant when the view window
        /// scrolls or rescales.
        /// </summary>
        private void StoreXCursorSeconds()
        {
            _leftCursorSeconds = GetTimeAtSampleIndex(_leftCursorIndex);
            _rightCursorSeconds = GetTimeAtSampleIndex(_rightCursorIndex);
        }

        private void RestoreXCursorsFromSeconds()
        {
            // Skipped while a vertical cursor is being dragged, so the restore does not override
            // the drag position.
            if (_draggingCursor is PlotCursorDragTarget.Left or PlotCursorDragTarget.Right)
            {
                return;
            }

            _leftCursorIndex = ResolveCursorIndexFromStoredSeconds(_leftCursorSeconds, preferStartWhenCollapsed: true);
            _rightCursorIndex = ResolveCursorIndexFromStoredSeconds(_rightCursorSeconds, preferStartWhenCollapsed: false);
            EnsureXCursorsVisible();
        }

        /// <summary>
        /// A window with no time extent puts the left cursor at the start and the right cursor at
        /// the end. Stored times outside the window snap to its edges within a 0.000001 s
        /// tolerance, and only times strictly inside are converted back to an index.
        /// </summary>
        private int ResolveCursorIndexFromStoredSeconds(double seconds, bool preferStartWhenCollapsed)
        {
            double startSeconds = GetTimeAtSampleIndex(_viewStartIndex);
            double endSeconds = GetTimeAtSampleIndex(_viewEndIndex);

            if (endSeconds <= startSeconds + 0.000001)
            {
                return preferStartWhenCollapsed ? _viewStartIndex : _viewEndIndex;
            }

            if (seconds <= startSeconds + 0.000001)
            {
                return _viewStartIndex;
            }

            if (seconds >= endSeconds - 0.000001)
            {
                return _viewEndIndex;
            }

            return GetSampleIndexAtTime(seconds);
        }
    }
}
