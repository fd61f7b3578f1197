using System.Globalization;
using System.IO;
using System.IO.Ports;
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;

namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// Checks, before a connect, that the session's configured transport can be used now: a kind and
/// protocol pair that the connection factory serves and, for a serial link, a port that is set and
/// present on this machine.
/// </summary>
public static class SessionTransportValidationService
{
    /// <summary>
    /// Returns false with a user message when the transport cannot be used; an offline session
    /// needs no transport and always passes.
    /// </summary>
    public static bool TryValidateSessionTransportReady(IDeviceSession session, out string? message)
    {
        ArgumentNullException.ThrowIfNull(session);
        message = null;
        var profile = session.ConfiguredProfile;
        switch (profile.Kind)
        {
            case ConnectionKind.Offline:
                return true;
            case ConnectionKind.SerialPort when profile.Protocol is DeviceProtocolKind.LegacyInverter or DeviceProtocolKind.ModbusRtu:
                if (string.IsNullOrWhiteSpace(profile.Endpoint))
                {
                    message = F("Ui.SessionTransport.SerialPortRequired|{0} 未配置串口，请先在通讯配置中选择串口。", session.DisplayName);
                    return false;
                }

                if (!SerialPortExists(profile.Endpoint.Trim()))
                {
                    message = F("Ui.SessionTransport.SerialPortMissing|串口 {0} 不存在，请检查串口连接或重新选择串口。", profile.Endpoint.Trim());
                    return false;
                }

                return true;
            case ConnectionKind.EtherCat when profile.Protocol == DeviceProtocolKind.EtherCat:
                return true;
            default:
                message = F("Ui.SessionTransport.Unsupported|不支持的连接配置：{0} / {1}。", profile.Kind, profile.Protocol);
                return false;
        }
    }

    /// <summary>
    /// A port exists when the system lists it; off Windows a port is a device path, and links such
    /// as pseudo-terminals are not listed, so an existing path counts too.
    /// </summary>
    private static bool SerialPortExists(string portName)
    {
        return SerialPort.GetPortNames().Contains(portName, StringComparer.OrdinalIgnoreCase)
            || (!OperatingSystem.IsWindows() && File.Exists(portName));
    }

    private static string F(string keyWithFallback, params object[] args)
    {
        return string.Format(CultureInfo.CurrentCulture, UiLanguageService.Instance.Translate(keyWithFallback), args);
    }
}
