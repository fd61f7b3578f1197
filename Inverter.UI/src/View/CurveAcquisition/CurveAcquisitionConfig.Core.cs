/*
 * Manages the curve list of the curve acquisition page. It adds, removes, reorders and selects
 * rows in the view model's Channels collection, stores them in the project as ordered snapshots,
 * and rebuilds rows from those snapshots. Edits to the list or to a stored row property end in
 * SaveOscilloscopeChannelsSnapshot, and edits that change what saved curve data means also clear
 * the completed-acquisition save guard. CaptureCompletedCurveSaveGuard records the channel set
 * once sampling ends, and TryValidateCurveDataCanSave rebuilds the same per-row guards and
 * compares the two before curve data may be saved. Toolbar handlers cover colours, background,
 * sampling settings, inversion, clearing data, screenshots and full screen.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Inverter.Project.Projects;
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.OscillogramConfig;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.CurveAcquisition;

/// <summary>
/// 曲线采集配置页。
/// </summary>
public partial class CurveAcquisitionConfig : BaseUserControl
{
    #region 通道管理

    /// <summary>
    /// 将当前界面上的曲线通道保存到当前项目文件。
    /// </summary>
    private void SaveOscilloscopeChannelsSnapshot()
    {
        // Nothing is saved while _isRestoringProjectChannels is set, so rows being rebuilt from
        // the project are not written back halfway through, and nothing is saved when the
        // DataContext is not an OscillogramConfigViewModel.
        if (_isRestoringProjectChannels || DataContext is not OscillogramConfigViewModel viewModel)
        {
            return;
        }

        // Order is the row's position in Channels, so the grid order is the stored order.
        // AliasName is filled from ChannelName, and null SessionId or ParameterKey is stored as an
        // empty string. Color goes through FormatColor, so opaque red is stored as "#FFFF0000".
        var channels = viewModel.Channels
            .Select((row, index) => new InverterProjectOscilloscopeChannel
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
            })
            .ToList();

        // Success is silent. On failure the status bar is updated only when statusText is not
        // blank, so a failure with empty text shows nothing.
        if (viewModel.TrySaveOscilloscopeChannels(channels, out var statusText))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(statusText))
        {
            StatusTextSafe("曲线采集配置保存失败：" + statusText);
        }
    }

    /// <summary>
    /// 停止采集后若曲线通道或采样数据已经变化，废弃旧的完成采集快照，避免保存按钮带出旧曲线。
    /// </summary>
    private void InvalidateCompletedCurveDataSaveGuard()
    {
        // The guard is dropped only when sampling is idle. While sampling or stopping it is left
        // alone, because TryValidateCurveDataCanSave refuses to save in those states anyway.
        if (!_isSampling && !_isStoppingSampling)
        {
            _lastCompletedCurveSaveGuard = null;
        }
    }

    /// <summary>
    /// 记录本轮采集结束后的有效曲线快照，仅允许保存这一份已结束采集的数据。
    /// </summary>
    private void CaptureCompletedCurveSaveGuard()
    {
        // With no view model or no valid sample there is nothing to protect, so the guard is
        // cleared instead of recording an empty channel set.
        if (DataContext is not OscillogramConfigViewModel viewModel || !HasAnyValidSample())
        {
            _lastCompletedCurveSaveGuard = null;
            return;
        }

        // Each row becomes a guard built from the row and its index, the same projection
        // TryValidateCurveDataCanSave uses, so both sides of the later comparison are built alike.
        var channels = viewModel.Channels
            .Select((channel, index) => OscilloscopeCurveChannelGuard.FromChannel(channel, index))
            .ToList();
        // The capture time is taken from DateTime.Now and stored with _currentSamplingStartedAt,
        // which may be null.
        _lastCompletedCurveSaveGuard = new OscilloscopeCurveDataSaveGuard(
            DateTime.Now,
            _currentSamplingStartedAt,
            channels);
    }

    /// <summary>
    /// 保存曲线数据前校验：只允许保存本轮采集结束后生成且通道未变化的有效数据。
    /// </summary>
    private bool TryValidateCurveDataCanSave(out string errorMessage)
    {
        // The checks run in a fixed order: idle sampling, an existing guard, a ready page context,
        // valid samples, then unchanged channels. The first failing check sets errorMessage and
        // returns false.
        errorMessage = string.Empty;
        if (_isSampling || _isStoppingSampling)
        {
            errorMessage = "曲线采集正在采集或停止中，请采集完成后再保存曲线数据。";
            return false;
        }

        if (_lastCompletedCurveSaveGuard is null)
        {
            errorMessage = "当前没有完成采集后的曲线数据可保存。";
            return false;
        }

        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            errorMessage = "曲线采集页面上下文未就绪，不能保存曲线数据。";
            return false;
        }

        if (!HasAnyValidSample())
        {
            errorMessage = "当前没有有效采样点，不能保存曲线数据。";
            return false;
        }

        var channels = viewModel.Channels
            .Select((channel, index) => OscilloscopeCurveChannelGuard.FromChannel(channel, index))
            .ToList();
        // Matches supplies the mismatch text, which is passed through unchanged.
        if (!_lastCompletedCurveSaveGuard.Matches(channels, out var mismatchMessage))
        {
            errorMessage = mismatchMessage;
            return false;
        }

        return true;
    }

    /// <summary>
    /// 根据已保存的轻量快照重建一条本地曲线通道。用于重新打开项目后恢复界面，不会访问寄存器或启动采集。
    /// </summary>
    private static OscilloscopeChannelRowViewModel? CreateChannelRow(
        OscillogramConfigViewModel viewModel,
        InverterProjectOscilloscopeChannel savedChannel,
        int index)
    {
        // The device name is tried first and the session id only as a fallback, so a snapshot
        // still resolves after the session id changes if the device name stays the same. When
        // neither lookup finds a session, the saved channel is skipped by returning null.
        var session = viewModel.FindSessionByDeviceName(savedChannel.DeviceName) ??
                      viewModel.FindSessionById(savedChannel.SessionId);
        if (session is null)
        {
            return null;
        }

        // The first catalog entry that meets any one condition wins: equal raw key ignoring case;
        // or, when ChannelCode is positive, equal positive parameter address or equal non-blank
        // parameter key; or equal code, bit start, bit length and display name. The winner follows
        // catalog order, not the order of the conditions. definition may be null.
        var definition = GetChannelCatalog(session, viewModel is CurveAcquisitionConfigViewModel)
            .FirstOrDefault(channel => string.Equals(channel.Key, savedChannel.RawChannelKey, StringComparison.OrdinalIgnoreCase) ||
                                       (savedChannel.ChannelCode > 0 &&
                                        savedChannel.ParameterAddress > 0 &&
                                        channel.ParameterAddress == savedChannel.ParameterAddress) ||
                                       (savedChannel.ChannelCode > 0 &&
                                        !string.IsNullOrWhiteSpace(savedChannel.ParameterKey) &&
                                        string.Equals(channel.ParameterKey, savedChannel.ParameterKey, StringComparison.OrdinalIgnoreCase)) ||
                                       (channel.ChannelCode == savedChannel.ChannelCode &&
                                        channel.BitStart == savedChannel.BitStart &&
                                        channel.BitLength == savedChannel.BitLength &&
                                        string.Equals(channel.DisplayName, savedChannel.ChannelName, StringComparison.OrdinalIgnoreCase)));
        // The raw key comes from the saved RawChannelKey, otherwise the catalog key, otherwise the
        // saved ChannelKey. The full key is then rebuilt from the resolved session id, so a
        // ChannelKey stored under another session id is not reused.
        var rawKey = !string.IsNullOrWhiteSpace(savedChannel.RawChannelKey)
            ? savedChannel.RawChannelKey
            : definition?.Key ?? savedChannel.ChannelKey;
        // An unreadable stored colour falls back to the palette colour for this index.
        var fallbackColor = PickNextChannelColor(index);
        var color = ParseColor(savedChannel.Color, fallbackColor);
        var channelKey = BuildChannelKey(session.SessionId, rawKey);
        // Saved values win when set, and blank or zero values fall back to the definition. For
        // example, a UnitCoefficient of 0 with no definition becomes 1, and a YMaximum of 0 takes
        // the definition's value or 1. YMinimum is used as stored with no fallback. The live value
        // columns start as placeholder texts.
        return new OscilloscopeChannelRowViewModel(
            channelKey,
            rawKey,
            session.SessionId,
            session.DisplayName,
            !string.IsNullOrWhiteSpace(savedChannel.ChannelName)
                ? savedChannel.ChannelName
                : definition?.DisplayName ?? rawKey,
            savedChannel.ChannelCode != 0
                ? savedChannel.ChannelCode
                : definition?.ChannelCode ?? 0,
            color,
            savedChannel.IsSelected,
            "0.0",
            "--",
            "--",
            "--",
            "0.0",
            "0.0",
            !string.IsNullOrWhiteSpace(savedChannel.Unit) ? savedChannel.Unit : definition?.Unit ?? string.Empty,
            savedChannel.YMinimum,
            savedChannel.YMaximum == 0 ? definition?.YMaximum ?? 1 : savedChannel.YMaximum,
            color,
            savedChannel.UnitCoefficient == 0 ? definition?.UnitCoefficient ?? 1 : savedChannel.UnitCoefficient,
            savedChannel.BitStart,
            savedChannel.BitLength,
            null,
            string.IsNullOrWhiteSpace(savedChannel.ParameterKey) ? definition?.ParameterKey : savedChannel.ParameterKey,
            savedChannel.ParameterAddress != 0 ? savedChannel.ParameterAddress : definition?.ParameterAddress ?? 0)
        {
            IsInverted = savedChannel.IsInverted,
            VerticalOffset = savedChannel.VerticalOffset,
            YAxisSide = OscilloscopeChannelRowViewModel.NormalizeYAxisSide(savedChannel.YAxisSide)
        };
    }

    /// <summary>
    /// 移除选中的曲线通道，只清理本地显示和采样缓冲，不执行伺服写操作。
    /// </summary>
    private void RemoveChannelButton_Click(object sender, RoutedEventArgs e)
    {
        // Removal is refused while sampling runs or is stopping, so buffers in use are not
        // changed.
        if (_isSampling || _isStoppingSampling)
        {
            return;
        }

        if (DataContext is not OscillogramConfigViewModel viewModel)
        {
            return;
        }

        // The grid allows several selected rows; all of them are removed together.
        var selected = ChannelGrid.SelectedItems.Cast<OscilloscopeChannelRowViewModel>().ToList();
        if (selected.Count == 0)
        {
            return;
        }

        // Rows are removed first, then the guard is cleared and the snapshot saved, so the stored
        // list already lacks the removed rows before selection and drawing are refreshed.
        RemoveChannelRows(viewModel, selected);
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

    /// <summary>
    /// 上移当前曲线通道顺序键，图线和回放数据随通道对象同步移动。
    /// </summary>
    private void SignalMoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSampling || _isStoppingSampling)
        {
            return;
        }
        // -1 moves the row one place toward the top.
        MoveSelectedChannelRow(-1);
    }

    /// <summary>
    /// 下移当前曲线通道顺序键，图线和回放数据随通道对象同步移动。
    /// </summary>
    private void SignalMoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSampling || _isStoppingSampling)
        {
            return;
        }
        MoveSelectedChannelRow(1);
    }

    /// <summary>
    /// 新增用户选择的设备变量，并保持最多 8 条曲线、每台驱动器最多 4 条曲线。
    /// </summary>
    private void AddSelectedChannel(OscillogramConfigViewModel viewModel, SelectedOscilloscopeChannel selection)
    {
        var device = selection.Device;
        var definition = selection.Channel;
        var channelKey = BuildChannelKey(device.SessionId, definition.Key);
        // A channel already in the list, matched by session id plus raw key ignoring case, is
        // skipped without a message.
        if (viewModel.Channels.Any(row => string.Equals(row.ChannelKey, channelKey, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // The total limit of 8 is checked before the per-device limit of 4. For example, with 7
        // rows of which 4 belong to device A, another A channel is refused by the per-device rule.
        if (viewModel.Channels.Count >= 8)
        {
            AppMessageBox.ShowInfo($"曲线采集最多支持 {8} 条曲线。", "曲线采集", Window.GetWindow(this));
            return;
        }

        var sameDeviceCount = viewModel.Channels.Count(row => string.Equals(row.SessionId, device.SessionId, StringComparison.OrdinalIgnoreCase));
        if (sameDeviceCount >= 4)
        {
            AppMessageBox.ShowInfo($"每台驱动器最多支持 {4} 条曲线。", "曲线采集", Window.GetWindow(this));
            return;
        }

        // The current row count is passed as the index, which selects the palette colour of the
        // new row.
        var row = CreateChannelRow(selection, viewModel.Channels.Count);
        viewModel.Channels.Add(row);
        // Buffers are kept by channel key and may already exist from an earlier row with the same
        // key, so the buffer is zeroed, the count reset and the full history emptied before new
        // samples arrive.
        var buffer = GetOrCreateChannelBuffer(row.ChannelKey);
        Array.Clear(buffer, 0, buffer.Length);
        _channelSampleCounts[row.ChannelKey] = 0;
        GetOrCreateFullSampleHistory(row.ChannelKey).Clear();
    }

    /// <summary>
    /// 按弹窗最终选择结果同步曲线列表：已取消的通道删除，新增通道追加，已有通道保留配置和缓冲。
    /// </summary>
    private void SynchronizeSelectedChannels(
        OscillogramConfigViewModel viewModel,
        IReadOnlyList<SelectedOscilloscopeChannel> selectedChannels)
    {
        // Keys are built the same way as in AddSelectedChannel and compared ignoring case, so both
        // methods agree on which rows match.
        var selectedKeys = selectedChannels
            .Select(selection => BuildChannelKey(selection.Device.SessionId, selection.Channel.Key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 变量弹窗是新建变量的唯一入口；关闭后以弹窗返回列表为准，取消项立即退出变量表和曲线列表。
        var removedRows = viewModel.Channels
            .Where(row => !selectedKeys.Contains(row.ChannelKey))
            .ToList();
        // Removal runs before adding. Rows still selected are skipped by AddSelectedChannel, so
        // they keep their settings and buffers, and new channels are checked against the limits
        // only after the dropped rows have freed room.
        RemoveChannelRows(viewModel, removedRows);

        foreach (var selection in selectedChannels)
        {
            AddSelectedChannel(viewModel, selection);
        }

        // The guard is cleared and the list saved once for the whole batch, not once per channel.
        InvalidateCompletedCurveDataSaveGuard();
        SaveOscilloscopeChannelsSnapshot();
    }

    /// <summary>
    /// 在 UI 线程移除曲线行并解除行属性变化事件。
    /// </summary>
    private void RemoveChannelRows(
        OscillogramConfigViewModel viewModel,
        IReadOnlyCollection<OscilloscopeChannelRowViewModel> rows)
    {
        // Distinct stops a row listed twice from being processed twice, and ToList copies the
        // input, so the loop still works when the caller passes Channels itself. Unhooking the
        // handler stops a removed row from triggering saves and redraws later.
        foreach (var row in rows.Distinct().ToList())
        {
            row.PropertyChanged -= ChannelRow_PropertyChanged;
            viewModel.Channels.Remove(row);
        }
    }

    /// <summary>
    /// 选中最后一条曲线通道。
    /// </summary>
    private void SelectLastChannelRow(OscillogramConfigViewModel viewModel)
    {
        // With an empty list this passes null, which clears the selection.
        SelectChannelRow(viewModel.Channels.LastOrDefault());
    }

    /// <summary>
    /// 选中第一条曲线通道，通常用于删除选中行后恢复一个可见选中状态。
    /// </summary>
    private void SelectFirstChannelRow(OscillogramConfigViewModel viewModel)
    {
        SelectChannelRow(viewModel.Channels.FirstOrDefault());
    }

    /// <summary>
    /// 选中单条曲线通道并让表格滚动到对应行。
    /// </summary>
    private void SelectChannelRow(OscilloscopeChannelRowViewModel? row)
    {
        // SelectedItem and CurrentItem are both set so the highlighted row and the grid's current
        // row agree, and null clears both.
        ChannelGrid.SelectedItem = row;
        ChannelGrid.CurrentItem = row;
        _selectedScaleChannel = row;
        if (row is not null)
        {
            ChannelGrid.ScrollIntoView(row);
        }
        RefreshDisplayState();
    }

    /// <summary>
    /// 同步当前缩放按钮依据的曲线通道。
    /// </summary>
    private void ChannelGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Anything that is not a channel row, including no selection, clears the scale target.
        _selectedScaleChannel = ChannelGrid.SelectedItem as OscilloscopeChannelRowViewModel;
        RefreshDisplayState();
    }

    /// <summary>
    /// 空白区域点击时取消选中行，但保持原有编辑和增删逻辑不变。
    /// </summary>
    private void ChannelGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a ComboBox or on a data row are left to the grid. Any other click, such as
        // on empty space or a header, clears the selection without marking the event handled.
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

    /// <summary>
    /// Y 坐标方向切换时记录当前曲线通道，保证后续缩放只按被操作的那一条曲线计算。
    /// </summary>
    private void YAxisSideComboBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ComboBox comboBox) return;

        // The row under the combo box becomes the scale target before its selection changes.
        _selectedScaleChannel = comboBox.DataContext as OscilloscopeChannelRowViewModel;
        // The first click only moves focus to the combo box and marks the event handled, so the
        // grid does not act on it. The drop-down is opened in both cases.
        if (!comboBox.IsKeyboardFocusWithin)
        {
            comboBox.Focus();
            e.Handled = true;
        }
        comboBox.IsDropDownOpen = true;
    }

    /// <summary>
    /// 切换 Y 坐标方向后刷新绘图状态并保存通道快照。
    /// </summary>
    private void YAxisSideComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.DataContext is not OscilloscopeChannelRowViewModel row)
            return;

        _selectedScaleChannel = row;
        // The cell and then the row edit are committed so the new YAxisSide value reaches the row
        // before the range is recalculated.
        ChannelGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ChannelGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The range update and save are queued on the dispatcher, so they run after the current
        // selection-change handling has finished.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _isYAxisAutoRange = true;
            ApplyYAxisRange();
            RefreshDisplayState();
            SaveOscilloscopeChannelsSnapshot();
        }));
    }

    /// <summary>
    /// 查找指定类型的可视化祖先。
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        // The element itself counts as a match, and a null start returns null.
        while (current is not null)
        {
            if (current is T matched)
                return matched;
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// 响应曲线通道配置变化；按当前设计，选中切换不会执行标定设置。
    /// </summary>
    private void ChannelRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property names are ignored here and neither redraw nor save.
        if (e.PropertyName is "IsSelected" or "Color" or "IsInverted" or "VerticalOffset" or "YAxisSide")
        {
            // 反相变化不改变原始采样点，只改变绘图方向；选中切换或 Y 坐标方向改变需要按当前选中曲线重算量程。
            if (e.PropertyName is "IsSelected" or "YAxisSide")
            {
                _isYAxisAutoRange = true;
                ApplyYAxisRange();
            }
            RefreshDisplayState();
            // Only VerticalOffset clears the save guard. Colour, inversion, selection and axis
            // side changes redraw and save but keep it.
            if (e.PropertyName == nameof(OscilloscopeChannelRowViewModel.VerticalOffset))
            {
                InvalidateCompletedCurveDataSaveGuard();
            }
            SaveOscilloscopeChannelsSnapshot();
        }
    }

    #endregion
    #region 控制条按钮

    /// <summary>
    /// 将颜色格式化为 #AARRGGBB 文本，用于保存曲线采集快照。
    /// </summary>
    private static string FormatColor(Color color)
    {
        // Alpha comes first, so semi-transparent blue (128, 0, 0, 255) becomes "#800000FF".
        return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// 解析曲线采集快照中的颜色文本，非法配置时回退到当前通道色板颜色。
    /// </summary>
    private static Color ParseColor(string? value, Color fallback)
    {
        try
        {
            // Any text that ColorConverter accepts is used, including named colours. Only
            // FormatException falls back to the palette colour.
            object? converted = ColorConverter.ConvertFromString(value);
            return converted is Color color ? color : fallback;
        }
        catch (FormatException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// 按新建通道顺序取色，避免每条曲线默认颜色集中在同一色相导致界面不易区分。
    /// </summary>
    private static Color PickNextChannelColor(int index)
    {
        // Eight entries with distinct hues, matching the eight-curve limit.
        Color[] palette =
        [
            Color.FromRgb(255, 0, 0),
            Color.FromRgb(255, 170, 0),
            Color.FromRgb(0, 0, 255),
            Color.FromRgb(0, 128, 0),
            Color.FromRgb(156, 39, 176),
            Color.FromRgb(0, 188, 212),
            Color.FromRgb(255, 235, 59),
            Color.FromRgb(255, 105, 180)
        ];
        // The index wraps, so index 9 gives 9 % 8 = 1, the orange (255, 170, 0).
        return palette[index % palette.Length];
    }

    /// <summary>
    /// 复制曲线采集绘图区截图。
    /// </summary>
    private void ScreenshotButton_Click(object sender, RoutedEventArgs e)
    {
        // A false result is reported as a cancelled capture.
        var copied = Inverter.UI.Services.Dialogs.ScreenRegionCaptureService.CaptureToClipboard(Window.GetWindow(this));
        StatusTextSafe(copied ? "截图已复制到剪贴板。" : "截图已取消。");
    }

    /// <summary>
    /// 打开颜色选择器设置曲线背景色，并立即刷新绘图。
    /// </summary>
    private void ToggleBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OscilloscopeColorPickerDialog(_plotBackgroundColor)
        {
            Owner = Window.GetWindow(this)
        };

        // Closing the dialog without confirming leaves the background unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        ApplyPlotBackgroundColor(dialog.SelectedColor);
        RedrawGridAndAxes();
        RedrawWaveLines();
        // Only RGB is shown in the status text; alpha is left out.
        StatusTextSafe($"曲线采集背景色已设置为 #{_plotBackgroundColor.R:X2}{_plotBackgroundColor.G:X2}{_plotBackgroundColor.B:X2}。");
    }

    /// <summary>
    /// 将用户选择的背景色同步到原生绘图区和非 OpenGL 降级背景。
    /// </summary>
    private void ApplyPlotBackgroundColor(Color color)
    {
        _plotBackgroundColor = color;
        // One brush is shared by the native plot host and the fallback panel, so both always show
        // the same colour.
        var brush = new SolidColorBrush(color);
        PlotHost.Background = brush;
        PlotFallback.Background = brush;
    }

    /// <summary>
    /// 打开采样模式弹窗，维持原 UI 风格。
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not OscillogramConfigViewModel)
        {
            return;
        }

        // The dialog starts from the current settings.
        var dialog = new CurveAcquisitionSamplingSettingsDialog(_samplingSettings)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() == true && dialog.SelectedSettings is not null)
        {
            // The with expression copies the dialog result and forces the mode to servo curve
            // acquisition, whatever the dialog returned.
            _samplingSettings = dialog.SelectedSettings with
            {
                Mode = OscilloscopeSamplingMode.ServoCurveAcquisition
            };
            ApplySamplingPolicy();
            RefreshDisplayState();
        }
    }

    /// <summary>
    /// 批量反相目标曲线。
    /// </summary>
    private void ToggleNegationButton_Click(object sender, RoutedEventArgs e)
    {
        // Each target's flag is flipped, so running this twice restores the original state. There
        // is no sampling check here.
        foreach (var channel in GetTargetChannels(false))
        {
            channel.IsInverted = !channel.IsInverted;
        }
    }

    /// <summary>
    /// 清空曲线采集数据。采集运行中不允许清空。
    /// </summary>
    private void RestoreChannelsButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is refused during sampling or stopping, and also when there are no valid
        // samples.
        if (_isSampling || _isStoppingSampling)
        {
            StatusTextSafe("曲线采集运行中，不能清空曲线数据。");
            return;
        }
        if (!HasAnyValidSample())
        {
            StatusTextSafe("当前没有可清空的曲线数据。");
            return;
        }

        ClearOscilloscopeCurveData();
        StatusTextSafe("已清空曲线采集数据。");
    }

    /// <summary>
    /// 清空曲线采集队列、显示缓冲和采集时间，恢复到初始避免样板残留的界面状态。
    /// </summary>
    private void ClearOscilloscopeCurveData()
    {
        // Pending samples are dropped before the wave buffers are reset, and the save guard and
        // sampling times are cleared, so no earlier acquisition can be saved afterwards.
        ClearPendingSamples();
        ResetWaveSamples(false);
        _lastCompletedCurveSaveGuard = null;
        _currentSamplingStartedAt = null;
        _lastSamplingStoppedAt = null;
        // DateTime.MinValue marks that no snapshot has been taken yet.
        _lastSnapshotUpdate = DateTime.MinValue;
        _isXAxisAutoFollow = true;
        _isYAxisAutoRange = true;
        // Both axes return to automatic mode before the Y range is recalculated for the empty
        // data.
        ApplyYAxisRange();
        RefreshChannelSnapshot();
        RefreshDisplayState();
    }

    /// <summary>
    /// 切换主窗口全屏状态。
    /// </summary>
    private void ToggleFullScreenButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }
        // Any state other than Maximized, including Minimized, switches to Maximized.
        window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>
    /// 显示本地化采样引擎帮助。
    /// </summary>
    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        // A null owner is passed, so the message box is not attached to this page's window.
        AppMessageBox.ShowInfo(
            "当前曲线采集使用新伺服曲线采集链路，页面布局和添加、删除曲线方式保持一致。当前页面仅支持单台在线伺服设备，最多同时显示 4 个通道。",
            "曲线采集帮助",
            null);
    }

    /// <summary>
    /// 更多：全选曲线并按所有可见数据自适应。
    /// </summary>
    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Targets are collected with true and all set visible, then the existing fit handler sizes
        // the axes to every visible curve.
        foreach (var channel in GetTargetChannels(true))
        {
            channel.IsSelected = true;
        }
        FitButton_Click(sender, e);
        StatusTextSafe("已执行更多操作：全选显示并自适应。");
    }

    #endregion
}
