/*
 * Handles mouse and slider interaction for the waveform plot. The visible part of the plot is a
 * window [_viewStartIndex, _viewEndIndex] over a history of WaveHistoryCapacity sample slots. A
 * wheel turn zooms around the pointer. A left-button drag does one of three things, tested in this
 * order: move a measurement cursor, draw a box-selection zoom, or pan the view; releasing the
 * button finishes whichever one is active. Most view changes go through SetViewRangeByCount or
 * SetViewRangeByStartIndex, which clamp the window, recompute _timeWindowSeconds and reposition
 * the X cursors. The time slider and the view range update each other, and _isUpdatingTimeSlider
 * stops that from looping.
 */
using System.Windows;
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Inverter.Core;
using Inverter.UI.Base;
using Inverter.UI.ViewModel;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.OscillogramConfig
{
    public partial class OscillogramConfig
    {
        /// <summary>
        /// Tunnelling wheel event on the plot host; it shares one path with the canvas wheel
        /// handler, so zooming behaves the same whichever element raises it.
        /// </summary>
        private void PlotHost_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            HandleWaveMouseWheel(e);
        }

        private void WaveCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            HandleWaveMouseWheel(e);
        }

        /// <summary>
        /// Ends any drag or selection before the menu appears, so the canvas is not left
        /// mid-gesture. The menu then enables its items from the current state.
        /// </summary>
        private void PlotHost_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            CancelZoomSelection();

            // _hasPreviousSelectionZoom is set only by a box-selection zoom that succeeded, so
            // before the first one there is nothing to restore.
            RestorePreviousSelectionZoomMenuItem.IsEnabled = _hasPreviousSelectionZoom;

            ShowFullCurveMenuItem.IsEnabled = !_isSampling && !_isStoppingSampling && HasAnyValidSample();
        }

        /// <summary>
        /// Copies back the snapshot taken by SavePreviousSelectionZoomRange, then redraws. The
        /// snapshot is not cleared, so clicking again restores the same range again.
        /// </summary>
        private void RestorePreviousSelectionZoomContextMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasPreviousSelectionZoom)
            {
                StatusTextSafe("当前没有可还原的框选范围。");
                return;
            }

            _viewStartIndex = _previousSelectionViewStartIndex;
            _viewEndIndex = _previousSelectionViewEndIndex;
            _yMin = _previousSelectionYMin;
            _yMax = _previousSelectionYMax;
            _rightYMin = _previousSelectionRightYMin;
            _rightYMax = _previousSelectionRightYMax;
            // Runs after the legacy single-axis fields are assigned. It then writes every saved
            // per-axis range and syncs those legacy fields from each axis.
            RestorePreviousSelectionYAxisRanges();
            _timeWindowSeconds = _previousSelectionTimeWindowSeconds;
            _isYAxisAutoRange = _previousSelectionYAxisAutoRange;
            RedrawGridAndAxes();
            RedrawWaveLines();
            RefreshDisplayState();
            StatusTextSafe("已还原到上一次框选前的视图范围。");
        }

        /// <summary>
        /// Resets all three drag modes (cursor, box selection and pan) and clears the selection
        /// overlay and readout. Mouse capture is released here only in the selecting branch.
        /// </summary>
        private void CancelZoomSelection()
        {
            _draggingCursor = PlotCursorDragTarget.None;

            if (_isSelectingZoom)
            {
                _isSelectingZoom = false;
                WaveCanvas.ReleaseMouseCapture();
            }

            ZoomSelectionRectangle.Visibility = Visibility.Collapsed;
            _isPanningPlot = false;
            WaveCanvas.Cursor = null;
            SelectionPositionText.Text = "框选: --";
        }

        /// <summary>
        /// Uses the clamped coordinate, so a wheel turn over the margins still zooms around the
        /// nearest plot edge. It returns unhandled only when the plot area is 1 px or smaller in
        /// either direction.
        /// </summary>
        private void HandleWaveMouseWheel(MouseWheelEventArgs e)
        {
            Point position = e.GetPosition(WaveCanvas);

            if (!TryGetClampedPlotCoordinate(position, out double localX, out double localY))
            {
                return;
            }

            // A wheel zoom also rescales the Y axes (see ZoomPlotAt), so automatic Y ranging is
            // switched off to keep it from undoing the zoom.
            _isYAxisAutoRange = false;

            // A positive Delta selects ManualZoomInScaleFactor and any other value selects
            // ManualZoomOutScaleFactor; ZoomPlotAt multiplies the visible sample count by it.
            double scaleFactor = e.Delta > 0 ? ManualZoomInScaleFactor : ManualZoomOutScaleFactor;

            bool isSamplingVisible = _isSampling || _isStoppingSampling;
            // While sampling, auto-follow stays on and the window is re-anchored to the newest
            // slot. The zoom therefore changes only the width of the live view, not its position.
            _isXAxisAutoFollow = isSamplingVisible;

            ZoomPlotAt(localX, localY, scaleFactor);

            if (isSamplingVisible)
            {
                SetLatestViewWindowSeconds(_timeWindowSeconds);
            }

            RefreshDisplayState();
            UpdateMouseGuides(position);
            e.Handled = true;
        }

        /// <summary>
        /// Priority on press: a cursor or cursor label under the pointer wins, then box selection
        /// when that mode is on, and otherwise panning. Presses outside the plot rectangle are
        /// ignored.
        /// </summary>
        private void WaveCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(WaveCanvas);

            if (!TryGetPlotCoordinate(position, out _, out _))
            {
                return;
            }

            _draggingCursor = HitTestCursor(position);

            if (_draggingCursor != PlotCursorDragTarget.None)
            {
                BeginCursorDrag(_draggingCursor, position);
                e.Handled = true;
                return;
            }

            if (_isBoxSelectionMode)
            {
                _isSelectingZoom = true;
                _selectionStartPoint = position;
                WaveCanvas.CaptureMouse();
                UpdateSelectionRectangle(position);
                UpdateMouseGuides(position);
                e.Handled = true;
                return;
            }

            // The pan start point, indices and Y ranges are stored so that ApplyPlotPan computes
            // each move from the start of the drag rather than adding up per-move steps, which
            // would also add up rounding.
            _isPanningPlot = true;
            _panStartPoint = position;
            _panStartViewStartIndex = _viewStartIndex;
            _panStartViewEndIndex = _viewEndIndex;
            StorePanStartYAxisRanges();
            WaveCanvas.CaptureMouse();
            WaveCanvas.Cursor = Cursors.SizeAll;
            UpdateMouseGuides(position);
            e.Handled = true;
        }

        private void WaveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(WaveCanvas);

            UpdateMouseGuides(position);

            // Hover feedback only: a horizontal resize arrow over the Left/Right cursors, a
            // vertical resize arrow over Top/Bottom, and the default cursor elsewhere.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                PlotCursorDragTarget hoverTarget = HitTestCursor(position);
                WaveCanvas.Cursor = hoverTarget == PlotCursorDragTarget.None
                    ? null
                    : IsVerticalCursor(hoverTarget) ? Cursors.SizeWE : Cursors.SizeNS;
            }

            if (_draggingCursor != PlotCursorDragTarget.None)
            {
                MoveDraggingCursor(position);
                RefreshDisplayState();
                // Guides are refreshed again after RefreshDisplayState so they reflect the
                // cursor's new position.
                UpdateMouseGuides(position);
                return;
            }

            if (_isPanningPlot)
            {
                ApplyPlotPan(position);
                RefreshDisplayState();
                return;
            }

            // With no gesture active, a plain move only updates the guides and hover cursor above.
            if (!_isSelectingZoom)
            {
                return;
            }

            UpdateSelectionRectangle(position);
            UpdateSelectionMetrics(position);
        }

        /// <summary>
        /// Each active gesture is finished in the same priority order as in MouseLeftButtonDown. A
        /// press that barely moved is treated as a click that places the nearest cursor.
        /// </summary>
        private void WaveCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(WaveCanvas);

            if (_draggingCursor != PlotCursorDragTarget.None)
            {
                MoveDraggingCursor(position);
                _draggingCursor = PlotCursorDragTarget.None;
                WaveCanvas.ReleaseMouseCapture();
                WaveCanvas.Cursor = null;
                RefreshDisplayState();
                UpdateMouseGuides(position);
                e.Handled = true;
                return;
            }

            if (_isPanningPlot)
            {
                double dragDistance = (position - _panStartPoint).Length;
                _isPanningPlot = false;
                WaveCanvas.ReleaseMouseCapture();
                WaveCanvas.Cursor = null;

                // The 4 px limit matches the dead zone in ApplyPlotPan, so a click that did not
                // shift the view can set a cursor instead.
                if (dragDistance <= 4.0 && TryMapCanvasXToSampleIndex(position.X, out int clickedIndex))
                {
                    SetNearestCursor(clickedIndex);
                }

                RefreshDisplayState();
                e.Handled = true;
                return;
            }

            if (!_isSelectingZoom)
            {
                return;
            }

            _isSelectingZoom = false;
            WaveCanvas.ReleaseMouseCapture();

            // A selection rejected by TryApplySelectionZoom (too small, or ending outside the
            // plot) falls back to a click at the release point.
            if (TryApplySelectionZoom(position))
            {
                RefreshDisplayState();
            }
            else if (TryMapCanvasXToSampleIndex(position.X, out int clickedIndex))
            {
                SetNearestCursor(clickedIndex);
                RefreshDisplayState();
            }

            ZoomSelectionRectangle.Visibility = Visibility.Collapsed;
            SelectionPositionText.Text = "框选: --";
            e.Handled = true;
        }

        private void WaveCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // While a gesture holds the mouse, the guides and readouts are left alone so they stay
            // visible when the pointer leaves the canvas.
            if (_isSelectingZoom || _isPanningPlot || _draggingCursor != PlotCursorDragTarget.None)
            {
                return;
            }

            MouseVerticalGuide.Visibility = Visibility.Collapsed;
            MouseHorizontalGuide.Visibility = Visibility.Collapsed;
            HideSamplePointHover();
            MousePositionText.Text = "鼠标: --";
            SelectionPositionText.Text = "框选: --";
        }

        /// <summary>
        /// Pans both axes from the stored drag start. A pointer outside the plot rectangle leaves
        /// the last pan position in place.
        /// </summary>
        private void ApplyPlotPan(Point currentPoint)
        {
            if (!TryGetPlotCoordinate(currentPoint, out _, out _))
            {
                return;
            }

            double plotWidth = Math.Max(1.0, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            double plotHeight = Math.Max(1.0, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
            // The count comes from the indices at drag start, so the window width stays fixed
            // during the whole pan.
            int visibleCount = Math.Max(2, _panStartViewEndIndex - _panStartViewStartIndex + 1);
            double deltaX = currentPoint.X - _panStartPoint.X;
            double deltaY = currentPoint.Y - _panStartPoint.Y;

            // A dead zone of 4 px: smaller movements keep the view and auto modes unchanged, so a
            // click does not stop X auto-follow.
            if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) <= 4.0)
            {
                return;
            }

            _isXAxisAutoFollow = false;
            _isYAxisAutoRange = false;
            // Converts a horizontal drag in pixels into a whole number of samples. The plot width
            // spans visibleCount-1 sample steps. For example, with an 800 px plot, 201 visible
            // samples and a 40 px drag to the right, the shift is round(-40*200/800)
            // = -10 samples. Dragging right therefore moves the view toward earlier samples.
            int sampleShift = (int)Math.Round((-deltaX * (visibleCount - 1)) / plotWidth);
            SetViewRangeByStartIndex(_panStartViewStartIndex + sampleShift, visibleCount);
            UpdateTimeSliderFromViewRange();

            // The vertical drag is passed as a share of plotHeight, so the Y offset scales with
            // each axis's value range rather than in pixels.
            OffsetVisibleYAxes(deltaY, plotHeight);
        }

        /// <summary>
        /// Rescales the visible count and keeps the sample under the pointer at the same horizontal
        /// position. Example: view 0..999, pointer at 25% of the width, factor 0.5: focusIndex =
        /// round(999*0.25) = 250 and the target is 500, so the new view is 125..624 with 250 still
        /// at 25%.
        /// </summary>
        private void ZoomPlotAt(double localX, double localY, double scaleFactor)
        {
            int currentVisibleCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            // The lower bound is at least 8 samples and at least one second of samples plus one.
            // With a 1 ms interval that is round(1/0.001)+1 = 1001; with 0.1 s it is 11.
            int minVisibleCount = Math.Max(8, (int)Math.Round(1.0 / GetSampleIntervalSeconds()) + 1);
            int targetCount = Math.Clamp((int)Math.Round(currentVisibleCount * scaleFactor), minVisibleCount, WaveHistoryCapacity);
            double focusRatio = localX / Math.Max(1.0, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            int focusIndex = _viewStartIndex + (int)Math.Round((_viewEndIndex - _viewStartIndex) * focusRatio);

            SetViewRangeByCount(focusIndex, targetCount, focusRatio);

            ScaleYAxisForMouseWheel(scaleFactor);
            UpdateTimeSliderFromViewRange();
        }

        /// <summary>
        /// Sets the visible window to a duration, keeping the current end index (focus ratio 1.0).
        /// For example, 2 s at a 1 ms interval requests round(2/0.001)+1 = 2001 samples.
        /// </summary>
        private void SetViewWindowSeconds(double seconds)
        {
            seconds = Math.Clamp(seconds, MinimumTimeWindowSeconds, MaximumTimeWindowSeconds);
            double sampleIntervalSeconds = GetSampleIntervalSeconds();
            long requestedSamples = (long)Math.Round(seconds / sampleIntervalSeconds) + 1;

            // When more samples are requested than the history holds, the whole buffer is shown
            // and each point is relabelled on the time axis. For example, 10 s over 5001 slots
            // gives 10/5000 = 0.002 s per point. This branch sets _timeWindowSeconds directly
            // instead of deriving it from the indices.
            if (requestedSamples > WaveHistoryCapacity)
            {
                _viewStartIndex = 0;
                _viewEndIndex = WaveHistoryCapacity - 1;
                _timeAxisIntervalOverrideSeconds = seconds / (WaveHistoryCapacity - 1);
                _useFullHistoryForVisibleWindow = true;
                _timeWindowSeconds = seconds;
                KeepXCursorsVisibleAfterViewChange();
                return;
            }
            else if (_timeAxisIntervalOverrideSeconds.HasValue)
            {
                RestoreLatestDisplayBuffersFromFullHistory();
                _timeAxisIntervalOverrideSeconds = null;
                _useFullHistoryForVisibleWindow = false;
            }

            int targetCount = Math.Clamp((int)requestedSamples, 2, WaveHistoryCapacity);
            SetViewRangeByCount(_viewEndIndex, targetCount, 1.0);
        }

        /// <summary>
        /// Puts the end of the view on the newest slot first, so the requested window shows the
        /// most recent samples.
        /// </summary>
        private void SetLatestViewWindowSeconds(double seconds)
        {
            _viewEndIndex = WaveHistoryCapacity - 1;
            SetViewWindowSeconds(seconds);
        }

        private void ApplyLatestAutoFollowViewWindow()
        {
            SetLatestViewWindowSeconds(_timeWindowSeconds);
        }

        /// <summary>
        /// Moves the window while keeping its width. The end is derived from the start after
        /// ClampViewStartIndexToValidSamples, so a start pushed back toward valid data still yields
        /// the full count.
        /// </summary>
        private void SetViewRangeByStartIndex(int startIndex, int targetCount)
        {
            int clampedTargetCount = Math.Clamp(targetCount, 2, WaveHistoryCapacity);
            int clampedStartIndex = ClampViewStartIndexToValidSamples(startIndex, clampedTargetCount);

            _viewStartIndex = clampedStartIndex;
            _viewEndIndex = clampedStartIndex + clampedTargetCount - 1;
            _timeWindowSeconds = GetVisibleDurationSeconds();
            KeepXCursorsVisibleAfterViewChange();
        }

        /// <summary>
        /// Places focusIndex at focusRatio inside a window of the target count, then shifts the
        /// window, without shrinking it, to fit in [0, WaveHistoryCapacity-1]. Example: focusIndex
        /// 10, count 100, ratio 0.5: start = 10 - round(49.5) = 10 - 50 = -40, end 59, which shifts
        /// to 0..99.
        /// </summary>
        private void SetViewRangeByCount(int focusIndex, int targetCount, double focusRatio)
        {
            int clampedTargetCount = Math.Clamp(targetCount, 2, WaveHistoryCapacity);
            int startIndex = focusIndex - (int)Math.Round((clampedTargetCount - 1) * focusRatio);
            int endIndex = startIndex + clampedTargetCount - 1;

            if (startIndex < 0)
            {
                endIndex -= startIndex;
                startIndex = 0;
            }

            if (endIndex >= WaveHistoryCapacity)
            {
                startIndex -= endIndex - (WaveHistoryCapacity - 1);
                endIndex = WaveHistoryCapacity - 1;
            }

            // The valid-sample clamp comes last. The end is recomputed from it, and the Max keeps
            // at least two indices in view.
            _viewStartIndex = ClampViewStartIndexToValidSamples(startIndex, clampedTargetCount);
            endIndex = _viewStartIndex + clampedTargetCount - 1;
            _viewEndIndex = Math.Max(_viewStartIndex + 1, endIndex);
            _timeWindowSeconds = GetVisibleDurationSeconds();
            KeepXCursorsVisibleAfterViewChange();
        }

        /// <summary>
        /// Maps the slider position to a start index between the first valid sample and the last
        /// start at which the window still fits. It does nothing while the slider is being set in
        /// code or before the control is loaded.
        /// </summary>
        private void TimeSlider_ValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingTimeSlider || !IsLoaded)
            {
                return;
            }

            // During sampling the view is driven by auto-follow, so a user move of the slider is
            // undone by snapping the slider back to the current view.
            if (_isSampling || _isStoppingSampling)
            {
                UpdateTimeSliderFromViewRange();
                return;
            }

            int targetCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            int firstValidSampleIndex = GetFirstValidSampleIndex();
            int maxStartIndex = WaveHistoryCapacity - targetCount;

            // When the window cannot move (the valid data is no wider than the window), the view
            // is pinned to the newest samples whatever the slider says.
            if (maxStartIndex <= firstValidSampleIndex)
            {
                SetViewRangeByStartIndex(maxStartIndex, targetCount);
                RefreshDisplayState();
                return;
            }

            // Dragging the slider to its maximum (within 0.0001) turns X auto-follow back on; any
            // other position turns it off.
            _isXAxisAutoFollow =
                e.NewValue >= TimeSlider.Maximum - 0.0001;

            double ratio =
                Math.Clamp(
                    e.NewValue / Math.Max(1.0, TimeSlider.Maximum),
                    0.0,
                    1.0);
            // Example: first valid 1000, capacity 5000, count 1000 gives maxStartIndex 4000; the
            // slider at half its maximum gives start 1000 + round(3000*0.5) = 2500.
            int startIndex = firstValidSampleIndex + (int)Math.Round((maxStartIndex - firstValidSampleIndex) * ratio);

            SetViewRangeByStartIndex(startIndex, targetCount);
            RefreshDisplayState();
        }

        /// <summary>
        /// The inverse of TimeSlider_ValueChanged. Here maxStartIndex already has
        /// firstValidSampleIndex subtracted, so both directions use the same scale: with the
        /// numbers above, start 2500 maps to (2500-1000)*Maximum/3000, which is half of Maximum.
        /// When the window cannot move, the slider sits at its maximum.
        /// </summary>
        private void UpdateTimeSliderFromViewRange()
        {
            if (TimeSlider == null)
            {
                return;
            }

            int visibleSpan = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            int firstValidSampleIndex = GetFirstValidSampleIndex();
            int maxStartIndex = WaveHistoryCapacity - visibleSpan - firstValidSampleIndex;
            double sliderValue = maxStartIndex <= 0
                ? TimeSlider.Maximum
                : Math.Clamp(
                    (_viewStartIndex - firstValidSampleIndex) * TimeSlider.Maximum / maxStartIndex,
                    TimeSlider.Minimum,
                    TimeSlider.Maximum);

            // The flag makes TimeSlider_ValueChanged ignore the change this assignment raises; the
            // finally block clears it even if setting the value throws.
            _isUpdatingTimeSlider = true;

            try
            {
                TimeSlider.Value = sliderValue;
            }
            finally
            {
                _isUpdatingTimeSlider = false;
            }

            UpdateTimeSliderAvailability();
        }

        /// <summary>
        /// Called after each SetViewRangeBy* change and after the full-history branch of
        /// SetViewWindowSeconds, so the X cursors can be re-placed from their stored times.
        /// </summary>
        private void KeepXCursorsVisibleAfterViewChange()
        {
            RestoreXCursorsFromSeconds();
        }

        /// <summary>
        /// Leaves the view alone when both indices are visible. Otherwise it centres the window on
        /// their midpoint with the same width. The window never grows, so indices further apart
        /// than its width can still end up partly outside.
        /// </summary>
        private void EnsureIndicesVisible(int firstIndex, int secondIndex)
        {
            int minIndex = Math.Min(firstIndex, secondIndex);
            int maxIndex = Math.Max(firstIndex, secondIndex);

            if (minIndex >= _viewStartIndex && maxIndex <= _viewEndIndex)
            {
                return;
            }

            int visibleCount = _viewEndIndex - _viewStartIndex + 1;
            int focusIndex = (minIndex + maxIndex) / 2;
            SetViewRangeByCount(focusIndex, visibleCount, 0.5);
        }

        /// <summary>
        /// Draws crosshair lines across the whole plot rectangle at the pointer and shows its time
        /// and value. Everything is hidden when the pointer is outside the plot rectangle.
        /// </summary>
        private void UpdateMouseGuides(Point position)
        {
            if (!TryGetPlotCoordinate(position, out double localX, out double localY))
            {
                MouseVerticalGuide.Visibility = Visibility.Collapsed;
                MouseHorizontalGuide.Visibility = Visibility.Collapsed;
                MousePositionText.Text = "鼠标: --";
                HideSamplePointHover();
                return;
            }

            double plotWidth = Math.Max(1.0, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            double plotHeight = Math.Max(1.0, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
            double canvasX = PlotLeft + localX;
            double canvasY = PlotTop + localY;

            MouseVerticalGuide.Visibility = Visibility.Visible;
            MouseVerticalGuide.X1 = canvasX;
            MouseVerticalGuide.X2 = canvasX;
            MouseVerticalGuide.Y1 = PlotTop;
            MouseVerticalGuide.Y2 = PlotTop + plotHeight;

            MouseHorizontalGuide.Visibility = Visibility.Visible;
            MouseHorizontalGuide.X1 = PlotLeft;
            MouseHorizontalGuide.X2 = PlotLeft + plotWidth;
            MouseHorizontalGuide.Y1 = canvasY;
            MouseHorizontalGuide.Y2 = canvasY;

            double xSeconds = GetXAxisValueAtPlotLocalX(localX);
            double yValue = MapCanvasYToValue(position.Y);
            MousePositionText.Text = $"鼠标: X={xSeconds:F3}s  Y={yValue:F2}";
            UpdateSamplePointHover(position);
        }

        private void UpdateSamplePointHover(Point mousePosition)
        {
            // The hover marker needs point display switched on and a filled _samplePointHitTargets
            // list; otherwise it is hidden.
            if (!_showSamplePoints || _samplePointHitTargets.Count == 0)
            {
                HideSamplePointHover();
                return;
            }

            (OscilloscopeChannelRowViewModel Row, Point Point, int Index, double Value)? nearest = null;
            // Only points within 10 px (100 squared) qualify. The strict comparison keeps the
            // first point found when two are equally close.
            double nearestDistanceSquared = 100.0;

            foreach ((OscilloscopeChannelRowViewModel row, Point point, int index, double value) in _samplePointHitTargets)
            {
                double dx = point.X - mousePosition.X;
                double dy = point.Y - mousePosition.Y;
                double distanceSquared = dx * dx + dy * dy;

                if (distanceSquared >= nearestDistanceSquared)
                {
                    continue;
                }

                nearestDistanceSquared = distanceSquared;
                nearest = (row, point, index, value);
            }

            if (!nearest.HasValue)
            {
                HideSamplePointHover();
                return;
            }

            (OscilloscopeChannelRowViewModel nearestRow, Point nearestPoint, int pointIndex, double pointValue) = nearest.Value;

            // TrimEnd removes the trailing space left when the channel has no unit.
            SamplePointHoverText.Text = $"{nearestRow.ChannelName}\nX={GetTimeAtSampleIndex(pointIndex):F3}s  Y={pointValue:F3} {nearestRow.Unit}".TrimEnd();
            SamplePointHoverMarker.Visibility = Visibility.Visible;
            Canvas.SetLeft(SamplePointHoverMarker, nearestPoint.X - (SamplePointHoverMarker.Width / 2.0));
            Canvas.SetTop(SamplePointHoverMarker, nearestPoint.Y - (SamplePointHoverMarker.Height / 2.0));

            SamplePointHoverTip.Visibility = Visibility.Visible;
            // Measure runs before DesiredSize is read, because the tip has only just become
            // visible and may not have been laid out yet.
            SamplePointHoverTip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // The tip goes 10 px right of the point, pulled left so it stays 4 px inside the
            // canvas's right edge. It sits 10 px above the point but never closer than 4 px to the
            // top.
            double tipLeft = Math.Min(nearestPoint.X + 10, Math.Max(0, WaveCanvas.ActualWidth - SamplePointHoverTip.DesiredSize.Width - 4));
            double tipTop = Math.Max(4, nearestPoint.Y - SamplePointHoverTip.DesiredSize.Height - 10);
            Canvas.SetLeft(SamplePointHoverTip, tipLeft);
            Canvas.SetTop(SamplePointHoverTip, tipTop);
        }

        private void HideSamplePointHover()
        {
            SamplePointHoverMarker.Visibility = Visibility.Collapsed;
            SamplePointHoverTip.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Linear interpolation across the visible time span, clamped to its ends. Example: start 2
        /// s, duration 0.5 s, localX 200 of an 800 px plot gives 2 + 0.25*0.5 = 2.125 s.
        /// </summary>
        private double GetXAxisValueAtPlotLocalX(double localX)
        {
            double plotWidth = Math.Max(1.0, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            double ratio = Math.Clamp(localX / plotWidth, 0.0, 1.0);
            return GetVisibleStartTimeSeconds() + ratio * GetVisibleDurationSeconds();
        }

        /// <summary>
        /// Both corners must lie inside the plot, so dragging past an edge hides the rectangle
        /// until the pointer comes back.
        /// </summary>
        private void UpdateSelectionRectangle(Point currentPoint)
        {
            if (!TryGetPlotCoordinate(_selectionStartPoint, out double startLocalX, out double startLocalY) ||
                !TryGetPlotCoordinate(currentPoint, out double currentLocalX, out double currentLocalY))
            {
                ZoomSelectionRectangle.Visibility = Visibility.Collapsed;
                return;
            }

            double left = PlotLeft + Math.Min(startLocalX, currentLocalX);
            double top = PlotTop + Math.Min(startLocalY, currentLocalY);
            double width = Math.Abs(currentLocalX - startLocalX);
            double height = Math.Abs(currentLocalY - startLocalY);

            ZoomSelectionRectangle.Visibility = Visibility.Visible;
            ZoomSelectionRectangle.Width = width;
            ZoomSelectionRectangle.Height = height;
            Canvas.SetLeft(ZoomSelectionRectangle, left);
            Canvas.SetTop(ZoomSelectionRectangle, top);
        }

        /// <summary>
        /// Shows the selection's two X times, their absolute difference and the two Y values. Y
        /// comes from MapCanvasYToValue with only the canvas Y.
        /// </summary>
        private void UpdateSelectionMetrics(Point currentPoint)
        {
            if (!TryGetPlotCoordinate(_selectionStartPoint, out double startLocalX, out _) ||
                !TryGetPlotCoordinate(currentPoint, out double currentLocalX, out _))
            {
                SelectionPositionText.Text = "框选: --";
                return;
            }

            double startX = GetXAxisValueAtPlotLocalX(startLocalX);
            double endX = GetXAxisValueAtPlotLocalX(currentLocalX);
            double startY = MapCanvasYToValue(_selectionStartPoint.Y);
            double endY = MapCanvasYToValue(currentPoint.Y);
            SelectionPositionText.Text = $"框选: X1={startX:F3}s X2={endX:F3}s ΔX={Math.Abs(endX - startX):F3}s  Y1={startY:F2} Y2={endY:F2}";
        }

        /// <summary>
        /// Box selection needs at least 8 px in both width and height. The previous view is saved
        /// only after every check passes, so a rejected selection keeps the earlier restore point.
        /// </summary>
        private bool TryApplySelectionZoom(Point currentPoint)
        {
            if (!TryGetPlotCoordinate(_selectionStartPoint, out double startLocalX, out double startLocalY) ||
                !TryGetPlotCoordinate(currentPoint, out double currentLocalX, out double currentLocalY))
            {
                return false;
            }

            bool hasUsableSelection =
                Math.Abs(currentLocalX - startLocalX) >= 8.0 &&
                Math.Abs(currentLocalY - startLocalY) >= 8.0;

            if (!hasUsableSelection)
            {
                return false;
            }

            // Both edges are mapped to sample indices against the current view before
            // _viewStartIndex and _viewEndIndex are overwritten.
            if (!TryMapCanvasXToSampleIndex(_selectionStartPoint.X, out int selectionStartIndex) ||
                !TryMapCanvasXToSampleIndex(currentPoint.X, out int selectionEndIndex))
            {
                return false;
            }

            SavePreviousSelectionZoomRange();
            _isXAxisAutoFollow = false;
            _viewStartIndex = Math.Min(selectionStartIndex, selectionEndIndex);
            _viewEndIndex = Math.Max(selectionStartIndex, selectionEndIndex);

            // Each active Y axis gets its own range from the same two canvas Y values, mapped in
            // that axis's scale. Min/Max makes the drag direction irrelevant.
            foreach (YAxisDescriptor descriptor in GetActiveYAxisDescriptors())
            {
                double selectionStartValue = MapCanvasYToValue(_selectionStartPoint.Y, descriptor.Key);
                double selectionEndValue = MapCanvasYToValue(currentPoint.Y, descriptor.Key);
                SetYAxisRange(descriptor.Key, Math.Min(selectionStartValue, selectionEndValue), Math.Max(selectionStartValue, selectionEndValue));
            }

            _isYAxisAutoRange = false;
            _timeWindowSeconds = GetVisibleDurationSeconds();
            return true;
        }

        /// <summary>
        /// Snapshots both the legacy single-axis fields and the range of every descriptor, not just
        /// the active ones. The dictionary is cleared first so that no axis from an older snapshot
        /// survives.
        /// </summary>
        private void SavePreviousSelectionZoomRange()
        {
            _previousSelectionViewStartIndex = _viewStartIndex;
            _previousSelectionViewEndIndex = _viewEndIndex;
            _previousSelectionYMin = _yMin;
            _previousSelectionYMax = _yMax;
            _previousSelectionRightYMin = _rightYMin;
            _previousSelectionRightYMax = _rightYMax;
            _previousSelectionTimeWindowSeconds = _timeWindowSeconds;
            _previousSelectionYAxisAutoRange = _isYAxisAutoRange;
            _previousSelectionYAxisRanges.Clear();

            foreach (YAxisDescriptor descriptor in YAxisDescriptors)
            {
                _previousSelectionYAxisRanges[descriptor.Key] = GetYAxisRange(descriptor.Key);
            }

            _hasPreviousSelectionZoom = true;
        }

        /// <summary>
        /// Only axes with a saved entry are restored; any other axis keeps its current range.
        /// </summary>
        private void RestorePreviousSelectionYAxisRanges()
        {
            foreach (YAxisDescriptor descriptor in YAxisDescriptors)
            {
                if (_previousSelectionYAxisRanges.TryGetValue(descriptor.Key, out YAxisRange range))
                {
                    _yAxisRanges[descriptor.Key] = range;
                    SyncLegacyYAxisFields(descriptor.Key, range.Minimum, range.Maximum);
                }
            }
        }

        /// <summary>
        /// Pins the point to the plot edges instead of rejecting it. It fails only when the plot
        /// area is 1 px or smaller in either direction.
        /// </summary>
        private bool TryGetClampedPlotCoordinate(Point point, out double localX, out double localY)
        {
            double plotWidth = WaveCanvas.ActualWidth - PlotLeft - PlotRight;
            double plotHeight = WaveCanvas.ActualHeight - PlotTop - PlotBottom;

            if (plotWidth <= 1.0 || plotHeight <= 1.0)
            {
                localX = 0.0;
                localY = 0.0;
                return false;
            }

            localX = Math.Clamp(point.X - PlotLeft, 0.0, plotWidth);
            localY = Math.Clamp(point.Y - PlotTop, 0.0, plotHeight);
            return true;
        }

        /// <summary>
        /// Strict variant: it succeeds only for points inside the plot rectangle, edges included,
        /// and never clamps. localX and localY are filled even on failure.
        /// </summary>
        private bool TryGetPlotCoordinate(Point point, out double localX, out double localY)
        {
            localX = point.X - PlotLeft;
            localY = point.Y - PlotTop;

            double plotWidth = WaveCanvas.ActualWidth - PlotLeft - PlotRight;
            double plotHeight = WaveCanvas.ActualHeight - PlotTop - PlotBottom;
            return localX >= 0.0 && localX <= plotWidth && localY >= 0.0 && localY <= plotHeight;
        }

        /// <summary>
        /// Maps canvas X to the nearest visible sample. Example: view 100..300, plot 800 px wide,
        /// localX 400: 100 + round(200*0.5) = 200. A point outside the plot fails, except while a
        /// Left/Right cursor is dragged, when it is clamped to the edge so the cursor stops at the
        /// border.
        /// </summary>
        private bool TryMapCanvasXToSampleIndex(double canvasX, out int sampleIndex)
        {
            sampleIndex = _viewStartIndex;
            double plotWidth = Math.Max(1.0, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            double localX = canvasX - PlotLeft;
            bool allowOutsideForCursorDrag = _draggingCursor is PlotCursorDragTarget.Left or PlotCursorDragTarget.Right;

            if ((localX < 0.0 || localX > plotWidth) && !allowOutsideForCursorDrag)
            {
                return false;
            }

            double ratio = Math.Clamp(localX / plotWidth, 0.0, 1.0);
            sampleIndex = _viewStartIndex + (int)Math.Round((_viewEndIndex - _viewStartIndex) * ratio);
            sampleIndex = Math.Clamp(sampleIndex, _viewStartIndex, _viewEndIndex);
            return true;
        }

        private static bool IsVerticalCursor(PlotCursorDragTarget target)
        {
            return target is PlotCursorDragTarget.Left or PlotCursorDragTarget.Right;
        }

        /// <summary>
        /// The inverse of TryMapCanvasXToSampleIndex, clamped to the visible span. With view
        /// 100..300 on 800 px, index 200 maps to PlotLeft + 100*800/200 = PlotLeft + 400.
        /// </summary>
        private double GetCursorCanvasX(int cursorIndex)
        {
            double plotWidth = Math.Max(1.0, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
            int visibleSpan = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            int clampedIndex = Math.Clamp(cursorIndex - _viewStartIndex, 0, visibleSpan - 1);
            return PlotLeft + clampedIndex * plotWidth / Math.Max(1, visibleSpan - 1);
        }

        /// <summary>
        /// Returns the cursor to drag at a point: labels first, then the nearest cursor line within
        /// 10 px. Vertical cursors outside the view count as infinitely far away. Ties go to Left,
        /// then Right, then Top over Bottom.
        /// </summary>
        private PlotCursorDragTarget HitTestCursor(Point position)
        {
            if (!_showCursors)
            {
                return PlotCursorDragTarget.None;
            }

            PlotCursorDragTarget labelTarget = HitTestCursorLabel(position);
            if (labelTarget != PlotCursorDragTarget.None)
            {
                return labelTarget;
            }

            double leftDistance = _leftCursorIndex >= _viewStartIndex && _leftCursorIndex <= _viewEndIndex
                ? Math.Abs(position.X - GetCursorCanvasX(_leftCursorIndex))
                : double.PositiveInfinity;
            double rightDistance = _rightCursorIndex >= _viewStartIndex && _rightCursorIndex <= _viewEndIndex
                ? Math.Abs(position.X - GetCursorCanvasX(_rightCursorIndex))
                : double.PositiveInfinity;
            double topDistance = Math.Abs(position.Y - MapYCursorRatioToCanvasY(_topCursorRatio));
            double bottomDistance = Math.Abs(position.Y - MapYCursorRatioToCanvasY(_bottomCursorRatio));
            double nearestDistance = Math.Min(Math.Min(leftDistance, rightDistance), Math.Min(topDistance, bottomDistance));

            if (nearestDistance > 10.0)
            {
                return PlotCursorDragTarget.None;
            }

            if (nearestDistance == leftDistance)
            {
                return PlotCursorDragTarget.Left;
            }

            if (nearestDistance == rightDistance)
            {
                return PlotCursorDragTarget.Right;
            }

            return topDistance <= bottomDistance ? PlotCursorDragTarget.Top : PlotCursorDragTarget.Bottom;
        }

        /// <summary>
        /// Labels are tested in a fixed order, so where labels overlap, Left beats Right, Right
        /// beats Top, and Top beats Bottom.
        /// </summary>
        private PlotCursorDragTarget HitTestCursorLabel(Point position)
        {
            if (IsPointInElement(position, LeftCursorLabel))
            {
                return PlotCursorDragTarget.Left;
            }

            if (IsPointInElement(position, RightCursorLabel))
            {
                return PlotCursorDragTarget.Right;
            }

            if (IsPointInElement(position, TopCursorLabel))
            {
                return PlotCursorDragTarget.Top;
            }

            if (IsPointInElement(position, BottomCursorLabel))
            {
                return PlotCursorDragTarget.Bottom;
            }

            return PlotCursorDragTarget.None;
        }

        /// <summary>
        /// Hit test against an element placed on the canvas, edges included. An element that is
        /// hidden, has no size, or has no Canvas.Left/Top set (NaN) never matches.
        /// </summary>
        private static bool IsPointInElement(Point canvasPoint, FrameworkElement element)
        {
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            {
                return false;
            }

            double left = Canvas.GetLeft(element);
            double top = Canvas.GetTop(element);
            if (double.IsNaN(left) || double.IsNaN(top))
            {
                return false;
            }

            return canvasPoint.X >= left &&
                   canvasPoint.X <= left + element.ActualWidth &&
                   canvasPoint.Y >= top &&
                   canvasPoint.Y <= top + element.ActualHeight;
        }
    }
}
