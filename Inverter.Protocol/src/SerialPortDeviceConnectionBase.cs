/*
 * Wraps a System.IO.Ports serial port as a device connection whose subclasses supply the protocol.
 * Subclasses implement ReadCore and WriteCore and build on Exchange, which sends one request frame
 * and reads a reply of fixed length. ConnectAsync opens the port from the profile and sets State,
 * and ReadAsync and WriteAsync require State to be Connected before running the subclass work on
 * the thread pool. Every operation that touches the port holds the single _syncRoot lock, so
 * frames from parallel calls never interleave. Timeouts are retried up to the profile's retry
 * count. I/O, access or invalid-state errors instead mark the connection Faulted, close the port
 * and surface as a disconnected error.
 */
using System.IO.Ports;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;

namespace Inverter.Protocol.Connections;

/// <summary>
/// Once a connection becomes Faulted, reads and writes are refused by EnsureConnected until
/// ConnectAsync succeeds again.
/// </summary>
public abstract class SerialPortDeviceConnectionBase : IDeviceConnection
{
    /// <summary>
    /// Null until OpenPort runs and again after ClosePort; every read or replacement happens while
    /// _syncRoot is held.
    /// </summary>
    private SerialPort? _serialPort;
    /// <summary>
    /// Monitor locks are reentrant, which lets OpenPort and MarkPortFaulted call ClosePort while
    /// already holding this lock.
    /// </summary>
    private readonly object _syncRoot = new();

    protected SerialPortDeviceConnectionBase(ConnectionProfile profile)
    {
        // The profile kind is checked before anything is stored, so a subclass can never be built
        // around a non-serial profile.
        if (profile.Kind != ConnectionKind.SerialPort)
        {
            throw new ArgumentException("串口连接实现只能用于 SerialPort 类型配置。", nameof(profile));
        }

        Profile = profile;
    }

    public ConnectionProfile Profile { get; }

    public DeviceConnectionState State { get; private set; } = DeviceConnectionState.Disconnected;

    protected abstract IReadOnlyCollection<Inverter.Core.Parameters.ParameterValue> ReadCore(IReadOnlyCollection<Inverter.Core.Parameters.ParameterDefinition> definitions, CancellationToken cancellationToken);
    protected abstract void WriteCore(IReadOnlyCollection<Inverter.Core.Parameters.ParameterWriteRequest> values, CancellationToken cancellationToken);

    /// <summary>
    /// Pause taken inside the lock after the buffers are discarded and before the request is
    /// written, on every attempt; zero or less skips it.
    /// </summary>
    protected virtual int InterFrameDelayMilliseconds => 0;

    /// <summary>
    /// Pause used by ResetPortAfterFailure between two buffer discards after a failed attempt, so
    /// bytes that arrive late are dropped before the retry.
    /// </summary>
    protected virtual int FailureRecoveryDelayMilliseconds => 0;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Only Connected short-circuits; from Faulted or Disconnected the port is reopened, and
        // OpenPort first closes any existing instance.
        if (State == DeviceConnectionState.Connected)
        {
            return;
        }

        State = DeviceConnectionState.Connecting;

        try
        {
            // The token only keeps the task from starting; once OpenPort is running it is not
            // observed.
            await Task.Run(OpenPort, cancellationToken);
            State = DeviceConnectionState.Connected;
        }
        catch
        {
            // Any failure, including a cancelled start, leaves State Faulted rather than stuck at
            // Connecting.
            State = DeviceConnectionState.Faulted;
            throw;
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(ClosePort, cancellationToken);
        // If the token cancels before ClosePort starts, the await throws and State is left
        // unchanged.
        State = DeviceConnectionState.Disconnected;
    }

    public Task<IReadOnlyCollection<Inverter.Core.Parameters.ParameterValue>> ReadAsync(
        IReadOnlyCollection<Inverter.Core.Parameters.ParameterDefinition> definitions,
        CancellationToken cancellationToken = default)
    {
        // State is checked synchronously, so a connection that is not Connected throws from this
        // call itself rather than returning a failed task.
        EnsureConnected();
        return Task.Run(() => ReadCore(definitions, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Lets subclasses pass a callback taking each definition and an int; what the int carries is
    /// decided by the ReadCore override that calls it.
    /// </summary>
    protected Task<IReadOnlyCollection<Inverter.Core.Parameters.ParameterValue>> ReadAsync(
        IReadOnlyCollection<Inverter.Core.Parameters.ParameterDefinition> definitions,
        Action<Inverter.Core.Parameters.ParameterDefinition, int> parameterReading,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() => ReadCore(definitions, parameterReading, cancellationToken), cancellationToken);
    }

    protected Task<IReadOnlyCollection<Inverter.Core.Parameters.ParameterValue>> ReadAsync(
        IReadOnlyCollection<Inverter.Core.Parameters.ParameterDefinition> definitions,
        Action<Inverter.Core.Parameters.ParameterDefinition, int> parameterReading,
        Action<Inverter.Core.Parameters.ParameterValue>? valueRead,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() => ReadCore(definitions, parameterReading, valueRead, cancellationToken), cancellationToken);
    }

    public Task WriteAsync(IReadOnlyCollection<Inverter.Core.Parameters.ParameterWriteRequest> values, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return Task.Run(() => WriteCore(values, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The default ignores parameterReading and falls back to the abstract ReadCore; subclasses
    /// override it to report while reading.
    /// </summary>
    protected virtual IReadOnlyCollection<Inverter.Core.Parameters.ParameterValue> ReadCore(
        IReadOnlyCollection<Inverter.Core.Parameters.ParameterDefinition> definitions,
        Action<Inverter.Core.Parameters.ParameterDefinition, int> parameterReading,
        CancellationToken cancellationToken)
    {
        return ReadCore(definitions, cancellationToken);
    }

    protected virtual IReadOnlyCollection<Inverter.Core.Parameters.ParameterValue> ReadCore(
        IReadOnlyCollection<Inverter.Core.Parameters.ParameterDefinition> definitions,
        Action<Inverter.Core.Parameters.ParameterDefinition, int> parameterReading,
        Action<Inverter.Core.Parameters.ParameterValue>? valueRead,
        CancellationToken cancellationToken)
    {
        // valueRead runs only after the whole read has returned, once per value in collection
        // order, not as each value arrives.
        var values = ReadCore(definitions, parameterReading, cancellationToken);
        if (valueRead is null)
        {
            return values;
        }

        foreach (var value in values)
        {
            valueRead(value);
        }

        return values;
    }

    protected byte[] Exchange(
        byte[] request,
        int responseLength,
        CancellationToken cancellationToken,
        int? responseReadTimeoutMilliseconds = null,
        int? retryCountOverride = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (responseLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(responseLength));
        }

        Exception? lastException = null;
        // Attempt count is the override or the profile RetryCount, raised to at least 1: a count
        // of 3 gives three attempts, while 0 or a negative value still gives one.
        var totalAttempts = Math.Max(retryCountOverride ?? Profile.RetryCount, 1);

        for (var attempt = 0; attempt < totalAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // The whole write-then-read happens under the lock so another Exchange cannot send
                // a frame or consume bytes in between.
                lock (_syncRoot)
                {
                    var serialPort = EnsurePortOpened();
                    // Stale bytes from an earlier exchange are dropped first so they cannot be
                    // read as part of this reply.
                    SafeDiscardBuffers(serialPort);

                    if (InterFrameDelayMilliseconds > 0)
                    {
                        Thread.Sleep(InterFrameDelayMilliseconds);
                    }

                    // The per-call timeout is restored in finally, even when the read fails, so it
                    // never carries over to later exchanges.
                    var originalTimeout = serialPort.ReadTimeout;
                    try
                    {
                        if (responseReadTimeoutMilliseconds.HasValue)
                        {
                            serialPort.ReadTimeout = responseReadTimeoutMilliseconds.Value;
                        }

                        CommunicationLogService.WriteFrame("请求帧：", Profile.Endpoint, Profile.Protocol.ToString(), request);
                        serialPort.Write(request, 0, request.Length);
                        var response = ReadExact(serialPort, responseLength, cancellationToken);
                        CommunicationLogService.WriteFrame("应答帧：", Profile.Endpoint, Profile.Protocol.ToString(), response);
                        return response;
                    }
                    finally
                    {
                        serialPort.ReadTimeout = originalTimeout;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception) when (IsSerialPortUnavailable(exception))
            {
                lastException = exception;
                MarkPortFaulted();
                throw new InvalidOperationException(BuildSerialPortDisconnectedMessage(), exception);
            }
            catch (Exception exception) when (attempt < totalAttempts - 1)
            {
                lastException = exception;
                LogFailedResponseIfAvailable(exception);
                ResetPortAfterFailure();
            }
            catch (Exception exception)
            {
                lastException = exception;
                LogFailedResponseIfAvailable(exception);
                ResetPortAfterFailure();
                break;
            }
        }

        // Reached only after every attempt failed, so lastException is set here.
        return ThrowCommunicationFailed(lastException);
    }

    /// <summary>
    /// Gives subclasses direct port access under the same lock Exchange uses; the action must not
    /// keep the port after returning.
    /// </summary>
    protected TResult ExecuteWithPortLock<TResult>(Func<SerialPort, TResult> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_syncRoot)
        {
            var serialPort = EnsurePortOpened();
            return action(serialPort);
        }
    }

    /// <summary>
    /// Discards the chosen buffers and, when a delay is given, waits and discards again so bytes
    /// still in flight are dropped too.
    /// </summary>
    protected void StabilizePort(int delayMilliseconds = 0, bool discardInput = true, bool discardOutput = true)
    {
        try
        {
            lock (_syncRoot)
            {
                var serialPort = EnsurePortOpened();
                SafeDiscardBuffers(serialPort, discardInput, discardOutput);

                if (delayMilliseconds > 0)
                {
                    Thread.Sleep(delayMilliseconds);
                    SafeDiscardBuffers(serialPort, discardInput, discardOutput);
                }
            }
        }
        catch (Exception exception) when (IsSerialPortUnavailable(exception))
        {
            MarkPortFaulted();
            throw new InvalidOperationException(BuildSerialPortDisconnectedMessage(), exception);
        }
    }

    /// <summary>
    /// Applies a new baud rate and optional timeouts under the lock by closing the port, setting
    /// the values and reopening it, so no Exchange runs in between. EnsurePortOpened throws unless
    /// the port is open. If Open fails, the port stays closed and the next port operation reports
    /// the disconnected error.
    /// </summary>
    protected void ReconfigurePort(int baudRate, int? readTimeoutMilliseconds = null, int? writeTimeoutMilliseconds = null)
    {
        lock (_syncRoot)
        {
            var serialPort = EnsurePortOpened();
            var wasOpen = serialPort.IsOpen;
            if (wasOpen)
            {
                serialPort.Close();
            }

            serialPort.BaudRate = baudRate;

            if (readTimeoutMilliseconds.HasValue)
            {
                serialPort.ReadTimeout = readTimeoutMilliseconds.Value;
            }

            if (writeTimeoutMilliseconds.HasValue)
            {
                serialPort.WriteTimeout = writeTimeoutMilliseconds.Value;
            }

            if (wasOpen)
            {
                serialPort.Open();
            }
        }
    }

    /// <summary>
    /// Moves both device and local port to baudRate. Each exchange expects an 8-byte reply, and the
    /// codec validates every reply before the next step.
    /// </summary>
    protected void SwitchOseBaudRate(int baudRate, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The rate code is resolved before any frame is sent.
        var baudRateCode = LegacyInverterFrameCodec.ResolveOscilloscopeBaudRateCode(baudRate);
        var previousBaudRate = ExecuteWithPortLock(port => port.BaudRate);

        // Already at the requested rate: only a communication test is run, and no configure frame
        // is sent.
        if (previousBaudRate == baudRate)
        {
            var communicationResponse = Exchange(LegacyInverterFrameCodec.CreateCommunicationTestFrame(), 8, cancellationToken);
            LegacyInverterFrameCodec.ValidateCommunicationTestResponse(communicationResponse);
            return;
        }

        // This frame is sent and answered at the old rate, since the local port still uses it.
        var configureResponse = Exchange(
            LegacyInverterFrameCodec.CreateConfigureOscilloscopeParametersFrame(baudRateCode, 0x01, 0x00),
            8,
            cancellationToken);
        LegacyInverterFrameCodec.ValidateConfigureOscilloscopeParametersResponse(configureResponse);

        // The local port changes only after the device accepted the new rate.
        ReconfigurePort(baudRate);

        try
        {
            var communicationResponse = Exchange(LegacyInverterFrameCodec.CreateCommunicationTestFrame(), 8, cancellationToken);
            LegacyInverterFrameCodec.ValidateCommunicationTestResponse(communicationResponse);
        }
        catch
        {
            // A failed test at the new rate puts the local port back to the previous rate and
            // rethrows; no frame is sent to the device here.
            ReconfigurePort(previousBaudRate);
            throw;
        }
    }

    /// <summary>
    /// Joins 16-bit words with the first word lowest: [0x1234, 0x0001] gives 0x00011234 = 70196. An
    /// empty list gives 0.
    /// </summary>
    protected static long CombineWords(IReadOnlyList<ushort> words)
    {
        long value = 0;
        for (var i = 0; i < words.Count; i++)
        {
            value |= (long)words[i] << (i * 16);
        }

        return value;
    }

    /// <summary>
    /// Splits value into wordLength words, lowest first: 70196 with length 2 gives [0x1234,
    /// 0x0001]. A length of zero or less returns one zero word.
    /// </summary>
    protected static ushort[] SplitWords(long value, int wordLength)
    {
        if (wordLength <= 0)
        {
            return new ushort[1];
        }

        var words = new ushort[wordLength];
        for (var i = 0; i < wordLength; i++)
        {
            words[i] = (ushort)((value >> (i * 16)) & 0xFFFF);
        }

        return words;
    }

    /// <summary>
    /// Declared to return byte[] only so Exchange can end with a return; it always throws. A
    /// DeviceCommunicationException passes through unchanged, and anything else is wrapped with the
    /// last error as inner exception.
    /// </summary>
    private static byte[] ThrowCommunicationFailed(Exception? lastException)
    {
        if (lastException is DeviceCommunicationException communicationException)
        {
            throw communicationException;
        }

        throw new InvalidOperationException("串口通讯失败，已达到最大重试次数。", lastException);
    }

    private void OpenPort()
    {
        lock (_syncRoot)
        {
            // Any existing port is closed first, so reconnecting replaces the instance instead of
            // opening the device twice.
            ClosePort();

            if (string.IsNullOrWhiteSpace(Profile.Endpoint))
            {
                throw new InvalidOperationException("串口连接缺少端口名称。");
            }

            var options = Profile.SerialPort;
            _serialPort = new SerialPort(
                Profile.Endpoint,
                options.BaudRate,
                ConvertParity(options.Parity),
                options.DataBits,
                ConvertStopBits(options.StopBits))
            {
                ReadTimeout = options.ReadTimeoutMilliseconds,
                WriteTimeout = options.WriteTimeoutMilliseconds
            };

            _serialPort.Open();
        }
    }

    private void ClosePort()
    {
        lock (_syncRoot)
        {
            var localPort = _serialPort;
            // The field is cleared before closing so a port that fails to close is never handed
            // out again.
            _serialPort = null;

            if (localPort is null)
            {
                return;
            }

            try
            {
                if (localPort.IsOpen)
                {
                    localPort.Close();
                }
            }
            catch
            {
                // 关闭串口时保持静默，避免在 UI 或清理路径里再次抛异常。
            }

            try
            {
                // Dispose failures are swallowed as well, for the same reason as Close.
                localPort.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Checks only State, not the port; a port lost after connecting is caught later by
    /// EnsurePortOpened.
    /// </summary>
    private void EnsureConnected()
    {
        if (State != DeviceConnectionState.Connected)
        {
            throw new InvalidOperationException("当前设备尚未建立连接。");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException, which IsSerialPortUnavailable classifies as unavailable,
    /// so a closed port inside Exchange or StabilizePort becomes the disconnected error.
    /// </summary>
    private SerialPort EnsurePortOpened()
    {
        if (_serialPort is null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("串口尚未打开。");
        }

        return _serialPort;
    }

    /// <summary>
    /// Called while the lock is held; setting Faulted makes later ReadAsync and WriteAsync calls
    /// fail until ConnectAsync reopens the port.
    /// </summary>
    private void MarkPortFaulted()
    {
        State = DeviceConnectionState.Faulted;
        ClosePort();
    }

    private static void SafeDiscardBuffers(SerialPort serialPort, bool discardInput = true, bool discardOutput = true)
    {
        if (discardInput)
        {
            serialPort.DiscardInBuffer();
        }

        if (discardOutput)
        {
            serialPort.DiscardOutBuffer();
        }
    }

    /// <summary>
    /// TimeoutException is deliberately not in this set, so timeouts go to the retry path instead.
    /// </summary>
    private static bool IsSerialPortUnavailable(Exception exception)
    {
        return exception is IOException or UnauthorizedAccessException or InvalidOperationException;
    }

    private static string BuildSerialPortDisconnectedMessage()
    {
        return "串口连接已断开，请检查串口线后重新连接设备。";
    }

    /// <summary>
    /// Skips cleanup when the port is already gone.
    /// </summary>
    private void ResetPortAfterFailure()
    {
        lock (_syncRoot)
        {
            if (_serialPort is null)
            {
                return;
            }

            try
            {
                SafeDiscardBuffers(_serialPort);
                if (FailureRecoveryDelayMilliseconds > 0)
                {
                    Thread.Sleep(FailureRecoveryDelayMilliseconds);
                    SafeDiscardBuffers(_serialPort);
                }
            }
            catch
            {
                // If cleanup itself fails, the port is closed; the next attempt then fails in
                // EnsurePortOpened and reports the disconnected error instead of retrying.
                MarkPortFaulted();
            }
        }
    }

    private void LogFailedResponseIfAvailable(Exception exception)
    {
        if (exception is PartialSerialResponseException partialSerialResponseException)
        {
            CommunicationLogService.WriteFrame("失败应答帧：", Profile.Endpoint, Profile.Protocol.ToString(), partialSerialResponseException.PartialResponse);
        }
    }

    /// <summary>
    /// Loops because SerialPort.Read may return fewer bytes than requested.
    /// </summary>
    private static byte[] ReadExact(SerialPort serialPort, int responseLength, CancellationToken cancellationToken)
    {
        var buffer = new byte[responseLength];
        var offset = 0;

        while (offset < responseLength)
        {
            cancellationToken.ThrowIfCancellationRequested();

            int count;
            try
            {
                count = serialPort.Read(buffer, offset, responseLength - offset);
            }
            catch (TimeoutException exception)
            {
                // No bytes at all gives NoSerialResponseException; otherwise the bytes received so
                // far are copied. For example, 5 of 8 bytes received gives a 5-byte partial reply
                // with the message 5/8.
                if (offset <= 0)
                {
                    throw new NoSerialResponseException(responseLength, exception);
                }

                var partialResponse = new byte[offset];
                Array.Copy(buffer, partialResponse, offset);
                throw new PartialSerialResponseException(responseLength, partialResponse, exception);
            }

            // A zero count is classified the same way as a timeout, just without an inner
            // exception.
            if (count <= 0)
            {
                if (offset <= 0)
                {
                    throw new NoSerialResponseException(responseLength);
                }

                var partialResponse = new byte[offset];
                Array.Copy(buffer, partialResponse, offset);
                throw new PartialSerialResponseException(responseLength, partialResponse);
            }

            offset += count;
        }

        return buffer;
    }

    /// <summary>
    /// Both reply exceptions derive from TimeoutException, so Exchange retries them, and only the
    /// partial one carries bytes for logging.
    /// </summary>
    private sealed class NoSerialResponseException : TimeoutException
    {
        public NoSerialResponseException(int expectedLength, Exception? innerException = null)
            : base($"串口读取超时，无应答，期望 {expectedLength} 字节。", innerException)
        {
            ExpectedLength = expectedLength;
        }

        public int ExpectedLength { get; }
    }

    private sealed class PartialSerialResponseException : TimeoutException
    {
        public PartialSerialResponseException(int expectedLength, byte[] partialResponse, Exception? innerException = null)
            : base($"串口读取超时，仅收到 {partialResponse.Length}/{expectedLength} 字节。", innerException)
        {
            ExpectedLength = expectedLength;
            PartialResponse = partialResponse;
        }

        public int ExpectedLength { get; }

        public byte[] PartialResponse { get; }
    }

    /// <summary>
    /// Any unmapped value falls back to no parity.
    /// </summary>
    private static Parity ConvertParity(SerialParityKind parity)
    {
        return parity switch
        {
            SerialParityKind.None => Parity.None,
            SerialParityKind.Odd => Parity.Odd,
            SerialParityKind.Even => Parity.Even,
            SerialParityKind.Mark => Parity.Mark,
            SerialParityKind.Space => Parity.Space,
            _ => Parity.None
        };
    }

    /// <summary>
    /// Any unmapped value falls back to one stop bit.
    /// </summary>
    private static StopBits ConvertStopBits(SerialStopBitsKind stopBits)
    {
        return stopBits switch
        {
            SerialStopBitsKind.None => StopBits.None,
            SerialStopBitsKind.One => StopBits.One,
            SerialStopBitsKind.Two => StopBits.Two,
            SerialStopBitsKind.OnePointFive => StopBits.OnePointFive,
            _ => StopBits.One
        };
    }
}
