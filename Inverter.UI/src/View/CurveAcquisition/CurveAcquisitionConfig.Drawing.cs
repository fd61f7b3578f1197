/*
 * Draws the oscillogram view for this control and keeps it in step with the
 * OscillogramConfigViewModel in DataContext. When the DataContext is not that view model, most
 * methods return early or fall back to a default. Channel rows are watched through PropertyChanged
 * handlers that follow the Channels collection as rows come and go, and each change rebuilds
 * buffers, the Y ranges and the display. Per-channel sample buffers are right-aligned so the
 * newest sample sits at the last index. _channelSampleCounts says how many trailing entries are
 * real, and _viewStartIndex/_viewEndIndex select the visible slice for drawing, the time labels
 * and the cursors. Helpers also turn serial sampling and baud codes into intervals and rates.
 */
using Inverter.UI.Base;
using Inverter.UI.Services;
using Inverter.UI.ViewModel.OscillogramConfig;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Inverter.UI.View.CurveAcquisition
{
    /// <summary>
    /// CurveAcquisitionConfig.xaml 的交互逻辑
    /// </summary>
    public partial class CurveAcquisitionConfig : BaseUserControl
    {
        /// <summary>
        /// Hooks every current row's PropertyChanged to ChannelRow_PropertyChanged. Removing the
        /// handler before adding it keeps exactly one subscription per row, however often this
        /// runs.
        /// </summary>
        private void SubscribeChannelRows()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            foreach (var channel in viewModel.Channels)
            {
                channel.PropertyChanged -= ChannelRow_PropertyChanged;
                channel.PropertyChanged += ChannelRow_PropertyChanged;
            }
        }

        /// <summary>
        /// Detaches the row handler from the given rows, such as rows just removed from Channels,
        /// so they stop raising redraws.
        /// </summary>
        private void UnsubscribeChannelRows(IEnumerable<OscilloscopeChannelRowViewModel> rows)
        {
            foreach (var channel in rows)
            {
                channel.PropertyChanged -= ChannelRow_PropertyChanged;
            }
        }

        /// <summary>
        /// Same remove-then-add pattern as SubscribeChannelRows, so a repeated call never doubles
        /// collection notifications.
        /// </summary>
        private void SubscribeChannelCollection()
        {
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                viewModel.Channels.CollectionChanged -= Channels_CollectionChanged;
                viewModel.Channels.CollectionChanged += Channels_CollectionChanged;
            }
        }

        private void UnsubscribeChannelCollection()
        {
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                viewModel.Channels.CollectionChanged -= Channels_CollectionChanged;
            }
        }

        /// <summary>
        /// Moves the row handler from removed rows to added rows. It then sizes the buffers for the
        /// new channel set before the auto Y range or the display refresh reads them.
        /// </summary>
        private void Channels_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                UnsubscribeChannelRows(e.OldItems.Cast<OscilloscopeChannelRowViewModel>());
            }

            if (e.NewItems is not null)
            {
                foreach (var channel in e.NewItems.Cast<OscilloscopeChannelRowViewModel>())
                {
                    channel.PropertyChanged -= ChannelRow_PropertyChanged;
                    channel.PropertyChanged += ChannelRow_PropertyChanged;
                }
            }

            // Must run before ApplyYAxisRange and RefreshDisplayState, which read the per-channel
            // buffers and counts.
            EnsureChannelBuffers();

            if (_isYAxisAutoRange)
            {
                ApplyYAxisRange();
            }

            RefreshDisplayState();
            RefreshChannelSnapshot();
        }

        /// <summary>
        /// Rebuilds the grid and axis canvases from scratch. There are 10 time divisions, giving 11
        /// vertical lines with second labels, and 6 value divisions, giving 7 horizontal lines with
        /// one tick label per active Y axis.
        /// </summary>
        private void RedrawGridAndAxes()
        {
            var width = WaveCanvas.ActualWidth;
            var height = WaveCanvas.ActualHeight;
            // Skips drawing until WaveCanvas has a real laid-out size, for example before the
            // first layout pass.
            if (width <= 1 || height <= 1)
            {
                return;
            }

            GridCanvas.Width = width;
            GridCanvas.Height = height;
            GridCanvas.Children.Clear();

            AxisCanvas.Width = width;
            AxisCanvas.Height = height;
            AxisCanvas.Children.Clear();

            // Frozen brushes cannot change and can be shared by all the shapes created below.
            var lineBrush = new SolidColorBrush(Color.FromRgb(0x26, 0x33, 0x33));
            lineBrush.Freeze();
            var plotBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xD2, 0xD2));
            plotBrush.Freeze();
            var textBrush = new SolidColorBrush(Color.FromRgb(0xD2, 0xE6, 0xE6));
            textBrush.Freeze();

            // The plot area is the canvas minus the fixed margins, kept at least 1 pixel wide and
            // high so the divisions below never reach zero.
            var plotWidth = Math.Max(1, width - PlotLeft - PlotRight);
            var plotHeight = Math.Max(1, height - PlotTop - PlotBottom);
            var plotRight = PlotLeft + plotWidth;
            var plotBottom = PlotTop + plotHeight;
            var yAxes = GetActiveYAxisDescriptors().ToList();

            for (var i = 0; i <= 10; i++)
            {
                var x = PlotLeft + i * plotWidth / 10.0;
                GridCanvas.Children.Add(new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = PlotTop,
                    Y2 = plotBottom,
                    Stroke = lineBrush,
                    StrokeThickness = 1
                });

                // Each label is the time under that grid line, for example start 2.0 s, duration
                // 5.0 s, i = 4 gives "4.0".
                var time = GetVisibleStartTimeSeconds() + i * GetVisibleDurationSeconds() / 10.0;
                AxisCanvas.Children.Add(CreateText(time.ToString("F1"), x - 10, plotBottom + 7, textBrush, 11));
            }

            for (var i = 0; i <= 6; i++)
            {
                var y = PlotTop + i * plotHeight / 6.0;
                GridCanvas.Children.Add(new Line
                {
                    X1 = PlotLeft,
                    X2 = plotRight,
                    Y1 = y,
                    Y2 = y,
                    Stroke = lineBrush,
                    StrokeThickness = 1,
                });

                foreach (var axis in yAxes)
                {
                    var range = GetYAxisRange(axis.Key);
                    var value = GetYAxisTickValue(i, range.Minimum, range.Maximum);
                    var axisBrush = GetYAxisBrush(axis.Key) ?? textBrush;
                    var isSelectedScaleAxis = IsSelectedScaleAxis(axis.Key);
                    // Labels on slot 0 sit one YAxisLineSpacing above the grid line and labels on
                    // other slots sit 3 pixels below it, so labels from different axes on the same
                    // line are staggered.
                    var axisTop = axis.SlotIndex == 0 ? y - YAxisLineSpacing : y + 3;
                    var tickText = CreateAxisTickText(FormatYAxisTickValue(value), axis, axisBrush, isSelectedScaleAxis);
                    AxisCanvas.Children.Add(tickText);
                    PositionYAxisTickText(tickText, axis, plotRight, axisTop);
                }
            }

            foreach (var axis in yAxes)
            {
                var isSelectedScaleAxis = IsSelectedScaleAxis(axis.Key);
                // Each axis line sits outside the plot edge on its side, pushed out by SlotIndex
                // times YAxisLineSpacing. Slot 0 lies on the plot edge, and the axis used for
                // scaling is drawn thicker.
                var axisX = axis.IsRight
                    ? plotRight + axis.SlotIndex * YAxisLineSpacing
                    : PlotLeft - axis.SlotIndex * YAxisLineSpacing;
                AxisCanvas.Children.Add(new Line
                {
                    X1 = axisX,
                    X2 = axisX,
                    Y1 = PlotTop,
                    Y2 = plotBottom,
                    Stroke = GetYAxisBrush(axis.Key) ?? plotBrush,
                    StrokeThickness = isSelectedScaleAxis ? 2 : 1.2
                });
            }

            AxisCanvas.Children.Add(new Line
            {
                X1 = PlotLeft,
                X2 = plotRight,
                Y1 = plotBottom,
                Y2 = plotBottom,
                Stroke = plotBrush,
                StrokeThickness = 1.2
            });
        }

        /// <summary>
        /// True when at least one selected channel is assigned to the right Y axis.
        /// </summary>
        private bool ShouldShowRightYAxis()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return false;
            }

            return viewModel.Channels.Any(channel => channel.IsSelected && channel.UsesRightYAxis);
        }

        /// <summary>
        /// Returns the descriptors of the axes used by selected channels plus the "左1" key, in
        /// YAxisDescriptors order. Without the view model only the first descriptor is returned.
        /// </summary>
        private IReadOnlyList<YAxisDescriptor> GetActiveYAxisDescriptors()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return [YAxisDescriptors[0]];
            }

            var selectedAxisKeys = viewModel.Channels
                .Where(channel => channel.IsSelected)
                .Select(GetYAxisKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            selectedAxisKeys.Add("左1");

            return YAxisDescriptors
                .Where(axis => selectedAxisKeys.Contains(axis.Key))
                .ToArray();
        }

        /// <summary>
        /// Returns the brush of the first selected channel on the normalized axis key, or null when
        /// none uses it, so callers fall back to a default brush.
        /// </summary>
        private Brush? GetYAxisBrush(string axisKey)
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return null;
            }

            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            return viewModel.Channels
                .Where(channel => channel.IsSelected)
                .FirstOrDefault(channel => string.Equals(GetYAxisKey(channel), axisKey, StringComparison.OrdinalIgnoreCase))
                ?.Brush;
        }

        /// <summary>
        /// True only when a scale channel is selected and its axis key matches, ignoring case.
        /// </summary>
        private bool IsSelectedScaleAxis(string axisKey)
        {
            var selectedScaleChannel = TryGetSelectedScaleChannel();
            return selectedScaleChannel is not null
                && string.Equals(GetYAxisKey(selectedScaleChannel), axisKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The selected scale axis gets black bold text on a green background with side padding.
        /// Other axes use the given foreground on a transparent background.
        /// </summary>
        private static TextBlock CreateAxisTickText(
            string text,
            YAxisDescriptor axis,
            Brush foreground,
            bool isSelectedAxis)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = isSelectedAxis ? Brushes.Black : foreground,
                Background = isSelectedAxis ? Brushes.LawnGreen : Brushes.Transparent,
                FontSize = 11,
                FontWeight = isSelectedAxis ? FontWeights.Bold : FontWeights.Normal,
                Padding = isSelectedAxis ? new Thickness(3, 0, 3, 0) : new Thickness(0),
                TextAlignment = TextAlignment.Center
            };
        }

        /// <summary>
        /// Measuring with unlimited space gives the label's natural width before layout. Right-axis
        /// labels then start YAxisTickSafeGap past the axis line, and left-axis labels end that gap
        /// before it, but never start closer than 2 pixels to the canvas edge.
        /// </summary>
        private static void PositionYAxisTickText(
            TextBlock textBlock,
            YAxisDescriptor axis,
            double plotRight,
            double top)
        {
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var textWidth = textBlock.DesiredSize.Width;
            var axisX = axis.IsRight
                ? plotRight + axis.SlotIndex * YAxisLineSpacing
                : PlotLeft - axis.SlotIndex * YAxisLineSpacing;
            var left = axis.IsRight ? axisX + YAxisTickSafeGap : Math.Max(2, axisX - YAxisTickSafeGap - textWidth);
            Canvas.SetLeft(textBlock, left);
            Canvas.SetTop(textBlock, top);
        }

        private static TextBlock CreateText(
            string text,
            double left,
            double top,
            Brush foreground,
            double fontSize,
            bool isBold = false)
        {
            TextBlock textBlock = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = fontSize,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal
            };
            Canvas.SetLeft(textBlock, left);
            Canvas.SetTop(textBlock, top);
            return textBlock;
        }

        /// <summary>
        /// Maps samples to canvas points. The x positions are spread evenly over width by index,
        /// and the y position is the value's share of min..max, clamped to 0..1.
        /// </summary>
        private static PointCollection BuildWavePoints(
            double[] samples,
            double width,
            double height,
            double min,
            double max,
            double left,
            double top,
            bool invert)
        {
            var points = new PointCollection(samples.Length);
            // A floor of 0.0001 avoids dividing by zero when min equals max.
            var range = Math.Max(0.0001, max - min);
            for (var i = 0; i < samples.Length; i++)
            {
                var value = samples[i];
                // NaN and infinite values get no point. Later points still use their own index for
                // x, so the points after them stay in place.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    continue;
                }

                var x = left + (samples.Length == 1 ? 0 : i * width / (samples.Length - 1));
                var ratio = Math.Clamp((value - min) / range, 0, 1);
                // Canvas y grows downward, so invert puts max at the top. For example min 0, max
                // 240, value 60, height 300 gives ratio 0.25 and, inverted, y = top + 225.
                var y = top + (invert ? 1 - ratio : ratio) * height;
                points.Add(new Point(x, y));
            }

            return points;
        }

        /// <summary>
        /// True once any channel has at least one recorded sample.
        /// </summary>
        private bool HasAnyValidSample()
        {
            foreach (var count in _channelSampleCounts.Values)
            {
                if (count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refills each display buffer with the newest samples from its full history, right-aligned
        /// like the live buffers. A channel with no history gets a zeroed buffer and a count of 0.
        /// </summary>
        private void RestoreLatestDisplayBuffersFromFullHistory()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            foreach (var channel in viewModel.Channels)
            {
                var buffer = GetOrCreateChannelBuffer(channel.ChannelKey);
                Array.Clear(buffer);

                if (!_channelFullSamples.TryGetValue(channel.ChannelKey, out var fullSamples) || fullSamples.Count == 0)
                {
                    _channelSampleCounts[channel.ChannelKey] = 0;
                    continue;
                }

                // For example, with 5000 history samples and a capacity of 1000, the last 1000 are
                // copied into the tail of the buffer.
                var count = Math.Min(WaveHistoryCapacity, fullSamples.Count);
                var sourceIndex = fullSamples.Count - count;
                var destinationIndex = buffer.Length - count;
                for (var i = 0; i < count; i++)
                {
                    buffer[destinationIndex + i] = fullSamples[sourceIndex + i];
                }

                _channelSampleCounts[channel.ChannelKey] = count;
            }
        }

        /// <summary>
        /// Copies the inclusive slice between the view indices, clamped into the array, with end
        /// kept at least one past start. For example, view 10..40 on 100 samples gives 31 values.
        /// </summary>
        private double[] GetVisibleSamples(double[] samples)
        {
            var start = Math.Clamp(_viewStartIndex, 0, samples.Length - 1);
            var end = Math.Clamp(_viewEndIndex, start + 1, samples.Length - 1);
            var count = end - start + 1;
            var visible = new double[count];
            Array.Copy(samples, start, visible, 0, count);
            return visible;
        }

        /// <summary>
        /// Time covered by the view, never less than one sample interval.
        /// </summary>
        private double GetVisibleDurationSeconds()
        {
            var sampleInterval = GetTimeAxisIntervalSeconds();
            return Math.Max(sampleInterval, (_viewEndIndex - _viewStartIndex) * sampleInterval);
        }

        private double GetVisibleStartTimeSeconds()
        {
            return GetTimeAtSampleIndex(_viewStartIndex);
        }

        /// <summary>
        /// Index WaveHistoryCapacity - 1 is the newest sample at _elapsedSeconds, and each step
        /// back subtracts one interval, never going below 0. For example, capacity 1000, index 990
        /// and 0.01 s per sample give elapsed minus 0.09 s.
        /// </summary>
        private double GetTimeAtSampleIndex(int sampleIndex)
        {
            var clampedIndex = Math.Clamp(sampleIndex, 0, WaveHistoryCapacity - 1);
            var sampleInterval = GetTimeAxisIntervalSeconds();
            var samplesFromLatest = WaveHistoryCapacity - 1 - clampedIndex;
            return Math.Max(0, _elapsedSeconds - samplesFromLatest * sampleInterval);
        }

        /// <summary>
        /// A set time-axis override replaces the sampling interval for all time labels and
        /// positions.
        /// </summary>
        private double GetTimeAxisIntervalSeconds()
        {
            return _timeAxisIntervalOverrideSeconds ?? GetSampleIntervalSeconds();
        }

        /// <summary>
        /// Converts milliseconds to seconds with a 1 ms floor.
        /// </summary>
        private double GetSampleIntervalSeconds()
        {
            return Math.Max(0.001, _sampleIntervalMilliseconds / 1000.0);
        }

        /// <summary>
        /// Dividing the code by 0.5 doubles it, with a 2 ms floor. For example, code 5 gives 10 ms,
        /// and codes 0 and 1 give 2 ms.
        /// </summary>
        private static double GetSampleIntervalMilliseconds(byte sampleIntervalCode)
        {
            return Math.Max(2, sampleIntervalCode / 0.5);
        }

        /// <summary>
        /// Code 1 maps to RequiredConcurrentSamplingBaudRate, code 2 to 57600, and any other code
        /// to 19200.
        /// </summary>
        private static int ResolveBaudRate(byte baudRateCode)
        {
            return baudRateCode switch
            {
                1 => RequiredConcurrentSamplingBaudRate,
                2 => 57600,
                _ => 19200
            };
        }

        /// <summary>
        /// Inverse of ResolveBaudRate. Rates below 57600 return code 3, which ResolveBaudRate reads
        /// back as 19200.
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
        /// Hides the line when cursors are off or the cursor lies outside the view. Otherwise x is
        /// the cursor's place within the visible slice, for example view 100..199, cursor 150, 100
        /// visible samples and width 990 give PlotLeft + 500.
        /// </summary>
        private void UpdateCursorLine(Line line, int cursorIndex, int visibleSampleCount, double plotWidth, double plotHeight)
        {
            if (!_showCursors || cursorIndex < _viewStartIndex || cursorIndex > _viewEndIndex)
            {
                line.Visibility = Visibility.Collapsed;
                return;
            }

            line.Visibility = Visibility.Visible;
            var visibleIndex = cursorIndex - _viewStartIndex;
            // Math.Max(1, ...) keeps the divisor positive when only one sample is visible.
            var x = PlotLeft + visibleIndex * plotWidth / Math.Max(1, visibleSampleCount - 1);
            line.X1 = x;
            line.X2 = x;
            line.Y1 = PlotTop;
            line.Y2 = PlotTop + plotHeight;
        }

        /// <summary>
        /// Draws a horizontal cursor across the full plot width at the canvas y for its ratio.
        /// </summary>
        private void UpdateHorizontalCursorLine(Line line, double cursorRatio, double plotWidth)
        {
            if (!_showCursors)
            {
                line.Visibility = Visibility.Collapsed;
                return;
            }

            line.Visibility = Visibility.Visible;
            var y = MapYCursorRatioToCanvasY(cursorRatio);
            line.X1 = PlotLeft;
            line.X2 = PlotLeft + plotWidth;
            line.Y1 = y;
            line.Y2 = y;
        }

        /// <summary>
        /// Visibility is updated before the early return so that turning cursors off also hides the
        /// labels.
        /// </summary>
        private void UpdateCursorLabels(double plotWidth, double plotHeight)
        {
            UpdateCursorLabelVisibility();

            if (!_showCursors)
            {
                return;
            }

            // Measuring gives each label's DesiredSize, which the centering below needs before
            // layout has run.
            LeftCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            RightCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            TopCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            BottomCursorLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            var leftCanvasX = GetCursorCanvasX(_leftCursorIndex);
            var rightCanvasX = GetCursorCanvasX(_rightCursorIndex);
            var topCanvasY = MapYCursorRatioToCanvasY(_topCursorRatio);
            var bottomCanvasY = MapYCursorRatioToCanvasY(_bottomCursorRatio);
            // Vertical cursor labels are centered on their line, kept inside the plot
            // horizontally, and placed 6 pixels above the plot top.
            Canvas.SetLeft(LeftCursorLabel, ClampLayoutValue(leftCanvasX - LeftCursorLabel.DesiredSize.Width / 2, PlotLeft, PlotLeft + plotWidth - LeftCursorLabel.DesiredSize.Width));
            Canvas.SetTop(LeftCursorLabel, Math.Max(0, PlotTop - LeftCursorLabel.DesiredSize.Height - 6));

            Canvas.SetLeft(RightCursorLabel, ClampLayoutValue(rightCanvasX - RightCursorLabel.DesiredSize.Width / 2, PlotLeft, PlotLeft + plotWidth - RightCursorLabel.DesiredSize.Width));
            Canvas.SetTop(RightCursorLabel, Math.Max(0, PlotTop - RightCursorLabel.DesiredSize.Height - 6));

            // Horizontal cursor labels sit 6 pixels right of the plot, centered on their line and
            // kept within the plot height.
            var xLabelX = PlotLeft + plotWidth + 6;
            Canvas.SetLeft(TopCursorLabel, xLabelX);
            Canvas.SetTop(TopCursorLabel, ClampLayoutValue(topCanvasY - TopCursorLabel.DesiredSize.Height / 2, PlotTop, PlotTop + plotHeight - TopCursorLabel.DesiredSize.Height));

            Canvas.SetLeft(BottomCursorLabel, xLabelX);
            Canvas.SetTop(BottomCursorLabel, ClampLayoutValue(bottomCanvasY - BottomCursorLabel.DesiredSize.Height / 2, PlotTop, PlotTop + plotHeight - BottomCursorLabel.DesiredSize.Height));
        }

        /// <summary>
        /// Math.Clamp throws when minimum exceeds maximum, which happens when a label is wider or
        /// taller than the plot. That case, and non-finite values, return minimum instead.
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

        /// <summary>
        /// All four cursor labels share one visibility taken from _showCursors.
        /// </summary>
        private void UpdateCursorLabelVisibility()
        {
            var visibility = _showCursors ? Visibility.Visible : Visibility.Collapsed;
            LeftCursorLabel.Visibility = visibility;
            RightCursorLabel.Visibility = visibility;
            TopCursorLabel.Visibility = visibility;
            BottomCursorLabel.Visibility = visibility;
        }

        /// <summary>
        /// Returns a transformed copy of the channel buffer. Leading entries not yet filled become
        /// NaN so BuildWavePoints skips them. For example, length 1000 with 200 samples leaves
        /// indices 0 to 799 as NaN.
        /// </summary>
        private double[] GetDisplaySamples(OscilloscopeChannelRowViewModel channel)
        {
            var samples = GetOrCreateChannelBuffer(channel.ChannelKey);
            var transformed = new double[samples.Length];
            _channelSampleCounts.TryGetValue(channel.ChannelKey, out var sampleCount);
            var firstSampleIndex = Math.Max(0, samples.Length - sampleCount);
            for (var i = 0; i < samples.Length; i++)
            {
                if (i < firstSampleIndex)
                {
                    transformed[i] = double.NaN;
                    continue;
                }

                transformed[i] = TransformChannelValue(channel, samples[i]);
            }

            return transformed;
        }

        /// <summary>
        /// Negates first, then adds the offset. For example, 5 inverted with offset 2 gives -3.
        /// </summary>
        private static double TransformChannelValue(OscilloscopeChannelRowViewModel channel, double value)
        {
            return (channel.IsInverted ? -value : value) + channel.VerticalOffset;
        }

        /// <summary>
        /// Index 0 is the top tick at maximum and index 6 the bottom at minimum. For example,
        /// 0..240 gives 240, 200, 160 and so on.
        /// </summary>
        private static double GetYAxisTickValue(int index, double minimum, double maximum)
        {
            return maximum - index * (maximum - minimum) / 6.0;
        }

        /// <summary>
        /// Values of magnitude 10 or more are rounded to whole numbers, such as 123.6 to "124".
        /// Smaller values keep up to three decimals, such as "0.25".
        /// </summary>
        private static string FormatYAxisTickValue(double value)
        {
            return Math.Abs(value) >= 10 ? value.ToString("0") : value.ToString("0.###");
        }

        /// <summary>
        /// Recomputes every axis range from the selected channels, or from all channels when none
        /// is selected. The non-short-circuit |= processes every axis and returns true if any range
        /// changed.
        /// </summary>
        private bool ApplyYAxisRange()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return false;
            }

            var selectedChannels = viewModel.Channels.Where(channel => channel.IsSelected).ToList();
            if (selectedChannels.Count == 0)
            {
                selectedChannels = viewModel.Channels.ToList();
            }

            var changed = false;
            foreach (var axis in YAxisDescriptors)
            {
                changed |= ApplyYAxisRangeForAxis(selectedChannels, axis.Key);
            }

            return changed;
        }

        /// <summary>
        /// An axis with no channels resets to 0..240. Otherwise the automatic range from the data
        /// is used when available, and failing that the lowest display minimum and highest display
        /// maximum of its channels.
        /// </summary>
        private bool ApplyYAxisRangeForAxis(IReadOnlyList<OscilloscopeChannelRowViewModel> channels, string axisKey)
        {
            axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
            var sideChannels = channels
                .Where(channel => string.Equals(GetYAxisKey(channel), axisKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (sideChannels.Count == 0)
            {
                return SetYAxisRange(axisKey, 0, 240);
            }

            if (TryGetAutoYAxisRange(sideChannels, out var minimum, out var maximum))
            {
                return SetYAxisRange(axisKey, minimum, maximum);
            }

            var autoMinimum = sideChannels.Min(GetChannelDisplayMinimum);
            var autoMaximum = sideChannels.Max(GetChannelDisplayMaximum);
            return SetYAxisRange(axisKey, autoMinimum, autoMaximum);
        }
    }
}
