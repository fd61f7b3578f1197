/*
 * Implements the control panel's command handlers and the rebuild of its localized option lists
 * after a language change. Most commands take the selected device session, check it, set a busy
 * flag, and run their work inside nested communication-log scopes. They report the outcome through
 * StatusMessage, the read/write result list or message boxes. The connect and clear-port commands
 * first pause background monitoring with a disposable lease and release the current link. The
 * baud-rate switch and clear-port commands rewrite the session's configured profile and then try
 * to auto-save the project. Parameter edits are written only when the view-facing Begin/End
 * methods have set a pending edit or an open picker.
 */
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Diagnostics;
using Inverter.Core.Sessions;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.ParamConfig;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Inverter.UI.ViewModel.ControlPanel;

public partial class ControlPanelViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Option objects are replaced by new instances, so the current selections are captured first
    /// as keys or values. After the rebuild they are restored by matching, and each falls back to
    /// the first item when no match is found. For example, if Even parity was selected, the rebuilt
    /// list's Even option is selected again.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        // These must be read before any list is rebuilt, because after that the old selected items
        // no longer belong to the lists.
        var selectedSectionKey = SelectedSectionItem?.Key;
        var selectedProtocolValue = SelectedProtocol?.Value;
        var selectedParityValue = SelectedParity?.Value;
        var selectedCommunicationParameterKey = SelectedCommunicationParameterOption?.Metadata.Key;
        var selectedDeviceSessionId = SelectedDeviceOption?.Session.SessionId;

        ProtocolOptions = BuildProtocolOptions();
        ParityOptions = BuildParityOptions();
        // Bindings are notified of the replaced lists before the selections are restored against
        // them.
        OnPropertyChanged(nameof(ProtocolOptions));
        OnPropertyChanged(nameof(ParityOptions));

        // A null previous value matches no item, so the first option (LegacyInverter) is chosen.
        SelectedProtocol = ProtocolOptions
            .FirstOrDefault(item => item.Value == selectedProtocolValue)
            ?? ProtocolOptions.FirstOrDefault();
        SelectedParity = ParityOptions
            .FirstOrDefault(item => item.Value == selectedParityValue)
            ?? ParityOptions.FirstOrDefault();

        SectionItems = new ObservableCollection<ControlPanelSectionItemViewModel>
        {
            new ControlPanelSectionItemViewModel(CommunicationGivenSectionKey, T("Ui.ControlPanel.Section.CommunicationGiven|通讯给定与运行"), "/Inverter.UI;component/Image/CommunicationGiven.png"),
            new ControlPanelSectionItemViewModel(CommunicationTypeSectionKey, T("Ui.ControlPanel.Section.CommunicationSettings|通讯设置"), "/Inverter.UI;component/Image/CommunicationType.png"),
            new ControlPanelSectionItemViewModel(ReadWriteTestSectionKey, T("Ui.ControlPanel.Section.ReadWriteTest|读写测试"), "/Inverter.UI;component/Image/readWrite.png"),
            new ControlPanelSectionItemViewModel(BaudRateSwitchSectionKey, T("Ui.ControlPanel.ReadWrite.SwitchBaudRate|切换波特率"), "/Inverter.UI;component/Image/CommunicationConfig.png")
        };
        // Section keys are compared case-insensitively, and a null key falls through to the first
        // section.
        SelectedSectionItem = SectionItems.FirstOrDefault(item => string.Equals(item.Key, selectedSectionKey, StringComparison.OrdinalIgnoreCase))
            ?? SectionItems.FirstOrDefault();

        CommunicationParameterOptions = new ObservableCollection<CommunicationParameterOptionViewModel>(BuildCommunicationParameterOptions());
        SelectedCommunicationParameterOption = CommunicationParameterOptions.FirstOrDefault(item => string.Equals(item.Metadata.Key, selectedCommunicationParameterKey, StringComparison.OrdinalIgnoreCase))
            ?? CommunicationParameterOptions.FirstOrDefault();
        RefreshSelectedCommunicationParameterDisplay(false);

        // Replaces any earlier switch result with the waiting prompt in the new language.
        BaudRateSwitchResultText = T("Ui.ControlPanel.ReadWrite.BaudRateWaiting|请选择目标波特率后点击“切换”。");

        // Passing the previous session id lets the rebuilt device list keep the same device
        // selected; device details are refreshed only if a device is still selected.
        RefreshDeviceOptions(selectedDeviceSessionId);
        var selectedSession = SelectedDeviceOption?.Session;
        if (selectedSession != null)
        {
            RefreshSelectedDeviceInformation(selectedSession);
        }

        Title = T("Ui.ControlPanel.Title|控制面板");
    }

    /// <summary>
    /// Only the legacy protocol and Modbus RTU are offered here; the Modbus RTU label is the same
    /// in every language.
    /// </summary>
    private static IReadOnlyList<NamedOption<DeviceProtocolKind>> BuildProtocolOptions()
    {
        return
        [
            new NamedOption<DeviceProtocolKind>(DeviceProtocolKind.LegacyInverter, T("Ui.ControlPanel.Protocol.LegacyOsc|自定义串口通讯")),
            new NamedOption<DeviceProtocolKind>(DeviceProtocolKind.ModbusRtu, "Modbus RTU")
        ];
    }

    private static IReadOnlyList<NamedOption<SerialParityKind>> BuildParityOptions()
    {
        return
        [
            new NamedOption<SerialParityKind>(SerialParityKind.None, T("Ui.ControlPanel.Parity.None|无校验")),
            new NamedOption<SerialParityKind>(SerialParityKind.Even, T("Ui.ControlPanel.Parity.Even|偶校验")),
            new NamedOption<SerialParityKind>(SerialParityKind.Odd, T("Ui.ControlPanel.Parity.Odd|奇校验"))
        ];
    }

    /// <summary>
    /// The step commands pass the raw ±1 value to the setter, so any limits are applied by
    /// SetReadWriteAddressValue and SetReadWriteLengthValue rather than here.
    /// </summary>
    [RelayCommand]
    private void IncreaseReadWriteAddress() => SetReadWriteAddressValue(ReadWriteAddressValue + 1);

    [RelayCommand]
    private void DecreaseReadWriteAddress() => SetReadWriteAddressValue(ReadWriteAddressValue - 1);

    [RelayCommand]
    private void IncreaseReadWriteLength() => SetReadWriteLengthValue(ReadWriteLengthValue + 1);

    [RelayCommand]
    private void DecreaseReadWriteLength() => SetReadWriteLengthValue(ReadWriteLengthValue - 1);

    /// <summary>
    /// Reapplies the current value so the edited text goes back through the same setter that the
    /// step commands use.
    /// </summary>
    [RelayCommand]
    private void NormalizeReadWriteAddressText() => SetReadWriteAddressValue(ReadWriteAddressValue);

    [RelayCommand]
    private void NormalizeReadWriteLengthText() => SetReadWriteLengthValue(ReadWriteLengthValue);

    /// <summary>
    /// Runs one read or one write against the selected online session, depending on
    /// IsReadWriteWriteMode, and reports every failure to the result list, the status bar and a
    /// dialog.
    /// </summary>
    [RelayCommand]
    private async Task ExecuteReadWriteTestAsync()
    {
        var session = SelectedDeviceOption?.Session;
        // A missing session and an offline session are both reported in three places: the result
        // text, the result list as an Error entry, and StatusMessage.
        if (session is null)
        {
            ReadWriteResultText = T("Ui.ControlPanel.ReadWrite.SelectDevice|请先选择要读写测试的设备。");
            AppendReadWriteResult(ReadWriteResultText, ReadWriteResultKind.Error);
            StatusMessage = ReadWriteResultText;
            return;
        }

        if (!session.IsOnline)
        {
            ReadWriteResultText = T("Ui.ControlPanel.ReadWrite.DeviceOffline|当前设备离线，不能执行读写测试。");
            AppendReadWriteResult(ReadWriteResultText, ReadWriteResultKind.Error);
            StatusMessage = ReadWriteResultText;
            return;
        }

        // Both values go through their setters again before the test, so the operation uses
        // whatever the setters store.
        SetReadWriteAddressValue(ReadWriteAddressValue);
        SetReadWriteLengthValue(ReadWriteLengthValue);
        // The finally block clears this flag on every path, including the early return after a
        // write.
        IsReadWriteBusy = true;

        try
        {
            // Two nested log scopes group this operation under the panel and then the test; they
            // are disposed in reverse order when the try block exits.
            using var controlPanelScope = CommunicationLogService.BeginScope(T("Ui.ControlPanel.Title|控制面板"));
            using var readWriteTestScope = CommunicationLogService.BeginScope(T("Ui.ControlPanel.Section.ReadWriteTest|读写测试"));
            if (IsReadWriteWriteMode)
            {
                await ExecuteReadWriteWriteAsync(session);
                return;
            }

            await ExecuteReadWriteReadAsync(session);
        }
        catch (Exception ex)
        {
            // Exceptions are not rethrown: the message is recorded as an Error entry and shown in
            // a dialog.
            ReadWriteResultText = F("Ui.ControlPanel.ReadWrite.Failed|读写测试失败：{0}", ex.Message);
            AppendReadWriteResult(ReadWriteResultText, ReadWriteResultKind.Error);
            StatusMessage = ReadWriteResultText;
            AppMessageBox.ShowInfo(ReadWriteResultText, T("Ui.ControlPanel.Dialog.ReadWriteTest|读写测试"));
        }
        finally
        {
            IsReadWriteBusy = false;
        }
    }

    /// <summary>
    /// The list is emptied and then given a single Normal placeholder entry, so it never stays
    /// blank.
    /// </summary>
    [RelayCommand]
    private void ClearReadWriteResult()
    {
        ReadWriteResultText = T("Ui.ControlPanel.ReadWrite.ResultPlaceholder|返回结果");
        ReadWriteResultItems.Clear();
        AppendReadWriteResult(T("Ui.ControlPanel.ReadWrite.ResultPlaceholder|返回结果"), ReadWriteResultKind.Normal);
    }

    /// <summary>
    /// The checks run in order: a session exists, it is online, its profile is a serial-port
    /// connection, and it supports exclusive access. A failed check sets only
    /// BaudRateSwitchResultText and shows no dialog.
    /// </summary>
    [RelayCommand]
    private async Task SwitchReadWriteBaudRateAsync()
    {
        var session = SelectedDeviceOption?.Session;
        if (session is null)
        {
            BaudRateSwitchResultText = T("Ui.ControlPanel.ReadWrite.SelectDevice|请先选择要切换波特率的设备。");
            return;
        }

        if (!session.IsOnline)
        {
            BaudRateSwitchResultText = T("Ui.ControlPanel.ReadWrite.DeviceOffline|当前设备离线，不能切换波特率。");
            return;
        }
        if (session.ConfiguredProfile.Kind != ConnectionKind.SerialPort)
        {
            BaudRateSwitchResultText = T("Ui.ControlPanel.ReadWrite.BaudRateSerialOnly|切换波特率仅支持串口连接设备。");
            return;
        }

        if (session is not IExclusiveDeviceSessionAccess exclusiveSession)
        {
            BaudRateSwitchResultText = T("Ui.ControlPanel.ReadWrite.BaudRateUnsupported|当前设备会话不支持在线切换波特率。");
            return;
        }

        // The target is captured once, so the value switched and the value later saved into the
        // profile are the same.
        var targetBaudRate = SelectedReadWriteBaudRate;
        IsReadWriteBusy = true;
        try
        {
            using var controlPanelScope = CommunicationLogService.BeginScope(T("Ui.ControlPanel.Title|控制面板"));
            using var baudRateScope = CommunicationLogService.BeginScope(T("Ui.ControlPanel.ReadWrite.SwitchBaudRate|切换波特率"));
            BaudRateSwitchResultText = F("Ui.ControlPanel.ReadWrite.BaudRateSwitching|正在切换波特率：{0} → {1}", session.ConfiguredProfile.SerialPort.BaudRate, targetBaudRate);

            // The switch runs inside the session's exclusive-connection callback. A connection
            // without the legacy baud-rate switch capability throws there and ends up in the catch
            // below.
            await exclusiveSession.RunExclusiveConnectionAsync(async (connection, cancellationToken) =>
            {
                if (connection is not ILegacyBaudRateSwitchConnection switchConnection)
                {
                    throw new InvalidOperationException(T("Ui.ControlPanel.ReadWrite.BaudRateUnsupported|当前连接不支持在线切换波特率。"));
                }

                await switchConnection.SwitchBaudRateAsync(targetBaudRate, cancellationToken);
            });

            // The profile is changed only after the switch has completed. Both records are copied
            // with `with`, changing just the nested baud rate; for example, 9600 becomes 19200
            // while port and parity stay the same.
            var updatedProfile = session.ConfiguredProfile with
            {
                SerialPort = session.ConfiguredProfile.SerialPort with
                {
                    BaudRate = targetBaudRate
                }
            };
            session.UpdateConfiguredProfile(updatedProfile);
            // The panel's baud-rate selection follows the new profile value.
            SelectedBaudRate = targetBaudRate;

            RefreshSelectedDeviceInformation(session);

            var successMessage = F("Ui.ControlPanel.ReadWrite.BaudRateSucceeded|波特率已切换为 {0}，通讯设置已同步。", targetBaudRate);
            // When auto-save fails, the message is changed to include the reason, but it is still
            // recorded as a Success entry because the switch itself worked.
            if (!_applicationHost.Projects.TryAutoSave(out _, out var saveFailureMessage))
            {
                successMessage = F("Ui.ControlPanel.ReadWrite.BaudRateSaveFailed|波特率已切换为 {0}，但工程自动保存失败：{1}", targetBaudRate, saveFailureMessage);
            }

            ReadWriteResultText = successMessage;
            BaudRateSwitchResultText = successMessage;
            AppendReadWriteResult(successMessage, ReadWriteResultKind.Success);
            StatusMessage = successMessage;
        }
        catch (Exception ex)
        {
            // An exception means the profile update above never ran, so the session keeps its
            // previous configured baud rate.
            var failureMessage = F("Ui.ControlPanel.ReadWrite.BaudRateFailed|切换波特率失败，已恢复原串口设置：{0}", ex.Message);
            ReadWriteResultText = failureMessage;
            BaudRateSwitchResultText = failureMessage;
            AppendReadWriteResult(failureMessage, ReadWriteResultKind.Error);
            StatusMessage = failureMessage;
            AppMessageBox.ShowInfo(failureMessage, T("Ui.ControlPanel.ReadWrite.SwitchBaudRate|切换波特率"));
        }
        finally
        {
            IsReadWriteBusy = false;
        }
    }

    /// <summary>
    /// Moves the project tree selection to the node for the current device and section. It does
    /// nothing when there is no session id, when the baud-rate section is active, or when the left
    /// menu view model is not registered.
    /// </summary>
    private void SyncProjectTreeToSelectedControlPanelNode()
    {
        var sessionId = SelectedDeviceOption?.Session?.SessionId;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        if (string.Equals(SelectedSectionItem?.Key, BaudRateSwitchSectionKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!ViewModelManager.Instance.TryGet<LeftMenuViewModel>(out var leftMenuViewModel) || leftMenuViewModel is null)
        {
            return;
        }

        leftMenuViewModel.SelectControlPanelNode(sessionId, SelectedSectionItem?.Key);
    }

    /// <summary>
    /// Closes every parameter-configuration document in both the center and right dock areas, and
    /// returns quietly when the dock view model is not registered.
    /// </summary>
    private static void CloseOpenedParamConfigDocuments()
    {
        if (!ViewModelManager.Instance.TryGet<CenterDockViewModel>(out var dockViewModel) || dockViewModel is null)
        {
            return;
        }

        // ToArray takes a snapshot, so the loop iterates a copy rather than the live collections
        // that CloseDocument works on.
        var paramDocuments = dockViewModel.CenterDocuments.Concat(dockViewModel.RightDocuments)
            .Where(document => document is ParamConfig.ParamConfigViewModel)
            .ToArray();

        foreach (var document in paramDocuments)
        {
            dockViewModel.CloseDocument(document);
        }
    }

    [RelayCommand]
    private void SaveCommunicationSettings()
    {
        // This is the only caller shown that asks for a success message; connect saves silently.
        TrySaveCommunicationSettingsCore(showSuccessStatusMessage: true, out _);
    }

    [RelayCommand]
    private async Task ConnectSelectedDeviceAsync()
    {
        var session = SelectedDeviceOption?.Session;
        if (session is null)
        {
            StatusMessage = T("Ui.ControlPanel.Connect.SelectDevice|请先选择要连接的设备。");
            return;
        }

        // The settings are saved before anything is released, so a connection always uses the
        // saved settings; if no error text comes back, a generic save-failure text is used.
        if (!TrySaveCommunicationSettingsCore(showSuccessStatusMessage: false, out var saveError))
        {
            StatusMessage = saveError ?? T("Ui.ControlPanel.Connect.SaveFailed|通讯配置保存失败。");
            return;
        }

        IDisposable? monitoringPauseLease = null;
        try
        {
            // One timeout covers both the monitoring pause and the release. If it fires, the
            // resulting OperationCanceledException produces the preparation-timeout message.
            using var preparationTimeout = new CancellationTokenSource(ConnectPreparationTimeout);
            monitoringPauseLease = await _monitoringPauseCoordinatorService.PauseAsync(preparationTimeout.Token);
            await ReleaseCurrentCommunicationBeforeConnectAsync(session, T("Ui.ControlPanel.Operation.ReleaseBeforeConnect|连接前释放通讯"), preparationTimeout.Token);
        }
        catch (OperationCanceledException)
        {
            // The lease may still be null if the pause itself was cancelled, hence the
            // null-conditional dispose.
            monitoringPauseLease?.Dispose();
            StatusMessage = T("Ui.ControlPanel.Connect.PreparationTimeout|连接准备超时，后台监控或旧串口未能及时释放，请稍后重试。");
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
            return;
        }
        catch (Exception ex)
        {
            monitoringPauseLease?.Dispose();
            StatusMessage = ex.Message;
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
            return;
        }

        // Validation runs after the release, so it checks the transport with the previous
        // communication already let go.
        if (!SessionTransportValidationService.TryValidateSessionTransportReady(session, out var serialValidationMessage))
        {
            monitoringPauseLease?.Dispose();
            StatusMessage = serialValidationMessage ?? F("Ui.ControlPanel.Connect.Failed|连接 {0} 失败。", session.DisplayName);
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
            return;
        }

        try
        {
            IsBusy = true;
            await ConnectSessionWithProgressAsync(session);
            RefreshSelectedDeviceInformation(session);
            RefreshDeviceOptions(session.SessionId);
            // The project is auto-saved only when the session actually came online.
            if (session.IsOnline)
            {
                AutoSaveProjectAfterOnlineRead(session, T("Ui.ControlPanel.Operation.ConnectReadParameters|连接读取参数"));
            }
            // A connect attempt can finish without throwing and still leave the session offline;
            // the session's last connection message is shown first, with a generic offline text as
            // the fallback.
            StatusMessage = session.IsOnline
                ? F("Ui.ControlPanel.Connect.Success|已连接 {0}。", session.DisplayName)
                : session.LastConnectionMessage ?? F("Ui.ControlPanel.Connect.StillOffline|{0} 当前仍为离线状态。", session.DisplayName);
        }
        catch (OperationCanceledException)
        {
            RefreshSelectedDeviceInformation(session);
            RefreshDeviceOptions(session.SessionId);
            // The session's own message takes priority over the generic timeout hint.
            StatusMessage = session.LastConnectionMessage
                ?? F("Ui.ControlPanel.Connect.Timeout|连接 {0} 超时，已自动中断，请检查通讯线、站号、波特率和通讯方式。", session.DisplayName);
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
        }
        catch (Exception ex)
        {
            RefreshSelectedDeviceInformation(session);
            RefreshDeviceOptions(session.SessionId);
            StatusMessage = session.LastConnectionMessage ?? F("Ui.ControlPanel.Connect.FailedWithReason|连接 {0} 失败：{1}", session.DisplayName, ex.Message);
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ConnectDevice|连接设备"));
        }
        finally
        {
            // The finally block is the single point that releases monitoring once connecting has
            // started.
            monitoringPauseLease?.Dispose();
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectSelectedDeviceAsync()
    {
        var session = SelectedDeviceOption?.Session;
        if (session is null)
        {
            StatusMessage = T("Ui.ControlPanel.Disconnect.SelectDevice|请先选择要断开的设备。");
            return;
        }

        try
        {
            IsBusy = true;
            using var disconnectTimeout = new CancellationTokenSource(DisconnectTimeout);
            await session.DisconnectAsync(disconnectTimeout.Token);
            RefreshSelectedDeviceInformation(session);
            RefreshDeviceOptions(session.SessionId);
            StatusMessage = F("Ui.ControlPanel.Disconnect.Success|已断开 {0}。", session.DisplayName);
        }
        catch (OperationCanceledException)
        {
            RefreshSelectedDeviceInformation(session);
            RefreshDeviceOptions(session.SessionId);
            StatusMessage = T("Ui.ControlPanel.Disconnect.Timeout|断开设备超时，请检查是否仍有通讯任务占用串口。");
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.DisconnectDevice|断开设备"));
        }
        catch (Exception ex)
        {
            RefreshSelectedDeviceInformation(session);
            RefreshDeviceOptions(session.SessionId);
            StatusMessage = F("Ui.ControlPanel.Disconnect.Failed|断开 {0} 失败：{1}", session.DisplayName, ex.Message);
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.DisconnectDevice|断开设备"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void RefreshSerialPorts()
    {
        // Keeps the current port selection when possible and reports how many ports were found;
        // zero ports gives a separate message.
        RefreshSerialEndpointOptions(preserveSelection: true);
        StatusMessage = SerialEndpointOptions.Count == 0
            ? T("Ui.ControlPanel.SerialPorts.NoneDetected|当前未检测到可用串口。")
            : F("Ui.ControlPanel.SerialPorts.Refreshed|已刷新串口列表，共检测到 {0} 个串口。", SerialEndpointOptions.Count);
    }

    [RelayCommand(CanExecute = nameof(CanClearSavedSerialPort))]
    private async Task ClearSavedSerialPort()
    {
        var session = SelectedDeviceOption?.Session;
        if (!CanClearSavedSerialPortForSession(session))
        {
            StatusMessage = T("Ui.ControlPanel.ClearSerialPort.SerialOnly|只能清空串口通讯设备的保存串口号。");
            return;
        }

        // The null-forgiving operator relies on the check above having rejected a null session.
        var selectedSession = session!;
        IDisposable? monitoringPauseLease = null;
        try
        {
            IsBusy = true;
            // One timeout covers the monitoring pause, the disconnect and the 150 ms wait that
            // follows.
            using var releaseTimeout = new CancellationTokenSource(DisconnectTimeout);
            monitoringPauseLease = await _monitoringPauseCoordinatorService.PauseAsync(releaseTimeout.Token);
            await DisconnectCurrentCommunicationAsync(selectedSession, T("Ui.ControlPanel.Operation.ClearSerialPort|清空串口"), releaseTimeout.Token);
            await Task.Delay(150, releaseTimeout.Token);

            // Both the editor text and the session profile are cleared, so the UI and the session
            // agree on an empty endpoint.
            EndpointText = string.Empty;
            var updatedProfile = selectedSession.ConfiguredProfile with
            {
                Endpoint = string.Empty
            };
            selectedSession.UpdateConfiguredProfile(updatedProfile);

            RefreshSelectedDeviceInformation(selectedSession);
            RefreshDeviceOptions(selectedSession.SessionId);

            // An auto-save failure returns early with its own message; the port has already been
            // released and cleared by then.
            if (!_applicationHost.Projects.TryAutoSave(out _, out var saveFailureMessage))
            {
                StatusMessage = F("Ui.ControlPanel.ClearSerialPort.AutoSaveFailed|已释放并清空 {0} 保存的串口号，但自动保存工程失败：{1}", selectedSession.DisplayName, saveFailureMessage);
                return;
            }

            StatusMessage = F("Ui.ControlPanel.ClearSerialPort.Succeeded|已断开 {0} 并释放、清空保存的串口号。", selectedSession.DisplayName);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = T("Ui.ControlPanel.ClearSerialPort.Timeout|清空串口超时，当前通讯任务未能及时释放。");
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ClearSerialPort|清空串口"));
        }
        catch (Exception ex)
        {
            StatusMessage = F("Ui.ControlPanel.ClearSerialPort.Failed|清空 {0} 的串口失败：{1}", selectedSession.DisplayName, ex.Message);
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.ClearSerialPort|清空串口"));
        }
        finally
        {
            monitoringPauseLease?.Dispose();
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AutoSearchCommunicationAsync()
    {
        var session = SelectedDeviceOption?.Session;
        if (session is null)
        {
            StatusMessage = T("Ui.ControlPanel.AutoSearch.SelectDevice|请先选择要自动搜索的设备。");
            return;
        }

        var endpoint = EndpointText.Trim();
        // An empty endpoint and Modbus TCP are rejected with the same serial-only message.
        if (string.IsNullOrWhiteSpace(endpoint) || SelectedProtocol?.Value == DeviceProtocolKind.ModbusTcp)
        {
            StatusMessage = T("Ui.ControlPanel.AutoSearch.SerialOnly|自动搜索只支持串口通讯，请先选择串口。");
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.AutoSearch|自动搜索"));
            return;
        }

        // Only positive integers are accepted; for example, "0" or "abc" is rejected before any
        // communication is released.
        if (!int.TryParse(StationAddressText, out var stationAddress) || stationAddress <= 0)
        {
            StatusMessage = T("Ui.ControlPanel.Validation.StationAddressPositive|站号必须是大于 0 的整数。");
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.AutoSearch|自动搜索"));
            return;
        }

        try
        {
            IsBusy = true;
            // The timeout bounds only the disconnect; the search that follows runs without it.
            using var disconnectTimeout = new CancellationTokenSource(DisconnectTimeout);
            await DisconnectCurrentCommunicationAsync(session, T("Ui.ControlPanel.Operation.AutoSearch|自动搜索"), disconnectTimeout.Token);
            var discovered = await SearchCommunicationProfileAsync(session, endpoint, stationAddress);
            if (discovered is null)
            {
                StatusMessage = F("Ui.ControlPanel.AutoSearch.NotFound|未在 {0} 上搜索到 {1} 的可用串口通讯参数。",
                    endpoint,
                    session.DisplayName);
                AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.AutoSearch|自动搜索"));
                return;
            }

            // The discovered profile is applied to the panel fields, not to the session itself.
            ApplyDiscoveredCommunicationProfile(discovered.Profile);
            StatusMessage = F("Ui.ControlPanel.AutoSearch.Found|已搜索到可用通讯：{0}，{1}，{2}bps。请确认后点击连接。",
                BuildProtocolDisplayName(discovered.Profile.Protocol),
                discovered.Profile.Endpoint,
                discovered.Profile.SerialPort.BaudRate);
        }
        catch (Exception ex)
        {
            StatusMessage = F("Ui.ControlPanel.AutoSearch.Failed|自动搜索失败：{0}", ex.Message);
            AppMessageBox.ShowInfo(StatusMessage, T("Ui.ControlPanel.Dialog.AutoSearch|自动搜索"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task WriteCommunicationParameterAsync()
    {
        await WriteCommunicationParameterCoreAsync();
    }

    /// <summary>
    /// Marks a typed edit as pending; CommitCommunicationParameterEditAsync writes only while this
    /// flag is set.
    /// </summary>
    public void BeginCommunicationParameterEdit()
    {
        _hasPendingCommunicationParameterEdit = true;
    }

    /// <summary>
    /// Remembers the value shown when the picker opened, so closing it on the same value does not
    /// write.
    /// </summary>
    public void BeginCommunicationParameterPickerEdit()
    {
        _communicationParameterPickerOriginalValue = SelectedCommunicationParameterValueOption?.Value;
        _isCommunicationParameterPickerOpen = true;
    }

    /// <summary>
    /// Clears the picker state without writing, for example when the picker closes with no commit.
    /// </summary>
    public void EndCommunicationParameterPickerEdit()
    {
        _isCommunicationParameterPickerOpen = false;
        _communicationParameterPickerOriginalValue = null;
    }

    public async Task<bool> CommitCommunicationParameterEditAsync()
    {
        // Returns false during a programmatic display refresh, so values set by the refresh are
        // not written back to the device.
        if (_isRefreshingCommunicationParameterDisplay || !_hasPendingCommunicationParameterEdit)
        {
            return false;
        }

        return await WriteCommunicationParameterCoreAsync();
    }

    public async Task<bool> CommitCommunicationParameterSelectionAsync()
    {
        var selectedValueOption = SelectedCommunicationParameterValueOption;
        // No write happens during a refresh, with the picker closed, with nothing selected, or
        // when the choice equals the original. For example, opening on 9600 and closing on 9600
        // returns false. With no remembered original, any selection is written.
        if (_isRefreshingCommunicationParameterDisplay
            || !_isCommunicationParameterPickerOpen
            || selectedValueOption is null
            || (_communicationParameterPickerOriginalValue.HasValue && _communicationParameterPickerOriginalValue.Value == selectedValueOption.Value))
        {
            return false;
        }

        // The picker state is cleared before the awaited write, so a second commit fired while the
        // write is running finds the picker closed and returns false.
        _isCommunicationParameterPickerOpen = false;
        _communicationParameterPickerOriginalValue = null;
        _hasPendingCommunicationParameterEdit = true;
        return await WriteCommunicationParameterCoreAsync();
    }
}
