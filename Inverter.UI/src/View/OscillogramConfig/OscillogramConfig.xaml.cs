/*
 * Hosts the oscilloscope view's code-behind: it wires control, grid, cursor-label and language
 * events, then runs a dispatcher timer that drains pending sample batches into per-channel buffers
 * and redraws the plot. Each channel key owns three entries that are kept in step: a fixed-length
 * rolling array padded with NaN, an unbounded full history, and a valid-sample count capped at the
 * array length. On each tick with new data the timer advances elapsed time, optionally follows the
 * latest window and rescales the Y axis, redraws the waves, and refreshes per-channel current,
 * minimum and maximum text at most every 200 ms. Loaded must run first so buffers exist for the
 * view model's channels before drawing, and Unloaded detaches handlers and starts stopping
 * sampling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.OscillogramConfig
{
    public partial class OscillogramConfig : BaseUserControl
    {
        /// <summary>
        /// Delegates to the dock full-screen service each time the layout loads, passing this
        /// control.
        /// </summary>
        private void OscilloscopeFullScreenLayout_Loaded(object sender, RoutedEventArgs e)
        {
            OscilloscopeDockFullScreenService.UseInternalHorizontalScrollingOnly(this);
        }

        /// <summary>
        /// Only a Button sender is forwarded, so the service receives the button that was pressed;
        /// any other sender does nothing.
        /// </summary>
        private void EnterDockFullScreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                OscilloscopeDockFullScreenService.Enter(this, button);
            }
        }
        private const double DefaultTimeWindowSeconds = 10.0;
        private const double MinimumTimeWindowSeconds = 0.01;
        private const double MaximumTimeWindowSeconds = 80.00;
        private const double MinimumManualTimeWindowSeconds = 1.0;
        /// <summary>
        /// Length of every channel's rolling buffer; it also sets the initial view end index to
        /// 8191 and caps the recorded valid-sample count.
        /// </summary>
        private const int WaveHistoryCapacity = 8192;
        /// <summary>
        /// The sample timer fires every 25 ms, so new batches are flushed and drawn up to 40 times
        /// per second.
        /// </summary>
        private const int UiRefreshIntervalMilliseconds = 25;
        private const int MaxTotalChannelCount = 8;
        private const int MaxChannelCountPerDevice = 4;
        private const int RequiredConcurrentSamplingBaudRate = 115200;
        private const double CursorHitTolerancePixels = 10.0;
        private const double ClickMoveTolerancePixels = 4.0;
        private const double PlotLeft = 92.0;
        private const double PlotRight = 96.0;
        private const double PlotTop = 32.0;
        private const double PlotBottom = 30.0;
        private const double YAxisLineSpacing = 14.0;
        private const double YAxisSecondTickTopOffset = 3.0;
        private const double YAxisTickSafeGap = 18.0;
        private const double YAxisTickFontSize = 12.0;
        private const double YAxisAutoPaddingRatio = 0.10;
        /// <summary>
        /// Zoom factors sit just below and above 1, so each 80 ms repeat step changes the scale by
        /// 1%.
        /// </summary>
        private const double ManualZoomInScaleFactor = 0.99;
        private const double ManualZoomOutScaleFactor = 1.01;
        private const int ResumeMonitoringDelayAfterStopMilliseconds = 3000;
        private const double PanUnitsPerGridDivision = 1.0;
        private const double HorizontalPanGridDivisionCount = 10.0;
        private const double VerticalPanGridDivisionCount = 6.0;
        private const double CursorLabelOffsetPixels = 6.0;
        private const int ToolbarZoomRepeatIntervalMilliseconds = 80;
        /// <summary>
        /// Checked on every timer tick against the live sampling start time; once an hour has
        /// passed, sampling is stopped.
        /// </summary>
        private static readonly TimeSpan MaximumSamplingDuration = TimeSpan.FromHours(1);
        private readonly DispatcherTimer _sampleTimer;
        private readonly DispatcherTimer _toolbarZoomRepeatTimer;
        private CancellationTokenSource? _sampleCts;
        private Task? _sampleTask;
        private Task? _stopSamplingTask;
        private readonly object _sampleLock = new();
        /// <summary>
        /// The three sample dictionaries compare keys case-insensitively and are created, removed
        /// and cleared together, so a key present in one is expected in the others.
        /// </summary>
        private readonly Dictionary<string, double[]> _channelSamples = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unlike the rolling buffers, these lists are never trimmed and keep every appended value.
        /// </summary>
        private readonly Dictionary<string, List<double>> _channelFullSamples = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts how many slots of the matching rolling buffer hold real samples, never more than
        /// WaveHistoryCapacity.
        /// </summary>
        private readonly Dictionary<string, int> _channelSampleCounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<OscilloscopeSampleBatch> _pendingSamples = new();
        private readonly List<(OscilloscopeChannelRowViewModel Channel, Point Point, int Index, double Value)> _samplePointHitTargets = new();
        private IOscilloscopeSampleSource _sampleSource = new DefaultBusVoltageSampleSource();
        private readonly Dictionary<string, YAxisRange> _yAxisRanges = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, YAxisRange> _panStartYAxisRanges = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, YAxisRange> _previousSelectionYAxisRanges = new(StringComparer.OrdinalIgnoreCase);
        private bool _showCursors;
        private bool _isSampling;
        private bool _isOnlineSampling;
        private bool _isStoppingSampling;
        private bool _maximumSamplingDurationReached;
        private bool _isRestoringProjectChannels;
        private string? _restoredProjectChannelFilePath;
        private OscilloscopeCurveDataSaveGuard? _lastCompletedCurveSaveGuard;
        private DateTime? _currentSamplingStartedAt;
        private DateTime? _lastSamplingStoppedAt;
        private bool _isSelectingZoom;
        private bool _isBoxSelectionMode;
        private bool _showSamplePoints;
        private bool _isPanningPlot;
        private PlotCursorDragTarget _draggingCursor = PlotCursorDragTarget.None;
        private Point _panStartPoint;
        private int _panStartViewStartIndex;
        private int _panStartViewEndIndex;
        private bool _isYAxisAutoRange = true;
        private bool _isXAxisAutoFollow = true;
        private double _yMin;
        private double _rightYMin;
        private double _yMax = 240.0;
        private double _rightYMax = 240.0;
        private double _configuredTimeWindowSeconds = DefaultTimeWindowSeconds;
        private double _timeWindowSeconds = DefaultTimeWindowSeconds;
        private double _elapsedSeconds;
        private double _sampleIntervalMilliseconds = 2.0;
        private DateTime? _liveSamplingStartedAt;
        private bool _hasCompletedInitialWaveformGrowth;
        private double? _timeAxisIntervalOverrideSeconds;
        private bool _useFullHistoryForVisibleWindow;
        private bool _renderStoppedFullHistory;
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
        private int _leftCursorIndex = 16;
        private int _rightCursorIndex = 144;
        private double _leftCursorSeconds;
        private double _rightCursorSeconds;
        private double _topCursorValue = 180.0;
        private double _bottomCursorValue = 60.0;
        private double _topCursorRatio;
        private double _bottomCursorRatio = 1.0;
        private int _viewStartIndex;
        /// <summary>
        /// Starts on the last buffer slot, which is where the newest sample is written.
        /// </summary>
        private int _viewEndIndex = WaveHistoryCapacity - 1;
        private bool _isUpdatingTimeSlider;
        /// <summary>
        /// MinValue makes the first tick with new samples refresh the channel snapshot at once
        /// instead of waiting 200 ms.
        /// </summary>
        private DateTime _lastSnapshotUpdate = DateTime.MinValue;
        private byte _baudRateCode = 1;
        private byte _sampleIntervalCode = 1;
        private string _statusMessage = string.Empty;
        private string _lastSampleSourceStatusMessage = string.Empty;
        private Color _plotBackgroundColor = Color.FromRgb(5, 5, 5);
        private OscilloscopeSamplingSettings _samplingSettings = OscilloscopeSamplingSettings.Default;
        private double? _toolbarZoomRepeatScaleFactor;
        private OscilloscopeChannelRowViewModel? _selectedScaleChannel;

        /// <summary>
        /// Only wires handlers and builds the two timers; neither timer is started here.
        /// </summary>
        public OscillogramConfig()
        {
            InitializeComponent();
            RegisterCursorLabelDragHandlers();
            PlotHost.ContextMenuOpening += PlotHost_ContextMenuOpening;
            Loaded += OscillogramConfig_Loaded;
            Unloaded += OscillogramConfig_Unloaded;
            ChannelGrid.Loaded += (_, _) => RefreshChannelSnapshot();
            ChannelGrid.CurrentCellChanged += (_, _) => RefreshDisplayState();
            // CellEditEnding fires before the edited value is committed, so the refresh is queued
            // on the dispatcher to run after the commit.
            ChannelGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(RefreshDisplayState);
            ChannelGrid.SelectionChanged += ChannelGrid_SelectionChanged;
            // Background priority lets input and rendering run ahead of sample flushing, while the
            // zoom repeat timer below uses Input priority to stay responsive during a held button.
            _sampleTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(UiRefreshIntervalMilliseconds)
            };
            _sampleTimer.Tick += SampleTimer_Tick;
            _toolbarZoomRepeatTimer = new DispatcherTimer(DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(ToolbarZoomRepeatIntervalMilliseconds)
            };
            _toolbarZoomRepeatTimer.Tick += ToolbarZoomRepeatTimer_Tick;
        }

        /// <summary>
        /// All four cursor labels share one handler, which tells them apart by element name.
        /// </summary>
        private void RegisterCursorLabelDragHandlers()
        {
            LeftCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
            RightCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
            TopCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
            BottomCursorLabel.PreviewMouseLeftButtonDown += CursorLabel_PreviewMouseLeftButtonDown;
        }

        private void CursorLabel_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            // Any sender that is not a FrameworkElement or has an unknown name maps to None, which
            // BeginCursorDrag ignores.
            PlotCursorDragTarget target = (sender as FrameworkElement)?.Name switch
            {
                nameof(LeftCursorLabel) => PlotCursorDragTarget.Left,
                nameof(RightCursorLabel) => PlotCursorDragTarget.Right,
                nameof(TopCursorLabel) => PlotCursorDragTarget.Top,
                nameof(BottomCursorLabel) => PlotCursorDragTarget.Bottom,
                _ => PlotCursorDragTarget.None
            };

            BeginCursorDrag(target, e.GetPosition(WaveCanvas));
            // Marking the tunnelling preview event handled stops the press from routing on to the
            // canvas's own mouse-down handling.
            e.Handled = true;
        }

        /// <summary>
        /// Capturing the mouse keeps move and release events coming to the canvas after the pointer
        /// leaves it; the cursor shape shows a left-right arrow for vertical cursors and an up-down
        /// arrow for horizontal ones, and the cursor jumps to the press position at once.
        /// </summary>
        private void BeginCursorDrag(PlotCursorDragTarget target, Point position)
        {
            if (target == PlotCursorDragTarget.None)
            {
                return;
            }

            _draggingCursor = target;
            WaveCanvas.CaptureMouse();
            WaveCanvas.Cursor = IsVerticalCursor(target) ? Cursors.SizeWE : Cursors.SizeNS;
            MoveDraggingCursor(position);
            RefreshDisplayState();
            UpdateMouseGuides(position);
        }

        /// <summary>
        /// Removing the language handler before adding it keeps repeated Loaded events from
        /// subscribing twice; restored channels are in place before buffers are reset, and the Y
        /// range is applied before cursors are reset to the visible range.
        /// </summary>
        private void OscillogramConfig_Loaded(object sender, RoutedEventArgs e)
        {
            UiLanguageService.Instance.LanguageChanged -= LanguageService_LanguageChanged;
            UiLanguageService.Instance.LanguageChanged += LanguageService_LanguageChanged;
            SubscribeViewModelCloseRequest();
            SubscribeChannelCollection();
            PlotFallback.Visibility = Visibility.Visible;
            RestoreProjectOscilloscopeChannels();
            SubscribeChannelRows();
            ResetWaveSamples(false);
            ApplyYAxisRange();
            ResetCursorPositionsToVisibleRange();
            RefreshChannelSnapshot();
            RefreshDisplayState();
            RedrawWaveLines();
            RedrawGridAndAxes();
        }

        /// <summary>
        /// The stop task is discarded, so unloading does not wait for sampling to finish.
        /// </summary>
        private void OscillogramConfig_Unloaded(object sender, RoutedEventArgs e)
        {
            UiLanguageService.Instance.LanguageChanged -= LanguageService_LanguageChanged;
            StopToolbarZoomRepeat();
            UnsubscribeViewModelCloseRequest();
            UnsubscribeChannelCollection();
            _ = StopSamplingAsync();
        }

        /// <summary>
        /// The refresh is queued on this control's dispatcher, so UI updates run on the UI thread
        /// whichever thread raised the event.
        /// </summary>
        private void LanguageService_LanguageChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(
                () =>
                {
                    if (DataContext is OscillogramConfigViewModel viewModel)
                    {
                        foreach (var channel in viewModel.Channels)
                        {
                            channel.RefreshLocalizedAxisOptions();
                        }
                    }

                    RefreshLocalizedChannelNames();
                    RefreshDisplayState();
                    RedrawGridAndAxes();
                    RedrawWaveLines();
                });
        }

        /// <summary>
        /// The remove-then-add pair keeps a single subscription on the current view model across
        /// repeated loads.
        /// </summary>
        private void SubscribeViewModelCloseRequest()
        {
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                viewModel.StopSamplingRequestedAsync -= StopSamplingForCloseAsync;
                viewModel.StopSamplingRequestedAsync += StopSamplingForCloseAsync;
            }
        }

        private void UnsubscribeViewModelCloseRequest()
        {
            if (DataContext is OscillogramConfigViewModel viewModel)
            {
                viewModel.StopSamplingRequestedAsync -= StopSamplingForCloseAsync;
            }
        }

        /// <summary>
        /// Adapts StopSamplingAsync to the view model's stop request so closing waits on the same
        /// stop task.
        /// </summary>
        private Task StopSamplingForCloseAsync()
        {
            return StopSamplingAsync();
        }

        private void SampleTimer_Tick(object? sender, EventArgs e)
        {
            // The flag is set before the stop starts, so later ticks do not launch a second stop;
            // that tick returns without flushing.
            if (_isSampling &&
                !_isStoppingSampling &&
                !_maximumSamplingDurationReached &&
                _liveSamplingStartedAt.HasValue &&
                DateTime.Now - _liveSamplingStartedAt.Value >= MaximumSamplingDuration)
            {
                _maximumSamplingDurationReached = true;
                _ = StopSamplingAfterMaximumDurationAsync();
                return;
            }

            bool hasNewSamples = FlushPendingSamplesToBuffers();
            // With no drained batches, nothing is redrawn and the snapshot is not refreshed.
            if (!hasNewSamples)
            {
                return;
            }

            if (_isXAxisAutoFollow)
            {
                ApplyLatestAutoFollowViewWindow();
            }

            // Grid and axes are redrawn here only when auto-range is on and ApplyYAxisRange
            // reports a change.
            if (_isYAxisAutoRange && ApplyYAxisRange())
            {
                RedrawGridAndAxes();
            }

            RedrawWaveLines();

            // Throttles snapshot and axis refreshes: with 25 ms ticks and steady data, roughly
            // every eighth tick passes this check.
            if ((DateTime.Now - _lastSnapshotUpdate).TotalMilliseconds >= 200)
            {
                RefreshChannelSnapshot();
                RedrawGridAndAxes();
                _lastSnapshotUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// Returns true whenever any batch was drained, even if those batches added no points.
        /// </summary>
        private bool FlushPendingSamplesToBuffers()
        {
            List<OscilloscopeSampleBatch> batches = DrainPendingSamples();
            if (batches.Count == 0)
            {
                return false;
            }

            // Counts are summed per source, with a null source key grouped under the empty key.
            var appendedByDevice = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < batches.Count; i++)
            {
                OscilloscopeSampleBatch batch = batches[i];
                int appendedCount = AppendSampleBatch(batch);
                string sourceKey = batch.SourceKey ?? string.Empty;
                appendedByDevice.TryGetValue(sourceKey, out int previousAppendedCount);
                appendedByDevice[sourceKey] = previousAppendedCount + appendedCount;
            }

            // Time advances by the busiest source, not the total: if source A sends batches of 30
            // and 20 points and source B sends 40, the advance is 50 points, not 90.
            int appendedPointCount = appendedByDevice.Values.DefaultIfEmpty(0).Max();
            if (appendedPointCount > 0)
            {
                // During live sampling or while stopping, elapsed time follows the wall clock
                // since sampling began, so it does not drift with batch sizes.
                if ((_isSampling || _isStoppingSampling) && _liveSamplingStartedAt.HasValue)
                {
                    _elapsedSeconds = Math.Max(
                        0.0,
                        (DateTime.Now - _liveSamplingStartedAt.Value).TotalSeconds);
                }
                else
                {
                    // Otherwise elapsed time grows by point count times interval, e.g. 50 points
                    // at 2 ms adds 0.1 s.
                    _elapsedSeconds += appendedPointCount * GetSampleIntervalSeconds();
                }
            }

            return true;
        }

        /// <summary>
        /// Without a view model nothing happens; with no channels the overlay is still rebuilt
        /// (leaving it empty) and the duration text updated.
        /// </summary>
        private void RefreshChannelSnapshot()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            if (viewModel.Channels.Count == 0)
            {
                RefreshOverlayMetrics(viewModel);
                TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
                return;
            }

            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels)
            {
                channel.DeviceState = ResolveChannelDeviceState(viewModel, channel);
                // NaN and infinite values, including the NaN padding of unfilled buffer slots, are
                // left out, so minimum and maximum cover real samples only.
                double[] valid = GetRawValidSamples(channel).Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToArray();
                if (valid.Length == 0)
                {
                    // A channel with no finite sample shows "--" in all three value fields.
                    channel.CurrentValue = "--";
                    channel.MinValue = "--";
                    channel.MaxValue = "--";
                    continue;
                }

                // The current value is the last finite sample, not necessarily the last buffer
                // slot.
                double current = valid[^1];
                channel.CurrentValue = channel.FormatSampleValue(current);
                channel.MinValue = channel.FormatSampleValue(valid.Min());
                channel.MaxValue = channel.FormatSampleValue(valid.Max());
            }

            RefreshOverlayMetrics(viewModel);
            UpdateCursorChannelValues();
            TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
        }

        /// <summary>
        /// Looks up the session by id first and by device name only if that fails; a missing
        /// session, or one not reporting online, gets the offline label.
        /// </summary>
        private static string ResolveChannelDeviceState(
            OscillogramConfigViewModel viewModel,
            OscilloscopeChannelRowViewModel channel)
        {
            IDeviceSession? session = viewModel.FindSessionById(channel.SessionId)
                                      ?? viewModel.FindSessionByDeviceName(channel.DeviceName);
            return session?.IsOnline == true ? T("在线") : T("离线");
        }

        /// <summary>
        /// The panel is rebuilt from scratch on every call, one line per selected channel, with the
        /// selected scale channel in bold.
        /// </summary>
        private void RefreshOverlayMetrics(OscillogramConfigViewModel viewModel)
        {
            OverlayMetricsPanel.Children.Clear();
            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels.Where(item => item.IsSelected))
            {
                bool isSelectedScale = ReferenceEquals(channel, TryGetSelectedScaleChannel());
                // TrimEnd drops the trailing space left when a channel has an empty unit.
                var text = new TextBlock
                {
                    Text = $"{channel.ChannelName}：{channel.CurrentValue} {channel.Unit}".TrimEnd(),
                    Foreground = channel.Brush,
                    FontSize = YAxisTickFontSize,
                    FontWeight = isSelectedScale ? FontWeights.Bold : FontWeights.SemiBold,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(0, 2, 0, 0)
                };
                OverlayMetricsPanel.Children.Add(text);
            }
        }

        /// <summary>
        /// Clearing all three dictionaries and then calling EnsureChannelBuffers leaves fresh
        /// NaN-filled buffers with zero counts for every current channel.
        /// </summary>
        private void ResetWaveSamples(bool resetCursors)
        {
            _channelSamples.Clear();
            _channelSampleCounts.Clear();
            _channelFullSamples.Clear();
            EnsureChannelBuffers();
            UpdateCursorChannelValues();
            _elapsedSeconds = 0;
            _liveSamplingStartedAt = null;
            _hasCompletedInitialWaveformGrowth = false;
            _timeAxisIntervalOverrideSeconds = null;
            _useFullHistoryForVisibleWindow = false;
            _renderStoppedFullHistory = false;
            // The view end returns to the newest slot and the window to the configured length, so
            // the plot shows the latest data again.
            _viewEndIndex = WaveHistoryCapacity - 1;
            SetLatestViewWindowSeconds(_configuredTimeWindowSeconds);
            if (resetCursors)
            {
                ResetCursorPositionsToVisibleRange();
            }
        }

        /// <summary>
        /// Returns the largest value count among the batch's channels, e.g. channels with 10 and 12
        /// values give 12; an empty batch returns 0 before any buffer is touched.
        /// </summary>
        private int AppendSampleBatch(OscilloscopeSampleBatch batch)
        {
            if (batch.Channels.Count == 0)
            {
                return 0;
            }

            EnsureChannelBuffers();
            int appendedCount = 0;
            foreach (OscilloscopeChannelSamples channel in batch.Channels)
            {
                double[] buffer = GetOrCreateChannelBuffer(channel.ChannelKey);
                AppendValues(buffer, channel.Values);
                RecordValidSampleCount(channel.ChannelKey, channel.Values.Count);
                AppendFullSampleHistory(channel.ChannelKey, channel.Values);
                appendedCount = Math.Max(appendedCount, channel.Values.Count);
            }

            return appendedCount;
        }

        /// <summary>
        /// First drops every stored key no longer present among the view model's channels, from all
        /// three dictionaries, then creates entries for new channels; without a view model it does
        /// nothing.
        /// </summary>
        private void EnsureChannelBuffers()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            var activeKeys = new HashSet<string>(
                viewModel.Channels.Select(channel => channel.ChannelKey),
                StringComparer.OrdinalIgnoreCase);
            foreach (string removedKey in _channelSamples.Keys
                                             .Where(key => !activeKeys.Contains(key))
                                             .ToList())
            {
                _channelSamples.Remove(removedKey);
                _channelSampleCounts.Remove(removedKey);
                _channelFullSamples.Remove(removedKey);
            }

            foreach (OscilloscopeChannelRowViewModel channel in viewModel.Channels)
            {
                GetOrCreateChannelBuffer(channel.ChannelKey);
            }
        }

        /// <summary>
        /// New buffers are filled with NaN so unfilled slots read as missing data; TryAdd keeps any
        /// existing count or history for the key.
        /// </summary>
        private double[] GetOrCreateChannelBuffer(string channelKey)
        {
            if (_channelSamples.TryGetValue(channelKey, out double[]? buffer))
            {
                return buffer;
            }

            buffer = new double[WaveHistoryCapacity];
            Array.Fill(buffer, double.NaN);
            _channelSamples[channelKey] = buffer;
            _channelSampleCounts.TryAdd(channelKey, 0);
            _channelFullSamples.TryAdd(channelKey, new List<double>());
            return buffer;
        }

        /// <summary>
        /// The count saturates at the buffer length: 8000 stored plus 500 new gives 8192, not 8500.
        /// </summary>
        private void RecordValidSampleCount(string channelKey, int appendedCount)
        {
            if (appendedCount <= 0)
            {
                return;
            }

            _channelSampleCounts.TryGetValue(channelKey, out int previousCount);
            _channelSampleCounts[channelKey] = Math.Min(WaveHistoryCapacity, previousCount + appendedCount);
        }

        /// <summary>
        /// Every value is appended with no limit, so this history grows for as long as sampling
        /// runs.
        /// </summary>
        private void AppendFullSampleHistory(string channelKey, IReadOnlyList<double> values)
        {
            if (values.Count == 0)
            {
                return;
            }

            List<double> history = GetOrCreateFullSampleHistory(channelKey);
            for (int i = 0; i < values.Count; i++)
            {
                history.Add(values[i]);
            }
        }

        private List<double> GetOrCreateFullSampleHistory(string channelKey)
        {
            if (_channelFullSamples.TryGetValue(channelKey, out List<double>? history))
            {
                return history;
            }

            history = new List<double>();
            _channelFullSamples[channelKey] = history;
            return history;
        }

        /// <summary>
        /// Keeps a shift-left rolling window with the newest value in the last slot.
        /// </summary>
        private static void AppendValues(double[] buffer, IReadOnlyList<double> values)
        {
            if (values.Count == 0)
            {
                return;
            }

            // When the new values fill the whole buffer, only the newest ones are kept: 10000
            // values into 8192 slots copies values 1808 to 9999.
            if (values.Count >= buffer.Length)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = values[values.Count - buffer.Length + i];
                }

                return;
            }

            // Otherwise existing data shifts left by the new count, which Array.Copy handles
            // correctly even though source and target overlap: with 100 values, slots 100 to 8191
            // move to 0 to 8091 and the new values fill 8092 to 8191.
            Array.Copy(buffer, values.Count, buffer, 0, buffer.Length - values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                buffer[buffer.Length - values.Count + i] = values[i];
            }
        }
    }
}
