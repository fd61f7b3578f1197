/*
 * Partial-method hooks that the CommunityToolkit source generator calls after the control panel's
 * observable properties change. They re-raise notifications for the computed visibility and
 * availability properties that depend on those values. Device selection changes are sorted into
 * real user switches and transient refreshes or syncs using shared flags that other code sets:
 * _isApplyingNavigation, _isRefreshingDeviceOptions,
 * _isSynchronizingSelectedDeviceFromCurrentSession, plus the pending-edit and picker-open flags.
 * Read/write test inputs are parsed back into clamped numbers, and mode switches reformat those
 * texts before the range labels are re-announced.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core;
using Inverter.Core.Connections;
using Inverter.UI.Services;

namespace Inverter.UI.ViewModel.ControlPanel;

public partial class ControlPanelViewModel : DockDocumentViewModel
{
    /// <summary>
    /// 主菜单或分组切换后，刷新各页面区域的显示状态，并同步项目树选中节点。
    /// </summary>
    /// <param name="value">当前激活的主菜单项。</param>
    partial void OnSelectedSectionItemChanged(ControlPanelSectionItemViewModel? value)
    {
        OnPropertyChanged(nameof(CommunicationTypeVisibility));
        OnPropertyChanged(nameof(CommunicationGivenVisibility));
        OnPropertyChanged(nameof(CommonDeviceInfoVisibility));
        OnPropertyChanged(nameof(ReadWriteTestVisibility));
        OnPropertyChanged(nameof(BaudRateSwitchVisibility));
        // When the section changed because navigation is being applied, the project tree already
        // drives the change, so syncing back to it is skipped.
        if (!_isApplyingNavigation)
        {
            SyncProjectTreeToSelectedControlPanelNode();
        }
    }

    /// <summary>
    /// 当前设备过滤器选择变化时，如果用户确实切换了设备，就关闭旧设备的参数设置文档，并为新设备会话刷新设备信息、通讯配置和参数信息。
    /// </summary>
    /// <param name="value">当前选择的设备接入状态视图模型。</param>
    partial void OnSelectedDeviceOptionChanged(DeviceSessionOptionViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelectedDevice));
        OnPropertyChanged(nameof(CanUseRunControlButtons));
        OnPropertyChanged(nameof(CanUseCommunicationParameterSettings));
        OnPropertyChanged(nameof(CanUseReadWriteTest));
        OnPropertyChanged(nameof(CanClearSavedSerialPort));
        // Raising property notifications does not re-query the command's CanExecute, so the
        // clear-saved-port command is told separately.
        ClearSavedSerialPortCommand.NotifyCanExecuteChanged();

        if (value?.Session is null)
        {
            // 只有用户确实把设备选择切回“暂无已选择设备”时，才把这次切换视为“换设备”，
            // 并关闭旧设备的参数设置文档。若当前选项只是设备会话列表刷新时的瞬时态，
            // 则保留现有设备详情，避免左侧信息被过早清空。
            if (_isRefreshingDeviceOptions)
            {
                return;
            }

            // Forgetting the last session id means the next selected device has nothing to compare
            // against, so that selection will not close parameter documents.
            _lastSelectedDeviceSessionId = null;
            ClearSelectedDeviceInformation();
            RefreshSelectedCommunicationParameterDisplay(preservePendingEdit: false);
            return;
        }

        // 只有在“真用户切换设备”时，才把这次变化视为换设备，并关闭旧设备绑定的参数设置文档。
        // 设备列表刷新时的重选、标题格式刷新或共享 ApplicationHost 当前会话变化，都不应该打断参数设置编辑。
        var selectedSessionId = value.Session.SessionId;
        // All four conditions must hold to close documents. With last id "A" and new id "B" and no
        // flags set, documents close. With "A" and "a" the ordinal ignore-case comparison treats
        // the ids as equal, so nothing closes. With no previous id, nothing closes either.
        if (!_isSynchronizingSelectedDeviceFromCurrentSession &&
            !_isRefreshingDeviceOptions &&
            !string.IsNullOrWhiteSpace(_lastSelectedDeviceSessionId) &&
            !string.Equals(_lastSelectedDeviceSessionId, selectedSessionId, StringComparison.OrdinalIgnoreCase))
        {
            CloseOpenedParamConfigDocuments();
        }

        // The shared host's current session follows every non-null selection, including refresh
        // and sync reselections; only the tree sync below is gated.
        _applicationHost.Sessions.SetCurrentSession(selectedSessionId);
        if (!_isSynchronizingSelectedDeviceFromCurrentSession &&
            !_isRefreshingDeviceOptions &&
            !_isApplyingNavigation)
        {
            SyncProjectTreeToSelectedControlPanelNode();
        }

        RefreshSelectedDeviceInformation(value.Session);
        // The communication profile is loaded only when this check passes for the selected session
        // id, not on every selection.
        if (ShouldReloadCommunicationProfile(selectedSessionId))
        {
            LoadCommunicationProfile(value.Session);
        }

        // 设备会话首次刷新完成前保持待赋值占位；
        // 一旦会话上下文已就绪，就允许联动把设备型号、固件版本和波特率覆盖到这三个下拉框上。
        RefreshSelectedCommunicationParameterDisplay(
            preservePendingEdit: _isRefreshingDeviceOptions
                || _hasPendingCommunicationParameterEdit
                || _isCommunicationParameterPickerOpen);
        // The id is recorded after the comparison above, so during that check it still holds the
        // previous selection.
        _lastSelectedDeviceSessionId = selectedSessionId;
    }

    /// <summary>
    /// 当前通讯方式切换后，同步刷新接口区域中串口部分和 EtherCAT部分的显示状态。
    /// </summary>
    /// <param name="value">当前选择的通讯方式。</param>
    partial void OnSelectedProtocolChanged(NamedOption<DeviceProtocolKind> value)
    {
        OnPropertyChanged(nameof(SerialConfigurationVisibility));
        OnPropertyChanged(nameof(EtherCatConfigurationVisibility));
    }

    /// <summary>
    /// 当前通讯参数切换后，刷新参数说明并把真实当前值加载到右侧输入框。
    /// </summary>
    /// <param name="value">当前选择的通讯参数。</param>
    partial void OnSelectedCommunicationParameterOptionChanged(
        CommunicationParameterOptionViewModel? value)
    {
        // Choosing another parameter discards the pending-edit flag, so the display refresh loads
        // the new parameter's read-back value instead of keeping stale input.
        _hasPendingCommunicationParameterEdit = false;
        RefreshSelectedCommunicationParameterDisplay(preservePendingEdit: false);
    }

    /// <summary>
    /// 枚举或布尔类型参数选项刷新后，联动刷新右侧输入控件的显示状态。
    /// </summary>
    partial void OnCommunicationParameterValueOptionsChanged(
        ObservableCollection<CommunicationParameterValueOptionViewModel> value)
    {
        OnPropertyChanged(nameof(CommunicationParameterTextValueVisibility));
        OnPropertyChanged(nameof(CommunicationParameterOptionValueVisibility));
    }

    /// <summary>
    /// 参数设置页同时保留文本输入框和枚举下拉框。
    /// 当前选中枚举选项后，把对应的数值文本回写到输入框，
    /// 避免用户只看到“对象枚举选项”却看不到实际要写入的数据。
    /// </summary>
    /// <param name="value">当前选中的枚举或布尔值选项。</param>
    partial void OnSelectedCommunicationParameterValueOptionChanged(
        CommunicationParameterValueOptionViewModel? value)
    {
        if (value is not null)
        {
            // Assigning the text also runs OnCommunicationParameterValueTextChanged, which marks a
            // pending edit unless a display refresh is in progress. Invariant culture keeps the
            // written number independent of the UI culture.
            CommunicationParameterValueText = value.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 用户手工修改输入框后，认为当前页面已进入待写入编辑态。
    /// 后续同一选项下的普通 UI 刷新不应再把这段用户输入覆盖回设备读回值。
    /// </summary>
    partial void OnCommunicationParameterValueTextChanged(string value)
    {
        // Text assigned while the display is being refreshed is a device read-back, not user
        // input, so it must not mark the edit as pending.
        if (!_isRefreshingCommunicationParameterDisplay)
        {
            _hasPendingCommunicationParameterEdit = true;
        }
    }

    /// <summary>
    /// 参数写入任务开始或结束后，同步刷新左侧“读取当前”和右侧“写入设置值”的可用状态。
    /// </summary>
    partial void OnIsCommunicationParameterWriteBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUseCommunicationParameterSettings));
    }

    /// <summary>
    /// 地址输入框内容变化后，同步解析成内部真实数值。
    /// 这样“增大/减小”按钮改动输入框文本时，也能继续复用同一套钳制逻辑。
    /// </summary>
    /// <param name="value">新的地址输入文本。</param>
    partial void OnReadWriteAddressTextChanged(string value)
    {
        // The current value is passed as the fallback so that text which cannot be used leaves the
        // address as it was; the range is 0 to 65535.
        ReadWriteAddressValue = ParseReadWriteNumber(
            value,
            minimum: 0,
            maximum: ushort.MaxValue,
            fallbackValue: ReadWriteAddressValue);
    }

    /// <summary>
    /// 长度输入框内容变化后，同步把用户输入钳制到协议允许的 `1~16`。
    /// </summary>
    /// <param name="value">新的长度输入文本。</param>
    partial void OnReadWriteLengthTextChanged(string value)
    {
        // The current length is the fallback, so only input that can be used replaces it, within 1
        // to 16.
        ReadWriteLengthValue = ParseReadWriteNumber(
            value,
            minimum: 1,
            maximum: 16,
            fallbackValue: ReadWriteLengthValue);
    }

    /// <summary>
    /// 十进制 / 十六进制显示模式切换后，立即刷新地址说明、长度说明和数据提示。
    /// 说明：
    /// 1. 地址、长度与数据输入框里的显示文本还要根据新模式重新格式化；
    /// 2. 底部两个说明标签只要绑定的范围文本发生变化，就必须补发属性通知，
    ///    否则界面不会自动刷新。
    /// </summary>
    /// <param name="value">当前是否切换为十六进制显示。</param>
    partial void OnIsReadWriteHexModeChanged(bool value)
    {
        // The texts are reformatted first so that bound inputs show the values in the new base by
        // the time the range labels are re-announced.
        RefreshReadWriteNumberTexts();
        OnPropertyChanged(nameof(IsReadWriteDecimalMode));
        OnPropertyChanged(nameof(ReadWriteAddressRangeText));
        OnPropertyChanged(nameof(ReadWriteLengthRangeText));
        OnPropertyChanged(nameof(ReadWriteDataRangeText));
    }

    /// <summary>
    /// 读 / 写模式切换后，同步刷新读写模式状态以及长度和数据输入区的可见性。
    /// </summary>
    /// <param name="value">当前是否切换为写模式。</param>
    partial void OnIsReadWriteWriteModeChanged(bool value)
    {
        // The read-mode flag and the length and data visibilities are computed from the write-mode
        // flag, so they need explicit notifications.
        OnPropertyChanged(nameof(IsReadWriteReadMode));
        OnPropertyChanged(nameof(ReadWriteLengthVisibility));
        OnPropertyChanged(nameof(ReadWriteDataVisibility));
    }

    /// <summary>
    /// 当前正在执行的读写测试任务状态变化后，联动刷新按钮可用性。
    /// </summary>
    /// <param name="value">当前是否存在读写测试任务。</param>
    partial void OnIsReadWriteBusyChanged(bool value)
    {
        // The test availability gate depends on the busy flag, so it is re-announced whenever a
        // read/write task starts or ends.
        OnPropertyChanged(nameof(CanUseReadWriteTest));
    }
}
