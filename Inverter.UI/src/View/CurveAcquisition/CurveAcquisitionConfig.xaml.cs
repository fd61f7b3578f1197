/*
 * Samples device channels and draws their waveforms on a WPF canvas, with movable cursors, zooming
 * and panning. A 25 ms dispatcher timer drains queued sample batches. It appends each channel's
 * values to a fixed 8192-slot display buffer, a capped valid-sample count and an unbounded full
 * history, then advances elapsed time and redraws. The three per-channel dictionaries share one
 * case-insensitive channel key, and EnsureChannelBuffers keeps them in step with the view model's
 * channel list. Loaded wires events and restores channels before the first reset and draw, and
 * Unloaded unwires them and starts stopping any sampling.
 */
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.ViewModel.OscillogramConfig;
using Inverter.Protocol;
using Microsoft.Win32;
using System.IO.Ports;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Inverter.UI.View.CurveAcquisition
{
    /// <summary>
    /// 曲线采集配置界面：选择通道进行采样并绘制波形，支持游标、缩放和平移。
    /// </summary>
    public partial class CurveAcquisitionConfig : BaseUserControl
    {
        /// <summary>
        /// 软件记录历史数据帧的大小。超出范围的时候，会砍去，取现有的范围内。
        /// </summary>
        private const int WaveHistoryCapacity = 8192;

        /// <summary>
        /// 刷新界面显示的间隔时间。
        /// </summary>
        private const int UiRefreshIntervalMilliseconds = 25;

        /// <summary>
        /// 示波器最多显示的通道数，格子数量。
        /// </summary>
        private const int MaxTotalChannelCount = 8;

        /// <summary>
        /// 每一个指定设备下面最多包含的通道数量。
        /// </summary>
        private const int MaxChannelCountPerDevice = 4;

        /// <summary>
        /// 示波器这个功能需要 115200 波特率才能投入使用。
        /// </summary>
        private const int RequiredConcurrentSamplingBaudRate = 115200;
        /// <summary>
        /// Pixel margins around the plot area, left for the Y tick labels and right for the second
        /// axis; RedrawWaveLines subtracts them from the canvas size, so a 900 by 500 canvas leaves
        /// 712 by 438 for the curves.
        /// </summary>
        private const double PlotLeft = 92;
        private const double PlotRight = 96;
        private const double PlotTop = 32;
        private const double PlotBottom = 30;
        private const double YAxisLineSpacing = 14;
        private const double YAxisSecondTickTopOffset = 3;
        private const double YAxisTickSafeGap = 18;
        private const double YAxisTickFontSize = 12;
        private const double YAxisAutoPaddingRatio = 0.1;
        /// <summary>
        /// Per-step scale factors for manual zoom: below 1 narrows the range (zoom in) and above 1
        /// widens it, so one step changes the span by one percent.
        /// </summary>
        private const double ManualZoomInScaleFactor = 0.99;
        private const double ManualZoomOutScaleFactor = 1.01;
        private const int ResumeMonitoringDelayAfterStopMilliseconds = 500;
        private const double DefaultTimeWindowSeconds = 10;
        private const double MinimumManualTimeWindowSeconds = 1;
        private const double CursorHitTolerancePixels = 10;
        private const double ClickMoveTolerancePixels = 4;
        private const double CursorLabelOffsetPixels = 6;
        private const int ToolbarZoomRepeatIntervalMilliseconds = 80;
        /// <summary>
        /// Drives SampleTimer_Tick at Background priority, so drawing yields to input and layout
        /// work on the dispatcher.
        /// </summary>
        private readonly DispatcherTimer _sampleTimer;
        /// <summary>
        /// Repeats a toolbar zoom step every 80 ms at Input priority while a zoom button is held;
        /// it is stopped on Unloaded.
        /// </summary>
        private readonly DispatcherTimer _toolbarZoomRepeatTimer;
        private readonly object _sampleLock = new();
        /// <summary>
        /// Per-channel display buffers of exactly WaveHistoryCapacity slots, oldest value first and
        /// newest in the last slot; unfilled slots stay 0 until enough samples arrive.
        /// </summary>
        private readonly Dictionary<string, double[]> _channelSamples = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-channel list of every sample received since the last reset, never trimmed, unlike
        /// the fixed display buffer.
        /// </summary>
        private readonly Dictionary<string, List<double>> _channelFullSamples = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// How many slots of each display buffer hold real samples, capped at WaveHistoryCapacity,
        /// so the zero-filled front can be told apart from data.
        /// </summary>
        private readonly Dictionary<string, int> _channelSampleCounts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sample batches waiting for the next timer tick to take them onto the UI thread.
        /// </summary>
        private readonly List<OscilloscopeSampleBatch> _pendingSamples = [];
        private IOscilloscopeSampleSource _sampleSource = new DefaultBusVoltageSampleSource();
        private DateTime _lastSnapshotUpdate = DateTime.MinValue;
        private CancellationTokenSource? _sampleCts;
        private Task? _sampleTask;
        private Task? _stopSamplingTask;
        private bool _isSampling;
        private bool _isOnlineSampling;
        private bool _isStoppingSampling;
        private bool _isRestoringProjectChannels;
        private string? _restoredProjectChannelFilePath;
        private OscilloscopeCurveDataSaveGuard? _lastCompletedCurveSaveGuard;
        private DateTime? _currentSamplingStartedAt;
        private DateTime? _lastSamplingStoppedAt;
        private bool _isSelectingZoom;
        private bool _isBoxSelectionMode;
        private bool _isPanningPlot;
        private PlotCursorDragTarget _draggingCursor;
        private Point _panStartPoint;
        private int _panStartViewStartIndex;
        private int _panStartViewEndIndex;
        private double _panStartYMin;
        private double _panStartYMax;
        private double _panStartRightYMin;
        private double _panStartRightYMax;
        /// <summary>
        /// Per-channel Y ranges keyed by channel key, plus copies taken when a pan starts and
        /// before a box-selection zoom so either can be undone.
        /// </summary>
        private readonly Dictionary<string, YAxisRange> _yAxisRanges = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, YAxisRange> _panStartYAxisRanges = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, YAxisRange> _previousSelectionYAxisRanges = new(StringComparer.OrdinalIgnoreCase);
        private double _yMin;
        private double _rightYMin;
        private double _elapsedSeconds;
        private double? _timeAxisIntervalOverrideSeconds;
        private Point _selectionStartPoint;
        private bool _hasPreviousSelectionZoom;
        private int _previousSelectionViewStartIndex;
        private int _previousSelectionViewEndIndex;
        private double _previousSelectionYMin;
        private double _previousSelectionYMax;
        private double _previousSelectionRightYMin;
        private double _previousSelectionRightYMax;
        private double _previousSelectionTimeWindowSeconds;
        private bool _previousSelectionYAxisAutoRange;
        private bool _isYAxisAutoRange = true;
        private bool _isXAxisAutoFollow = true;
        private double _leftCursorSeconds;
        private double _rightCursorSeconds;
        private double _topCursorRatio;
        /// <summary>
        /// Visible window as inclusive indexes into the display buffers; the end defaults to the
        /// last slot, so the newest samples are in view.
        /// </summary>
        private int _viewStartIndex;
        private byte _baudRateCode = 0x01;
        private byte _sampleIntervalCode = 0x01;
        private string? _statusMessage;
        private string? _lastSampleSourceStatusMessage;
        private double _yMax = 240;
        private double _rightYMax = 240;
        private double _timeWindowSeconds = DefaultTimeWindowSeconds;
        private double _sampleIntervalMilliseconds = 2;
        /// <summary>
        /// Vertical cursors are stored as indexes within the visible window, and horizontal cursors
        /// as values and as height ratios, where 1 is the bottom of the plot.
        /// </summary>
        private int _leftCursorIndex = 16;
        private int _rightCursorIndex = 144;
        private double _topCursorValue = 180;
        private double _bottomCursorValue = 60;
        private double _bottomCursorRatio = 1;
        private double? _toolbarZoomRepeatScaleFactor;
        private OscilloscopeChannelRowViewModel? _selectedScaleChannel;
        private int _viewEndIndex = WaveHistoryCapacity - 1;
        private OscilloscopeSamplingSettings _samplingSettings = new(
            OscilloscopeSamplingMode.ServoCurveAcquisition,
            100,
            100);
        private bool _showCursors = true;
        private Color _plotBackgroundColor = Color.FromRgb(5, 5, 5);

        public CurveAcquisitionConfig()
        {
            // Named elements such as LeftCursorLabel and ChannelGrid exist only after
            // InitializeComponent, so every handler below is attached after it.
            InitializeComponent();
            RegisterCursorLabelDragHandlers();
            PlotHost.ContextMenuOpening += PlotHost_ContextMenuOpening;
            Loaded += OscillogramConfig_Loaded;
            Unloaded += OscillogramConfig_Unloaded;
            ChannelGrid.Loaded += (_, _) => RefreshChannelSnapshot();
            ChannelGrid.CurrentCellChanged += (_, _) => RefreshDisplayState();
            // CellEditEnding is raised before the edited value is committed, so the refresh is
            // queued on the dispatcher to run after the commit.
            ChannelGrid.CellEditEnding += (_, _) => _ = Dispatcher.BeginInvoke(
                RefreshDisplayState);
            ChannelGrid.SelectionChanged += ChannelGrid_SelectionChanged;
            _sampleTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(UiRefreshIntervalMilliseconds),
            };
            // The timer is only created and wired here; nothing in the constructor starts it.
            _sampleTimer.Tick += SampleTimer_Tick;
            _toolbarZoomRepeatTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(ToolbarZoomRepeatIntervalMilliseconds),
            };
            _toolbarZoomRepeatTimer.Tick += ToolbarZoomRepeatTimer_Tick;
        }

        private void OscilloscopeFullScreenLayout_Loaded(object sender, RoutedEventArgs e)
        {
            // Lets the control keep only its own horizontal scrolling inside the full-screen
            // layout.
            OscilloscopeDockFullScreenService.UseInternalHorizontalScrollingOnly(this);
        }

        private void EnterDockFullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // Only a Button sender is passed to the full-screen service, so other senders are
                // ignored.
                OscilloscopeDockFullScreenService.Enter(this, button);
            }
        }

        private void RegisterCursorLabelDragHandlers()
        {
            // All four labels share one handler, which tells them apart by element name.
            LeftCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
            RightCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
            TopCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
            BottomCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
        }

        private void CursorLabel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The target is chosen from the element Name, so renaming a label in XAML silently
            // yields None and the press starts no drag.
            PlotCursorDragTarget target = sender is FrameworkElement{ Name: "LeftCursorLabel" } ? PlotCursorDragTarget.Left
                : sender is FrameworkElement{ Name: "RightCursorLabel" } ? PlotCursorDragTarget.Right
                : sender is FrameworkElement{ Name: "TopCursorLabel" } ? PlotCursorDragTarget.Top
                : sender is FrameworkElement{ Name: "BottomCursorLabel" } ? PlotCursorDragTarget.Bottom
                : PlotCursorDragTarget.None;
            // The position is taken relative to WaveCanvas, the same coordinates the drag and
            // mouse guides use.
            BeginCursorDrag(target, e.GetPosition(WaveCanvas));
            // Marking the preview press handled stops it from also reaching the canvas as an
            // ordinary click, such as starting a zoom box or a pan.
            e.Handled = true;
        }

        private void BeginCursorDrag(PlotCursorDragTarget target, Point position)
        {
            // A press on an unknown element does nothing, so the cursor is not captured and no
            // drag state is left behind.
            if (target == PlotCursorDragTarget.None)
            {
                return;
            }

            _draggingCursor = target;
            // Capturing the mouse keeps move and release events coming to the canvas even when the
            // pointer leaves it during the drag.
            WaveCanvas.CaptureMouse();
            // Left and right cursors move horizontally, so they get the east-west resize cursor,
            // and top and bottom get north-south.
            WaveCanvas.Cursor = IsVerticalCursor(target) ? Cursors.SizeWE : Cursors.SizeNS;
            // The cursor is moved to the press point at once, so the line jumps under the mouse
            // before any move event, and the display and guides are refreshed to match.
            MoveDraggingCursor(position);
            RefreshDisplayState();
            UpdateMouseGuides(position);
        }

        private void OscillogramConfig_Loaded(object? sender, RoutedEventArgs e)
        {
            // Both subscriptions remove and re-add their handlers, so Loaded firing again after a
            // reparent does not double them.
            SubscribeViewModelCloseRequest();
            SubscribeChannelCollection();

            PlotFallback.Visibility = Visibility.Visible;
            // Project channels are restored before the row subscriptions, so the restored rows are
            // also watched.
            RestoreProjectOscilloscopeChannels();
            SubscribeChannelRows();
            // Buffers are rebuilt for the current channels without moving cursors; the Y range is
            // applied first so the cursor reset can use the new visible range.
            ResetWaveSamples(resetCursors: false);
            ApplyYAxisRange();
            ResetCursorPositionsToVisibleRange();
            RefreshChannelSnapshot();
            RefreshDisplayState();
            RedrawWaveLines();
            RedrawGridAndAxes();
        }

        private void OscillogramConfig_Unloaded(object? sender, RoutedEventArgs e)
        {
            // Stops the zoom repeat and unwires events before stopping sampling; the stop task is
            // not awaited because Unloaded cannot wait for it.
            StopToolbarZoomRepeat();
            UnsubscribeViewModelCloseRequest();
            UnsubscribeChannelCollection();
            _ = StopSamplingAsync();
        }

        private void SubscribeViewModelCloseRequest()
        {
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                // Removing before adding keeps exactly one handler, even if this runs many times
                // for the same view model.
                viewModel.StopSamplingRequestedAsync -= StopSamplingForCloseAsync;
                viewModel.StopSamplingRequestedAsync += StopSamplingForCloseAsync;
            }
        }

        private void UnsubscribeViewModelCloseRequest()
        {
            // Only the current DataContext is unwired, so a view model that was replaced before
            // unloading keeps its handler.
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                viewModel.StopSamplingRequestedAsync -= StopSamplingForCloseAsync;
            }
        }

        private Task StopSamplingForCloseAsync()
        {
            // Lets the view model await the stop before it closes the view.
            return StopSamplingAsync();
        }

        private void SampleTimer_Tick(object? sender, EventArgs e)
        {
            // Batches are taken in one step, so any that arrive during this tick wait for the next
            // one.
            List<OscilloscopeSampleBatch> batches = DrainPendingSamples();

            if (batches.Count == 0)
            {
                return;
            }

            // Several batches may arrive between ticks; each device's batches are summed and time
            // advances by the largest per-device total, so two devices sampling together do not
            // count twice.
            var appendedByDevice = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < batches.Count; i++)
            {
                // Batches with no source key are grouped under an empty key and count as one
                // device.
                string sourceKey = batches[i].SourceKey ?? string.Empty;
                appendedByDevice.TryGetValue(sourceKey, out int previousAppendedCount);
                // Per device the counts add up: two batches of 50 from one device give 100, and a
                // second device with 100 in the same tick still leaves the maximum at 100, not
                // 200.
                appendedByDevice[sourceKey] = previousAppendedCount + AppendSampleBatch(batches[i]);
            }

            // DefaultIfEmpty guards Max against an empty set; it cannot be empty here, since
            // batches is not.
            int appendedMaxCount = appendedByDevice.Values.DefaultIfEmpty(0).Max();

            if (appendedMaxCount > 0)
            {
                // Elapsed time grows by samples times interval: 100 new samples at 2 ms move the
                // clock 0.2 s.
                _elapsedSeconds += appendedMaxCount * GetSampleIntervalSeconds();
            }

            if (_isXAxisAutoFollow)
            {
                // In auto-follow mode the window is re-anchored to the newest samples each tick,
                // keeping its current width.
                SetLatestViewWindowSeconds(_timeWindowSeconds);
            }

            // 自动纵坐标时，范围变化后重绘坐标轴。
            if (_isYAxisAutoRange && ApplyYAxisRange())
            {
                RedrawGridAndAxes();
            }
            RedrawWaveLines();

            // 限制列表刷新频率，每 200 毫秒刷新一次。
            if ((DateTime.Now - _lastSnapshotUpdate).TotalMilliseconds >= 200)
            {
                RefreshChannelSnapshot();
                RedrawGridAndAxes();
                _lastSnapshotUpdate = DateTime.Now;
            }
        }
        /// <summary>
        /// 刷新通道列表中的设备状态、当前值、最小值和最大值。
        /// </summary>
        private void RefreshChannelSnapshot()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            // With no channels, only the overlay and time label are refreshed, since there are no
            // rows or cursor values to update.
            if (viewModel.Channels.Count == 0)
            {
                RefreshOverlayMetrics(viewModel);
                TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
                return;
            }

            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels)
            {
                channel.DeviceState = ResolveChannelDeviceState(viewModel, channel);
                // Only finite values count: NaN and infinities are dropped before the current,
                // minimum and maximum are taken.
                double[] values = GetDisplaySamples(channel).Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToArray();
                if (values.Length == 0)
                {
                    // A channel with no finite values shows "--" in all three columns, not a
                    // number.
                    channel.CurrentValue = "--";
                    channel.MinValue = "--";
                    channel.MaxValue = "--";
                    continue;
                }

                // The current value is the last finite value, not the last raw sample.
                double current = values[^1];
                channel.CurrentValue = current.ToString("F1");
                channel.MinValue = values.Min().ToString("F1");
                channel.MaxValue = values.Max().ToString("F1");
            }

            RefreshOverlayMetrics(viewModel);
            UpdateCursorChannelValues();
            TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
        }

        private static string ResolveChannelDeviceState(
            OscillogramConfigViewModel viewModel,
            OscilloscopeChannelRowViewModel channel)
        {
            // The session is looked up by id first and by device name when that fails; a channel
            // counts as online only when one is found and it reports IsOnline.
            return (viewModel.FindSessionById(channel.SessionId) ?? viewModel.FindSessionByDeviceName(channel.DeviceName)) is { IsOnline: true }
                ? "在线"
                : "离线";
        }

        private void RefreshOverlayMetrics(OscillogramConfigViewModel viewModel)
        {
            // The panel is rebuilt from scratch on each call, one line per selected channel.
            OverlayMetricsPanel.Children.Clear();
            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels)
            {
                if (!channel.IsSelected)
                {
                    continue;
                }

                // Matching is by reference, so only the exact row chosen for scaling is
                // highlighted in green.
                bool selected = ReferenceEquals(channel, TryGetSelectedScaleChannel());
                OverlayMetricsPanel.Children.Add(new TextBlock
                {
                    Text = $"{channel.ChannelName}：{channel.CurrentValue} {channel.Unit}".TrimEnd(),
                    Foreground = selected ? Brushes.Black : new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                    FontSize = YAxisTickFontSize,
                    FontWeight = selected ? FontWeights.Bold : FontWeights.SemiBold,
                    Background = selected ? Brushes.LawnGreen : Brushes.Transparent,
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
        }

        /// <summary>
        /// 清除所有的采样数据。
        /// </summary>
        /// <param name="resetCursors">是否将游标重置到可见范围。</param>
        private void ResetWaveSamples(bool resetCursors)
        {
            // Clearing all three dictionaries and then calling EnsureChannelBuffers leaves a new
            // zero-filled buffer, zero count and empty history for each current channel.
            _channelSamples.Clear();
            _channelSampleCounts.Clear();
            _channelFullSamples.Clear();
            EnsureChannelBuffers();
            UpdateCursorChannelValues();
            _elapsedSeconds = 0;
            // Clearing the override lets the time-axis interval be chosen again for the reset
            // window.
            _timeAxisIntervalOverrideSeconds = null;
            // The view end goes back to the newest slot before the default 10 s window is applied,
            // so the window is measured back from it.
            _viewEndIndex = WaveHistoryCapacity - 1;
            SetLatestViewWindowSeconds(DefaultTimeWindowSeconds);
            if (resetCursors)
            {
                ResetCursorPositionsToVisibleRange();
            }
        }

        private int AppendSampleBatch(OscilloscopeSampleBatch batch)
        {
            // A batch with no channels appends nothing and does not advance the clock.
            if (batch.Channels.Count == 0)
            {
                return 0;
            }

            // Buffers for removed channels are dropped and new channels get buffers before the
            // values are stored.
            EnsureChannelBuffers();
            int appendedMaxCount = 0;
            foreach (OscilloscopeChannelSamples samples in batch.Channels)
            {
                AppendValues(GetOrCreateChannelBuffer(samples.ChannelKey), samples.Values);
                RecordValidSampleCount(samples.ChannelKey, samples.Values.Count);
                AppendFullSampleHistory(samples.ChannelKey, samples.Values);
                // Channels in one batch may carry different counts; the largest sets how far time
                // advances for the batch.
                appendedMaxCount = Math.Max(appendedMaxCount, samples.Values.Count);
            }

            return appendedMaxCount;
        }

        private void EnsureChannelBuffers()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            // Keys are compared without regard to case, the same as the dictionaries, so "Ch1" and
            // "CH1" are one channel.
            HashSet<string> activeKeys = new(viewModel.Channels.Select(channel => channel.ChannelKey), StringComparer.OrdinalIgnoreCase);
            // The stale keys are copied to a list first, because removing from a dictionary while
            // enumerating it would throw.
            foreach (string key in _channelSamples.Keys.Where(key => !activeKeys.Contains(key)).ToList())
            {
                _channelSamples.Remove(key);
                _channelSampleCounts.Remove(key);
                _channelFullSamples.Remove(key);
            }

            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels)
            {
                // Each channel in the list gets a buffer, and existing buffers are returned
                // unchanged, so their data survives.
                GetOrCreateChannelBuffer(channel.ChannelKey);
            }
        }

        private double[] GetOrCreateChannelBuffer(string channelKey)
        {
            if (_channelSamples.TryGetValue(channelKey, out double[]? buffer))
            {
                return buffer;
            }

            buffer = new double[WaveHistoryCapacity];
            _channelSamples[channelKey] = buffer;
            // TryAdd keeps any count or history already stored under this key instead of resetting
            // them.
            _channelSampleCounts.TryAdd(channelKey, 0);
            _channelFullSamples.TryAdd(channelKey, []);
            return buffer;
        }

        private void RecordValidSampleCount(string channelKey, int appendedCount)
        {
            if (appendedCount <= 0)
            {
                return;
            }

            _channelSampleCounts.TryGetValue(channelKey, out int current);
            // The count is capped at the buffer size: 8000 plus 500 gives 8192, not 8500.
            _channelSampleCounts[channelKey] = Math.Min(WaveHistoryCapacity, current + appendedCount);
        }

        private void AppendFullSampleHistory(string channelKey, IReadOnlyList<double> values)
        {
            if (values.Count == 0)
            {
                return;
            }

            List<double> history = GetOrCreateFullSampleHistory(channelKey);
            for (int i = 0; i < values.Count; i++)
            {
                // Values are copied one by one into the list, which grows without any cap.
                history.Add(values[i]);
            }
        }

        private List<double> GetOrCreateFullSampleHistory(string channelKey)
        {
            if (_channelFullSamples.TryGetValue(channelKey, out List<double>? history))
            {
                return history;
            }

            history = [];
            _channelFullSamples[channelKey] = history;
            return history;
        }

        private static void AppendValues(double[] buffer, IReadOnlyList<double> values)
        {
            if (values.Count == 0)
            {
                return;
            }

            // When a batch holds at least as many values as the buffer, only the newest
            // buffer-length values are kept: with 10000 values, entries 1808 to 9999 fill the 8192
            // slots.
            if (values.Count >= buffer.Length)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = values[values.Count - buffer.Length + i];
                }
                return;
            }

            // Otherwise the buffer shifts left by the batch size and the new values fill the tail,
            // so 3 new values drop the 3 oldest and land in the last 3 slots.
            Array.Copy(buffer, values.Count, buffer, 0, buffer.Length - values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                buffer[buffer.Length - values.Count + i] = values[i];
            }
        }

        private void RedrawWaveLines()
        {
            double width = WaveCanvas.ActualWidth;
            double height = WaveCanvas.ActualHeight;
            // Before layout the canvas reports a size of 0, so nothing is drawn until it has a
            // real size.
            if (width <= 1 || height <= 1)
            {
                return;
            }

            double usableWidth = Math.Max(1, width - PlotLeft - PlotRight);
            double usableHeight = Math.Max(1, height - PlotTop - PlotBottom);
            SeriesCanvas.Width = width;
            SeriesCanvas.Height = height;
            SeriesCanvas.Children.Clear();

            // At least 2 visible points are assumed, so the cursor-position math never divides by
            // a zero-width window.
            int visibleCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                // Only selected channels are drawn, and at most the first 8 of them in list order.
                foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels.Where(channel => channel.IsSelected).Take(MaxTotalChannelCount))
                {
                    double[] visibleSamples = GetVisibleSamples(GetDisplaySamples(channel));
                    // A channel whose visible part holds no finite value gets no line at all.
                    if (visibleSamples.All(value => double.IsNaN(value) || double.IsInfinity(value)))
                    {
                        continue;
                    }

                    var line = new Polyline
                    {
                        Stroke = channel.Brush,
                        StrokeThickness = 2,
                        StrokeLineJoin = PenLineJoin.Round,
                        Points = BuildWavePoints(
                            visibleSamples,
                            usableWidth,
                            usableHeight,
                            GetYAxisMinimum(channel),
                            GetYAxisMaximum(channel),
                            PlotLeft,
                            PlotTop,
                            true),
                    };
                    SeriesCanvas.Children.Add(line);
                }
            }

            // Cursors are redrawn after the curves so they are placed against the same visible
            // window.
            UpdateCursorLine(LeftCursorLine, _leftCursorIndex, visibleCount, usableWidth, usableHeight);
            UpdateCursorLine(RightCursorLine, _rightCursorIndex, visibleCount, usableWidth, usableHeight);
            UpdateHorizontalCursorLine(TopCursorLine, _topCursorRatio, usableWidth);
            UpdateHorizontalCursorLine(BottomCursorLine, _bottomCursorRatio, usableWidth);
            UpdateCursorLabels(usableWidth, usableHeight);
        }

        private void RefreshDisplayState()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                // Without a view model only the buttons are refreshed, and nothing is drawn.
                RefreshSamplingCommandState();
                return;
            }

            // Buffers are synced first, so the overlay, cursor values and redraws see the current
            // channel list.
            EnsureChannelBuffers();
            RefreshOverlayMetrics(viewModel);
            UpdateCursorChannelValues();
            TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
            RefreshSamplingCommandState();
            RedrawGridAndAxes();
            RedrawWaveLines();
        }

        private void RefreshSamplingCommandState()
        {
            bool hasConfiguredChannels = GetConfiguredSampleChannels(DataContext as OscillogramConfigViewModel).Count > 0;
            // Start needs at least one configured channel and no sampling running or stopping;
            // Stop is enabled only while sampling and not already stopping.
            bool canStart = !_isSampling && !_isStoppingSampling && hasConfiguredChannels;
            bool canStop = !_isStoppingSampling && _isSampling;
            StartButton.IsEnabled = canStart;
            StopButton.IsEnabled = canStop;
            // The channel list cannot be edited while sampling runs or is stopping, and moving or
            // removing also needs a selected row.
            bool canEditChannels = !_isSampling && !_isStoppingSampling;
            bool hasSelectedChannel = ChannelGrid.SelectedItems.Count > 0 || ChannelGrid.SelectedItem is OscilloscopeChannelRowViewModel;
            AddChannelButton.IsEnabled = canEditChannels;
            RemoveChannelButton.IsEnabled = canEditChannels && hasSelectedChannel;
            SignalMoveUpButton.IsEnabled = canEditChannels && hasSelectedChannel;
            SignalMoveDownButton.IsEnabled = canEditChannels && hasSelectedChannel;
            RestoreChannelsButton.IsEnabled = canEditChannels && HasAnyValidSample();
            // Restore needs only a valid sample, but the full curve can only be shown once
            // sampling has fully stopped.
            ShowFullCurveButton.IsEnabled = !_isSampling && !_isStoppingSampling && HasAnyValidSample();
        }
    }
}
