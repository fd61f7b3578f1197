/*
 * Backs the control panel's device actions: writing one communication parameter, sending run, jog,
 * stop and fault-reset commands, and keeping the device list and event subscriptions in step with
 * the host's sessions. Parameter writes and run commands follow the same steps. Each takes the
 * session from SelectedDeviceOption and returns early when it is missing or offline. It sets a
 * busy flag around the awaited call and reports through a section status property plus
 * StatusMessage. Session events are moved onto the UI thread before bound properties change.
 * Several private flags are raised only for the length of a programmatic update and are reset in
 * finally blocks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;
using Inverter.UI.Services.RunControl;
using Inverter.UI.View.Dialogs;

namespace Inverter.UI.ViewModel.ControlPanel;

public partial class ControlPanelViewModel
{
    /// <summary>
    /// Returns true only when the write was sent and no result came back with Success false. Checks
    /// run in this order: busy, no device, offline, no parameter selected, unparsable value. Only a
    /// parse failure or a write failure also shows a message box. The others only set status text.
    /// </summary>
    private async Task<bool> WriteCommunicationParameterCoreAsync()
    {
        // Guards against re-entry while a previous write is still awaiting. The second call
        // returns false and leaves every status property as it was.
        if (IsCommunicationParameterWriteBusy)
        {
            return false;
        }

        IDeviceSession? session = SelectedDeviceOption?.Session;
        if (session == null)
        {
            CommunicationParameterStatus = T("Ui.ControlPanel.CommunicationParameter.SelectDevice|请选择要写入的设备。");
            StatusMessage = CommunicationParameterStatus;
            return false;
        }

        if (!session.IsOnline)
        {
            CommunicationParameterStatus = T("Ui.ControlPanel.CommunicationParameter.DeviceOffline|当前设备离线，不能写入通讯参数。");
            StatusMessage = CommunicationParameterStatus;
            return false;
        }

        if (SelectedCommunicationParameterOption == null)
        {
            CommunicationParameterStatus = T("Ui.ControlPanel.CommunicationParameter.SelectParameter|请先选择通讯参数。");
            StatusMessage = CommunicationParameterStatus;
            return false;
        }

        // The value is parsed against the definition actually used for the write. That is the
        // catalog definition when the session has one, so its rules apply rather than the fixed
        // metadata built in this file.
        ParameterDefinition definition = ResolveCommunicationParameterDefinition(session, SelectedCommunicationParameterOption);
        if (!TryParseCommunicationParameterValue(definition, out long value, out string error))
        {
            CommunicationParameterStatus = error;
            StatusMessage = error;
            AppMessageBox.ShowInfo(error, T("Ui.ControlPanel.Section.CommunicationParameterSettings|通讯参数设置"));
            return false;
        }

        // The flag is raised only after every early return, so validation failures can never leave
        // it stuck. The finally block clears it on success, failure and exception alike.
        IsCommunicationParameterWriteBusy = true;
        try
        {
            CommunicationParameterStatus = F("Ui.ControlPanel.CommunicationParameter.Writing|正在写入 {0} = {1}...", definition.Key, ParameterValueTextHelper.FormatRawValue(definition, value));
            // Sends a one-item batch. Only the first result with Success false is reported, and a
            // null ErrorMessage falls back to the generic failure text.
            SessionParameterWriteResult? failed = (await session.WriteParametersAsync(new[]
            {
                new ParameterWriteRequest(definition, value)
            })).FirstOrDefault(result => !result.Success);

            if (failed != null)
            {
                CommunicationParameterStatus = failed.ErrorMessage ?? T("Ui.ControlPanel.CommunicationParameter.WriteFailed|通讯参数写入失败。");
                StatusMessage = CommunicationParameterStatus;
                AppMessageBox.ShowInfo(CommunicationParameterStatus, T("Ui.ControlPanel.Section.CommunicationParameterSettings|通讯参数设置"));
                return false;
            }

            // Clearing the pending-edit flag lets later refreshes that preserve edits rebuild the
            // value from the session again, instead of keeping what the user typed.
            _hasPendingCommunicationParameterEdit = false;
            StatusMessage = F("Ui.ControlPanel.CommunicationParameter.WriteCompleted|写入完成：{0} = {1}", definition.Key, ParameterLocalizationService.Instance.GetDisplayValue(definition, value));
            // The section status is emptied on success, while StatusMessage keeps the completion
            // text with the localized display value.
            CommunicationParameterStatus = string.Empty;
            RefreshSelectedCommunicationParameterDisplay();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the write are caught and shown here. ExecuteRunCommandAsync instead
            // lets them propagate once its busy flag is reset.
            CommunicationParameterStatus = F("Ui.ControlPanel.CommunicationParameter.WriteFailedWithReason|通讯参数写入失败：{0}", ex.Message);
            StatusMessage = CommunicationParameterStatus;
            AppMessageBox.ShowInfo(CommunicationParameterStatus, T("Ui.ControlPanel.Section.CommunicationParameterSettings|通讯参数设置"));
            return false;
        }
        finally
        {
            IsCommunicationParameterWriteBusy = false;
        }
    }

    /// <summary>
    /// The toolkit source generator turns each [RelayCommand] method into a command property, named
    /// from the method with the Async suffix removed, for example ForwardRunCommand. Every command
    /// below only supplies a label and a coordinator call to ExecuteRunCommandAsync.
    /// </summary>
    [RelayCommand]
    private async Task ForwardRunAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.Forward|正转运行"),
            session => _runControlCoordinator.ForwardRunAsync(session));
    }

    [RelayCommand]
    private async Task ReverseRunAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.Reverse|反转运行"),
            session => _runControlCoordinator.ReverseRunAsync(session));
    }

    [RelayCommand]
    private async Task DecelerationStopAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.DecelerationStop|减速停机"),
            session => _runControlCoordinator.DecelerationStopAsync(session));
    }

    [RelayCommand]
    private async Task CoastStopAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.CoastStop|自由停机"),
            session => _runControlCoordinator.CoastStopAsync(session));
    }

    /// <summary>
    /// Fault reset is the only run command that passes showResultDialog, so its outcome also
    /// appears in a message box.
    /// </summary>
    [RelayCommand]
    private async Task FaultResetAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.FaultReset|故障恢复"),
            session => _runControlCoordinator.FaultResetAsync(session),
            showResultDialog: true);
    }

    /// <summary>
    /// JogStopAsync and JogStopPressAsync share the same label but call different coordinator
    /// methods, one for a click and one for the press half of a press/release pair.
    /// </summary>
    [RelayCommand]
    private async Task JogStopAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.JogStop|点动停机"),
            session => _runControlCoordinator.JogStopClickAsync(session));
    }

    [RelayCommand]
    private async Task JogStopPressAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.JogStop|点动停机"),
            session => _runControlCoordinator.JogStopPressAsync(session));
    }

    [RelayCommand]
    private async Task JogStopReleaseAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.JogStopRelease|点动停机松开"),
            session => _runControlCoordinator.JogStopReleaseAsync(session));
    }

    [RelayCommand]
    private async Task ForwardJogStartAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.ForwardJog|正转点动"),
            session => _runControlCoordinator.ForwardJogStartAsync(session));
    }

    [RelayCommand]
    private async Task ForwardJogStopAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.ForwardJogStop|正转点动停止"),
            session => _runControlCoordinator.ForwardJogStopAsync(session));
    }

    [RelayCommand]
    private async Task ReverseJogStartAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.ReverseJog|反转点动"),
            session => _runControlCoordinator.ReverseJogStartAsync(session));
    }

    [RelayCommand]
    private async Task ReverseJogStopAsync()
    {
        await ExecuteRunCommandAsync(
            T("Ui.ControlPanel.Run.ReverseJogStop|反转点动停止"),
            session => _runControlCoordinator.ReverseJogStopAsync(session));
    }

    /// <summary>
    /// Returns true when the coordinator reports Success or Skipped. Unlike the parameter write,
    /// there is no busy re-entry check and no catch. An exception from executeAsync propagates
    /// after the finally block resets IsRunCommandBusy.
    /// </summary>
    private async Task<bool> ExecuteRunCommandAsync(
        string displayName,
        Func<IDeviceSession, Task<RunControlWriteResult>> executeAsync,
        bool showResultDialog = false)
    {
        IDeviceSession? session = SelectedDeviceOption?.Session;
        if (session == null)
        {
            RunCommandStatus = T("Ui.ControlPanel.RunCommand.SelectDevice|请先选择要控制的设备。");
            StatusMessage = RunCommandStatus;
            return false;
        }

        // For an offline device the coordinator's per-session state is cleared and the method
        // returns false without setting any status text.
        if (!session.IsOnline)
        {
            _runControlCoordinator.ClearSessionState(session);
            return false;
        }

        // The oscilloscope check comes after the device checks, so the sampling warning appears
        // only when a command could actually have been sent.
        if (TryBlockRunCommandWhenOscilloscopeSampling(displayName))
        {
            return false;
        }

        IsRunCommandBusy = true;
        try
        {
            RunCommandStatus = F("Ui.ControlPanel.RunCommand.Executing|正在下发{0}命令...", displayName);
            RunControlWriteResult result = await executeAsync(session);
            // Success takes precedence over Skipped. Only the failure text includes result.Message
            // from the coordinator.
            string message = result.Success
                ? F("Ui.ControlPanel.RunCommand.Succeeded|已下发{0}命令。", displayName)
                : result.Skipped
                    ? F("Ui.ControlPanel.RunCommand.Skipped|已跳过{0}命令。", displayName)
                    : F("Ui.ControlPanel.RunCommand.Failed|{0}命令下发失败：{1}", displayName, result.Message);
            RunCommandStatus = message;
            StatusMessage = message;

            if (showResultDialog)
            {
                AppMessageBox.ShowInfo(message, displayName);
            }

            // Device information is refreshed after every completed command, failed ones included,
            // so the panel shows the state the device reports afterwards.
            RefreshSelectedDeviceInformation(session);
            return result.Success || result.Skipped;
        }
        finally
        {
            IsRunCommandBusy = false;
        }
    }

    /// <summary>
    /// Returns true, after setting status and showing a message box, only when an oscillogram
    /// configuration document is sampling. If the center dock view-model isn't registered, the
    /// command is not blocked.
    /// </summary>
    private bool TryBlockRunCommandWhenOscilloscopeSampling(string displayName)
    {
        if (!ViewModelManager.Instance.TryGet<CenterDockViewModel>(out CenterDockViewModel center) || center == null)
        {
            return false;
        }

        // Center documents are searched before right-dock documents, and only the first
        // oscillogram configuration view-model found is checked.
        OscillogramConfig.OscillogramConfigViewModel? oscillogram = center.CenterDocuments
            .Concat(center.RightDocuments)
            .OfType<OscillogramConfig.OscillogramConfigViewModel>()
            .FirstOrDefault();

        // Comparing with != true treats a missing oscillogram view-model, whose value is null, the
        // same as one that is not sampling.
        if (oscillogram?.IsSamplingActive != true)
        {
            return false;
        }

        RunCommandStatus = T("Ui.ControlPanel.RunCommand.OscilloscopeSampling|示波器正在采样，请先停止采样后再执行运行控制。");
        StatusMessage = RunCommandStatus;
        AppMessageBox.ShowInfo(RunCommandStatus, displayName);
        return true;
    }

    /// <summary>
    /// Passing the current selection as the preferred id keeps that device selected after the list
    /// is rebuilt, as long as it still exists.
    /// </summary>
    private void Sessions_SessionsChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(() => RefreshDeviceOptions(SelectedDeviceOption?.Session?.SessionId));
    }

    /// <summary>
    /// Follows the host's current session into the panel's selection. It is skipped while
    /// _isApplyingNavigation is set, when the host has no current session, or when that session is
    /// already selected (ids compared case-insensitively).
    /// </summary>
    private void Sessions_CurrentSessionChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(() =>
        {
            if (_isApplyingNavigation)
            {
                return;
            }

            string? sessionId = _applicationHost.Sessions.CurrentSession?.SessionId;
            if (string.IsNullOrWhiteSpace(sessionId)
                || string.Equals(SelectedDeviceOption?.Session?.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The flag is set only around SelectDeviceBySessionId, so a selection change made from
            // here can be told apart from one made by the user.
            _isSynchronizingSelectedDeviceFromCurrentSession = true;
            try
            {
                SelectDeviceBySessionId(sessionId);
            }
            finally
            {
                _isSynchronizingSelectedDeviceFromCurrentSession = false;
            }
        });
    }

    /// <summary>
    /// Any session update rebuilds the whole device list. Only when the updated session is the
    /// selected one are its details and the parameter display refreshed, keeping any in-progress
    /// edit.
    /// </summary>
    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        if (sender is not IDeviceSession session)
        {
            return;
        }

        RunOnUiThread(() =>
        {
            string? previousSelectedSessionId = SelectedDeviceOption?.Session?.SessionId;
            RefreshDeviceOptions(previousSelectedSessionId);
            if (string.Equals(previousSelectedSessionId, session.SessionId, StringComparison.OrdinalIgnoreCase))
            {
                RefreshSelectedDeviceInformation(session);
                RefreshSelectedCommunicationParameterDisplay(preservePendingEdit: true);
                // An offline session's last connection message is surfaced only when it is
                // non-blank, so an empty message does not wipe the current status.
                if (!session.IsOnline && !string.IsNullOrWhiteSpace(session.LastConnectionMessage))
                {
                    StatusMessage = session.LastConnectionMessage;
                }
            }
        });
    }

    /// <summary>
    /// Picks the selection from a chain: preferred id, then the previous selection, then the host's
    /// current session, then the first option, or null if the list is empty. For example, with
    /// preferred null and previous "A" no longer present, "A" is still tried; when that fails the
    /// first device by display name is selected. The host's current session is consulted only when
    /// both earlier ids are blank.
    /// </summary>
    private void RefreshDeviceOptions(string? preferredSessionId)
    {
        // Subscriptions are synchronized before the list is rebuilt, so every session that gets an
        // option also has its update handler attached.
        SyncSessionSubscriptions();
        string? previousSelectedSessionId = SelectedDeviceOption?.Session?.SessionId;

        _isRefreshingDeviceOptions = true;
        try
        {
            // A new collection with new option objects is built each time, ordered by display name
            // ignoring case. The previous option instance is no longer in the list, so a selection
            // must be made again below.
            DeviceOptions = new ObservableCollection<DeviceSessionOptionViewModel>(
                _applicationHost.Sessions.Sessions
                    .Select(s => new DeviceSessionOptionViewModel(s))
                    .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase));

            string? effectiveDefaultSessionId = string.IsNullOrWhiteSpace(preferredSessionId)
                ? previousSelectedSessionId
                : preferredSessionId;
            effectiveDefaultSessionId = string.IsNullOrWhiteSpace(effectiveDefaultSessionId)
                ? _applicationHost.Sessions.CurrentSession?.SessionId
                : effectiveDefaultSessionId;
            if (!SelectDeviceBySessionId(effectiveDefaultSessionId))
            {
                SelectedDeviceOption = DeviceOptions.FirstOrDefault();
            }
        }
        finally
        {
            _isRefreshingDeviceOptions = false;
        }
    }

    /// <summary>
    /// Diffs the host's sessions against the ids already subscribed, using case-insensitive id
    /// comparison. New sessions get the SessionUpdated handler. Subscribed ids no longer listed are
    /// detached when GetSession still returns them, and the id is dropped from the set either way.
    /// </summary>
    private void SyncSessionSubscriptions()
    {
        IDeviceSession[] sessions = _applicationHost.Sessions.Sessions.ToArray();
        HashSet<string> activeSessionIds = sessions.Select(s => s.SessionId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (IDeviceSession session in sessions.Where(session => !_subscribedSessionIds.Contains(session.SessionId)))
        {
            session.SessionUpdated += Session_SessionUpdated;
            _subscribedSessionIds.Add(session.SessionId);
        }

        // ToArray copies the stale ids first, because the loop removes from _subscribedSessionIds
        // and cannot enumerate it at the same time.
        foreach (string sessionId in _subscribedSessionIds.Where(id => !activeSessionIds.Contains(id)).ToArray())
        {
            IDeviceSession? session = _applicationHost.Sessions.GetSession(sessionId);
            if (session != null)
            {
                session.SessionUpdated -= Session_SessionUpdated;
            }

            _subscribedSessionIds.Remove(sessionId);
        }
    }

    /// <summary>
    /// Clamps to the unsigned 16-bit range, so 70000 becomes 65535 and -1 becomes 0. The text is
    /// then built from the clamped value with a width argument of 4, so the value and text cannot
    /// disagree.
    /// </summary>
    private void SetReadWriteAddressValue(int value)
    {
        ReadWriteAddressValue = Math.Clamp(value, 0, 65535);
        ReadWriteAddressText = FormatReadWriteNumber(ReadWriteAddressValue, 4);
    }

    /// <summary>
    /// Clamps the length to 1 through 16; 0 becomes 1 and 20 becomes 16. The text uses a width
    /// argument of 2.
    /// </summary>
    private void SetReadWriteLengthValue(int value)
    {
        ReadWriteLengthValue = Math.Clamp(value, 1, 16);
        ReadWriteLengthText = FormatReadWriteNumber(ReadWriteLengthValue, 2);
    }

    /// <summary>
    /// Four fixed entries: two option-list parameters and two numeric ones. For COMM-1000 the
    /// description gives set frequency = Data × P0-13 / 10000, so Data 5000 means 50.00% of the
    /// maximum output frequency. PC-00 is in 0.01 Hz steps, so its maximum of 50000 corresponds to
    /// 500.00 Hz.
    /// </summary>
    private static IReadOnlyList<CommunicationParameterOptionViewModel> BuildCommunicationParameterOptions()
    {
        return new[]
        {
            new CommunicationParameterOptionViewModel(new CommunicationParameterDefinitionMetadata(
                Key: "P0-02",
                DisplayText: T("Ui.ControlPanel.CommunicationParameter.StartModeItem|启动方式选择：P0-02"),
                DisplayName: T("Ui.ControlPanel.CommunicationParameter.StartMode|启动方式选择"),
                Address: 0x0002,
                MinimumValue: 0,
                MaximumValue: 2,
                Unit: string.Empty,
                Description: T("Ui.ControlPanel.CommunicationParameter.StartModeDescription|速度模式运行命令通道选择。"),
                Options: new[]
                {
                    new ParameterOption(0, T("Ui.ControlPanel.CommunicationParameter.Option.KeypadRun|操作面板运行通道")),
                    new ParameterOption(1, T("Ui.ControlPanel.CommunicationParameter.Option.TerminalRun|端子运行命令通道")),
                    new ParameterOption(2, T("Ui.ControlPanel.CommunicationParameter.Option.CommunicationRun|通讯运行命令通道"))
                })),
            new CommunicationParameterOptionViewModel(new CommunicationParameterDefinitionMetadata(
                Key: "P0-03",
                DisplayText: T("Ui.ControlPanel.CommunicationParameter.FrequencySourceItem|设定频率源选择：P0-03"),
                DisplayName: T("Ui.ControlPanel.CommunicationParameter.FrequencySource|设定频率源选择"),
                Address: 0x0003,
                MinimumValue: 0,
                MaximumValue: 11,
                Unit: string.Empty,
                Description: T("Ui.ControlPanel.CommunicationParameter.FrequencySourceDescription|主频率源 A 输入通道选择。"),
                Options: new[]
                {
                    new ParameterOption(0, T("Ui.ControlPanel.CommunicationParameter.Option.DigitalNoMemory|数字设定（掉电不记忆）")),
                    new ParameterOption(1, T("Ui.ControlPanel.CommunicationParameter.Option.DigitalMemory|数字设定（掉电记忆）")),
                    new ParameterOption(2, "AI1"),
                    new ParameterOption(3, "AI2"),
                    new ParameterOption(4, "AI3"),
                    new ParameterOption(5, T("Ui.ControlPanel.CommunicationParameter.Option.TerminalPulseX4|端子脉冲 X4 给定")),
                    new ParameterOption(6, T("Ui.ControlPanel.CommunicationParameter.Option.CommunicationReference|通讯给定")),
                    new ParameterOption(7, T("Ui.ControlPanel.CommunicationParameter.Option.MultiStepReference|多段指令给定")),
                    new ParameterOption(8, T("Ui.ControlPanel.CommunicationParameter.Option.PidReference|PID 给定")),
                    new ParameterOption(9, T("Ui.ControlPanel.CommunicationParameter.Option.SimplePlc|简易 PLC 运行")),
                    new ParameterOption(10, T("Ui.ControlPanel.CommunicationParameter.Option.WindingMode|拉丝收卷专用模式")),
                    new ParameterOption(11, T("Ui.ControlPanel.CommunicationParameter.Option.LedKnob|带旋钮 LED 面板下旋钮给定（3730 及以上版本支持）"))
                })),
            new CommunicationParameterOptionViewModel(new CommunicationParameterDefinitionMetadata(
                Key: "COMM-1000",
                DisplayText: T("Ui.ControlPanel.CommunicationParameter.CommunicationFrequencyItem|通讯给定频率：1000H"),
                DisplayName: T("Ui.ControlPanel.CommunicationParameter.CommunicationFrequency|通讯给定频率"),
                Address: 0x1000,
                MinimumValue: 0,
                MaximumValue: 10000,
                Unit: string.Empty,
                Description: T("Ui.ControlPanel.CommunicationParameter.CommunicationFrequencyDescription|设置范围 0～10000，即 0.00%～100.00%。设定频率（Hz）= Data × 最大输出频率 P0-13 / 10000。"),
                Options: Array.Empty<ParameterOption>())),
            new CommunicationParameterOptionViewModel(new CommunicationParameterDefinitionMetadata(
                Key: "PC-00",
                DisplayText: T("Ui.ControlPanel.CommunicationParameter.JogFrequencyItem|点动频率：PC-00"),
                DisplayName: T("Ui.ControlPanel.CommunicationParameter.JogFrequency|点动频率"),
                Address: 0x0C00,
                MinimumValue: 0,
                MaximumValue: 50000,
                Unit: "0.01Hz",
                Description: T("Ui.ControlPanel.CommunicationParameter.JogFrequencyDescription|设置范围 0.00～最大输出频率 P0-13。"),
                Options: Array.Empty<ParameterOption>()))
        };
    }

    /// <summary>
    /// With no parameter selected, the display is reset to an empty option list, "0" and no
    /// selection. Otherwise the definition comes from the selected session's catalog, or is built
    /// from metadata when no device is selected.
    /// </summary>
    private void RefreshSelectedCommunicationParameterDisplay(bool preservePendingEdit = false)
    {
        CommunicationParameterOptionViewModel? option = SelectedCommunicationParameterOption;
        if (option == null)
        {
            _hasPendingCommunicationParameterEdit = false;
            SetCommunicationParameterValueDisplay(
                new ObservableCollection<CommunicationParameterValueOptionViewModel>(),
                "0",
                null);
            CommunicationParameterRangeText = string.Empty;
            CommunicationParameterDescriptionText = string.Empty;
            return;
        }

        IDeviceSession? session = SelectedDeviceOption?.Session;
        ParameterDefinition definition = session == null
            ? BuildCommunicationParameterDefinition(option.Metadata)
            : ResolveCommunicationParameterDefinition(session, option);
        long currentValue = ResolveCommunicationParameterCurrentValue(session, definition);

        // The value list and text are rebuilt unless the caller asks to preserve edits and either
        // an edit is pending or the value picker is open. Range and description text below are
        // rebuilt in every case.
        if (!preservePendingEdit || (!_hasPendingCommunicationParameterEdit && _isCommunicationParameterPickerOpen == false))
        {
            ObservableCollection<CommunicationParameterValueOptionViewModel> toolOptions =
                new ObservableCollection<CommunicationParameterValueOptionViewModel>(
                    ParameterLocalizationService.Instance.LocalizeOptions(definition, definition.Options)
                        .Select(item => new CommunicationParameterValueOptionViewModel(item.Value, item.DisplayText)));
            string valueText = ParameterValueTextHelper.FormatRawValue(definition, currentValue);
            CommunicationParameterValueOptionViewModel? selectedValueOption =
                toolOptions.FirstOrDefault(item => item.Value == currentValue);
            SetCommunicationParameterValueDisplay(toolOptions, valueText, selectedValueOption);
            _hasPendingCommunicationParameterEdit = false;
        }

        CommunicationParameterRangeText = BuildCommunicationParameterRangeText(session, definition, option.Metadata);
        CommunicationParameterDescriptionText = BuildCommunicationParameterDescriptionText(definition, option.Metadata);
        // These visibility properties are not assigned here, so notifications are raised by hand
        // to make bindings re-read them after the definition may have changed.
        OnPropertyChanged(nameof(CommunicationParameterTextValueVisibility));
        OnPropertyChanged(nameof(CommunicationParameterOptionValueVisibility));
    }

    private void SetCommunicationParameterValueDisplay(
        ObservableCollection<CommunicationParameterValueOptionViewModel> valueOptions,
        string valueText,
        CommunicationParameterValueOptionViewModel? selectedValueOption)
    {
        // The flag is true only while the three display properties are being assigned, and is
        // cleared in finally even if a setter throws.
        _isRefreshingCommunicationParameterDisplay = true;
        try
        {
            CommunicationParameterValueOptions = valueOptions;
            CommunicationParameterValueText = valueText;
            SelectedCommunicationParameterValueOption = selectedValueOption;
        }
        finally
        {
            _isRefreshingCommunicationParameterDisplay = false;
        }
    }

    /// <summary>
    /// Priority is pending runtime value, then actual runtime value, then the definition's default.
    /// With no session, a built definition yields MinimumValue or 0, so P0-03 shows 0.
    /// </summary>
    private static long ResolveCommunicationParameterCurrentValue(IDeviceSession? session, ParameterDefinition definition)
    {
        if (session != null && session.Runtime.TryGetPendingValue(definition.Key, out long pending))
        {
            return pending;
        }

        if (session != null && session.Runtime.TryGetActualValue(definition.Key, out long actual))
        {
            return actual;
        }

        return definition.DefaultValue;
    }

    /// <summary>
    /// The session catalog's definition wins unless the metadata is flagged as a temporary address
    /// or the catalog has no entry for the key. In those cases the fixed metadata is used.
    /// </summary>
    private ParameterDefinition ResolveCommunicationParameterDefinition(IDeviceSession session, CommunicationParameterOptionViewModel option)
    {
        if (!option.Metadata.IsTemporaryAddress
            && session.Catalog.TryGetDefinition(option.Metadata.Key, out ParameterDefinition? definition)
            && definition != null)
        {
            return definition;
        }

        return BuildCommunicationParameterDefinition(option.Metadata);
    }

    /// <summary>
    /// Group is the text before the first hyphen ("P0-02" gives "P0", "COMM-1000" gives "COMM"),
    /// and keys without a hyphen fall back to "COMM". Each built definition is one word long,
    /// read/write and changeable in the Run state.
    /// </summary>
    private static ParameterDefinition BuildCommunicationParameterDefinition(CommunicationParameterDefinitionMetadata metadata)
    {
        return new ParameterDefinition(
            Key: metadata.Key,
            DisplayName: metadata.DisplayName,
            Group: metadata.Key.Contains('-', StringComparison.Ordinal) ? metadata.Key.Split('-', 2)[0] : "COMM",
            Address: metadata.Address,
            WordLength: 1,
            DefaultValue: metadata.MinimumValue ?? 0,
            Access: ParameterAccess.ReadWrite,
            ChangeState: ParameterChangeState.Run,
            Unit: metadata.Unit,
            Description: metadata.Description,
            Options: metadata.Options,
            MinimumValue: metadata.MinimumValue,
            MaximumValue: metadata.MaximumValue);
    }
}
