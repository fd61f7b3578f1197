// Stand-in for a drive, not part of the product: it plays one drive on a serial port so that the
// project's own protocol code can run against it. It answers only the frames that
// LegacyInverterSerialConnection and ServoModbusSerialConnection send.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Ports;
using Inverter.Core.Connections;
using Inverter.Protocol.Connections;

namespace DriveSimulator;

/// <summary>
/// The codes a drive reports about itself.
/// </summary>
public sealed record DriveIdentity(ushort ProductCode, ushort ModelCode, ushort PowerSection, ushort FirmwareVersion);

/// <summary>
/// Stand-in for a drive: a map of 16-bit registers behind the legacy inverter protocol or Modbus
/// RTU. Writes are stored, reads are answered from the map (0 where nothing was written), and the
/// identity codes sit in PD-00, PD-01, PD-03 and P8-16. PD registers answer only after the
/// factory password has been given. In the legacy protocol it streams oscilloscope frames of the
/// selected channels between start and stop.
/// </summary>
public sealed class SimulatedDrive : IDisposable
{
    private const int RequestLength = 8;
    private const byte LegacyHeader = 0xA5;
    private const ushort PasswordAddress = 0x0D00;
    private const ushort Password = 0x1CFA;
    // Channel code n samples U0-(n-1), the monitor group at 0x7000.
    private const ushort MonitorGroupAddress = 0x7000;
    private const int SampleFrameIntervalMilliseconds = 20;

    private readonly SerialPort _port;
    private readonly DeviceProtocolKind _protocol;
    private readonly byte _station;
    private readonly ushort _productCode;
    private readonly ConcurrentDictionary<ushort, ushort> _registers = new();
    private readonly List<byte> _input = [];
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private bool _unlocked;
    private bool _streaming;
    private byte[] _channels = [];
    private int _baudRateBeforeSwitch;
    private int? _pendingBaudRate;

    public SimulatedDrive(string portName, DeviceProtocolKind protocol, int baudRate, byte station, DriveIdentity identity)
    {
        var stopBits = protocol == DeviceProtocolKind.ModbusRtu ? StopBits.One : StopBits.Two;
        _port = new SerialPort(portName, baudRate, Parity.None, 8, stopBits) { ReadTimeout = 10, WriteTimeout = 500 };
        _protocol = protocol;
        _station = station;
        _productCode = identity.ProductCode;
        _registers[PasswordAddress] = identity.ProductCode;
        _registers[0x0D01] = identity.ModelCode;
        _registers[0x0D03] = identity.PowerSection;
        _registers[0x0810] = identity.FirmwareVersion;
    }

    /// <summary>
    /// The value a register holds now.
    /// </summary>
    public ushort this[ushort address] => _registers.GetValueOrDefault(address);

    public void Start()
    {
        _port.Open();
        _loop = Task.Factory.StartNew(() => Run(_stop.Token), TaskCreationOptions.LongRunning);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _loop?.Wait(TimeSpan.FromSeconds(2));
        _port.Dispose();
    }

    private void Run(CancellationToken token)
    {
        var buffer = new byte[256];
        var nextSampleFrame = 0L;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var count = _port.Read(buffer, 0, buffer.Length);
                _input.AddRange(buffer.AsSpan(0, count));
            }
            catch (TimeoutException)
            {
            }

            // Every request the connections send is eight bytes long; a window whose CRC fails is
            // not a frame start, so it moves on by one byte.
            while (_input.Count >= RequestLength)
            {
                var request = _input.GetRange(0, RequestLength).ToArray();
                if (!ProtocolCrc16.IsValid(request))
                {
                    _input.RemoveAt(0);
                    continue;
                }

                _input.RemoveRange(0, RequestLength);
                var reply = Answer(request);
                if (reply is not null)
                {
                    _port.Write(reply, 0, reply.Length);
                }

                // A new baud rate takes effect after the reply has gone out at the old one.
                if (_pendingBaudRate is int baudRate)
                {
                    _port.BaseStream.Flush();
                    _port.BaudRate = baudRate;
                    _pendingBaudRate = null;
                }
            }

            if (_streaming && Environment.TickCount64 >= nextSampleFrame)
            {
                var frame = CreateSampleFrame();
                _port.Write(frame, 0, frame.Length);
                nextSampleFrame = Environment.TickCount64 + SampleFrameIntervalMilliseconds;
            }
        }
    }

    private byte[]? Answer(byte[] request)
    {
        // The Modbus connection switches the baud rate with the legacy frames 0x32 and 0x30.
        if (request[0] == LegacyHeader && (_protocol == DeviceProtocolKind.LegacyInverter || request[1] is 0x30 or 0x32))
        {
            return AnswerLegacy(request);
        }

        return _protocol == DeviceProtocolKind.ModbusRtu && request[0] == _station ? AnswerModbus(request) : null;
    }

    private byte[] AnswerLegacy(byte[] request)
    {
        var command = request[1];
        var address = BinaryPrimitives.ReadUInt16LittleEndian(request.AsSpan(2, 2));
        var value = BinaryPrimitives.ReadUInt16LittleEndian(request.AsSpan(4, 2));
        if (_streaming && command != 0x34)
        {
            return CreateLegacyFrame((byte)(0x80 | command), address, 0x80);
        }

        byte error = 0;
        switch (command)
        {
            case 0x30:
                break;
            case 0x31:
                _channels = request[2..6];
                break;
            case 0x32:
                int? baudRate = request[2] switch { 1 => 115200, 2 => 57600, 3 => 19200, _ => null };
                error = baudRate is null ? (byte)0x03 : (byte)0;
                _baudRateBeforeSwitch = _port.BaudRate;
                _pendingBaudRate = baudRate;
                break;
            case 0x33:
                _streaming = true;
                break;
            case 0x34:
                // Stop returns to the rate the host had before the oscilloscope's 0x32.
                _pendingBaudRate = _streaming && _baudRateBeforeSwitch != _port.BaudRate ? _baudRateBeforeSwitch : null;
                _streaming = false;
                break;
            case 0x41:
                // A read of PD-00 carrying the factory password unlocks the PD group.
                _unlocked |= address == PasswordAddress && value == Password;
                error = TryRead(address, out value);
                break;
            case 0x42:
                error = TryWrite(address, value);
                break;
            case 0x51:
                return CreateLegacyFrame(command, 0, _productCode);
            default:
                error = 0x01;
                break;
        }

        if (error != 0)
        {
            return CreateLegacyFrame((byte)(0x80 | command), address, error);
        }

        // Other commands are acknowledged by echoing the request.
        return command == 0x41 ? CreateLegacyFrame(command, address, value) : request;
    }

    private byte[] AnswerModbus(byte[] request)
    {
        var function = request[1];
        var address = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(2, 2));
        var argument = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(4, 2));
        if (function == 0x06)
        {
            var error = TryWrite(address, argument);
            return error == 0 ? request : CreateModbusError(function, error);
        }

        if (function != 0x03)
        {
            return CreateModbusError(function, 0x01);
        }

        if (argument is 0 or > 125)
        {
            return CreateModbusError(function, 0x03);
        }

        var reply = new byte[5 + argument * 2];
        reply[0] = _station;
        reply[1] = function;
        reply[2] = (byte)(argument * 2);
        for (var index = 0; index < argument; index++)
        {
            var error = TryRead((ushort)(address + index), out var value);
            if (error != 0)
            {
                return CreateModbusError(function, error);
            }

            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(3 + index * 2, 2), value);
        }

        return WithCrc(reply);
    }

    /// <summary>
    /// Returns the protocol error code (0 on success): 0x08 "system locked" for a PD register
    /// before the password.
    /// </summary>
    private byte TryRead(ushort address, out ushort value)
    {
        value = _registers.GetValueOrDefault(address);
        return IsLocked(address) ? (byte)0x08 : (byte)0;
    }

    /// <summary>
    /// A write to PD-00 is the password: the right one unlocks the PD group, any other is answered
    /// with 0x07 "password error".
    /// </summary>
    private byte TryWrite(ushort address, ushort value)
    {
        if (address == PasswordAddress)
        {
            _unlocked = value == Password;
            return _unlocked ? (byte)0 : (byte)0x07;
        }

        if (IsLocked(address))
        {
            return 0x08;
        }

        _registers[address] = value;
        return 0;
    }

    private bool IsLocked(ushort address) => !_unlocked && address >> 8 == 0x0D;

    private byte[] CreateSampleFrame()
    {
        var frame = new byte[68];
        frame[0] = 0xAA;
        frame[1] = 0x55;
        var active = _channels.Where(code => code != 0).ToArray();
        for (var index = 0; index < 32 && active.Length > 0; index++)
        {
            var register = (ushort)(MonitorGroupAddress + active[index % active.Length] - 1);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(3 + index * 2, 2), this[register]);
        }

        for (var index = 0; index < frame.Length - 1; index++)
        {
            frame[^1] ^= frame[index];
        }

        return frame;
    }

    private static byte[] CreateLegacyFrame(byte command, ushort address, ushort value)
    {
        var frame = new byte[RequestLength];
        frame[0] = LegacyHeader;
        frame[1] = command;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2, 2), address);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4, 2), value);
        return WithCrc(frame);
    }

    private byte[] CreateModbusError(byte function, byte error) => WithCrc([_station, (byte)(0x80 | function), error, 0, 0]);

    private static byte[] WithCrc(byte[] frame)
    {
        (frame[^2], frame[^1]) = ProtocolCrc16.Calculate(frame.AsSpan(0, frame.Length - 2));
        return frame;
    }
}
