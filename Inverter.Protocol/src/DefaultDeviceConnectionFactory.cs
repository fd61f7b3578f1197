/*
 * Maps a connection profile to a concrete IDeviceConnection by its transport kind and, for serial
 * and EtherCAT media, by its protocol. Unsupported pairings throw NotSupportedException, and a
 * null profile throws ArgumentNullException.
 */
using Inverter.Core.Connections;

namespace Inverter.Protocol.Connections;

public sealed class DefaultDeviceConnectionFactory : IDeviceConnectionFactory
{
    public IDeviceConnection Create(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Arms are matched top to bottom, so Offline wins whatever the protocol, and the bare
        // EtherCat arm only catches protocols other than EtherCAT.
        return profile.Kind switch
        {
            ConnectionKind.Offline => new LoopbackDeviceConnection(profile),
            ConnectionKind.SerialPort when profile.Protocol == DeviceProtocolKind.LegacyInverter => new LegacyInverterSerialConnection(profile),
            ConnectionKind.SerialPort when profile.Protocol == DeviceProtocolKind.ModbusRtu => new ServoModbusSerialConnection(profile),
            ConnectionKind.SerialPort when profile.Protocol == DeviceProtocolKind.EtherCat => throw new NotSupportedException("EtherCAT 协议不能通过串口连接创建。"),
            ConnectionKind.EtherCat when profile.Protocol == DeviceProtocolKind.EtherCat => new EtherCatDeviceConnection(profile),
            ConnectionKind.EtherCat => throw new NotSupportedException($"当前不支持通过 EtherCAT 介质承载 {profile.Protocol} 协议。"),
            _ => throw new NotSupportedException($"不支持的连接配置：{profile.Kind} / {profile.Protocol}。")
        };
    }
}
