/*
 * Saves and loads curve-acquisition data as indented camelCase JSON `.ivw` files, fills channels
 * with demo waveforms, and handles the bottom toolbar: cursor moves, X and Y zoom, fit, full-curve
 * view, time window, sampling interval, adding channels and restoring a project's saved channels.
 * Three per-channel stores, all keyed by `ChannelKey`, are shared between these handlers.
 * `_channelFullSamples` holds each channel's complete history. The display buffers hold the
 * visible data, right-aligned. `_channelSampleCounts` says how many points of each buffer are
 * valid. Loading and restoring both raise `_isRestoringProjectChannels` and detach row handlers
 * before clearing `viewModel.Channels`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.OscillogramConfig;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.CurveAcquisition;

public partial class CurveAcquisitionConfig
{
    /// <summary>
    /// The save runs in three steps: validate, ask for a path, then write. A cancelled dialog
    /// returns quietly, while validation failures and write failures are shown both in a message
    /// box and in the status text.
    /// </summary>
    private void SaveCurveDataButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryValidateCurveDataCanSave(out var validationMessage))
        {
            AppMessageBox.ShowInfo(validationMessage, "曲线采集", Window.GetWindow(this));
            StatusTextSafe(validationMessage);
            return;
        }

        // The default name comes from the device name plus a local timestamp. The initial folder
        // is the project's `Oscilloscope/Records` folder, or no project-based folder when the
        // resolver returns null.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Inverter.UI.Localization.UiLanguageService.Instance.Translate("保存曲线采集数据"),
            Filter = Inverter.UI.Localization.UiLanguageService.Instance.TranslateFileDialogFilter("曲线采集文件|*.ivw"),
            FileName = BuildCurveDataDefaultFileName(),
            InitialDirectory = ResolveDefaultCurveDataDirectory()
        };

        // `ShowDialog` returns a nullable bool, so both false and null count as cancelled.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Any exception from `SaveCurveDataToFile` lands here: an unready page context, no
        // samples, serialization or file I/O errors. The handler reports it instead of rethrowing
        // it.
        try
        {
            SaveCurveDataToFile(dialog.FileName);
            StatusTextSafe("已保存曲线数据：" + System.IO.Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            AppMessageBox.ShowInfo("曲线数据保存失败：" + ex.Message, "曲线采集", Window.GetWindow(this));
            StatusTextSafe("曲线数据保存失败：" + ex.Message);
        }
    }

    /// <summary>
    /// A null device name falls back to "curve_acquisition". The timestamp uses the local clock,
    /// and the whole name is sanitized, so a device name such as "A:B" becomes
    /// "A_B_&lt;timestamp&gt;.ivw". An empty, non-null name gives a file name that starts with an
    /// underscore.
    /// </summary>
    private string BuildCurveDataDefaultFileName()
    {
        var deviceName = (DataContext as OscillogramConfigViewModel)?.DeviceName;
        var stem = deviceName ?? "curve_acquisition";
        return SanitizeExportFileName($"{stem}_{DateTime.Now:yyyyMMdd_HHmmss}.ivw");
    }

    /// <summary>
    /// Returns null when there is no project path or the path has no directory part. Otherwise it
    /// returns `&lt;projectDir&gt;/Oscilloscope/Records` and creates that folder if it is missing.
    /// </summary>
    private string? ResolveDefaultCurveDataDirectory()
    {
        var projectPath = (DataContext as OscillogramConfigViewModel)?.CurrentProjectFilePath;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return null;
        }

        var projectDirectory = System.IO.Path.GetDirectoryName(projectPath);
        if (string.IsNullOrWhiteSpace(projectDirectory))
        {
            return null;
        }

        var recordsDirectory = System.IO.Path.Combine(projectDirectory, "Oscilloscope", "Records");
        System.IO.Directory.CreateDirectory(recordsDirectory);
        return recordsDirectory;
    }

    /// <summary>
    /// Needs both the view model and a captured `_lastCompletedCurveSaveGuard`, because the guard's
    /// `StartedAt` and `CompletedAt` become the file's sampling start and stop times.
    /// </summary>
    private void SaveCurveDataToFile(string filePath)
    {
        if (DataContext is not OscillogramConfigViewModel viewModel || _lastCompletedCurveSaveGuard is null)
        {
            throw new InvalidOperationException("曲线采集页面上下文未就绪。");
        }

        // Takes a snapshot of the rows so the `Order` values written below match the current row
        // order.
        var channels = viewModel.Channels.ToList();
        // `SampleCount` is the longest full history, and channels with no history count as 0. For
        // histories of 500 and 320 points it is 500. `DefaultIfEmpty` keeps `Max` from throwing
        // when there are no channels.
        var maxSamples = channels
            .Select(channel => _channelFullSamples.TryGetValue(channel.ChannelKey, out var samples) ? samples.Count : 0)
            .DefaultIfEmpty(0)
            .Max();
        if (maxSamples <= 0)
        {
            throw new InvalidOperationException("当前没有有效采样点。");
        }

        // Each channel is written with its position as `Order`, its color as text, and a copy of
        // its full history. A channel without history gets an empty list, so per-channel sample
        // lengths can be shorter than `SampleCount`.
        var document = new OscilloscopeCurveFileDocument
        {
            SavedAt = DateTime.Now,
            ProjectFile = viewModel.CurrentProjectFilePath,
            SamplingStartedAt = _lastCompletedCurveSaveGuard.StartedAt,
            SamplingStoppedAt = _lastCompletedCurveSaveGuard.CompletedAt,
            SampleIntervalMilliseconds = _sampleIntervalMilliseconds,
            SampleCount = maxSamples,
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
                BitStart = channel.BitStart,
                BitLength = channel.BitLength,
                Color = FormatColor(channel.Color),
                IsSelected = channel.IsSelected,
                IsInverted = channel.IsInverted,
                VerticalOffset = channel.VerticalOffset,
                YAxisSide = OscilloscopeChannelRowViewModel.FormatYAxisSideForStorage(channel.YAxisSide),
                Samples = _channelFullSamples.TryGetValue(channel.ChannelKey, out var samples)
                    ? samples.ToList()
                    : new List<double>()
            }).ToList()
        };

        // `GetDirectoryName` can return null, for example for a root path, and in that case the
        // current directory "." is created instead.
        var directory = System.IO.Path.GetDirectoryName(filePath);
        System.IO.Directory.CreateDirectory(directory ?? ".");

        // The save uses the same option factory as the load, so the camelCase property names
        // round-trip.
        var json = JsonSerializer.Serialize(document, CreateCurveFileJsonOptions());
        System.IO.File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Replaces every channel row and all three sample stores with the file's contents, then resets
    /// the view to the whole display buffer and redraws.
    /// </summary>
    private void LoadCurveDataFromFile(string filePath)
    {
        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            throw new InvalidOperationException("曲线采集页面上下文未就绪。");
        }

        var json = System.IO.File.ReadAllText(filePath, System.Text.Encoding.UTF8);
        // `Deserialize` returns null for a JSON `null` document, and that is turned into an
        // exception. Malformed JSON throws from `Deserialize` itself.
        var document = JsonSerializer.Deserialize<OscilloscopeCurveFileDocument>(json, CreateCurveFileJsonOptions())
            ?? throw new InvalidOperationException("曲线文件内容为空或格式不正确。");
        if (document.Channels.Count == 0)
        {
            throw new InvalidOperationException("曲线文件中没有通道数据。");
        }

        // The flag stays raised only while the rows are rebuilt. The `finally` clears it even when
        // a bad channel throws halfway and leaves a partial set of rows.
        _isRestoringProjectChannels = true;
        try
        {
            // Old rows are unhooked before the collection is cleared. The new rows are hooked
            // afterwards by `SubscribeChannelRows`, once the rebuild is done.
            foreach (var channel in viewModel.Channels.ToList())
            {
                channel.PropertyChanged -= ChannelRow_PropertyChanged;
            }

            // All three stores are cleared together so no key from a removed channel lingers in
            // any of them.
            viewModel.Channels.Clear();
            _channelSamples.Clear();
            _channelSampleCounts.Clear();
            _channelFullSamples.Clear();

            // Channels are sorted by the saved `Order`, so a reordered JSON array still restores
            // the original order. The running row count serves as each new row's index.
            foreach (var fileChannel in document.Channels.OrderBy(channel => channel.Order))
            {
                var channel = CreateChannelRow(fileChannel, viewModel.Channels.Count);
                viewModel.Channels.Add(channel);

                // A missing `Samples` array becomes empty. The full history is kept whole, while
                // the display count is capped at `WaveHistoryCapacity` and longer histories are
                // downsampled into the cleared buffer.
                var samples = fileChannel.Samples ?? new List<double>();
                _channelFullSamples[channel.ChannelKey] = samples.ToList();
                _channelSampleCounts[channel.ChannelKey] = Math.Min(WaveHistoryCapacity, samples.Count);

                var buffer = GetOrCreateChannelBuffer(channel.ChannelKey);
                Array.Clear(buffer);
                CopyHistoryToDisplayBuffer(samples, buffer, Math.Min(WaveHistoryCapacity, samples.Count));
            }
        }
        finally
        {
            _isRestoringProjectChannels = false;
        }

        // A positive interval from the file replaces the current one. Zero, a negative value or a
        // missing value keeps the interval already in use.
        _sampleIntervalMilliseconds = document.SampleIntervalMilliseconds > 0
            ? document.SampleIntervalMilliseconds
            : _sampleIntervalMilliseconds;
        // The file's times are assigned before `CaptureCompletedCurveSaveGuard` runs, so the guard
        // is taken after the loaded state is in place.
        _currentSamplingStartedAt = document.SamplingStartedAt;
        _lastSamplingStoppedAt = document.SamplingStoppedAt;
        CaptureCompletedCurveSaveGuard();
        SubscribeChannelRows();
        ApplyYAxisRange();
        // The view spans the whole display buffer, from 0 to `WaveHistoryCapacity - 1`.
        _viewStartIndex = 0;
        _viewEndIndex = WaveHistoryCapacity - 1;
        RedrawGridAndAxes();
        RedrawWaveLines();
        RefreshChannelSnapshot();
        RefreshDisplayState();
        RefreshSamplingCommandState();
    }

    /// <summary>
    /// A blank key gets a synthetic one: index 2 with raw key "Ia" becomes "loaded:2:Ia". The color
    /// falls back to the palette color for the index, and a blank device name becomes "历史数据". A
    /// `UnitCoefficient` of 0 becomes 1.0 so scaling does not flatten every value to zero. The
    /// string literals are fixed placeholder arguments.
    /// </summary>
    private static OscilloscopeChannelRowViewModel CreateChannelRow(OscilloscopeCurveFileChannel fileChannel, int index)
    {
        var color = PickNextChannelColor(index);
        var parsedColor = ParseColor(fileChannel.Color, color);
        return new OscilloscopeChannelRowViewModel(
            string.IsNullOrWhiteSpace(fileChannel.ChannelKey)
                ? $"loaded:{index}:{fileChannel.RawChannelKey}"
                : fileChannel.ChannelKey,
            fileChannel.RawChannelKey,
            fileChannel.SessionId,
            string.IsNullOrWhiteSpace(fileChannel.DeviceName) ? "历史数据" : fileChannel.DeviceName,
            fileChannel.ChannelName,
            fileChannel.ChannelCode,
            parsedColor,
            fileChannel.IsSelected,
            "0.0",
            "--",
            "--",
            "--",
            "0.0",
            "0.0",
            fileChannel.Unit,
            fileChannel.YMinimum,
            fileChannel.YMaximum,
            parsedColor,
            fileChannel.UnitCoefficient == 0 ? 1.0 : fileChannel.UnitCoefficient,
            fileChannel.BitStart,
            fileChannel.BitLength)
        {
            IsInverted = fileChannel.IsInverted,
            VerticalOffset = fileChannel.VerticalOffset,
            YAxisSide = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(fileChannel.YAxisSide)
        };
    }

    /// <summary>
    /// Builds fresh options on each call: indented output and camelCase property names, used for
    /// both saving and loading.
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
    /// Each character in `GetInvalidFileNameChars` becomes '_'. The timestamped default is used
    /// only when the result is empty or whitespace.
    /// </summary>
    private static string SanitizeExportFileName(string value)
    {
        var invalidChars = System.IO.Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized)
            ? $"curve_acquisition_{DateTime.Now:yyyyMMdd_HHmmss}.ivw"
            : sanitized;
    }

    #region 故障波纹与SD 卡波纹

    /// <summary>
    /// Stops sampling without awaiting it, then overwrites the display buffers with a fault-style
    /// demo waveform chosen by `ChannelCode` and resets the view to the full buffer.
    /// </summary>
    private void ErrorRippleButton_Click(object sender, RoutedEventArgs e)
    {
        //  先停止采样，再填充数据并重绘
        StopSamplingAsync();

        FillDemoSamples((channel, index) =>
        {
            // The phase advances 0.12 per point. Only code 3 uses `drop`, which adds 12 for
            // indices 91 to 119. At index 100 that gives 324 + sin(2.4)·0.5 + 12 ≈ 336.34.
            var zeroIndex = index * 0.12;
            var drop = index > 90 && index < 120 ? 12 : 0;
            return channel.ChannelCode switch
            {
                3 => 324 + Math.Sin(zeroIndex * 0.2) * 0.5 + drop,
                4 => 12 + Math.Abs(Math.Sin(zeroIndex * 1.4)) * 7,
                5 => 150 + Math.Sin(zeroIndex) * 45,
                6 => 90 + Math.Sin(zeroIndex * 0.8) * 40,
                _ => 50 + Math.Sin(zeroIndex * 0.5) * 20
            };
        });
        _viewStartIndex = 0;
        _viewEndIndex = WaveHistoryCapacity - 1;
        _statusMessage = "已载入故障波纹示例。";
        RefreshDisplayState();
        RefreshChannelSnapshot();
    }

    private void SdRippleButton_Click(object sender, RoutedEventArgs e)
    {
        //  先停止采样，再填充数据并重绘
        StopSamplingAsync();

        // Mostly straight ramps. Code 4 at index 100 gives 3 + 2 = 5, and code 5 starts at
        // `PlotBottom` and climbs 2.2 per point.
        FillDemoSamples((channel, index) => channel.ChannelCode switch
        {
            3 => 320 + Math.Sin(index * 0.03) * 0.3,
            4 => 3 + index * 0.02,
            5 => PlotBottom + index * 2.2,
            6 => 10 + index * 0.05,
            _ => index * 0.10
        });
        _viewStartIndex = 0;
        _viewEndIndex = WaveHistoryCapacity - 1;
        _statusMessage = "已载入 SD 卡波纹示例。";
        RefreshDisplayState();
        RefreshChannelSnapshot();
    }

    /// <summary>
    /// Fills every slot of each channel's display buffer and marks the buffer fully valid.
    /// `_channelFullSamples` is left untouched, so saving and the full-curve view still use the
    /// previous history. Nothing changes when there is no view model.
    /// </summary>
    private void FillDemoSamples(Func<OscilloscopeChannelRowViewModel, int, double> generator)
    {
        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            return;
        }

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

    #endregion

    #region 底部操作

    private void PreviousCursorButton_Click(object sender, RoutedEventArgs e)
    {
        MoveCursorWindow(-4);
    }

    private void NextCursorButton_Click(object sender, RoutedEventArgs e)
    {
        MoveCursorWindow(4);
    }

    /// <summary>
    /// `Tag` carries the mode as the string "True" or "False". Leaving the mode cancels any zoom
    /// rectangle in progress.
    /// </summary>
    private void BoxSelectionButton_Click(object sender, RoutedEventArgs e)
    {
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
    /// Zooms the X range around its current centre. The point count never drops below 8, nor below
    /// one second of samples plus one point: a 0.01 s interval gives round(100) + 1 = 101. It never
    /// exceeds `WaveHistoryCapacity` either.
    /// </summary>
    private void ApplyToolbarXAxisZoom(double scaleFactor)
    {
        // While sampling or stopping, the view keeps following the newest data. Otherwise
        // auto-follow is switched off so the zoomed range stays put.
        var wasFollowing = _isSampling || _isStoppingSampling;
        _isXAxisAutoFollow = wasFollowing;

        // For example, start 200 and end 999 give a count of 800, and a factor of 0.5 gives 400.
        // The centre is 200 + round(399.5) = 600.
        var currentCount = Math.Max(2, _viewEndIndex - _viewStartIndex + 1);
        var minimumCount = Math.Max(8, (int)Math.Round(1d / GetSampleIntervalSeconds()) + 1);
        var nextCount = Math.Clamp((int)Math.Round(currentCount * scaleFactor), minimumCount, WaveHistoryCapacity);
        var currentCenter = _viewStartIndex + (int)Math.Round((_viewEndIndex - _viewStartIndex) * 0.5);
        SetViewRangeByCount(currentCenter, nextCount, 0.5);
        if (wasFollowing)
        {
            //  采样中的缩放只改变实时窗口，不切断右侧跟随。
            SetLatestViewWindowSeconds(_timeWindowSeconds);
        }

        RedrawGridAndAxes();
        RedrawWaveLines();
    }

    /// <summary>
    /// Press-and-hold zooming picks the factor from the button pressed and starts the repeat timer.
    /// Releasing the button or losing mouse capture stops the timer and clears the factor.
    /// </summary>
    private void ZoomButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _toolbarZoomRepeatScaleFactor = sender == ZoomInButton
            ? ManualZoomInScaleFactor
            : ManualZoomOutScaleFactor;
        _toolbarZoomRepeatTimer.Start();
    }

    private void ZoomButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        StopToolbarZoomRepeat();
    }

    private void ZoomButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        StopToolbarZoomRepeat();
    }

    private void ToolbarZoomRepeatTimer_Tick(object? sender, EventArgs e)
    {
        // The tick does nothing once the factor has been cleared.
        if (_toolbarZoomRepeatScaleFactor is { } scaleFactor)
        {
            ApplyToolbarXAxisZoom(scaleFactor);
        }
    }

    private void StopToolbarZoomRepeat()
    {
        _toolbarZoomRepeatTimer.Stop();
        _toolbarZoomRepeatScaleFactor = null;
    }

    /// <summary>
    /// Scales every active Y axis by the same factor, looked up by its descriptor key.
    /// </summary>
    private void ApplyCenteredYAxisZoom(double scaleFactor)
    {
        foreach (var descriptor in GetActiveYAxisDescriptors())
        {
            ScaleYAxisRange(descriptor.Key, scaleFactor);
        }
    }

    /// <summary>
    /// Turns on both Y auto-range and X auto-follow, sets a 10-second latest window, then rebuilds
    /// the axes and shows the visible duration to three decimals.
    /// </summary>
    private void FitButton_Click(object sender, RoutedEventArgs e)
    {
        _isYAxisAutoRange = true;
        _isXAxisAutoFollow = true;
        SetLatestViewWindowSeconds(10);
        ApplyYAxisRange();
        RedrawGridAndAxes();
        RedrawWaveLines();
        TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
    }

    private void ShowFullCurveButton_Click(object sender, RoutedEventArgs e)
    {
        // The full-curve view is refused while sampling or stopping, because it rewrites the
        // display buffers from the full histories.
        if (_isSampling || _isStoppingSampling)
        {
            StatusTextSafe("显示完整曲线需要先停止曲线采集。");
            return;
        }

        if (!TryApplyFullCurveRange())
        {
            StatusTextSafe("当前还没有可显示的采样数据。");
            return;
        }

        RedrawGridAndAxes();
        RedrawWaveLines();
        RefreshChannelSnapshot();
        TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
    }

    /// <summary>
    /// Right-aligns the rebuilt buffers and shows their last `visibleCount` slots. With 300 display
    /// points the view starts at `WaveHistoryCapacity - 300`.
    /// </summary>
    private bool TryApplyFullCurveRange()
    {
        if (!TryBuildFullCurveDisplayBuffers(out var displayCount, out var totalHistoryCount))
        {
            return false;
        }

        var visibleCount = Math.Max(2, displayCount);

        _viewStartIndex = Math.Max(0, WaveHistoryCapacity - visibleCount);
        _viewEndIndex = WaveHistoryCapacity - 1;
        _isXAxisAutoFollow = false;

        // Once the data is compressed, each point stands for more time. For 60 s elapsed over 3001
        // points the override is 0.02 s, but it never goes below the real sample interval. A
        // single point clears the override.
        if (displayCount > 1)
        {
            _timeAxisIntervalOverrideSeconds = Math.Max(
                GetSampleIntervalSeconds(),
                _elapsedSeconds / (displayCount - 1));
        }
        else
        {
            _timeAxisIntervalOverrideSeconds = null;
        }

        _timeWindowSeconds = GetVisibleDurationSeconds();
        _isYAxisAutoRange = true;
        ApplyYAxisRange();

        StatusTextSafe(totalHistoryCount > WaveHistoryCapacity
            ? $"已显示完整曲线：原始 {totalHistoryCount} 点已压缩到 {displayCount} 点显示。"
            : "已显示本次采集的完整曲线。");
        return true;
    }

    /// <summary>
    /// The first pass finds the longest history and the second refills every buffer. Shorter
    /// histories fill fewer right-aligned slots, and missing or empty histories get a count of 0.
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
            if (_channelFullSamples.TryGetValue(channel.ChannelKey, out var history))
            {
                totalHistoryCount = Math.Max(totalHistoryCount, history.Count);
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
            Array.Clear(buffer);

            if (!_channelFullSamples.TryGetValue(channel.ChannelKey, out var history) || history.Count == 0)
            {
                _channelSampleCounts[channel.ChannelKey] = 0;
                continue;
            }

            var count = Math.Min(displayCount, history.Count);
            CopyHistoryToDisplayBuffer(history, buffer, count);
            _channelSampleCounts[channel.ChannelKey] = count;
        }

        return true;
    }

    /// <summary>
    /// Copies into the tail of the buffer. A single output slot takes the last sample, and a
    /// history that fits is copied unchanged. Otherwise the history is decimated evenly, keeping
    /// the first and last points: 10 samples into 4 slots gives a step of 3 and indices 0, 3, 6, 9.
    /// </summary>
    private static void CopyHistoryToDisplayBuffer(IReadOnlyList<double> history, double[] buffer, int targetCount)
    {
        if (history.Count == 0 || targetCount <= 0)
        {
            return;
        }

        var outputCount = Math.Min(targetCount, buffer.Length);
        var outputStart = buffer.Length - outputCount;
        if (outputCount == 1)
        {
            buffer[^1] = history[^1];
            return;
        }

        if (history.Count <= outputCount)
        {
            var bufferOffset = buffer.Length - history.Count;
            for (var i = 0; i < history.Count; i++)
            {
                buffer[bufferOffset + i] = history[i];
            }
            return;
        }

        var step = (history.Count - 1d) / (outputCount - 1d);
        for (var outputIndex = 0; outputIndex < outputCount; outputIndex++)
        {
            var sampleIndex = (int)Math.Round(outputIndex * step);
            sampleIndex = Math.Clamp(sampleIndex, 0, history.Count - 1);
            buffer[outputStart + outputIndex] = history[sampleIndex];
        }
    }

    /// <summary>
    /// Cycles the time window 10 → 20 → 5 → 10. Any other value maps by threshold, so 7 becomes 10,
    /// 15 becomes 20 and 60 becomes 5.
    /// </summary>
    private void TimeAxisButton_Click(object sender, RoutedEventArgs e)
    {
        _timeWindowSeconds = _timeWindowSeconds >= 20 ? 5 :
            _timeWindowSeconds >= 10 ? 20 : 10;
        SetViewWindowSeconds(_timeWindowSeconds);
        RedrawGridAndAxes();
        RedrawWaveLines();
        TimeAxisText.Text = GetVisibleDurationSeconds().ToString("F3");
    }

    /// <summary>
    /// The four cursor lines always switch together, and the cursor labels follow through
    /// `UpdateCursorLabelVisibility`.
    /// </summary>
    private void ToggleCursorButton_Click(object sender, RoutedEventArgs e)
    {
        _showCursors = !_showCursors;
        var visibility = _showCursors ? Visibility.Visible : Visibility.Collapsed;
        LeftCursorLine.Visibility = visibility;
        RightCursorLine.Visibility = visibility;
        TopCursorLine.Visibility = visibility;
        BottomCursorLine.Visibility = visibility;
        UpdateCursorLabelVisibility();
    }

    private void SamplingPointButton_Click(object sender, RoutedEventArgs e)
    {
        // The interval code cycles from 1 to 8, and any value of 8 or more wraps to 1. The
        // millisecond period is looked up from the new code.
        _sampleIntervalCode = _sampleIntervalCode >= 8 ? (byte)1 : (byte)(_sampleIntervalCode + 1);
        _sampleIntervalMilliseconds = GetSampleIntervalMilliseconds(_sampleIntervalCode);
        StatusTextSafe($"采样档位已切换为 {_sampleIntervalCode}，实际周期 {_sampleIntervalMilliseconds:0}ms");
    }

    /// <summary>
    /// Ignored while sampling or stopping. A view model of type `CurveAcquisitionConfigViewModel`
    /// is treated as simulation when the catalog and selection are built. After OK, the rows are
    /// synchronized to the dialog's selection and the Y range is recomputed only when auto-range is
    /// on.
    /// </summary>
    private void AddChannelButton_Click(object sender, RoutedEventArgs e)
    {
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
            AppMessageBox.ShowInfo("当前工程没有可用于曲线采集的设备。", "曲线采集", Window.GetWindow(this));
            return;
        }

        var isSimulation = viewModel is CurveAcquisitionConfigViewModel;
        var inheritedSessionId = viewModel.MainOperationSession?.SessionId;
        var dialog = new AddRealOscilloscopeChannelDialog(
            availableDevices,
            GetOscilloscopeCatalogChannels(availableDevices, isSimulation),
            BuildSelectedOscilloscopeChannels(viewModel, availableDevices, isSimulation),
            8,
            4,
            inheritedSessionId)
        {
            Owner = Window.GetWindow(this)
        };

        var result = dialog.ShowDialog();
        if (result != true)
        {
            return;
        }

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
    /// Restores the channels saved in the project only once per project path, compared
    /// case-insensitively, so repeated calls keep the user's rows. Unlike loading a file, it leaves
    /// the sample stores alone. Rows that `CreateChannelRow` returns as null are skipped.
    /// </summary>
    private void RestoreProjectOscilloscopeChannels()
    {
        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            return;
        }

        var projectFilePath = viewModel.CurrentProjectFilePath;
        if (string.IsNullOrWhiteSpace(projectFilePath))
        {
            return;
        }

        if (string.Equals(_restoredProjectChannelFilePath, projectFilePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _isRestoringProjectChannels = true;
        try
        {
            foreach (var channel in viewModel.Channels.ToList())
            {
                channel.PropertyChanged -= ChannelRow_PropertyChanged;
            }

            viewModel.Channels.Clear();
            foreach (var savedChannel in viewModel.LoadSavedOscilloscopeChannels())
            {
                var restoredChannel = CreateChannelRow(viewModel, savedChannel, viewModel.Channels.Count);
                if (restoredChannel is not null)
                {
                    viewModel.Channels.Add(restoredChannel);
                }
            }

            // The path is recorded only after every row has been rebuilt, so an exception leaves
            // it unrecorded and a later call tries again.
            _restoredProjectChannelFilePath = projectFilePath;
        }
        finally
        {
            _isRestoringProjectChannels = false;
        }

        RefreshDisplayState();
    }
    #endregion
}
