using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Inverter.Core;
using Inverter.UI.Base;
using Inverter.UI.Services;
using Inverter.UI.ViewModel.OscillogramConfig;
using Inverter.Protocol;
using Inverter.Project;
using MaterialDesignThemes.Wpf;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;

namespace Inverter.UI.View.CurveAcquisition;

public partial class CurveAcquisitionConfig : BaseUserControl
{
    /// <summary>
    /// Opens the color picker as a modal dialog owned by the hosting window, seeded with the row's
    /// current color; the row is changed and the display refreshed only when the dialog returns
    /// true, so a cancel leaves the row untouched.
    /// </summary>
    private void ChannelColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not OscilloscopeChannelRowViewModel row)
        {
            return;
        }

        var dialog = new Inverter.UI.View.OscillogramConfig.OscilloscopeColorPickerDialog(row.Color)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            row.Color = dialog.SelectedColor;
            RefreshDisplayState();
        }
    }

    /// <summary>
    /// Every canvas-to-plot mapping derives from ActualWidth/ActualHeight minus the margins, so a
    /// resize invalidates both the grid and the drawn lines.
    /// </summary>
    private void WaveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RedrawGridAndAxes();
        RedrawWaveLines();
    }

    /// <summary>
    /// Both wheel handlers share one routine; it marks the event handled whenever the pointer gives
    /// a usable plot coordinate, and once the tunneling preview is handled WPF does not pass the
    /// paired bubbling MouseWheel to ordinary handlers, so one notch zooms once.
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
    /// A right-click can arrive in the middle of a drag, so every pending selection, pan or cursor
    /// drag is dropped before the menu shows. Show-full-curve is enabled only when sampling is
    /// neither running nor stopping and at least one valid sample exists.
    /// </summary>
    private void PlotHost_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        CancelZoomSelection();
        RestorePreviousSelectionZoomMenuItem.IsEnabled = _hasPreviousSelectionZoom;
        ShowFullCurveMenuItem.IsEnabled = !_isSampling && !_isStoppingSampling && HasAnyValidSample();
    }

    /// <summary>
    /// Returns the view to the snapshot taken by SavePreviousSelectionZoomRange. The snapshot flag
    /// is not cleared here, so the same range can be restored again until the next box zoom
    /// overwrites it.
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
        // Runs after the scalar copies, so any field that SyncLegacyYAxisFields writes ends up
        // with the saved per-axis value.
        RestorePreviousSelectionYAxisRanges();
        _timeWindowSeconds = _previousSelectionTimeWindowSeconds;
        _isYAxisAutoRange = _previousSelectionYAxisAutoRange;

        RedrawGridAndAxes();
        RedrawWaveLines();
        RefreshDisplayState();
        StatusTextSafe("已还原到上一次框选前的视图范围。");
    }

    /// <summary>
    /// Resets all three pointer modes at once (cursor drag, box selection, panning) and hides the
    /// selection feedback. Mouse capture is released only on the box-selection path.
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
    /// Uses the clamped mapping, so a pointer just outside the plot still zooms about the nearest
    /// edge; it gives up only when the plot area is 1 px or smaller. A positive Delta (wheel turned
    /// away from the user) picks the zoom-in factor.
    /// </summary>
    private void HandleWaveMouseWheel(MouseWheelEventArgs e)
    {
        var position = e.GetPosition(WaveCanvas);
        if (!TryGetClampedPlotCoordinate(position, out var localX, out var localY))
        {
            return;
        }

        _isYAxisAutoRange = false;
        var scaleFactor = e.Delta > 0 ? ManualZoomInScaleFactor : ManualZoomOutScaleFactor;
        // While sampling runs or is stopping, X auto-follow stays on; otherwise a wheel zoom turns
        // it off so live data does not move the zoomed view.
        var wasLiveFullCurveFollow = _isSampling || _isStoppingSampling;
        _isXAxisAutoFollow = wasLiveFullCurveFollow;
        ZoomPlotAt(localX, localY, scaleFactor);
        if (wasLiveFullCurveFollow)
        {
            // Keeps the width the zoom just produced but pins the window's right edge to the
            // newest history slot.
            SetLatestViewWindowSeconds(_timeWindowSeconds);
        }

        RefreshDisplayState();
        UpdateMouseGuides(position);
        e.Handled = true;
    }

    /// <summary>
    /// Acts only on presses inside the plot rectangle (edges inclusive). A press near a cursor wins
    /// over box selection, and box selection wins over panning.
    /// </summary>
    private void WaveCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(WaveCanvas);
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

        // The pan works from this fixed snapshot: ApplyPlotPan measures each move from the press
        // point against these start values instead of adding up per-move deltas, so rounding
        // cannot drift. Auto-follow and Y auto-range are switched off so they do not undo the
        // drag.
        _isPanningPlot = true;
        _panStartPoint = position;
        _panStartViewStartIndex = _viewStartIndex;
        _panStartViewEndIndex = _viewEndIndex;
        _panStartYMin = _yMin;
        _panStartYMax = _yMax;
        _panStartRightYMin = _rightYMin;
        _panStartRightYMax = _rightYMax;
        _isXAxisAutoFollow = false;
        _isYAxisAutoRange = false;
        WaveCanvas.CaptureMouse();
        WaveCanvas.Cursor = Cursors.SizeAll;
        UpdateMouseGuides(position);
        e.Handled = true;
    }

    /// <summary>
    /// Guides follow the pointer on every move. With the button up, only the pointer shape changes:
    /// SizeWE over the left/right time cursors, SizeNS over the top/bottom ones.
    /// </summary>
    private void WaveCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(WaveCanvas);
        UpdateMouseGuides(position);

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            var hitTarget = HitTestCursor(position);
            WaveCanvas.Cursor = hitTarget == PlotCursorDragTarget.None
                ? null
                : IsVerticalCursor(hitTarget) ? Cursors.SizeWE : Cursors.SizeNS;
        }

        // The modes are checked in the same order as on press; each path returns so only one of
        // them acts per move.
        if (_draggingCursor != PlotCursorDragTarget.None)
        {
            MoveDraggingCursor(position);
            RefreshDisplayState();
            UpdateMouseGuides(position);
            return;
        }

        if (_isPanningPlot)
        {
            ApplyPlotPan(position);
            RefreshDisplayState();
            return;
        }

        if (!_isSelectingZoom)
        {
            return;
        }

        UpdateSelectionRectangle(position);
        UpdateSelectionMetrics(position);
    }

    /// <summary>
    /// Each mode releases mouse capture and restores the default pointer before the view refresh.
    /// </summary>
    private void WaveCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(WaveCanvas);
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
            var dragDistance = (position - _panStartPoint).Length;
            _isPanningPlot = false;
            WaveCanvas.ReleaseMouseCapture();
            WaveCanvas.Cursor = null;

            // A pan that moved 4 px or less counts as a click and moves the nearer X cursor to the
            // clicked sample; for example, a press at x=100 and release at x=103 is a 3 px move,
            // so it is treated as a click.
            if (dragDistance <= 4 && TryMapCanvasXToSampleIndex(position.X, out var sampleIndex))
            {
                SetNearestCursor(sampleIndex);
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

        // A box that is too small or leaves the plot is not applied; the release then acts as a
        // click that moves the nearer X cursor.
        if (TryApplySelectionZoom(position))
        {
            RefreshDisplayState();
        }
        else if (TryMapCanvasXToSampleIndex(position.X, out var sampleIndex))
        {
            SetNearestCursor(sampleIndex);
            RefreshDisplayState();
        }

        ZoomSelectionRectangle.Visibility = Visibility.Collapsed;
        SelectionPositionText.Text = "框选: --";
        e.Handled = true;
    }

    /// <summary>
    /// While a mode holds mouse capture, leaving the canvas keeps the guides and readouts so they
    /// keep tracking the drag.
    /// </summary>
    private void WaveCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_isSelectingZoom || _isPanningPlot || _draggingCursor != PlotCursorDragTarget.None)
        {
            return;
        }

        MouseVerticalGuide.Visibility = Visibility.Collapsed;
        MouseHorizontalGuide.Visibility = Visibility.Collapsed;
        MousePositionText.Text = "鼠标: --";
        SelectionPositionText.Text = "框选: --";
    }

    /// <summary>
    /// Pans on both axes relative to the press snapshot; if the pointer leaves the plot the view
    /// stays at its last in-plot position. Example: 1000 visible samples on a 500 px plot dragged
    /// 50 px right gives sampleDelta = round(-50*1000/500) = -100, so the window starts 100 samples
    /// earlier and shows older data.
    /// </summary>
    private void ApplyPlotPan(Point currentPoint)
    {
        if (!TryGetPlotCoordinate(currentPoint, out _, out _))
        {
            return;
        }

        var plotWidth = Math.Max(1, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
        var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
        var visibleCount = Math.Max(2, _panStartViewEndIndex - _panStartViewStartIndex + 1);
        var deltaX = currentPoint.X - _panStartPoint.X;
        var deltaY = currentPoint.Y - _panStartPoint.Y;
        var sampleDelta = (int)Math.Round((-deltaX) * visibleCount / plotWidth);

        SetViewRangeByStartIndex(_panStartViewStartIndex + sampleDelta, visibleCount);
        OffsetVisibleYAxes(deltaY, plotHeight);
    }

    /// <summary>
    /// The new sample count is bounded below by 8 and by one second of samples
    /// (round(1/interval)+1, e.g. 101 at 0.01 s), and above by WaveHistoryCapacity. The sample
    /// under the pointer keeps its fraction across the plot: for view 0..999 with the pointer at
    /// 25%, focusIndex = round(999*0.25) = 250; with scale 0.5 the count is 500 and
    /// SetViewRangeByCount gives start 250-round(499*0.25) = 125, end 624.
    /// </summary>
    private void ZoomPlotAt(double localX, double localY, double scaleFactor)
    {
        var currentCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
        var minCount = Math.Max(8, (int)Math.Round(1.0 / GetSampleIntervalSeconds()) + 1);
        var targetCount = Math.Clamp((int)Math.Round(currentCount * scaleFactor), minCount, WaveHistoryCapacity);
        var focusRatioX = localX / Math.Max(1, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
        var focusIndex = _viewStartIndex + (int)Math.Round((_viewEndIndex - _viewStartIndex) * focusRatioX);

        SetViewRangeByCount(focusIndex, targetCount, focusRatioX);
        ScaleYAxisForMouseWheel(scaleFactor);
    }

    /// <summary>
    /// An active time-axis interval override is cleared, and the display buffers are refilled from
    /// full history, before the sample interval is read. The count is round(seconds/interval)+1
    /// clamped to [8, capacity], e.g. 2 s at 0.01 s gives 201 samples; a focus ratio of 1.0 keeps
    /// the current end index as the right edge.
    /// </summary>
    private void SetViewWindowSeconds(double seconds)
    {
        if (_timeAxisIntervalOverrideSeconds.HasValue)
        {
            RestoreLatestDisplayBuffersFromFullHistory();
            _timeAxisIntervalOverrideSeconds = null;
        }

        var sampleInterval = GetSampleIntervalSeconds();
        var targetCount = Math.Clamp((int)Math.Round(seconds / sampleInterval) + 1, 8, WaveHistoryCapacity);
        SetViewRangeByCount(_viewEndIndex, targetCount, 1.0);
    }

    private void SetLatestViewWindowSeconds(double seconds)
    {
        _viewEndIndex = WaveHistoryCapacity - 1;
        SetViewWindowSeconds(seconds);
    }

    /// <summary>
    /// Slides a window of fixed width so its start lies in [0, capacity-count]; panning past either
    /// end stops at the edge instead of shrinking the window.
    /// </summary>
    private void SetViewRangeByStartIndex(int startIndex, int targetCount)
    {
        var clampedCount = Math.Clamp(targetCount, 2, WaveHistoryCapacity);
        var maxStart = WaveHistoryCapacity - clampedCount;
        var safeStart = Math.Clamp(startIndex, 0, maxStart);

        _viewStartIndex = safeStart;
        _viewEndIndex = safeStart + clampedCount - 1;
        _timeWindowSeconds = GetVisibleDurationSeconds();
        KeepXCursorsVisibleAfterViewChange();
    }

    /// <summary>
    /// Places focusIndex at focusRatio across the window, then shifts the whole window back inside
    /// the history without changing its width. Example with capacity 1000: focus 990, ratio 0.5 and
    /// count 100 give start 990-round(49.5) = 940 and end 1039; the overflow of 39 shifts it to
    /// 901..999.
    /// </summary>
    private void SetViewRangeByCount(int focusIndex, int targetCount, double focusRatio)
    {
        var clampedCount = Math.Clamp(targetCount, 2, WaveHistoryCapacity);
        var start = focusIndex - (int)Math.Round((clampedCount - 1) * focusRatio);
        var end = start + clampedCount - 1;

        if (start < 0)
        {
            end -= start;
            start = 0;
        }

        if (end >= WaveHistoryCapacity)
        {
            start -= end - (WaveHistoryCapacity - 1);
            end = WaveHistoryCapacity - 1;
        }

        // These final guards keep the start at 0 or above and the window at least two samples
        // wide, even when the count was larger than the history.
        _viewStartIndex = Math.Max(0, start);
        _viewEndIndex = Math.Max(_viewStartIndex + 1, end);
        _timeWindowSeconds = GetVisibleDurationSeconds();
        KeepXCursorsVisibleAfterViewChange();
    }

    /// <summary>
    /// 光标会按时间保存；缩放、平移或自动跟随更换视窗后，需要用当前视窗
    /// 的有效采样范围重新解析光标，避免旧索引指向视窗外的空白数据区。
    /// </summary>
    private void KeepXCursorsVisibleAfterViewChange()
    {
        RestoreXCursorsFromSeconds();
    }

    /// <summary>
    /// Does nothing when both indices are already visible; otherwise it recenters on their midpoint
    /// at the current width, which is kept rather than enlarged.
    /// </summary>
    private void EnsureIndicesVisible(int firstIndex, int secondIndex)
    {
        var min = Math.Min(firstIndex, secondIndex);
        var max = Math.Max(firstIndex, secondIndex);

        if (min >= _viewStartIndex && max <= _viewEndIndex)
        {
            return;
        }

        var currentCount = _viewEndIndex - _viewStartIndex + 1;
        var center = (min + max) / 2;
        SetViewRangeByCount(center, currentCount, 0.5);
    }

    /// <summary>
    /// Outside the plot rectangle the crosshair is hidden and the readout shows its placeholder.
    /// Inside, it spans the full plot, and the Y readout uses the default left axis.
    /// </summary>
    private void UpdateMouseGuides(Point position)
    {
        if (!TryGetPlotCoordinate(position, out var localX, out var localY))
        {
            MouseVerticalGuide.Visibility = Visibility.Collapsed;
            MouseHorizontalGuide.Visibility = Visibility.Collapsed;
            MousePositionText.Text = "鼠标: --";
            return;
        }

        var plotWidth = Math.Max(1, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
        var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
        var clampedX = PlotLeft + localX;
        var clampedY = PlotTop + localY;

        MouseVerticalGuide.Visibility = Visibility.Visible;
        MouseVerticalGuide.X1 = clampedX;
        MouseVerticalGuide.X2 = clampedX;
        MouseVerticalGuide.Y1 = PlotTop;
        MouseVerticalGuide.Y2 = PlotTop + plotHeight;

        MouseHorizontalGuide.Visibility = Visibility.Visible;
        MouseHorizontalGuide.X1 = PlotLeft;
        MouseHorizontalGuide.X2 = PlotLeft + plotWidth;
        MouseHorizontalGuide.Y1 = clampedY;
        MouseHorizontalGuide.Y2 = clampedY;

        // If the X mapping fails, the readout falls back to the time of the first visible sample.
        var sampleIndex = TryMapCanvasXToSampleIndex(position.X, out var mappedIndex) ? mappedIndex : _viewStartIndex;
        var timeSeconds = GetTimeAtSampleIndex(sampleIndex);
        var yValue = MapCanvasYToValue(position.Y);
        MousePositionText.Text = $"鼠标: X={timeSeconds:F3}s  Y={yValue:F2}";
    }

    /// <summary>
    /// The rectangle is drawn from the smaller corner with absolute sizes, so dragging in any
    /// direction works; it is hidden when either corner lies outside the plot.
    /// </summary>
    private void UpdateSelectionRectangle(Point currentPoint)
    {
        if (!TryGetPlotCoordinate(_selectionStartPoint, out var startLocalX, out var startLocalY) ||
            !TryGetPlotCoordinate(currentPoint, out var currentLocalX, out var currentLocalY))
        {
            ZoomSelectionRectangle.Visibility = Visibility.Collapsed;
            return;
        }

        var left = PlotLeft + Math.Min(startLocalX, currentLocalX);
        var top = PlotTop + Math.Min(startLocalY, currentLocalY);
        var width = Math.Abs(currentLocalX - startLocalX);
        var height = Math.Abs(currentLocalY - startLocalY);

        ZoomSelectionRectangle.Visibility = Visibility.Visible;
        ZoomSelectionRectangle.Width = width;
        ZoomSelectionRectangle.Height = height;
        Canvas.SetLeft(ZoomSelectionRectangle, left);
        Canvas.SetTop(ZoomSelectionRectangle, top);
    }

    /// <summary>
    /// Times come from the sample indices under the two X positions and values from the default
    /// left axis; ΔX is always reported as a positive duration.
    /// </summary>
    private void UpdateSelectionMetrics(Point currentPoint)
    {
        if (!TryMapCanvasXToSampleIndex(_selectionStartPoint.X, out var startSampleIndex) ||
            !TryMapCanvasXToSampleIndex(currentPoint.X, out var endSampleIndex))
        {
            SelectionPositionText.Text = "框选: --";
            return;
        }

        var startTime = GetTimeAtSampleIndex(startSampleIndex);
        var endTime = GetTimeAtSampleIndex(endSampleIndex);
        var startValue = MapCanvasYToValue(_selectionStartPoint.Y);
        var endValue = MapCanvasYToValue(currentPoint.Y);

        SelectionPositionText.Text = $"框选: X1={startTime:F3}s X2={endTime:F3}s ΔX={Math.Abs(endTime - startTime):F3}s  Y1={startValue:F2} Y2={endValue:F2}";
    }

    /// <summary>
    /// Returns false without side effects when either corner is outside the plot, when the box is
    /// under 8 px wide or tall, or when X mapping fails, so a rejected box never overwrites the
    /// undo snapshot. The indices are set directly, so the count clamping and cursor re-resolution
    /// of SetViewRangeByCount do not run here.
    /// </summary>
    private bool TryApplySelectionZoom(Point currentPoint)
    {
        if (!TryGetPlotCoordinate(_selectionStartPoint, out var startLocalX, out var startLocalY) ||
            !TryGetPlotCoordinate(currentPoint, out var endLocalX, out var endLocalY))
        {
            return false;
        }

        if (Math.Abs(endLocalX - startLocalX) < 8 || Math.Abs(endLocalY - startLocalY) < 8)
        {
            return false;
        }

        if (!TryMapCanvasXToSampleIndex(_selectionStartPoint.X, out var startSampleIndex) ||
            !TryMapCanvasXToSampleIndex(currentPoint.X, out var endSampleIndex))
        {
            return false;
        }

        SavePreviousSelectionZoomRange();

        _isXAxisAutoFollow = false;
        _viewStartIndex = Math.Min(startSampleIndex, endSampleIndex);
        _viewEndIndex = Math.Max(startSampleIndex, endSampleIndex);

        // Each active Y axis gets its own range from the values under the two corners, ordered so
        // minimum stays below maximum.
        var activeYAxes = GetActiveYAxisDescriptors();
        foreach (var axis in activeYAxes)
        {
            var startValue = MapCanvasYToValue(_selectionStartPoint.Y, axis.Key);
            var endValue = MapCanvasYToValue(currentPoint.Y, axis.Key);
            SetYAxisRange(axis.Key, Math.Min(startValue, endValue), Math.Max(startValue, endValue));
        }

        _isYAxisAutoRange = false;
        _timeWindowSeconds = GetVisibleDurationSeconds();
        return true;
    }

    /// <summary>
    /// Holds one level of undo; each successful box zoom overwrites it. Ranges are saved for every
    /// Y axis descriptor, not only the active ones, so a restore brings back all axes.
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
        foreach (var axis in YAxisDescriptors)
        {
            _previousSelectionYAxisRanges[axis.Key] = GetYAxisRange(axis.Key);
        }

        _hasPreviousSelectionZoom = true;
    }

    /// <summary>
    /// Axes without a saved entry keep their current range.
    /// </summary>
    private void RestorePreviousSelectionYAxisRanges()
    {
        foreach (var axis in YAxisDescriptors)
        {
            if (_previousSelectionYAxisRanges.TryGetValue(axis.Key, out var range))
            {
                _yAxisRanges[axis.Key] = range;
                SyncLegacyYAxisFields(axis.Key, range.Minimum, range.Maximum);
            }
        }
    }

    /// <summary>
    /// Projects the point onto the plot rectangle, so for example a pointer 20 px left of the plot
    /// maps to localX 0. Returns false, with zeros, only when the plot area is 1 px or smaller.
    /// </summary>
    private bool TryGetClampedPlotCoordinate(Point point, out double localX, out double localY)
    {
        var plotWidth = WaveCanvas.ActualWidth - PlotLeft - PlotRight;
        var plotHeight = WaveCanvas.ActualHeight - PlotTop - PlotBottom;
        if (plotWidth <= 1 || plotHeight <= 1)
        {
            localX = 0;
            localY = 0;
            return false;
        }

        localX = Math.Clamp(point.X - PlotLeft, 0, plotWidth);
        localY = Math.Clamp(point.Y - PlotTop, 0, plotHeight);
        return true;
    }

    /// <summary>
    /// Unlike the clamped version, this rejects points outside the rectangle (edges inclusive); the
    /// out values are still set to the raw offsets when it returns false.
    /// </summary>
    private bool TryGetPlotCoordinate(Point point, out double localX, out double localY)
    {
        localX = point.X - PlotLeft;
        localY = point.Y - PlotTop;

        var plotWidth = WaveCanvas.ActualWidth - PlotLeft - PlotRight;
        var plotHeight = WaveCanvas.ActualHeight - PlotTop - PlotBottom;
        return localX >= 0 && localX <= plotWidth && localY >= 0 && localY <= plotHeight;
    }

    /// <summary>
    /// Maps the X fraction across the plot onto the visible index span and rounds it: for view
    /// 100..200 on a 500 px plot, localX 250 gives 100+round(100*0.5) = 150. On failure the out
    /// value is _viewStartIndex.
    /// </summary>
    private bool TryMapCanvasXToSampleIndex(double canvasX, out int sampleIndex)
    {
        sampleIndex = _viewStartIndex;
        var plotWidth = Math.Max(1, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
        var localX = canvasX - PlotLeft;
        if (localX < 0 || localX > plotWidth)
        {
            return false;
        }

        var ratioX = localX / plotWidth;
        sampleIndex = _viewStartIndex + (int)Math.Round((_viewEndIndex - _viewStartIndex) * ratioX);
        sampleIndex = Math.Clamp(sampleIndex, _viewStartIndex, _viewEndIndex);
        return true;
    }

    private static bool IsVerticalCursor(PlotCursorDragTarget target)
    {
        return target is PlotCursorDragTarget.Left or PlotCursorDragTarget.Right;
    }

    /// <summary>
    /// Inverse of the X mapping; indices outside the window are pinned to the plot edges. For view
    /// 100..199 on a 495 px plot, index 150 lands at PlotLeft + 50*495/99 = PlotLeft+250.
    /// </summary>
    private double GetCursorCanvasX(int cursorIndex)
    {
        var plotWidth = Math.Max(1, WaveCanvas.ActualWidth - PlotLeft - PlotRight);
        var visibleCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
        var clampedIndex = Math.Clamp(cursorIndex - _viewStartIndex, 0, visibleCount - 1);
        return PlotLeft + (clampedIndex * plotWidth / Math.Max(1, visibleCount - 1));
    }

    /// <summary>
    /// Returns None when cursors are hidden. Labels are checked first; a time cursor outside the
    /// window counts as infinitely far away. The nearest line within 10 px wins, and ties go to
    /// left, then right, then top over bottom.
    /// </summary>
    private PlotCursorDragTarget HitTestCursor(Point position)
    {
        if (!_showCursors)
        {
            return PlotCursorDragTarget.None;
        }

        var labelTarget = HitTestCursorLabel(position);
        if (labelTarget != PlotCursorDragTarget.None)
        {
            return labelTarget;
        }

        var leftDistance = _leftCursorIndex >= _viewStartIndex && _leftCursorIndex <= _viewEndIndex
            ? Math.Abs(position.X - GetCursorCanvasX(_leftCursorIndex))
            : double.PositiveInfinity;
        var rightDistance = _rightCursorIndex >= _viewStartIndex && _rightCursorIndex <= _viewEndIndex
            ? Math.Abs(position.X - GetCursorCanvasX(_rightCursorIndex))
            : double.PositiveInfinity;
        var topDistance = Math.Abs(position.Y - MapYCursorRatioToCanvasY(_topCursorRatio));
        var bottomDistance = Math.Abs(position.Y - MapYCursorRatioToCanvasY(_bottomCursorRatio));
        var nearest = Math.Min(Math.Min(leftDistance, rightDistance), Math.Min(topDistance, bottomDistance));

        if (nearest > 10)
        {
            return PlotCursorDragTarget.None;
        }

        if (nearest == leftDistance)
        {
            return PlotCursorDragTarget.Left;
        }

        if (nearest == rightDistance)
        {
            return PlotCursorDragTarget.Right;
        }

        return topDistance <= bottomDistance ? PlotCursorDragTarget.Top : PlotCursorDragTarget.Bottom;
    }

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
    /// Uses the label's Canvas.Left/Top position; a label that was never positioned reads NaN and
    /// can never be hit, and neither can a collapsed or zero-size one.
    /// </summary>
    private static bool IsPointInElement(Point canvasPoint, FrameworkElement element)
    {
        if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return false;
        }

        var left = Canvas.GetLeft(element);
        var top = Canvas.GetTop(element);
        if (double.IsNaN(left) || double.IsNaN(top))
        {
            return false;
        }

        return canvasPoint.X >= left && canvasPoint.X <= left + element.ActualWidth
            && canvasPoint.Y >= top && canvasPoint.Y <= top + element.ActualHeight;
    }

    /// <summary>
    /// Time cursors snap to a sample inside the visible window and then save their time in seconds;
    /// a pointer outside the plot horizontally leaves them where they are. Horizontal cursors are
    /// kept as a fraction of plot height, and the related values are refreshed from that fraction.
    /// </summary>
    private void MoveDraggingCursor(Point position)
    {
        if (_draggingCursor == PlotCursorDragTarget.None)
        {
            return;
        }

        if (_draggingCursor == PlotCursorDragTarget.Left)
        {
            if (!TryMapCanvasXToSampleIndex(position.X, out var leftIndex))
            {
                return;
            }

            _leftCursorIndex = ClampCursorIndex(leftIndex, _viewStartIndex, _viewEndIndex);
            StoreXCursorSeconds();
            return;
        }

        if (_draggingCursor == PlotCursorDragTarget.Right)
        {
            if (!TryMapCanvasXToSampleIndex(position.X, out var rightIndex))
            {
                return;
            }

            _rightCursorIndex = ClampCursorIndex(rightIndex, _viewStartIndex, _viewEndIndex);
            StoreXCursorSeconds();
            return;
        }

        var cursorRatio = MapCanvasYToCursorRatio(position.Y);

        if (_draggingCursor == PlotCursorDragTarget.Top)
        {
            _topCursorRatio = cursorRatio;
            UpdateLegacyYCursorValuesFromRatios();
            return;
        }

        _bottomCursorRatio = cursorRatio;
        UpdateLegacyYCursorValuesFromRatios();
    }

    /// <summary>
    /// Returns the minimum when the bounds are inverted, because Math.Clamp throws an
    /// ArgumentException when minimum exceeds maximum.
    /// </summary>
    private static int ClampCursorIndex(int value, int minimum, int maximum)
    {
        return maximum < minimum ? minimum : Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// NaN and infinities map to the minimum, and inverted bounds return the minimum instead of
    /// throwing.
    /// </summary>
    private static double ClampCursorValue(double value, double minimum, double maximum)
    {
        return double.IsNaN(value) || double.IsInfinity(value)
            ? minimum
            : (maximum < minimum ? minimum : Math.Clamp(value, minimum, maximum));
    }

    /// <summary>
    /// Reads against the left axis by default.
    /// </summary>
    private double MapCanvasYToValue(double canvasY)
    {
        return MapCanvasYToValue(canvasY, false);
    }

    /// <summary>
    /// Chooses between the axis keys "右1" and "左1" as they stand.
    /// </summary>
    private double MapCanvasYToValue(double canvasY, bool useRightAxis)
    {
        return MapCanvasYToValue(canvasY, useRightAxis ? "右1" : "左1");
    }

    /// <summary>
    /// The plot top maps to the axis maximum and the bottom to its minimum, and positions beyond
    /// the plot are clamped first. With range 0..10, a point a quarter of the way down gives 10 -
    /// 0.25*10 = 7.5.
    /// </summary>
    private double MapCanvasYToValue(double canvasY, string axisKey)
    {
        var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
        var localY = Math.Clamp(canvasY - PlotTop, 0, plotHeight);
        var ratio = localY / plotHeight;
        var range = GetYAxisRange(axisKey);
        return range.Maximum - (ratio * (range.Maximum - range.Minimum));
    }

    /// <summary>
    /// Uses the scalar _yMin/_yMax rather than a per-axis range; with 0..10, the value 7.5 gives
    /// ratio 0.25, a quarter of the way down from PlotTop.
    /// </summary>
    private double MapValueToCanvasY(double value)
    {
        var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
        // A flat range such as 5 to 5 falls back to a span of 1, so it maps without dividing by
        // zero; values outside the range are pinned to the plot edge.
        var axisRange = _yMax > _yMin ? _yMax - _yMin : 1;
        var ratio = (_yMax - value) / axisRange;
        return PlotTop + (Math.Clamp(ratio, 0, 1) * plotHeight);
    }

    /// <summary>
    /// The cursor closer in samples moves, with ties going to the left one; the new index is
    /// clamped into the visible window before its time is stored.
    /// </summary>
    private void SetNearestCursor(int sampleIndex)
    {
        var distanceToLeft = Math.Abs(sampleIndex - _leftCursorIndex);
        var distanceToRight = Math.Abs(sampleIndex - _rightCursorIndex);

        if (distanceToLeft <= distanceToRight)
        {
            _leftCursorIndex = ClampCursorIndex(sampleIndex, _viewStartIndex, _viewEndIndex);
            StoreXCursorSeconds();
            return;
        }

        _rightCursorIndex = ClampCursorIndex(sampleIndex, _viewStartIndex, _viewEndIndex);
        StoreXCursorSeconds();
    }

    /// <summary>
    /// Each step is 8% of the channel's own Y span but at least 1: a 0..50 channel moves 4 units
    /// and a 0..5 channel moves 1 (0.4 is raised). The sign of direction picks the way, and larger
    /// magnitudes move by multiples.
    /// </summary>
    private void AdjustSelectedChannelOffset(int direction)
    {
        var channels = GetTargetChannels(false);
        if (channels.Count == 0)
        {
            return;
        }

        foreach (var channel in channels)
        {
            var step = Math.Max(1, (channel.YMaximum - channel.YMinimum) * 0.08);
            channel.VerticalOffset += direction * step;
        }

        RefreshDisplayState();
    }

    /// <summary>
    /// Needs a nonzero direction, the expected view model, at least two channels and a selected
    /// row. At the first or last position the index clamps to itself, so the row is only
    /// reselected; a real move also refreshes the display and snapshot, invalidates the
    /// completed-data save guard and saves the channel list.
    /// </summary>
    private void MoveSelectedChannelRow(int direction)
    {
        if (direction == 0 ||
            DataContext is not OscillogramConfigViewModel viewModel ||
            viewModel.Channels.Count <= 1)
        {
            return;
        }

        var row = GetSingleTargetChannelRow(viewModel);
        if (row == null)
        {
            return;
        }

        var sourceIndex = viewModel.Channels.IndexOf(row);
        if (sourceIndex < 0)
        {
            return;
        }

        var targetIndex = Math.Clamp(sourceIndex + direction, 0, viewModel.Channels.Count - 1);
        if (targetIndex == sourceIndex)
        {
            SelectChannelRow(row);
            return;
        }

        viewModel.Channels.Move(sourceIndex, targetIndex);
        SelectChannelRow(row);
        RefreshDisplayState();
        RefreshChannelSnapshot();
        InvalidateCompletedCurveDataSaveGuard();
        SaveOscilloscopeChannelsSnapshot();
    }

    /// <summary>
    /// Returns the grid's current selection when it is a channel row, otherwise null.
    /// </summary>
    private OscilloscopeChannelRowViewModel? GetSingleTargetChannelRow(OscillogramConfigViewModel viewModel)
    {
        if (ChannelGrid.SelectedItem is OscilloscopeChannelRowViewModel selectedRow)
        {
            return selectedRow;
        }

        return null;
    }
}
