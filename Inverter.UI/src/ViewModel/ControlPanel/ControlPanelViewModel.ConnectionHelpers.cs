/*
 * Helpers behind the control panel's connection workflow. They release an existing session before
 * reconnecting, match device identities and serial settings, rank auto-search baud rates and show
 * connection progress. Other helpers restore section and device selections, auto-save after online
 * reads and build status text. Event handlers reach the UI thread through RunOnUiThread, and
 * Dispose removes the session event subscriptions.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Sessions;
using Inverter.UI.Services.Dialogs;
using Inverter.UI.ViewModel.Dialogs;

namespace Inverter.UI.ViewModel.ControlPanel;

// 控制面板 ViewModel，负责通讯配置、设备状态、参数读写和运行命令逻辑。
public partial class ControlPanelViewModel : DockDocumentViewModel
{
    #region 通讯

    /// <summary>
    /// Any failure, including cancellation, is rethrown as InvalidOperationException whose message
    /// carries operationName and the inner message, with the original kept as InnerException.
    /// </summary>
    private static async Task DisconnectCurrentCommunicationAsync(IDeviceSession session, string operationName, CancellationToken cancellationToken)
    {
        // Returns early only when the session is both offline and in the Disconnected state; any
        // other combination still calls DisconnectAsync.
        if (!session.IsOnline && session.ConnectionState == DeviceConnectionState.Disconnected)
        {
            return;
        }

        try
        {
            await session.DisconnectAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(F("Ui.ControlPanel.Message.DisconnectCurrentCommunicationFailed|{0}前断开当前通讯失败：{1}", operationName, exception.Message), exception);
        }
    }

    private static async Task ReleaseCurrentCommunicationBeforeConnectAsync(IDeviceSession session, string operationName, CancellationToken cancellationToken)
    {
        await DisconnectCurrentCommunicationAsync(session, operationName, cancellationToken);

        // A cancellable 150 ms wait follows only for serial-port profiles; other connection kinds
        // return as soon as the disconnect finishes.
        if (session.ConfiguredProfile.Kind == ConnectionKind.SerialPort)
        {
            await Task.Delay(150, cancellationToken);
        }
    }

    #endregion

    #region 辅助方法

    private static bool IsSameDeviceIdentity(DeviceIdentity expected, DeviceIdentity actual)
    {
        var expectedCatalogId = expected.CatalogId?.Trim();
        var actualCatalogId = actual.CatalogId?.Trim();

        // The catalog IDs decide the match only when both are non-blank after trimming. Otherwise
        // series, model name and firmware version must all match, ignoring case. A null field
        // equals only another null, so a null and an empty field do not match.
        if (!string.IsNullOrWhiteSpace(expectedCatalogId)
            && !string.IsNullOrWhiteSpace(actualCatalogId))
        {
            return string.Equals(expectedCatalogId, actualCatalogId, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(expected.Series?.Trim(), actual.Series?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.ModelName?.Trim(), actual.ModelName?.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.FirmwareVersion?.Trim(), actual.FirmwareVersion?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static void AddSerialCandidate(List<SerialPortOptions> candidates, SerialPortOptions option)
    {
        // Duplicates are judged only by baud rate, data bits, parity and stop bits, so the first
        // option added with a given combination is kept.
        if (candidates.Any(existing => IsSameSerialOptions(existing, option)))
        {
            return;
        }

        candidates.Add(option);
    }

    private static bool IsSameSerialOptions(SerialPortOptions left, SerialPortOptions right)
    {
        return left.BaudRate == right.BaudRate
            && left.DataBits == right.DataBits
            && left.Parity == right.Parity
            && left.StopBits == right.StopBits;
    }

    private static int ResolveAutoSearchBaudRatePriority(int baudRate)
    {
        // Lower numbers rank earlier: 19200 gives 0 and 115200 gives 1. Every other rate gives 10,
        // so those tie with each other.
        return baudRate switch
        {
            19200 => 0,
            115200 => 1,
            _ => 10
        };
    }

    private void SelectSectionByKey(string sectionKey)
    {
        // An unrecognised key falls back to the communication-type section.
        var normalizedSectionKey = sectionKey switch
        {
            CommunicationGivenSectionKey => CommunicationGivenSectionKey,
            ReadWriteTestSectionKey => ReadWriteTestSectionKey,
            BaudRateSwitchSectionKey => BaudRateSwitchSectionKey,
            _ => CommunicationTypeSectionKey
        };

        // If no item has the key, the first item is chosen; an empty list yields null.
        SelectedSectionItem = SectionItems.FirstOrDefault(item => string.Equals(item.Key, normalizedSectionKey, StringComparison.OrdinalIgnoreCase))
            ?? SectionItems.FirstOrDefault();
    }

    private bool SelectDeviceBySessionId(string sessionId)
    {
        // A blank ID or no matching device returns false and leaves the current selection
        // unchanged.
        var target = string.IsNullOrWhiteSpace(sessionId)
            ? null
            : DeviceOptions.FirstOrDefault(item => string.Equals(item.Session.SessionId, sessionId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return false;
        }

        SelectedDeviceOption = target;
        return true;
    }

    private static async Task ConnectSessionWithProgressAsync(IDeviceSession session)
    {
        // EtherCAT connects directly, with no progress dialog, timeout or cancellation token.
        if (session.ConfiguredProfile.Kind == ConnectionKind.EtherCat)
        {
            await session.ConnectAsync();
            return;
        }

        // The timeout token is passed only to ConnectAsync, which reports its progress into the
        // initialization-style dialog.
        using var timeout = new CancellationTokenSource(ConnectTimeout);
        await ParameterReadProgressDialogService.ShowAsync(
            F("Ui.ControlPanel.Connect.ReadingAllParameters|正在读取 {0} 的全部参数", session.DisplayName),
            progress => session.ConnectAsync(progress, timeout.Token),
            ParameterReadProgressDialogStyle.Initialization);
    }

    private void AutoSaveProjectAfterOnlineRead(IDeviceSession session, string operationName)
    {
        // Offline sessions skip the save entirely.
        if (!session.IsOnline)
        {
            return;
        }

        // A failed auto-save is reported through StatusMessage rather than thrown, so the finished
        // operation still counts as done.
        if (!_applicationHost.Projects.TryAutoSave(out _, out var error))
        {
            StatusMessage = F("Ui.ControlPanel.Message.AutoSaveFailedAfterOperation|{0}后自动保存工程失败：{1}", operationName, error);
        }
    }

    #region 显示文本

    /// <summary>
    /// 构建当前设备的连接状态显示文本。
    /// </summary>
    private static string BuildConnectionStateText(IDeviceSession session)
    {
        if (!session.IsOnline)
        {
            return T("Ui.Common.Offline|离线");
        }
        return T("Ui.Common.Online|在线");
    }

    private static string BuildProtocolDisplayName(DeviceProtocolKind protocol)
    {
        return protocol switch
        {
            DeviceProtocolKind.ModbusRtu => "Modbus RTU",
            DeviceProtocolKind.EtherCat => "EtherCAT",
            _ => T("Ui.ControlPanel.Protocol.LegacyOsc|自定义串口通讯")
        };
    }

    private NamedOption<DeviceProtocolKind> FindProtocolOption(DeviceProtocolKind value)
    {
        // FirstOrDefault returns null when no option carries the value, even though the result is
        // marked non-null.
        return ProtocolOptions.FirstOrDefault(option => option.Value == value)!;
    }

    private NamedOption<SerialParityKind> FindParityOption(SerialParityKind value)
    {
        return ParityOptions.FirstOrDefault(option => option.Value == value)!;
    }

    private NamedOption<SerialStopBitsKind> FindStopBitsOption(SerialStopBitsKind value)
    {
        return StopBitsOptions.FirstOrDefault(option => option.Value == value)!;
    }

    private static int ParseComPortOrder(string portName)
    {
        // For example, "COM12" gives 12, while "COM", "COMx" or a name without the COM prefix
        // gives int.MaxValue and so sorts after every numbered port.
        if (portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(portName[3..], out var number))
        {
            return number;
        }

        return int.MaxValue;
    }
    #endregion

    #region 线程

    /// <summary>
    /// 将 UI 刷新逻辑切换到主线程执行。
    /// </summary>
    private static void RunOnUiThread(Action action)
    {
        // Without an Application, the comparison sees null rather than false, so the action runs
        // inline on the calling thread.
        if (Application.Current?.Dispatcher.CheckAccess() == false)
        {
            // BeginInvoke queues the action and returns at once, so the caller does not wait for
            // it to run.
            Application.Current.Dispatcher.BeginInvoke(action);
            return;
        }

        action();
    }
    #endregion

    #endregion

    #region 释放

    /// <summary>
    /// 释放控制面板订阅的会话事件。
    /// </summary>
    public override void Dispose()
    {
        _applicationHost.Sessions.SessionsChanged -= Sessions_SessionsChanged;
        _applicationHost.Sessions.CurrentSessionChanged -= Sessions_CurrentSessionChanged;

        // Only sessions still in the collection lose the handler.
        foreach (var session in _applicationHost.Sessions.Sessions)
        {
            session.SessionUpdated -= Session_SessionUpdated;
        }

        // The set of subscribed session IDs is cleared before base disposal runs.
        _subscribedSessionIds.Clear();
        base.Dispose();
    }

    #endregion
}
