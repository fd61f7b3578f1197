/*
 * Code-behind for the oscilloscope channel panel. It edits the list of channel rows: adding,
 * removing and reordering rows, rebuilding rows from saved project data, and responding to grid,
 * combo box and per-row property changes. Every change that alters the channel layout writes a
 * snapshot back through the view model. Before curve data can be saved, the per-channel state
 * captured when sampling finished must still match the current rows. The remaining handlers
 * control plot background, sampling settings, inversion, clearing, screenshots, window state and
 * redraws after resize.
 */
using Inverter.Project.Projects;
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.OscillogramConfig;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Inverter.UI.View.OscillogramConfig;

public partial class OscillogramConfig : BaseUserControl
{
    private void SaveOscilloscopeChannelsSnapshot()
    {
        // Nothing is saved while saved channels are being restored into the grid, or before the
        // view model is attached.
        if (_isRestoringProjectChannels || DataContext is not OscillogramConfigViewModel viewModel)
        {
            return;
        }

        // Order is the row's current list position, so reordering rows changes the stored Order
        // values. AliasName gets the same value as ChannelName. Null SessionId and ParameterKey
        // are stored as empty strings.
        var channels = viewModel.Channels.Select((row, index) => new InverterProjectOscilloscopeChannel
        {
            Order = index,
            SessionId = row.SessionId ?? string.Empty,
            DeviceName = row.DeviceName,
            ChannelKey = row.ChannelKey,
            RawChannelKey = row.RawChannelKey,
            ChannelName = row.ChannelName,
            AliasName = row.ChannelName,
            ChannelCode = row.ChannelCode,
            ParameterKey = row.ParameterKey ?? string.Empty,
            ParameterAddress = row.ParameterAddress,
            Unit = row.Unit,
            UnitCoefficient = row.UnitCoefficient,
            YMinimum = row.YMinimum,
            YMaximum = row.YMaximum,
            BitStart = row.BitStart,
            BitLength = row.BitLength,
            Color = FormatColor(row.Color),
            IsSelected = row.IsSelected,
            IsInverted = row.IsInverted,
            VerticalOffset = row.VerticalOffset,
            YAxisSide = OscilloscopeChannelRowViewModel.FormatYAxisSideForStorage(row.YAxisSide)
        }).ToList();
        // A failed save with a blank message is silently ignored; only a non-empty message reaches
        // the status text.
        if (!viewModel.TrySaveOscilloscopeChannels(channels, out var errorMessage) && !string.IsNullOrWhiteSpace(errorMessage))
        {
            StatusTextSafe("示波器配置保存失败：" + errorMessage);
        }
    }

    private void InvalidateCompletedCurveDataSaveGuard()
    {
        // The guard is kept while sampling or stopping. Only an edit made on an idle scope
        // discards the captured state, so a later curve save is refused until new data is
        // captured.
        if (!_isSampling && !_isStoppingSampling)
        {
            _lastCompletedCurveSaveGuard = null;
        }
    }

    private void CaptureCompletedCurveSaveGuard()
    {
        // Without a view model or at least one valid sample, no guard exists, and
        // TryValidateCurveDataCanSave will reject a save.
        if (DataContext is not OscillogramConfigViewModel viewModel || !HasAnyValidSample())
        {
            _lastCompletedCurveSaveGuard = null;
            return;
        }

        // Records the capture time, the sampling start time and one guard entry per channel at its
        // list index, for comparison when saving.
        _lastCompletedCurveSaveGuard = new OscilloscopeCurveDataSaveGuard(
            DateTime.Now,
            _currentSamplingStartedAt,
            viewModel.Channels.Select((channel, index) => OscilloscopeCurveChannelGuard.FromChannel(channel, index)).ToList());
    }

    private bool TryValidateCurveDataCanSave(out string errorMessage)
    {
        errorMessage = string.Empty;
        // Checks run in a fixed order: sampling state, captured guard, view model, valid samples,
        // then channel comparison. The first failing check supplies the message.
        if (_isSampling || _isStoppingSampling)
        {
            errorMessage = "示波器正在采集或停止中，请采集完成后再保存曲线数据。";
            return false;
        }

        if (_lastCompletedCurveSaveGuard is null)
        {
            errorMessage = "当前没有完成采集后的曲线数据可保存。";
            return false;
        }

        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            errorMessage = "示波器页面上下文未就绪，不能保存曲线数据。";
            return false;
        }

        if (!HasAnyValidSample())
        {
            errorMessage = "当前没有有效采样点，不能保存曲线数据。";
            return false;
        }

        // Builds the current channel guards exactly as CaptureCompletedCurveSaveGuard does, so
        // that Matches compares like with like. Any reorder, removal or guarded change since
        // capture makes the save fail with the mismatch text.
        var currentGuard = viewModel.Channels
            .Select((channel, index) => OscilloscopeCurveChannelGuard.FromChannel(channel, index))
            .ToList();
        if (!_lastCompletedCurveSaveGuard.Matches(currentGuard, out var mismatchMessage))
        {
            errorMessage = mismatchMessage;
            return false;
        }

        return true;
    }

    private static OscilloscopeChannelRowViewModel? CreateChannelRow(OscillogramConfigViewModel viewModel, InverterProjectOscilloscopeChannel savedChannel, int index)
    {
        // Looks up the session by device name first and falls back to the stored session id. If
        // neither finds a session, the saved channel cannot be rebuilt and null is returned.
        var session = viewModel.FindSessionByDeviceName(savedChannel.DeviceName) ?? viewModel.FindSessionById(savedChannel.SessionId);
        if (session is null)
        {
            return null;
        }

        // The catalog depends on whether the page is in curve-acquisition mode.
        var catalog = GetChannelCatalog(session, viewModel is CurveAcquisitionConfigViewModel);
        // A catalog entry matches on any one of four rules. The first is the raw key, compared
        // case-insensitively. The second is parameter address, used only when the saved code is
        // non-zero and the address is positive. The third is parameter key, used when the code is
        // non-zero and the key is non-blank. The last requires code, bit start, bit length and
        // display name to be equal together.
        var matchedChannel = catalog.FirstOrDefault(channel =>
            string.Equals(channel.Key, savedChannel.RawChannelKey, StringComparison.OrdinalIgnoreCase)
            || (savedChannel.ChannelCode != 0 && savedChannel.ParameterAddress > 0 && channel.ParameterAddress == savedChannel.ParameterAddress)
            || (savedChannel.ChannelCode != 0 && !string.IsNullOrWhiteSpace(savedChannel.ParameterKey) && string.Equals(channel.ParameterKey, savedChannel.ParameterKey, StringComparison.OrdinalIgnoreCase))
            || (channel.ChannelCode == savedChannel.ChannelCode && channel.BitStart == savedChannel.BitStart && channel.BitLength == savedChannel.BitLength && string.Equals(channel.DisplayName, savedChannel.ChannelName, StringComparison.OrdinalIgnoreCase)));
        // The stored raw key takes priority. Otherwise the matched catalog key is used, then the
        // stored composite ChannelKey.
        var rawChannelKey = !string.IsNullOrWhiteSpace(savedChannel.RawChannelKey)
            ? savedChannel.RawChannelKey
            : matchedChannel?.Key ?? savedChannel.ChannelKey;
        // Each restored row gets a palette default from its position. ParseColor keeps it only
        // when the stored color string cannot be parsed.
        var defaultColor = PickNextChannelColor(index);
        var color = ParseColor(savedChannel.Color, defaultColor);
        // The composite key is rebuilt from the current session id, so a row restored under a
        // different session gets a fresh key. Zero or blank saved values fall back to the catalog
        // entry. For example, a saved UnitCoefficient of 0 with no catalog match becomes 1, and
        // the same applies to YMaximum.
        return new OscilloscopeChannelRowViewModel(
            BuildChannelKey(session.SessionId, rawChannelKey),
            rawChannelKey,
            session.SessionId,
            session.DisplayName,
            LocalizeChannelName(session, string.IsNullOrWhiteSpace(savedChannel.ParameterKey) ? matchedChannel?.ParameterKey : savedChannel.ParameterKey, matchedChannel?.DisplayName ?? savedChannel.ChannelName ?? rawChannelKey),
            savedChannel.ChannelCode != 0 ? savedChannel.ChannelCode : matchedChannel?.ChannelCode ?? 0,
            color,
            savedChannel.IsSelected,
            "0.0",
            "--",
            "--",
            "--",
            "0.0",
            "0.0",
            !string.IsNullOrWhiteSpace(savedChannel.Unit) ? savedChannel.Unit : matchedChannel?.Unit ?? string.Empty,
            savedChannel.YMinimum,
            savedChannel.YMaximum == 0 ? matchedChannel?.YMaximum ?? 1 : savedChannel.YMaximum,
            color,
            savedChannel.UnitCoefficient == 0 ? matchedChannel?.UnitCoefficient ?? 1 : savedChannel.UnitCoefficient,
            savedChannel.BitStart,
            savedChannel.BitLength,
            null,
            string.IsNullOrWhiteSpace(savedChannel.ParameterKey) ? matchedChannel?.ParameterKey : savedChannel.ParameterKey,
            savedChannel.ParameterAddress != 0 ? savedChannel.ParameterAddress : matchedChannel?.ParameterAddress ?? 0)
        {
            // Inversion, offset and axis side come only from the saved data. The axis side is
            // normalized first.
            IsInverted = savedChannel.IsInverted,
            VerticalOffset = savedChannel.VerticalOffset,
            YAxisSide = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(savedChannel.YAxisSide)
        };
    }

    private void RemoveChannelButton_Click(object sender, RoutedEventArgs e)
    {
        // The channel set is frozen while sampling or stopping, because buffers and guards are
        // keyed by these rows.
        if (_isSampling || _isStoppingSampling)
        {
            return;
        }

        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            return;
        }

        // Selected items are copied to a list first, because removing rows changes the grid's
        // SelectedItems while it is being enumerated.
        List<OscilloscopeChannelRowViewModel> rows = ChannelGrid.SelectedItems.Cast<OscilloscopeChannelRowViewModel>().ToList();
        if (rows.Count == 0)
        {
            return;
        }

        // After removal, the order of steps is: drop the save guard, persist the new layout, move
        // selection to the first remaining row, refit Y when auto-range is on, then redraw and
        // refresh.
        RemoveChannelRows(viewModel, rows);
        InvalidateCompletedCurveDataSaveGuard();
        SaveOscilloscopeChannelsSnapshot();
        SelectFirstChannelRow(viewModel);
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

    private void SignalMoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSampling || _isStoppingSampling)
        {
            return;
        }


        MoveSelectedChannelRow(-1);
    }

    private void SignalMoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSampling || _isStoppingSampling)
        {
            return;
        }


        MoveSelectedChannelRow(1);
    }

    private void AddSelectedChannel(OscillogramConfigViewModel viewModel, SelectedOscilloscopeChannel selection)
    {
        OscilloscopeDeviceSelection device = selection.Device;
        RealOscilloscopeChannelDefinition channel = selection.Channel;
        // The composite key from session id and channel key identifies a row. Selecting the same
        // channel twice adds it only once.
        var channelKey = BuildChannelKey(device.SessionId, channel.Key);

        if (viewModel.Channels.Any(row => string.Equals(row.ChannelKey, channelKey, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // There are two caps: eight rows in total and four per session. For example, a session
        // that already has four rows gets the info box and no fifth row, even when the total is
        // below eight.
        if (viewModel.Channels.Count >= 8)
        {
            AppMessageBox.ShowInfo(T("示波器最多支持 8 条曲线。"), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
            return;
        }

        var sessionChannelCount = viewModel.Channels.Count(row => string.Equals(row.SessionId, device.SessionId, StringComparison.OrdinalIgnoreCase));
        if (sessionChannelCount >= 4)
        {
            AppMessageBox.ShowInfo(T("每台驱动器最多支持 4 条曲线。"), T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
            return;
        }

        OscilloscopeChannelRowViewModel row = CreateChannelRow(selection, viewModel.Channels.Count);

        viewModel.Channels.Add(row);
        // A fresh or reused buffer is filled with NaN, and the count and history are reset. A
        // channel re-added under a key used before therefore starts with no old samples.
        Array.Fill(GetOrCreateChannelBuffer(row.ChannelKey), double.NaN);
        _channelSampleCounts[row.ChannelKey] = 0;
        GetOrCreateFullSampleHistory(row.ChannelKey).Clear();
    }

    private void SynchronizeSelectedChannels(OscillogramConfigViewModel viewModel, IReadOnlyList<SelectedOscilloscopeChannel> selectedChannels)
    {
        // Keys are compared case-insensitively, matching the duplicate check in
        // AddSelectedChannel.
        var selectedKeys = new HashSet<string>(selectedChannels.Select(selection => BuildChannelKey(selection.Device.SessionId, selection.Channel.Key)), StringComparer.OrdinalIgnoreCase);
        var rowsToRemove = viewModel.Channels
            .Where(row => !selectedKeys.Contains(row.ChannelKey))
            .ToList();

        // Unselected rows are removed before any are added, so the 8 and 4 row caps are checked
        // against the reduced list. Rows that stay selected keep their position and data.
        RemoveChannelRows(viewModel, rowsToRemove);

        foreach (SelectedOscilloscopeChannel selection in selectedChannels)
        {
            AddSelectedChannel(viewModel, selection);
        }

        InvalidateCompletedCurveDataSaveGuard();
        SaveOscilloscopeChannelsSnapshot();
    }

    private void RemoveChannelRows(OscillogramConfigViewModel viewModel, IReadOnlyCollection<OscilloscopeChannelRowViewModel> rows)
    {
        // Distinct stops a row that appears twice from being processed twice. Detaching the
        // handler stops a removed row from triggering redraws and saves.
        foreach (OscilloscopeChannelRowViewModel row in rows.Distinct().ToList())
        {
            row.PropertyChanged -= ChannelRow_PropertyChanged;
            viewModel.Channels.Remove(row);
        }
    }

    private void SelectLastChannelRow(OscillogramConfigViewModel viewModel)
        => SelectChannelRow(viewModel.Channels.LastOrDefault());

    private void SelectFirstChannelRow(OscillogramConfigViewModel viewModel)
        => SelectChannelRow(viewModel.Channels.FirstOrDefault());

    private void SelectChannelRow(OscilloscopeChannelRowViewModel? row)
    {
        // Both SelectedItem and CurrentItem are set so the grid's selection and its current-row
        // marker agree. A null row clears both and also clears the scale channel.
        ChannelGrid.SelectedItem = row;
        ChannelGrid.CurrentItem = row;
        _selectedScaleChannel = row;
        if (row is not null)
        {
            ChannelGrid.ScrollIntoView(row);
        }

        RefreshDisplayState();
    }

    private void ChannelGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedScaleChannel = ChannelGrid.SelectedItem as OscilloscopeChannelRowViewModel;
        RefreshDisplayState();
    }

    private void ChannelGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a combo box or on a data row are left to the grid. Only clicks on empty or
        // non-row areas clear the selection.
        if (FindVisualAncestor<ComboBox>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        if (FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        _selectedScaleChannel = null;
        ChannelGrid.SelectedItem = null;
        ChannelGrid.CurrentItem = null;
        RefreshDisplayState();
    }

    private void YAxisSideComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ComboBox comboBox)
        {
            return;
        }

        // The first click focuses the combo box and marks the event handled, so the grid does not
        // take that click. The drop-down is then opened in either case, so a single click shows
        // the list.
        _selectedScaleChannel = comboBox.DataContext as OscilloscopeChannelRowViewModel;
        if (!comboBox.IsKeyboardFocusWithin)
        {
            comboBox.Focus();
            e.Handled = true;
        }

        comboBox.IsDropDownOpen = true;
    }

    private void YAxisSideComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox || comboBox.DataContext is not OscilloscopeChannelRowViewModel row)
        {
            return;
        }

        _selectedScaleChannel = row;
        // Cell and row edits are committed so the binding writes the new side to the row before
        // the layout work runs.
        ChannelGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ChannelGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The refit, refresh and save are queued on the dispatcher so they run after the selection
        // change and the committed edit have finished.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AutoFitYAxisForChannelLayoutChange();
            RefreshDisplayState();
            SaveOscilloscopeChannelsSnapshot();
        }));
    }

    private static T? FindVisualAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // The start element itself is tested first, then each visual parent, until one of type T
        // is found or the root is passed.
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private void ChannelRow_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these five properties affect drawing or saved layout. Other row changes are ignored
        // here.
        if (e.PropertyName is nameof(OscilloscopeChannelRowViewModel.IsSelected)
            or nameof(OscilloscopeChannelRowViewModel.Color)
            or nameof(OscilloscopeChannelRowViewModel.IsInverted)
            or nameof(OscilloscopeChannelRowViewModel.VerticalOffset)
            or nameof(OscilloscopeChannelRowViewModel.YAxisSide))
        {
            // Visibility or axis-side changes refit the Y axis. During sampling, inversion or
            // offset changes switch auto-range off so the user's view is kept. A color change
            // never alters the range.
            if (e.PropertyName is nameof(OscilloscopeChannelRowViewModel.IsSelected) or nameof(OscilloscopeChannelRowViewModel.YAxisSide))
            {
                AutoFitYAxisForChannelLayoutChange();
            }
            else if (_isSampling && e.PropertyName != nameof(OscilloscopeChannelRowViewModel.Color))
            {
                _isYAxisAutoRange = false;
            }

            RefreshDisplayState();
            if (e.PropertyName == nameof(OscilloscopeChannelRowViewModel.VerticalOffset))
            {
                // Only an offset change drops the save guard, and only when the scope is idle.
                InvalidateCompletedCurveDataSaveGuard();
            }
            SaveOscilloscopeChannelsSnapshot();
        }
    }

    private void AutoFitYAxisForChannelLayoutChange()
    {
        _isYAxisAutoRange = true;
        ApplyYAxisRange();
    }

    private static string FormatColor(Color color)
        => $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

    private static Color ParseColor(string value, Color fallback)
    {
        try
        {
            // Unparseable text raises FormatException and yields the fallback. A successful
            // conversion that is not a Color also yields the fallback.
            return ColorConverter.ConvertFromString(value) is Color color ? color : fallback;
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    private static Color PickNextChannelColor(int index)
    {
        Color[] colors =
        [
            Color.FromRgb(0xFF, 0x00, 0x00),
            Color.FromRgb(0xFF, 0xAA, 0x00),
            Color.FromRgb(0x00, 0x00, 0xFF),
            Color.FromRgb(0xFF, 0xFF, 0xFF),
            Color.FromRgb(0x9C, 0x27, 0xB0),
            Color.FromRgb(0x00, 0xBC, 0xD4),
            Color.FromRgb(0xFF, 0xEB, 0x3B),
            Color.FromRgb(0xFF, 0x69, 0xB4)
        ];

        // Colors repeat by index modulo 8, so index 9 reuses entry 1.
        return colors[index % colors.Length];
    }

    private void ScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        bool captured = Services.Dialogs.ScreenRegionCaptureService.CaptureToClipboard(Window.GetWindow(this));
        StatusTextSafe(captured
            ? T("Ui.Oscilloscope.Status.ScreenshotCopied|截图已复制到剪贴板。")
            : T("Ui.Oscilloscope.Status.ScreenshotCancelled|截图已取消。"));
    }

    private void ToggleBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OscilloscopeColorPickerDialog(_plotBackgroundColor)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        ApplyPlotBackgroundColor(dialog.SelectedColor);
        RedrawGridAndAxes();
        RedrawWaveLines();
        // The status text shows only the RGB part; alpha is not printed.
        StatusTextSafe($"示波器背景色已设置为 #{_plotBackgroundColor.R:X2}{_plotBackgroundColor.G:X2}{_plotBackgroundColor.B:X2}。");
    }

    private void ApplyPlotBackgroundColor(Color color)
    {
        _plotBackgroundColor = color;
        // One brush is shared by the plot host and the fallback element so both show the same
        // background.
        Brush background = new SolidColorBrush(color);
        PlotHost.Background = background;
        PlotFallback.Background = background;
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OscillogramConfigViewModel)
        {
            return;
        }

        var curveMode = DataContext is CurveAcquisitionConfigViewModel;
        var dialog = new OscilloscopeSamplingSettingsDialog(_samplingSettings, curveMode, "示波器")
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true || dialog.SelectedSettings is null)
        {
            return;
        }

        // The mode is always set from the page type, whatever the dialog returned:
        // curve-acquisition pages use servo curve mode and other pages use the standard
        // oscilloscope mode.
        _samplingSettings = dialog.SelectedSettings with
        {
            Mode = curveMode ? OscilloscopeSamplingMode.ServoCurveAcquisition : OscilloscopeSamplingMode.StandardOscilloscope
        };
        ApplySamplingPolicy();
        if (_isXAxisAutoFollow)
        {
            // The view window is recomputed only while the X axis follows new data, so a manually
            // positioned view is left in place.
            ApplyLatestAutoFollowViewWindow();
        }
        RefreshDisplayState();
    }

    private void ToggleNegationButton_Click(object sender, RoutedEventArgs e)
    {
        // Each flip raises the row's property change, which redraws and saves the snapshot.
        foreach (var row in ChannelGrid.SelectedItems.Cast<OscilloscopeChannelRowViewModel>().ToList())
        {
            row.IsInverted = !row.IsInverted;
        }
    }

    private void RestoreChannelsButton_Click(object sender, RoutedEventArgs e)
    {
        // Despite the handler's name, this clears captured curve data. It does nothing while
        // sampling, or when there are no valid samples to clear.
        if (_isSampling || _isStoppingSampling)
        {
            StatusTextSafe("示波器采集运行中，不能清空曲线数据。");
            return;
        }

        if (!HasAnyValidSample())
        {
            StatusTextSafe("当前没有可清空的曲线数据。");
            return;
        }

        ClearOscilloscopeCurveData();
        StatusTextSafe("已清空示波器曲线数据。");
    }

    private void ClearOscilloscopeCurveData()
    {
        // Pending samples and stored waves are dropped, the save guard and timestamps are reset,
        // and both axes return to automatic following and range before the display refreshes.
        ClearPendingSamples();
        ResetWaveSamples(false);
        _lastCompletedCurveSaveGuard = null;
        _currentSamplingStartedAt = null;
        _lastSamplingStoppedAt = null;
        _lastSnapshotUpdate = DateTime.MinValue;
        _isXAxisAutoFollow = true;
        _isYAxisAutoRange = true;
        ApplyYAxisRange();
        RefreshChannelSnapshot();
        RefreshDisplayState();
    }

    private void ToggleFullScreenButton_Click(object sender, RoutedEventArgs e)
    {
        Window? window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        // The button toggles only between Maximized and Normal. Any other state, such as
        // Minimized, becomes Maximized.
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        // A null owner means the message box is not parented to this window.
        AppMessageBox.ShowInfo(
            T("当前示波器已切到老变频真实通道列表，虚拟 X/Y 通道已移除。在线采样会按旧版 0x31/0x32/0x33/0x34 协议和 68 字节采样帧读取，页面最多同时显示 4 个通道。"),
            T("Ui.Oscilloscope.Help.Title|示波器帮助"),
            null);
    }

    private void ChannelColorButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext identifies the row whose color is being edited. Buttons without
        // a row context are ignored.
        if (sender is not Button { DataContext: OscilloscopeChannelRowViewModel row })
        {
            return;
        }

        var dialog = new OscilloscopeColorPickerDialog(row.Color)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            // Assigning Color raises the row's property change, which saves the snapshot when the
            // row is subscribed. RefreshDisplayState is also called directly here.
            row.Color = dialog.SelectedColor;
            RefreshDisplayState();
        }
    }

    private void WaveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Grid and waves are both redrawn because their pixel positions depend on the canvas size.
        RedrawGridAndAxes();
        RedrawWaveLines();
    }
}
