/*
 * Draws the oscillogram plot: grid lines, time and Y-axis labels, one polyline per selected
 * channel with optional sample markers, and the cursor lines. It also sets which sampling, editing
 * and scrolling controls are enabled. RefreshDisplayState is the central refresh: it prepares
 * buffers, metrics and cursor values, updates control states, then redraws the grid and axes
 * before the wave lines. Changes to the channel collection and to individual rows call back into
 * it. Channel data lives in history buffers of WaveHistoryCapacity slots with the newest samples
 * at the end, _channelSampleCounts records how many trailing slots hold data, and
 * _viewStartIndex/_viewEndIndex select the visible window.
 */
using Inverter.UI.ViewModel.OscillogramConfig;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Inverter.UI.View.OscillogramConfig;

public partial class OscillogramConfig
{
    private void RedrawWaveLines()
    {
        // Hit targets are cleared before the size check, so a canvas too small to draw leaves no
        // stale marker targets from the previous frame.
        _samplePointHitTargets.Clear();
        var width = WaveCanvas.ActualWidth;
        var height = WaveCanvas.ActualHeight;
        if (width <= 1 || height <= 1) return;
        var plotWidth = Math.Max(1, width - PlotLeft - PlotRight);
        var plotHeight = Math.Max(1, height - PlotTop - PlotBottom);
        SeriesCanvas.Width = width;
        SeriesCanvas.Height = height;
        // The clip limits all series drawing, including marker circles at the edges, to the plot
        // rectangle inside the margins.
        SeriesCanvas.Clip = new RectangleGeometry(new Rect(PlotLeft, PlotTop, plotWidth, plotHeight));
        SeriesCanvas.Children.Clear();

        // Visible sample count, never below 2, used to place the vertical cursors; for example a
        // view from 100 to 199 gives 100.
        var count = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
        if (DataContext is OscillogramConfigViewModel vm)
        {
            // At most the first eight selected channels are drawn, in collection order.
            var channels = vm.Channels.Where(c => c.IsSelected).Take(8);
            foreach (var channel in channels)
            {
                var samples = GetVisibleSamples(channel);
                // A channel with no finite value in the visible window is skipped, so it gets
                // neither a polyline nor markers.
                if (!samples.Any(v => !double.IsNaN(v) && !double.IsInfinity(v)))
                {
                    continue;
                }

                // Passing true inverts the Y mapping, so larger values are drawn higher on screen.
                var points = BuildWavePoints(
                    samples,
                    plotWidth,
                    plotHeight,
                    GetYAxisMinimum(channel),
                    GetYAxisMaximum(channel),
                    PlotLeft,
                    PlotTop,
                    true);
                SeriesCanvas.Children.Add(new Polyline
                {
                    Stroke = channel.Brush,
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    Points = points
                });
                if (_showSamplePoints)
                {
                    AddSamplePointMarkers(points, samples, channel, plotWidth);
                }
            }
        }

        // Cursor lines and labels are updated even when there is no view model or no channel was
        // drawn.
        UpdateCursorLine(LeftCursorLine, _leftCursorIndex, count, plotWidth, plotHeight);
        UpdateCursorLine(RightCursorLine, _rightCursorIndex, count, plotWidth, plotHeight);
        UpdateHorizontalCursorLine(TopCursorLine, _topCursorRatio, plotWidth);
        UpdateHorizontalCursorLine(BottomCursorLine, _bottomCursorRatio, plotWidth);
        UpdateCursorLabels(plotWidth, plotHeight);
    }

    /// <summary>
    /// Order matters here: buffers are ensured before metrics and cursor values read them, and the
    /// grid and axes are redrawn before the wave lines. Without a view model only the control
    /// states are refreshed.
    /// </summary>
    private void RefreshDisplayState()
    {
        if (DataContext is not OscillogramConfigViewModel vm)
        {
            RefreshSamplingCommandState();
            return;
        }

        EnsureChannelBuffers();
        RefreshOverlayMetrics(vm);
        StoreXCursorSeconds();
        UpdateCursorChannelValues();
        UpdateTimeSliderFromViewRange();
        TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
        RefreshSamplingCommandState();
        RedrawGridAndAxes();
        RedrawWaveLines();
    }

    private void RefreshSamplingCommandState()
    {
        var hasConfiguredChannel = GetConfiguredSampleChannels(DataContext as OscillogramConfigViewModel).Count > 0;
        // Starting needs at least one configured channel and no sampling run in progress or
        // stopping.
        var canStart = !_isSampling && !_isStoppingSampling && hasConfiguredChannel;
        var canStop = !_isStoppingSampling && _isSampling;
        var canEditChannels = !_isSampling && !_isStoppingSampling;
        // A row counts as selected when the grid has any selected items or its single SelectedItem
        // is a channel row.
        var selectedChannel = ChannelGrid.SelectedItems.Count > 0 || ChannelGrid.SelectedItem is OscilloscopeChannelRowViewModel;
        StartButton.IsEnabled = canStart;
        StopButton.IsEnabled = canStop;
        AddChannelButton.IsEnabled = canEditChannels;
        RemoveChannelButton.IsEnabled = canEditChannels && selectedChannel;
        SignalMoveUpButton.IsEnabled = canEditChannels && selectedChannel;
        SignalMoveDownButton.IsEnabled = canEditChannels && selectedChannel;
        // canStop is true only while sampling and not stopping, so Fit is available only during a
        // run, and only when X auto-follow or Y auto-range is switched off.
        var canAdjustYAxis = canStop && (!_isXAxisAutoFollow || !_isYAxisAutoRange);
        FitButton.IsEnabled = canAdjustYAxis;
        FitMenuItem.IsEnabled = canAdjustYAxis;
        RestoreChannelsButton.IsEnabled = canEditChannels && HasAnyValidSample();
        ShowFullCurveButton.IsEnabled = !_isSampling && !_isStoppingSampling && HasAnyValidSample();
        UpdateTimeSliderAvailability();
        RefreshCursorButtonState();
    }

    private void UpdateTimeSliderAvailability()
    {
        if (TimeSlider == null)
        {
            return;
        }

        TimeSlider.IsEnabled = !_isSampling && !_isStoppingSampling && HasAnyValidSample() && CanScrollTimeView();
    }

    /// <summary>
    /// Scrolling is possible only when the earliest valid slot lies before the start of the newest
    /// window. With capacity 1000 and a 200-sample view, 500 valid samples give first index 500 and
    /// 800 &gt; 500 is true; 150 valid samples give 850, so it is false.
    /// </summary>
    private bool CanScrollTimeView()
    {
        var viewCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
        var firstValidIndex = GetFirstValidSampleIndex();
        return WaveHistoryCapacity - viewCount > firstValidIndex;
    }

    private void RefreshCursorButtonState()
    {
        // The cursor toggle state is stored in Tag as the string "True" or "False".
        CursorButton.Tag = _showCursors ? "True" : "False";
    }

    private void SubscribeChannelRows()
    {
        if (DataContext is not OscillogramConfigViewModel vm)
        {
            return;
        }

        foreach (var row in vm.Channels)
        {
            // Removing before adding keeps the handler attached once per row, however often this
            // runs.
            row.PropertyChanged -= ChannelRow_PropertyChanged;
            row.PropertyChanged += ChannelRow_PropertyChanged;
        }
    }

    private void UnsubscribeChannelRows(IEnumerable<OscilloscopeChannelRowViewModel> rows)
    {
        foreach (var row in rows)
        {
            row.PropertyChanged -= ChannelRow_PropertyChanged;
        }
    }

    private void SubscribeChannelCollection()
    {
        if (DataContext is OscillogramConfigViewModel vm)
        {
            vm.Channels.CollectionChanged -= Channels_CollectionChanged;
            vm.Channels.CollectionChanged += Channels_CollectionChanged;
        }
    }

    private void UnsubscribeChannelCollection()
    {
        if (DataContext is OscillogramConfigViewModel vm)
        {
            vm.Channels.CollectionChanged -= Channels_CollectionChanged;
        }
    }

    /// <summary>
    /// Rows leaving the collection are detached and rows entering are attached (remove then add, to
    /// avoid duplicates). Buffers, the auto Y range, the display and the channel snapshot are then
    /// brought up to date in that order.
    /// </summary>
    private void Channels_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            UnsubscribeChannelRows(e.OldItems.Cast<OscilloscopeChannelRowViewModel>());
        }

        if (e.NewItems != null)
        {
            foreach (var row in e.NewItems.Cast<OscilloscopeChannelRowViewModel>())
            {
                row.PropertyChanged -= ChannelRow_PropertyChanged;
                row.PropertyChanged += ChannelRow_PropertyChanged;
            }
        }

        EnsureChannelBuffers();
        if (_isYAxisAutoRange)
        {
            ApplyYAxisRange();
        }
        RefreshDisplayState();
        RefreshChannelSnapshot();
    }

    private void RedrawGridAndAxes()
    {
        var width = WaveCanvas.ActualWidth;
        var height = WaveCanvas.ActualHeight;
        if (width <= 1 || height <= 1) return;

        GridCanvas.Width = width;
        GridCanvas.Height = height;
        GridCanvas.Children.Clear();
        AxisCanvas.Width = width;
        AxisCanvas.Height = height;
        AxisCanvas.Children.Clear();
        // The brushes are frozen because they are shared by many shapes in one pass and never
        // change.
        var gridBrush = new SolidColorBrush(Color.FromRgb(38, 51, 51));
        gridBrush.Freeze();
        var axisBrush = new SolidColorBrush(Color.FromRgb(0, 210, 210));
        axisBrush.Freeze();
        var labelBrush = new SolidColorBrush(Color.FromRgb(210, 230, 230));
        labelBrush.Freeze();
        var plotWidth = Math.Max(1, width - PlotLeft - PlotRight);
        var plotHeight = Math.Max(1, height - PlotTop - PlotBottom);
        var plotRight = PlotLeft + plotWidth;
        var plotBottom = PlotTop + plotHeight;
        var axisDescriptors = GetActiveYAxisDescriptors().ToList();

        // Ten vertical divisions give eleven grid lines, each with a time label below the plot.
        for (var i = 0; i <= 10; i++)
        {
            var x = PlotLeft + i * plotWidth / 10;
            GridCanvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = PlotTop,
                Y2 = plotBottom,
                Stroke = gridBrush,
                StrokeThickness = 1
            });
            // Labels step evenly through the visible time; for example a start of 2.0 s and a
            // duration of 5.0 s give 2.0, 2.5, up to 7.0.
            var seconds = GetVisibleStartTimeSeconds() + i * GetVisibleDurationSeconds() / 10;
            AxisCanvas.Children.Add(CreateText(seconds.ToString("F1"), x - 10, plotBottom + 7, labelBrush, 11));
        }

        for (var i = 0; i <= 6; i++)
        {
            // Seven horizontal lines split the height into six divisions, with i = 0 at the top.
            var y = PlotTop + i * plotHeight / 6;
            GridCanvas.Children.Add(new Line
            {
                X1 = PlotLeft,
                X2 = plotRight,
                Y1 = y,
                Y2 = y,
                Stroke = gridBrush,
                StrokeThickness = 1
            });
            foreach (var axis in axisDescriptors)
            {
                var range = GetYAxisRange(axis.Key);
                var value = GetYAxisTickValue(i, range.Minimum, range.Maximum);
                var brush = GetYAxisBrush(axis.Key) ?? labelBrush;
                var isSelectedAxis = IsSelectedScaleAxis(axis.Key);
                // Slot 0 labels sit above their grid line and labels for the other slots sit just
                // below it, so stacked axes do not print on the same spot.
                var labelTop = axis.SlotIndex == 0
                    ? y - YAxisLineSpacing
                    : y + 3;
                var tick = CreateAxisTickText(FormatYAxisTickValue(value, axis.Key), axis, brush, isSelectedAxis);
                AxisCanvas.Children.Add(tick);
                PositionYAxisTickText(tick, axis, plotRight, labelTop);
            }
        }

        foreach (var axis in axisDescriptors)
        {
            var isActiveAxis = IsSelectedScaleAxis(axis.Key);
            // Each axis line moves outward from the plot edge by its slot times YAxisLineSpacing;
            // slot 0 lies on the edge itself.
            var x = axis.IsRight
                ? plotRight + axis.SlotIndex * YAxisLineSpacing
                : PlotLeft - axis.SlotIndex * YAxisLineSpacing;
            AxisCanvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = PlotTop,
                Y2 = plotBottom,
                Stroke = GetYAxisBrush(axis.Key) ?? axisBrush,
                StrokeThickness = isActiveAxis ? 2 : 1.2
            });
        }

        // The time axis line is added last, along the bottom edge of the plot.
        AxisCanvas.Children.Add(new Line
        {
            X1 = PlotLeft,
            X2 = plotRight,
            Y1 = plotBottom,
            Y2 = plotBottom,
            Stroke = axisBrush,
            StrokeThickness = 1.2
        });
    }

    private bool ShouldShowRightYAxis()
    {
        if (DataContext is not OscillogramConfigViewModel vm)
        {
            return false;
        }

        // True when at least one selected channel is assigned to the right axis.
        return vm.Channels.Any(channel => channel.IsSelected && channel.UsesRightYAxis);
    }

    /// <summary>
    /// Without a view model only the first descriptor is returned. Otherwise the axis keys used by
    /// selected channels are collected case-insensitively, "左1" is always added, and matching
    /// descriptors are returned in YAxisDescriptors order.
    /// </summary>
    private IReadOnlyList<YAxisDescriptor> GetActiveYAxisDescriptors()
    {
        if (DataContext is not OscillogramConfigViewModel vm)
        {
            return new[] { YAxisDescriptors[0] };
        }

        var selectedAxisKeys = vm.Channels
            .Where(channel => channel.IsSelected)
            .Select(GetYAxisKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        selectedAxisKeys.Add("左1");
        return YAxisDescriptors.Where(axis => selectedAxisKeys.Contains(axis.Key)).ToArray();
    }

    /// <summary>
    /// The key is normalized first, then the brush of the first selected channel on that axis is
    /// returned; null lets callers fall back to their default brush.
    /// </summary>
    private Brush? GetYAxisBrush(string axisKey)
    {
        if (DataContext is not OscillogramConfigViewModel vm)
        {
            return null;
        }

        axisKey = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(axisKey);
        return vm.Channels
            .Where(channel => channel.IsSelected)
            .FirstOrDefault(channel => string.Equals(GetYAxisKey(channel), axisKey, StringComparison.OrdinalIgnoreCase))
            ?.Brush;
    }

    private bool IsSelectedScaleAxis(string axisKey)
    {
        // An axis is highlighted only when the channel chosen for scaling uses it.
        var selectedChannel = TryGetSelectedScaleChannel();
        return selectedChannel != null &&
               string.Equals(GetYAxisKey(selectedChannel), axisKey, StringComparison.OrdinalIgnoreCase);
    }

    private static TextBlock CreateAxisTickText(string text, YAxisDescriptor axis, Brush foreground, bool isSelectedAxis)
    {
        // The selected axis gets bold black text on a green background with side padding so it
        // stands out from the channel-coloured labels.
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

    private static void PositionYAxisTickText(TextBlock textBlock, YAxisDescriptor axis, double plotRight, double top)
    {
        // The text is measured first because DesiredSize stays zero until a measure pass, and the
        // width is needed to right-align left-axis labels.
        textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = textBlock.DesiredSize.Width;
        var lineX = axis.IsRight
            ? plotRight + axis.SlotIndex * YAxisLineSpacing
            : PlotLeft - axis.SlotIndex * YAxisLineSpacing;
        // Right-axis labels start a safe gap right of their line. Left-axis labels end a gap left
        // of it but never start left of x = 2.
        var left = axis.IsRight
            ? lineX + YAxisTickSafeGap
            : Math.Max(2, lineX - YAxisTickSafeGap - width);
        Canvas.SetLeft(textBlock, left);
        Canvas.SetTop(textBlock, top);
    }

    private static TextBlock CreateText(string text, double left, double top, Brush foreground, double fontSize, bool isBold = false)
    {
        var tb = new TextBlock
        {
            Text = text,
            Foreground = foreground,
            FontSize = fontSize,
            FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal
        };
        Canvas.SetLeft(tb, left);
        Canvas.SetTop(tb, top);
        return tb;
    }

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
        // The 0.0001 floor avoids dividing by zero when min equals max, which would otherwise give
        // a flat line at the bottom.
        var range = Math.Max(0.0001, max - min);
        for (var i = 0; i < samples.Length; i++)
        {
            var y = samples[i];
            // Non-finite samples are skipped, so the polyline joins their neighbours across the
            // gap; x still comes from the original index, so the spacing stays true.
            if (double.IsNaN(y) || double.IsInfinity(y))
            {
                continue;
            }
            // Example: 5 samples, width 400, left 60 give x = 60, 160, 260, 360, 460. A single
            // sample sits at the left edge.
            var x = left + (samples.Length == 1 ? 0 : i * width / (samples.Length - 1));
            // Values outside min..max are pinned to the plot edge. With min 0, max 10, value 7.5,
            // top 20 and height 200, inverted y = 20 + 0.25 × 200 = 70.
            var ratio = Math.Clamp((y - min) / range, 0, 1);
            var plotY = top + (invert ? 1 - ratio : ratio) * height;
            points.Add(new Point(x, plotY));
        }
        return points;
    }

    private void AddSamplePointMarkers(
        PointCollection points,
        IReadOnlyList<double> visibleSamples,
        OscilloscopeChannelRowViewModel channel,
        double plotWidth)
    {
        const double radius = 1.5;
        var geometry = new GeometryGroup();
        var lastVisibleX = double.NegativeInfinity;
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            // Markers are thinned: after the first one, a point less than 6 px right of the last
            // drawn marker is skipped, except for the last point.
            if (i != 0 && i != points.Count - 1 && point.X - lastVisibleX < 6)
            {
                continue;
            }

            geometry.Children.Add(new EllipseGeometry(point, radius, radius));
            // The sample is found again from the x position rather than the point index, because
            // skipped non-finite samples make the two differ. With plotWidth 400, a point 200 px
            // into the plot and 101 visible samples, the offset is 0.5 × 100 = 50.
            var visibleOffset = (int)Math.Round(Math.Clamp((point.X - PlotLeft) / Math.Max(1, plotWidth), 0, 1) * Math.Max(0, visibleSamples.Count - 1));
            var value = visibleSamples[Math.Clamp(visibleOffset, 0, visibleSamples.Count - 1)];
            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                // The hit target stores the absolute history index, clamped to the buffer, along
                // with the sample value.
                _samplePointHitTargets.Add((channel, point, Math.Clamp(_viewStartIndex + visibleOffset, 0, WaveHistoryCapacity - 1), value));
            }
            lastVisibleX = point.X;
        }

        if (geometry.Children.Count == 0)
        {
            return;
        }

        geometry.Freeze();
        // All markers of a channel share one frozen Path. It is not hit-testable, so pointer
        // lookups rely on _samplePointHitTargets.
        SeriesCanvas.Children.Add(new Path
        {
            Data = geometry,
            Fill = channel.Brush,
            Stroke = Brushes.White,
            StrokeThickness = 0.5,
            IsHitTestVisible = false
        });
    }

    private bool HasAnyValidSample() => _channelSampleCounts.Values.Any(count => count > 0);

    /// <summary>
    /// Samples are right-aligned in the buffers, so the channel with the most samples sets the
    /// first valid slot. Capacity 1000 with at most 300 samples gives 700. A count at or above
    /// capacity gives 0, and no data also gives 0.
    /// </summary>
    private int GetFirstValidSampleIndex()
    {
        var validCount = 0;
        foreach (var count in _channelSampleCounts.Values)
        {
            validCount = Math.Max(validCount, count);
        }

        return validCount > 0
            ? Math.Max(0, WaveHistoryCapacity - Math.Min(WaveHistoryCapacity, validCount))
            : 0;
    }

    private int ClampViewStartIndexToValidSamples(int startIndex, int targetCount)
    {
        // Example: capacity 1000, target 200, first valid 700 gives min(700, 800) = 700, so the
        // start is clamped to between 700 and 800.
        var viewCount = Math.Clamp(targetCount, 2, WaveHistoryCapacity);
        var firstValidIndex = Math.Min(GetFirstValidSampleIndex(), WaveHistoryCapacity - viewCount);
        var latestViewStart = WaveHistoryCapacity - viewCount;
        return Math.Clamp(
            startIndex,
            Math.Max(0, firstValidIndex),
            Math.Max(0, latestViewStart));
    }

    private void ResetViewAndXCursorsToValidSampleRange()
    {
        var maxValidCount = _channelSampleCounts.Values.DefaultIfEmpty(0).Max();
        // The view covers every valid sample, at least 2 and at most the capacity, and ends at the
        // newest slot.
        var validCount = Math.Min(WaveHistoryCapacity, Math.Max(2, maxValidCount));
        SetViewRangeByStartIndex(WaveHistoryCapacity - validCount, validCount);
        ResetXCursorsToVisibleEdges();
    }

    private void RestoreLoadedCurveTimeAxis(int originalSampleCount, int displaySampleCount)
    {
        var sampleIntervalSeconds = GetSampleIntervalSeconds();
        var safeOriginalCount = Math.Max(1, originalSampleCount);
        var safeDisplayCount = Math.Max(1, displaySampleCount);
        // The total duration follows the original sample count: 10001 samples at 0.001 s give 10
        // s.
        _elapsedSeconds = Math.Max(0, (safeOriginalCount - 1) * sampleIntervalSeconds);
        // The override spreads that duration over the displayed samples, so 1001 displayed samples
        // are 0.01 s apart; with one displayed sample there is no override.
        _timeAxisIntervalOverrideSeconds = safeDisplayCount <= 1
            ? null
            : _elapsedSeconds / (safeDisplayCount - 1);
        _useFullHistoryForVisibleWindow = false;
    }

    private void RestoreLatestDisplayBuffersFromFullHistory()
    {
        if (DataContext is not OscillogramConfigViewModel vm)
        {
            return;
        }

        foreach (var channel in vm.Channels)
        {
            var buffer = GetOrCreateChannelBuffer(channel.ChannelKey);
            // Every slot is reset to NaN first, so slots before the copied data read as empty.
            Array.Fill(buffer, double.NaN);
            if (!_channelFullSamples.TryGetValue(channel.ChannelKey, out var samples) || samples.Count == 0)
            {
                _channelSampleCounts[channel.ChannelKey] = 0;
                continue;
            }

            // The newest samples are copied right-aligned. With capacity 1000, 2500 history
            // samples copy entries 1500–2499 into slots 0–999, while 300 samples fill slots
            // 700–999.
            var copyCount = Math.Min(WaveHistoryCapacity, samples.Count);
            var sourceStart = samples.Count - copyCount;
            var destinationStart = buffer.Length - copyCount;
            for (var offset = 0; offset < copyCount; offset++)
            {
                buffer[destinationStart + offset] = samples[sourceStart + offset];
            }
            _channelSampleCounts[channel.ChannelKey] = copyCount;
        }
    }

    private double[] GetVisibleSamples(double[] samples)
    {
        // Start and end are clamped to the buffer, and end is kept at least one past start, so the
        // copy holds two or more samples and includes both ends.
        var start = Math.Clamp(_viewStartIndex, 0, samples.Length - 1);
        var end = Math.Clamp(_viewEndIndex, start + 1, samples.Length - 1);
        var count = end - start + 1;
        var visible = new double[count];
        Array.Copy(samples, start, visible, 0, count);
        return visible;
    }
}
