/*
 * Handles the oscilloscope view's curve files and toolbar actions. Saving builds a camel-case JSON
 * document from the channel rows and each channel's full sample history. Loading rebuilds the
 * rows, the full histories and the right-aligned display buffers from such a file, then runs the
 * redraw and refresh methods. Histories longer than a display buffer are shrunk by a min/max
 * bucket pass that keeps spikes. Most toolbar handlers change shared view fields such as
 * `_viewStartIndex`, `_viewEndIndex`, `_isXAxisAutoFollow` and `_isYAxisAutoRange`, then call the
 * shared redraw and refresh methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Security.Cryptography;
using Inverter.Project.Projects;
using Inverter.UI.Base;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.OscillogramConfig;
using CommunityToolkit.Mvvm.Input;

namespace Inverter.UI.View.OscillogramConfig
{
    public partial class OscillogramConfig : BaseUserControl
    {
        /// <summary>
        /// Returns the Oscilloscope/Records folder beside the current project file and creates it
        /// if needed. Returns null when there is no view model, no project path, or the path has no
        /// directory part. The caller then has no default folder to offer.
        /// </summary>
        private string? ResolveDefaultCurveDataDirectory()
        {
            var viewModel = DataContext as OscillogramConfigViewModel;
            var projectFilePath = viewModel?.CurrentProjectFilePath;
            if (string.IsNullOrWhiteSpace(projectFilePath))
            {
                return null;
            }

            var projectDirectory = System.IO.Path.GetDirectoryName(projectFilePath);
            if (string.IsNullOrWhiteSpace(projectDirectory))
            {
                return null;
            }

            var oscilloscopeDirectory = System.IO.Path.Combine(projectDirectory, "Oscilloscope", "Records");
            // CreateDirectory does nothing when the folder already exists, so calling this
            // repeatedly is harmless.
            Directory.CreateDirectory(oscilloscopeDirectory);
            return oscilloscopeDirectory;
        }

        private void SaveCurveDataToFile(string filePath)
        {
            // A save needs both the view model and a completed-run guard, because the start and
            // stop times are taken from that guard. The guard is set by
            // CaptureCompletedCurveSaveGuard, which LoadCurveDataFromFile also calls, so a freshly
            // loaded file can be saved again.
            if (DataContext is not OscillogramConfigViewModel viewModel || _lastCompletedCurveSaveGuard is null)
            {
                throw new InvalidOperationException("示波器页面上下文未就绪。");
            }

            var channels = viewModel.Channels.ToList();
            // SampleCount is the longest full history across channels, since channels may hold
            // different counts. A channel with no history entry counts as 0, and DefaultIfEmpty
            // keeps Max from throwing when there are no channels.
            var maxSampleCount = channels
                .Select(channel => _channelFullSamples.TryGetValue(channel.ChannelKey, out var channelHistory) ? channelHistory.Count : 0)
                .DefaultIfEmpty(0)
                .Max();
            if (maxSampleCount <= 0)
            {
                throw new InvalidOperationException("当前没有有效采样点。");
            }

            var document = new OscilloscopeCurveFileDocument
            {
                SavedAt = DateTime.Now,
                ProjectFile = viewModel.CurrentProjectFilePath,
                SamplingStartedAt = _lastCompletedCurveSaveGuard.StartedAt,
                SamplingStoppedAt = _lastCompletedCurveSaveGuard.CompletedAt,
                SampleIntervalMilliseconds = _sampleIntervalMilliseconds,
                SampleCount = maxSampleCount,
                Channels = channels.Select((channel, index) => new OscilloscopeCurveFileChannel
                {
                    Order = index,
                    SessionId = channel.SessionId,
                    DeviceName = channel.DeviceName,
                    ChannelKey = channel.ChannelKey,
                    RawChannelKey = channel.RawChannelKey,
                    ChannelName = channel.ChannelName,
                    ChannelCode = channel.ChannelCode,
                    Unit = channel.Unit,
                    UnitCoefficient = channel.UnitCoefficient,
                    YMinimum = channel.YMinimum,
                    YMaximum = channel.YMaximum,
                    VerticalOffset = channel.VerticalOffset,
                    BitStart = channel.BitStart,
                    BitLength = channel.BitLength,
                    Color = FormatColor(channel.Color),
                    IsSelected = channel.IsSelected,
                    IsInverted = channel.IsInverted,
                    YAxisSide = OscilloscopeChannelRowViewModel.FormatYAxisSideForStorage(channel.YAxisSide),
                    Samples = _channelFullSamples.TryGetValue(channel.ChannelKey, out var history)
                        ? history.ToList()
                        : new List<double>()
                }).ToList()
            };

            // GetDirectoryName returns null for a root or bare path; "." then makes
            // CreateDirectory target the current directory instead of failing on null.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath) ?? ".");
            File.WriteAllText(filePath, JsonSerializer.Serialize(document, CreateCurveFileJsonOptions()), Encoding.UTF8);
        }

        private void LoadCurveDataFromFile(string filePath)
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                throw new InvalidOperationException("示波器页面上下文未就绪。");
            }

            // Reads a file written by SaveCurveDataToFile with the same JSON options, so the
            // camel-case property names match. A null result or a file with no channels throws
            // before any existing state is touched.
            var json = File.ReadAllText(filePath, Encoding.UTF8);
            var document = JsonSerializer.Deserialize<OscilloscopeCurveFileDocument>(json, CreateCurveFileJsonOptions())
                ?? throw new InvalidOperationException("曲线文件内容为空或格式不正确。");
            if (document.Channels.Count == 0)
            {
                throw new InvalidOperationException("曲线文件中没有通道数据。");
            }

            // The restoring flag stays raised while rows are rebuilt and is lowered in the finally
            // block even if a row fails. Any code that checks the flag sees a consistent value
            // once this block exits.
            _isRestoringProjectChannels = true;
            try
            {
                foreach (var existing in viewModel.Channels.ToList())
                {
                    // Handlers are detached before Clear so the discarded rows stop calling
                    // ChannelRow_PropertyChanged.
                    existing.PropertyChanged -= ChannelRow_PropertyChanged;
                }

                viewModel.Channels.Clear();
                // All three sample stores are keyed by ChannelKey. They are cleared together so
                // that no key from the previous channel set survives.
                _channelSamples.Clear();
                _channelSampleCounts.Clear();
                _channelFullSamples.Clear();

                // Each row's index is the current row count, so a row missing its key or colour
                // gets a fallback built from its position after sorting.
                foreach (var fileChannel in document.Channels.OrderBy(channel => channel.Order))
                {
                    var row = CreateChannelRow(fileChannel, viewModel.Channels.Count);
                    viewModel.Channels.Add(row);

                    var history = fileChannel.Samples ?? new List<double>();
                    _channelFullSamples[row.ChannelKey] = history.ToList();
                    // The display count is capped at WaveHistoryCapacity. The full history is kept
                    // whole in _channelFullSamples, so it can still be saved or shown as a full
                    // curve.
                    _channelSampleCounts[row.ChannelKey] = Math.Min(WaveHistoryCapacity, history.Count);
                    var displayBuffer = GetOrCreateChannelBuffer(row.ChannelKey);
                    // The buffer is filled with NaN first because CopyHistoryToDisplayBuffer
                    // writes only the tail. Leading slots must not keep values from an earlier
                    // channel.
                    Array.Fill(displayBuffer, double.NaN);
                    CopyHistoryToDisplayBuffer(history, displayBuffer, Math.Min(WaveHistoryCapacity, history.Count));
                }
            }
            finally
            {
                _isRestoringProjectChannels = false;
            }

            // A missing or non-positive interval in the file keeps the current interval. This
            // avoids a zero divisor in later time calculations.
            _sampleIntervalMilliseconds = document.SampleIntervalMilliseconds > 0
                ? document.SampleIntervalMilliseconds
                : _sampleIntervalMilliseconds;
            // Takes the larger of the stored SampleCount and the longest loaded history, so a
            // stale or zero SampleCount cannot shorten the time axis. For example, a stored 0 with
            // a 5000-sample history gives 5000.
            var loadedSampleCount = Math.Max(document.SampleCount, _channelFullSamples.Values.Select(history => history.Count).DefaultIfEmpty(0).Max());
            // The visible point count is at least 2, so the time axis always has a span, and at
            // most the buffer capacity.
            var loadedDisplayCount = Math.Min(WaveHistoryCapacity, Math.Max(2, _channelSampleCounts.Values.DefaultIfEmpty(0).Max()));
            RestoreLoadedCurveTimeAxis(loadedSampleCount, loadedDisplayCount);
            _currentSamplingStartedAt = document.SamplingStartedAt;
            _lastSamplingStoppedAt = document.SamplingStoppedAt;
            // The guard is captured after the file's start and stop times are restored, so a later
            // save writes those same times back.
            CaptureCompletedCurveSaveGuard();

            // The rows are resubscribed only after the restoring flag is cleared. The redraw steps
            // that follow need the restored ranges and buffers in place.
            SubscribeChannelRows();
            ApplyYAxisRange();
            ResetViewAndXCursorsToValidSampleRange();
            ResetYCursorsToVisibleRange();
            RedrawGridAndAxes();
            RedrawWaveLines();
            RefreshChannelSnapshot();
            RefreshDisplayState();
            RefreshSamplingCommandState();
        }

        /// <summary>
        /// Builds a row from stored channel data and fills in fallbacks for empty fields. With no
        /// key, index 2 and raw key "A" give "loaded:2:A". An unreadable colour becomes the palette
        /// colour for the index. A unit coefficient of 0 becomes 1 so values are not scaled to
        /// zero. The readout strings start as placeholders until the next snapshot refresh.
        /// </summary>
        private static OscilloscopeChannelRowViewModel CreateChannelRow(OscilloscopeCurveFileChannel fileChannel, int index)
        {
            var fallbackColor = PickNextChannelColor(index);
            var color = ParseColor(fileChannel.Color, fallbackColor);
            return new OscilloscopeChannelRowViewModel(
                string.IsNullOrWhiteSpace(fileChannel.ChannelKey) ? $"loaded:{index}:{fileChannel.RawChannelKey}" : fileChannel.ChannelKey,
                fileChannel.RawChannelKey,
                fileChannel.SessionId,
                string.IsNullOrWhiteSpace(fileChannel.DeviceName) ? T("历史数据") : fileChannel.DeviceName,
                T(fileChannel.ChannelName),
                fileChannel.ChannelCode,
                color,
                fileChannel.IsSelected,
                currentValue: "0.0",
                y1: "--",
                y2: "--",
                deltaY: "--",
                minValue: "0.0",
                maxValue: "0.0",
                unit: fileChannel.Unit,
                yMinimum: fileChannel.YMinimum,
                yMaximum: fileChannel.YMaximum,
                defaultColor: color,
                unitCoefficient: fileChannel.UnitCoefficient == 0 ? 1d : fileChannel.UnitCoefficient,
                bitStart: fileChannel.BitStart,
                bitLength: fileChannel.BitLength)
            {
                IsInverted = fileChannel.IsInverted,
                VerticalOffset = fileChannel.VerticalOffset,
                YAxisSide = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(fileChannel.YAxisSide)
            };
        }

        /// <summary>
        /// A new options object is built on each call. Save and load must share these settings, or
        /// camel-case property names would not map back.
        /// </summary>
        private static JsonSerializerOptions CreateCurveFileJsonOptions()
        {
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with an underscore. If the result
        /// is empty or whitespace, it falls back to a timestamped .ivw name.
        /// </summary>
        private static string SanitizeExportFileName(string value)
        {
            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            var sanitized = new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(sanitized)
                ? $"oscilloscope_{DateTime.Now:yyyyMMdd_HHmmss}.ivw"
                : sanitized;
        }

        private void ErrorRippleButton_Click(object sender, RoutedEventArgs e)
        {
            // Stopping is started without awaiting it, so the demo buffers are filled straight
            // away.
            _ = StopSamplingAsync();

            // The wave shape is chosen by ChannelCode. For code 3 the spike adds 12 for indices 91
            // to 119. At index 100 the phase is 12, giving about 324 + sin(2.4)·0.5 + 12 ≈ 336.3.
            FillDemoSamples((channel, index) =>
            {
                var phase = index * 0.12d;
                return channel.ChannelCode switch
                {
                    3 => 324d + (Math.Sin(phase * 0.2) * 0.5d) + (index is > 90 and < 120 ? 12 : 0),
                    4 => 12d + (Math.Abs(Math.Sin(phase * 1.4)) * 7d),
                    5 => 150d + (Math.Sin(phase) * 45d),
                    6 => 90d + (Math.Sin(phase * 0.8) * 40d),
                    _ => 50d + (Math.Sin(phase * 0.5) * 20d)
                };
            });
            // The view is reset to the whole buffer so the full generated wave is visible.
            _viewStartIndex = 0;
            _viewEndIndex = WaveHistoryCapacity - 1;
            _statusMessage = "已载入故障波纹示例。";
            RefreshDisplayState();
            RefreshChannelSnapshot();
        }

        private void SdRippleButton_Click(object sender, RoutedEventArgs e)
        {
            _ = StopSamplingAsync();

            // These are mostly linear ramps. For example, code 5 at index 100 gives 30 + 220 =
            // 250.
            FillDemoSamples((channel, index) => channel.ChannelCode switch
            {
                3 => 320d + (Math.Sin(index * 0.03) * 0.3d),
                4 => 3d + (index * 0.02d),
                5 => 30d + (index * 2.2d),
                6 => 10d + (index * 0.05d),
                _ => index * 0.1d
            });
            _viewStartIndex = 0;
            _viewEndIndex = WaveHistoryCapacity - 1;
            _statusMessage = "已载入 SD 卡波纹示例。";
            RefreshDisplayState();
            RefreshChannelSnapshot();
        }

        /// <summary>
        /// Writes generated values into every slot of each channel's display buffer and marks the
        /// buffer as fully used. _channelFullSamples is not touched, so saving and the full-curve
        /// view do not include demo data. Nothing happens without a view model.
        /// </summary>
        private void FillDemoSamples(Func<OscilloscopeChannelRowViewModel, int, double> generator)
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            // Ensures every channel has a display buffer before GetOrCreateChannelBuffer is called
            // in the loop.
            EnsureChannelBuffers();

            foreach (var channel in viewModel.Channels)
            {
                var buffer = GetOrCreateChannelBuffer(channel.ChannelKey);
                for (var i = 0; i < buffer.Length; i++)
                {
                    buffer[i] = generator(channel, i);
                }
                _channelSampleCounts[channel.ChannelKey] = buffer.Length;
            }
        }

        private void PreviousCursorButton_Click(object sender, RoutedEventArgs e)
        {
            // Moves the cursor window by 4 in either direction.
            MoveCursorWindow(-4);
        }

        private void NextCursorButton_Click(object sender, RoutedEventArgs e)
        {
            MoveCursorWindow(4);
        }

        private void BoxSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag mirrors the mode as the text "True" or "False". Turning the mode off cancels
            // any zoom rectangle still being dragged.
            _isBoxSelectionMode = !_isBoxSelectionMode;
            BoxSelectionButton.Tag = _isBoxSelectionMode ? "True" : "False";
            if (!_isBoxSelectionMode)
            {
                CancelZoomSelection();
            }
        }

        private void ZoomInButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyToolbarXAxisZoom(ManualZoomInScaleFactor);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyToolbarXAxisZoom(ManualZoomOutScaleFactor);
        }

        /// <summary>
        /// Zooms the X range around the centre of the current view. Auto-follow stays on only while
        /// sampling is running or stopping. The target count is kept between minimumPointCount and
        /// WaveHistoryCapacity. At a 0.01 s interval the minimum is max(8, 100 + 1) = 101 points,
        /// so one second always stays visible. A factor of 0.5 on a 400-point view targets 200
        /// points.
        /// </summary>
        private void ApplyToolbarXAxisZoom(double scaleFactor)
        {
            var shouldFollowSampling = _isSampling || _isStoppingSampling;
            _isXAxisAutoFollow = shouldFollowSampling;

            // The current count is at least 2, so scaling a collapsed range still produces a
            // usable width.
            var currentCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
            var minimumPointCount = Math.Max(8, (int)Math.Round(1d / GetSampleIntervalSeconds()) + 1);
            var targetCount = Math.Clamp((int)Math.Round(currentCount * scaleFactor), minimumPointCount, WaveHistoryCapacity);
            var centerIndex = _viewStartIndex + (int)Math.Round((_viewEndIndex - _viewStartIndex) * 0.5d);
            SetViewRangeByCount(centerIndex, targetCount, focusRatio: 0.5d);
            // While sampling, the window seconds are reapplied so the view stays tied to the
            // newest samples after the resize.
            if (shouldFollowSampling)
            {
                SetLatestViewWindowSeconds(_timeWindowSeconds);
            }

            // When a scale channel is selected, the Y axes are zoomed by the same factor and auto
            // range is switched off. Otherwise the next auto range would undo the zoom.
            if (TryGetSelectedScaleChannel() is not null)
            {
                _isYAxisAutoRange = false;
                ApplyCenteredYAxisZoom(scaleFactor);
            }

            RefreshDisplayState();
        }

        private void ZoomButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The button that was pressed is identified by reference, which sets the factor the
            // repeat timer will keep applying.
            _toolbarZoomRepeatScaleFactor = ReferenceEquals(sender, ZoomInButton)
                ? ManualZoomInScaleFactor
                : ManualZoomOutScaleFactor;
            _toolbarZoomRepeatTimer.Start();
        }

        private void ZoomButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            StopToolbarZoomRepeat();
        }

        /// <summary>
        /// Losing mouse capture stops the repeat even when the button is released outside the
        /// control, where PreviewMouseLeftButtonUp may not be raised.
        /// </summary>
        private void ZoomButton_LostMouseCapture(object sender, MouseEventArgs e)
        {
            StopToolbarZoomRepeat();
        }

        private void ToolbarZoomRepeatTimer_Tick(object? sender, EventArgs e)
        {
            // A tick still queued after StopToolbarZoomRepeat finds the factor cleared and does
            // nothing.
            if (_toolbarZoomRepeatScaleFactor is null)
            {
                return;
            }

            ApplyToolbarXAxisZoom(_toolbarZoomRepeatScaleFactor.Value);
        }

        private void StopToolbarZoomRepeat()
        {
            _toolbarZoomRepeatTimer.Stop();
            _toolbarZoomRepeatScaleFactor = null;
        }

        /// <summary>
        /// Applies the same scale factor to each axis key returned by GetYAxisInteractionKeys.
        /// </summary>
        private void ApplyCenteredYAxisZoom(double scaleFactor)
        {
            foreach (var axisKey in GetYAxisInteractionKeys())
            {
                ScaleYAxisRange(axisKey, scaleFactor);
            }
        }

        private void FitButton_Click(object sender, RoutedEventArgs e)
        {
            // Fitting only applies while sampling is running and not stopping. It returns early
            // when follow and auto range are both already on, which skips a redraw that would
            // change nothing.
            if (!_isSampling || _isStoppingSampling)
            {
                return;
            }

            if (_isSampling && _isXAxisAutoFollow && _isYAxisAutoRange)
            {
                return;
            }

            _isYAxisAutoRange = true;
            _isXAxisAutoFollow = true;
            // The configured window is used rather than the current one, so any zoom in effect is
            // undone.
            SetLatestViewWindowSeconds(_configuredTimeWindowSeconds);
            ApplyYAxisRange();
            RefreshSamplingCommandState();
            RedrawGridAndAxes();
            RedrawWaveLines();
            // The time label is set directly to the visible duration with three decimals.
            TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
        }

        private void ShowFullCurveButton_Click(object sender, RoutedEventArgs e)
        {
            // The full curve is only built from stopped data, because it overwrites the display
            // buffers that live sampling writes into.
            if (_isSampling || _isStoppingSampling)
            {
                StatusTextSafe("显示完整曲线需要先停止示波器采集。");
                return;
            }

            if (!TryApplyFullCurveRange())
            {
                StatusTextSafe("当前还没有可显示的采样数据。");
                return;
            }

            RefreshDisplayState();
        }

        /// <summary>
        /// Shrinks every channel's full history into its display buffer and points the view at the
        /// filled tail. The time axis is then stretched to the real recording length. With 10001
        /// samples at 1 ms, elapsed is 10 s. If displayCount is 2001, each display step then stands
        /// for 10 / 2000 = 5 ms, set through _timeAxisIntervalOverrideSeconds.
        /// </summary>
        private bool TryApplyFullCurveRange(bool showStatus = true)
        {
            if (!TryBuildFullCurveDisplayBuffers(out var displayCount, out var totalHistoryCount))
            {
                return false;
            }

            var displaySampleCount = Math.Max(2, displayCount);
            // Data is right-aligned in the buffer, so the visible range is the last
            // displaySampleCount slots.
            _viewStartIndex = Math.Max(0, WaveHistoryCapacity - displaySampleCount);
            _viewEndIndex = WaveHistoryCapacity - 1;
            _isXAxisAutoFollow = false;
            _elapsedSeconds = Math.Max(0d, (totalHistoryCount - 1) * GetSampleIntervalSeconds());
            // The override is floored at 1e-6 s so that a zero elapsed time does not give a zero
            // step. With only one display point there is no step, so the override is cleared.
            _timeAxisIntervalOverrideSeconds = displayCount > 1
                ? Math.Max(1e-6d, _elapsedSeconds / (displayCount - 1))
                : null;
            _useFullHistoryForVisibleWindow = false;
            _renderStoppedFullHistory = true;
            _timeWindowSeconds = GetVisibleDurationSeconds();
            _isYAxisAutoRange = true;
            ApplyYAxisRange();
            if (showStatus)
            {
                StatusTextSafe("已点击完整曲线。");
            }
            return true;
        }

        /// <summary>
        /// Returns false when there is no view model or no history anywhere. The longest history
        /// sets displayCount, so all channels share one time scale. A channel with no history gets
        /// an all-NaN buffer and a count of 0.
        /// </summary>
        private bool TryBuildFullCurveDisplayBuffers(out int displayCount, out int totalHistoryCount)
        {
            displayCount = 0;
            totalHistoryCount = 0;
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return false;
            }

            foreach (var channel in viewModel.Channels)
            {
                if (_channelFullSamples.TryGetValue(channel.ChannelKey, out var channelHistory))
                {
                    totalHistoryCount = Math.Max(totalHistoryCount, channelHistory.Count);
                }
            }

            if (totalHistoryCount <= 0)
            {
                return false;
            }

            displayCount = Math.Min(WaveHistoryCapacity, totalHistoryCount);

            foreach (var channel in viewModel.Channels)
            {
                var buffer = GetOrCreateChannelBuffer(channel.ChannelKey);
                Array.Fill(buffer, double.NaN);

                if (!_channelFullSamples.TryGetValue(channel.ChannelKey, out var channelHistory) || channelHistory.Count == 0)
                {
                    _channelSampleCounts[channel.ChannelKey] = 0;
                    continue;
                }

                // A shorter channel is shrunk to its own length or less, never stretched. Its
                // points are still right-aligned, so they line up with the newest end of the
                // longer channels.
                var destinationCount = Math.Min(displayCount, channelHistory.Count);
                CopyHistoryToDisplayBuffer(channelHistory, buffer, destinationCount);
                _channelSampleCounts[channel.ChannelKey] = destinationCount;
            }

            return true;
        }

        /// <summary>
        /// Writes history into the tail of the buffer and leaves the leading slots as they were.
        /// Callers fill the buffer with NaN first. Histories that fit are copied unchanged; longer
        /// ones go through BuildPeakPreservingSamples.
        /// </summary>
        private static void CopyHistoryToDisplayBuffer(IReadOnlyList<double> history, double[] buffer, int targetCount)
        {
            if (history.Count == 0 || targetCount <= 0)
            {
                return;
            }

            var destinationCount = Math.Min(targetCount, buffer.Length);
            // With room for a single point, only the newest sample is kept, in the last slot.
            if (destinationCount == 1)
            {
                buffer[^1] = history[^1];
                return;
            }

            if (history.Count <= destinationCount)
            {
                // The offset cannot be negative here, because history.Count is no larger than
                // destinationCount, which is at most buffer.Length.
                var offset = buffer.Length - history.Count;
                for (var i = 0; i < history.Count; i++)
                {
                    buffer[offset + i] = history[i];
                }

                return;
            }

            var compressed = BuildPeakPreservingSamples(history, 0, history.Count - 1, destinationCount);
            var destinationOffset = buffer.Length - compressed.Length;
            for (var i = 0; i < compressed.Length; i++)
            {
                buffer[destinationOffset + i] = compressed[i];
            }
        }

        /// <summary>
        /// Reduces a source range to at most maximumPointCount values while keeping spikes. The
        /// first and last samples are kept. The interior is split into buckets, and each bucket
        /// adds its minimum and maximum in their original order. For 10 samples and a maximum of 6,
        /// there are 2 buckets over 8 interior points. Indices 1 to 4 and 5 to 8 each give a min
        /// and a max, which with indices 0 and 9 makes 6 values.
        /// </summary>
        private static double[] BuildPeakPreservingSamples(
            IReadOnlyList<double> history,
            int sourceStartIndex,
            int sourceEndIndex,
            int maximumPointCount)
        {
            if (history.Count == 0 || maximumPointCount <= 0)
            {
                return Array.Empty<double>();
            }

            // Both ends are clamped to the history, and the end is never before the start, so the
            // range always holds at least one sample.
            var clampedStart = Math.Clamp(sourceStartIndex, 0, history.Count - 1);
            var clampedEnd = Math.Clamp(sourceEndIndex, clampedStart, history.Count - 1);
            var sourceCount = clampedEnd - clampedStart + 1;
            if (sourceCount <= maximumPointCount)
            {
                var copied = new double[sourceCount];
                for (var i = 0; i < sourceCount; i++)
                {
                    copied[i] = history[clampedStart + i];
                }

                return copied;
            }

            // Below 4 points there is no room for a min/max pair plus both ends, so evenly spaced
            // samples are taken instead. For 11 source samples and a maximum of 3, the step is 5
            // and indices 0, 5 and 10 are picked.
            if (maximumPointCount < 4)
            {
                var compressed = new double[maximumPointCount];
                var step = (sourceCount - 1d) / Math.Max(1d, maximumPointCount - 1d);
                for (var i = 0; i < compressed.Length; i++)
                {
                    compressed[i] = history[clampedStart + (int)Math.Round(i * step)];
                }

                return compressed;
            }

            // Two slots are kept for the first and last samples and each bucket uses two. For a
            // maximum of 7 that gives (7 - 2) / 2 = 2 buckets.
            var bucketCount = Math.Max(1, (maximumPointCount - 2) / 2);
            var interiorCount = Math.Max(1, sourceCount - 2);
            var sampled = new List<double>(2 + bucketCount * 2)
            {
                history[clampedStart]
            };

            for (var bucket = 0; bucket < bucketCount; bucket++)
            {
                // Bucket bounds are computed by floor division over the interior, so bucket sizes
                // differ by at most one. The end bound is exclusive.
                var bucketStart = clampedStart + 1 + (int)Math.Floor(bucket * interiorCount / (double)bucketCount);
                var bucketEnd = clampedStart + 1 + (int)Math.Floor((bucket + 1) * interiorCount / (double)bucketCount);
                // The clamp gives each bucket at least one sample. A one-sample bucket has min and
                // max on the same index, so that value is added twice.
                bucketEnd = Math.Clamp(bucketEnd, bucketStart + 1, clampedEnd);

                var minIndex = bucketStart;
                var maxIndex = bucketStart;
                for (var sourceIndex = bucketStart + 1; sourceIndex < bucketEnd; sourceIndex++)
                {
                    if (history[sourceIndex] < history[minIndex])
                    {
                        minIndex = sourceIndex;
                    }

                    if (history[sourceIndex] > history[maxIndex])
                    {
                        maxIndex = sourceIndex;
                    }
                }

                // Adding the earlier index first keeps the values in time order, so the drawn line
                // does not go backwards within a bucket.
                if (minIndex <= maxIndex)
                {
                    sampled.Add(history[minIndex]);
                    sampled.Add(history[maxIndex]);
                }
                else
                {
                    sampled.Add(history[maxIndex]);
                    sampled.Add(history[minIndex]);
                }
            }

            sampled.Add(history[clampedEnd]);
            if (sampled.Count > maximumPointCount)
            {
                return sampled.Take(maximumPointCount).ToArray();
            }

            return sampled.ToArray();
        }

        private void TimeAxisButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is limited to the minimum and maximum window constants. Cancelling leaves
            // the configured window as it was.
            var dialog = new OscilloscopeTimeAxisDialog(_configuredTimeWindowSeconds, MinimumTimeWindowSeconds, MaximumTimeWindowSeconds)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _configuredTimeWindowSeconds = dialog.SelectedTimeWindowSeconds;
            // A new window only turns follow back on during active sampling. When stopped, the new
            // window is applied without following the newest samples.
            if (_isSampling && !_isStoppingSampling)
            {
                _isXAxisAutoFollow = true;
            }

            SetLatestViewWindowSeconds(_configuredTimeWindowSeconds);
            RefreshDisplayState();
        }

        private void ToggleCursorButton_Click(object sender, RoutedEventArgs e)
        {
            _showCursors = !_showCursors;
            RefreshCursorButtonState();

            // One visibility value is applied to all four cursor lines, so they are shown or
            // hidden together.
            var visibility = _showCursors ? Visibility.Visible : Visibility.Collapsed;
            LeftCursorLine.Visibility = visibility;
            RightCursorLine.Visibility = visibility;
            TopCursorLine.Visibility = visibility;
            BottomCursorLine.Visibility = visibility;
            UpdateCursorLabelVisibility();
            UpdateCursorChannelValues();
        }

        private void SamplingPointButton_Click(object sender, RoutedEventArgs e)
        {
            _showSamplePoints = !_showSamplePoints;
            SamplingPointButton.Tag = _showSamplePoints ? "True" : "False";
            // Hover markers for sample points are removed when points are turned off, so none
            // remain on screen.
            if (!_showSamplePoints)
            {
                HideSamplePointHover();
            }

            RedrawWaveLines();
            StatusTextSafe("已点击采样点。");
        }

        private void AddChannelButton_Click(object sender, RoutedEventArgs e)
        {
            // Channels cannot be changed during sampling, because the set of channels being
            // captured must stay fixed for a run.
            if (_isSampling || _isStoppingSampling)
            {
                return;
            }

            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            var availableDevices = GetAvailableOscilloscopeDevices(viewModel);
            if (availableDevices.Count == 0)
            {
                AppMessageBox.ShowInfo(T("当前工程没有可用于示波器或曲线采集的设备。"), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
                return;
            }

            // A CurveAcquisitionConfigViewModel lists curve-acquisition channels instead of
            // oscilloscope channels. The current session id is also passed to the dialog.
            var showCurveAcquisitionChannels = viewModel is CurveAcquisitionConfigViewModel;
            var currentSessionId = viewModel.MainOperationSession?.SessionId;
            var dialog = new AddRealOscilloscopeChannelDialog(
                availableDevices,
                GetOscilloscopeCatalogChannels(availableDevices, showCurveAcquisitionChannels),
                BuildSelectedOscilloscopeChannels(viewModel, availableDevices, showCurveAcquisitionChannels),
                8,
                4,
                currentSessionId)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The rows are synchronised with the dialog's selection, then the last row is
            // selected. Y ranges are recomputed only under auto range, so a manual range is kept.
            SynchronizeSelectedChannels(viewModel, dialog.SelectedChannels);

            SelectLastChannelRow(viewModel);
            if (_isYAxisAutoRange)
            {
                ApplyYAxisRange();
            }

            RedrawGridAndAxes();
            RedrawWaveLines();
            RefreshDisplayState();
            RefreshChannelSnapshot();
            RefreshSamplingCommandState();
        }

        /// <summary>
        /// Rebuilds the channel rows from the project's saved channel list, at most once per
        /// project path; the path comparison ignores case. Rows for which CreateChannelRow returns
        /// null are skipped. The path is recorded only after the loop completes, so if building
        /// throws, the next call tries again.
        /// </summary>
        private void RestoreProjectOscilloscopeChannels()
        {
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            var filePath = viewModel.CurrentProjectFilePath;
            if (string.IsNullOrWhiteSpace(filePath)
                || string.Equals(_restoredProjectChannelFilePath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _isRestoringProjectChannels = true;
            try
            {
                foreach (var existing in viewModel.Channels.ToList())
                {
                    existing.PropertyChanged -= ChannelRow_PropertyChanged;
                }

                viewModel.Channels.Clear();
                foreach (var savedChannel in viewModel.LoadSavedOscilloscopeChannels())
                {
                    var row = CreateChannelRow(viewModel, savedChannel, viewModel.Channels.Count);
                    if (row is not null)
                    {
                        viewModel.Channels.Add(row);
                    }
                }

                _restoredProjectChannelFilePath = filePath;
            }
            finally
            {
                _isRestoringProjectChannels = false;
            }

            RefreshDisplayState();
        }
    }
}
