/*
 * Describes how to reach an inverter. A ConnectionProfile record bundles the transport kind,
 * protocol, endpoint, station address, retry count and serial framing. Its factory methods pair
 * each transport with a matching protocol and SerialPortOptions preset. SerialPortOptions also
 * builds ordered lists of framings to try when probing a port for a responding device.
 * DeviceCommunicationException carries a protocol error code and name and formats them into status
 * text.
 */
using System;

namespace Inverter.Core.Connections;

public enum ConnectionKind
{
    Offline,
    SerialPort,
    EtherCat
}

public enum DeviceConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Faulted
}

public enum DeviceProtocolKind
{
    LegacyInverter,
    ModbusRtu,
    EtherCat,
    ModbusTcp
}

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that type also receive these
/// protocol errors.
/// </summary>
public sealed class DeviceCommunicationException : InvalidOperationException
{
    public DeviceCommunicationException(string protocolName, int errorCode, string errorName, string message)
        : base(message)
    {
        ProtocolName = protocolName;
        ErrorCode = errorCode;
        ErrorName = errorName;
    }

    public string ProtocolName { get; }

    public int ErrorCode { get; }

    public string ErrorName { get; }

    /// <summary>
    /// X2 pads to at least two hex digits, so code 2 renders as 0x02 and code 300 as 0x12C.
    /// </summary>
    public string StatusText => $"{ProtocolName} 错误 0x{ErrorCode:X2}：{ErrorName}";
}

/// <summary>
/// As a record it has value equality, so two option sets built separately with the same fields
/// compare equal.
/// </summary>
public sealed record SerialPortOptions()
{
    /// <summary>
    /// Leaves the timeouts at the property defaults of 400 ms for reads and 500 ms for writes.
    /// </summary>
    public static SerialPortOptions LegacyInverterDefaults { get; } = new()
    {
        BaudRate = 19200,
        DataBits = 8,
        Parity = SerialParityKind.None,
        StopBits = SerialStopBitsKind.Two
    };

    /// <summary>
    /// Holds nine framings, with baud rate in the outer loop and parity in the inner one, so 19200
    /// with no parity is tried first and 115200 with even parity last.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<SerialPortOptions> LegacyInverterAutoProbeCandidates { get; } =
        CreateLegacyInverterAutoProbeCandidates();

    public static SerialPortOptions ModbusRtuDefaults { get; } = new()
    {
        BaudRate = 19200,
        DataBits = 8,
        Parity = SerialParityKind.None,
        StopBits = SerialStopBitsKind.One,
        ReadTimeoutMilliseconds = 400,
        WriteTimeoutMilliseconds = 500
    };

    public static System.Collections.Generic.IReadOnlyList<SerialPortOptions> ModbusRtuAutoProbeCandidates { get; } =
        CreateModbusRtuAutoProbeCandidates();

    /// <summary>
    /// 9600 applies only when BaudRate is not set. Every named preset and probe candidate here sets
    /// 19200 or higher.
    /// </summary>
    public int BaudRate { get; init; } = 9600;

    public int DataBits { get; init; } = 8;

    public SerialParityKind Parity { get; init; } = SerialParityKind.None;

    public SerialStopBitsKind StopBits { get; init; } = SerialStopBitsKind.One;

    public int ReadTimeoutMilliseconds { get; init; } = 400;

    public int WriteTimeoutMilliseconds { get; init; } = 500;

    private static System.Collections.Generic.IReadOnlyList<SerialPortOptions> CreateLegacyInverterAutoProbeCandidates()
    {
        // Probe candidates keep two stop bits and use 200 ms timeouts, below the 400/500 ms
        // defaults, so each attempt that gets no answer ends sooner.
        int[] baudRates = [19200, 57600, 115200];
        SerialParityKind[] parities = [SerialParityKind.None, SerialParityKind.Odd, SerialParityKind.Even];
        // Capacity is the exact product of the two array lengths, 3 × 3 = 9.
        var candidates = new System.Collections.Generic.List<SerialPortOptions>(baudRates.Length * parities.Length);

        foreach (var baudRate in baudRates)
        {
            foreach (var parity in parities)
            {
                candidates.Add(new SerialPortOptions
                {
                    BaudRate = baudRate,
                    DataBits = 8,
                    Parity = parity,
                    StopBits = SerialStopBitsKind.Two,
                    ReadTimeoutMilliseconds = 200,
                    WriteTimeoutMilliseconds = 200
                });
            }
        }

        return candidates;
    }

    private static System.Collections.Generic.IReadOnlyList<SerialPortOptions> CreateModbusRtuAutoProbeCandidates()
    {
        // Combined with the four framing pairs below this gives sixteen candidates. The
        // ModbusRtuDefaults framing, 19200 8-N-1, comes first.
        int[] baudRates = [19200, 38400, 57600, 115200];
        (SerialParityKind parity, SerialStopBitsKind stopBits)[] framingCandidates =
        [
            (SerialParityKind.None, SerialStopBitsKind.One),
            (SerialParityKind.Even, SerialStopBitsKind.One),
            (SerialParityKind.Odd, SerialStopBitsKind.One),
            (SerialParityKind.None, SerialStopBitsKind.Two)
        ];
        var candidates = new System.Collections.Generic.List<SerialPortOptions>(baudRates.Length * framingCandidates.Length);

        foreach (var baudRate in baudRates)
        {
            foreach (var framing in framingCandidates)
            {
                candidates.Add(new SerialPortOptions
                {
                    BaudRate = baudRate,
                    DataBits = 8,
                    Parity = framing.parity,
                    StopBits = framing.stopBits,
                    ReadTimeoutMilliseconds = 200,
                    WriteTimeoutMilliseconds = 200
                });
            }
        }

        return candidates;
    }
}

/// <summary>
/// Immutable. A with-expression yields a changed copy and leaves the original profile as it was.
/// </summary>
public sealed record ConnectionProfile
{
    public string Name { get; init; } = "未命名连接";

    public ConnectionKind Kind { get; init; } = ConnectionKind.Offline;

    public DeviceProtocolKind Protocol { get; init; } = DeviceProtocolKind.LegacyInverter;

    public string Endpoint { get; init; } = string.Empty;

    public int StationAddress { get; init; } = 1;

    /// <summary>
    /// Defaults to the legacy preset, so SerialPort is non-null even for offline and EtherCAT
    /// profiles, where UsesSerialTransport is false.
    /// </summary>
    public SerialPortOptions SerialPort { get; init; } = SerialPortOptions.LegacyInverterDefaults;

    public int RetryCount { get; init; } = 3;

    /// <summary>
    /// Derived from Kind alone; Protocol is not consulted.
    /// </summary>
    public bool UsesSerialTransport => Kind == ConnectionKind.SerialPort;

    public static ConnectionProfile CreateOffline(string name, string endpoint = "offline")
    {
        return new()
        {
            Name = name,
            Kind = ConnectionKind.Offline,
            Protocol = DeviceProtocolKind.LegacyInverter,
            Endpoint = endpoint,
            StationAddress = 1,
            SerialPort = SerialPortOptions.LegacyInverterDefaults
        };
    }

    /// <summary>
    /// A null serialPort falls back to the legacy preset with two stop bits. stationAddress is
    /// stored as given.
    /// </summary>
    public static ConnectionProfile CreateLegacyInverterSerial(string name, string portName, int stationAddress = 1, SerialPortOptions? serialPort = null)
    {
        return new()
        {
            Name = name,
            Kind = ConnectionKind.SerialPort,
            Protocol = DeviceProtocolKind.LegacyInverter,
            Endpoint = portName,
            StationAddress = stationAddress,
            SerialPort = serialPort ?? SerialPortOptions.LegacyInverterDefaults
        };
    }

    /// <summary>
    /// A null serialPort falls back to the Modbus RTU preset, which uses one stop bit and explicit
    /// 400/500 ms timeouts.
    /// </summary>
    public static ConnectionProfile CreateModbusRtuSerial(string name, string portName, int stationAddress = 1, SerialPortOptions? serialPort = null)
    {
        return new()
        {
            Name = name,
            Kind = ConnectionKind.SerialPort,
            Protocol = DeviceProtocolKind.ModbusRtu,
            Endpoint = portName,
            StationAddress = stationAddress,
            SerialPort = serialPort ?? SerialPortOptions.ModbusRtuDefaults
        };
    }

    /// <summary>
    /// Sets both Kind and Protocol to EtherCat. None of the factories sets RetryCount, so every
    /// profile they build keeps the default of 3.
    /// </summary>
    public static ConnectionProfile CreateEtherCat(string name, string endpoint, int stationAddress = 1)
    {
        return new()
        {
            Name = name,
            Kind = ConnectionKind.EtherCat,
            Protocol = DeviceProtocolKind.EtherCat,
            Endpoint = endpoint,
            StationAddress = stationAddress,
            SerialPort = SerialPortOptions.LegacyInverterDefaults
        };
    }
}
