/*
 * Talks to an older inverter over a serial port. Frames are built and checked with
 * LegacyInverterFrameCodec and sent through the base class's Exchange, which expects an 8-byte
 * reply for every request here. Parameter reads go word by word through ReadWord, and a failed
 * parameter becomes a failed result rather than ending the batch. Writes retry each word while the
 * device reports error code 4. Oscilloscope mode keeps state across calls: start saves the port's
 * baud rate and sets a running flag, frame reads require that flag, and stop (also run when start
 * fails) restores the baud rate and clears both fields.
 */
using System.IO.Ports;
using Inverter.Core.Connections;
using Inverter.Core.Diagnostics;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;

namespace Inverter.Protocol.Connections;

/// <summary>
/// Adds the legacy frame protocol on top of the serial base class. The async members that build
/// their own task here run the blocking serial work through Task.Run.
/// </summary>
public sealed class LegacyInverterSerialConnection :
    SerialPortDeviceConnectionBase,
    IInverterDeviceInfoReader,
    ILegacyOscilloscopeTransport,
    ILegacyBaudRateSwitchConnection,
    IOnlineStateProbeConnection,
    IParameterReadProgressConnection,
    IIncrementalStatusMonitorConnection
{
    /// <summary>
    /// Delays are in milliseconds. Retry counts are extra attempts after the first, so
    /// AddressEchoRetryCount 1 allows two exchanges per word in ReadWord.
    /// </summary>
    private const int ReadChannelStabilizeDelayMilliseconds = 20;
    private const int FailureRecoveryDelayMillisecondsValue = 150;
    private const int ReadInterFrameDelayMilliseconds = 15;
    private const int ParameterReadTimeoutMilliseconds = 700;
    private const int StopOscilloscopeResponseSearchTimeoutMilliseconds = 300;
    private const int StopOscilloscopeRecoveryDelayMilliseconds = 150;
    private const int AddressEchoRetryCount = 1;
    /// <summary>
    /// The write loop retries while attempt &lt; 8, so one word is sent at most nine times, 120 ms
    /// apart.
    /// </summary>
    private const int SaveParameterBusyRetryCount = 8;
    private const int SaveParameterBusyRetryDelayMilliseconds = 120;
    private const int ParameterWriteIntervalMilliseconds = 50;
    private const int OnlineIdentifyRetryCount = 1;
    private const int OnlineStateProbeReadTimeoutMilliseconds = 500;
    private const int OnlineStateProbeRetryCount = 1;
    private const int OnlineStateProbeUnexpectedFrameRetryCount = 1;

    /// <summary>
    /// Identification addresses: 3328 (0x0D00), 3331 (0x0D03), 3329 (0x0D01) and 2064 (0x0810). The
    /// warm-up read sends request value 7418 to 3328, the same read EnsureFactoryUnlocked issues.
    /// </summary>
    private const ushort ProductCodeWarmupAddress = 3328;
    private const ushort ProductCodeWarmupValue = 7418;
    private const ushort PowerSectionAddress = 3331; // PD-03
    private const ushort ModelCodeAddress = 3329;    // PD-01
    private const ushort FirmwareVersionAddress = 2064;

    /// <summary>
    /// PE-group range 0x2F00–0x2F1F. The write maximum 25599 encodes to 0xFF63, so each half of the
    /// word stays within 8 bits.
    /// </summary>
    private const ushort PeGroupStartAddress = 12032; // PE-00
    private const ushort PeGroupEndAddress = 12063;  // PE-1F
    private const long PeGroupMaximumLogicalWriteValue = 25599L;

    /// <summary>
    /// Port baud rate saved when the oscilloscope starts. A non-null value tells
    /// StopOscilloscopeCore to switch the port back to it.
    /// </summary>
    private int? _oscilloscopeNormalBaudRate;
    /// <summary>
    /// Set only after a complete successful start. It gates frame reads and blocks baud switching.
    /// </summary>
    private bool _oscilloscopeRunning;

    public LegacyInverterSerialConnection(ConnectionProfile profile)
        : base(profile)
    {
    }

    /// <summary>
    /// Hands this protocol's 15 ms inter-frame delay and 150 ms failure-recovery delay to the base
    /// class.
    /// </summary>
    protected override int InterFrameDelayMilliseconds => ReadInterFrameDelayMilliseconds;
    protected override int FailureRecoveryDelayMilliseconds => FailureRecoveryDelayMillisecondsValue;

    /// <summary>
    /// Clears the channel, reads the model-version frame for the software version, then does the
    /// warm-up read and discards its reply. It then reads power section, model code and firmware
    /// words, each with one retry. Any failure faults the task, so no partial device info is ever
    /// returned.
    /// </summary>
    public Task<LegacyInverterDeviceInfo> ReadDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            StabilizeLegacyReadChannel();
            var modelVersionRequest = LegacyInverterFrameCodec.CreateReadModelVersionFrame();
            var modelVersionResponse = Exchange(modelVersionRequest, responseLength: 8, cancellationToken, retryCountOverride: OnlineIdentifyRetryCount);
            var softwareVersion = LegacyInverterFrameCodec.ParseModelVersionResponse(modelVersionResponse);

            // The log source names the address in group form, so 3331 appears as PD-03.
            using (CommunicationLogService.BeginScope(BuildOnlineIdentifyReadLogSource(ProductCodeWarmupAddress)))
                ReadWord(ProductCodeWarmupAddress, ProductCodeWarmupValue, cancellationToken, retryCountOverride: OnlineIdentifyRetryCount);

            ushort powerSection;
            using (CommunicationLogService.BeginScope(BuildOnlineIdentifyReadLogSource(PowerSectionAddress)))
                powerSection = ReadWord(PowerSectionAddress, 0, cancellationToken, retryCountOverride: OnlineIdentifyRetryCount);

            ushort modelCode;
            using (CommunicationLogService.BeginScope(BuildOnlineIdentifyReadLogSource(ModelCodeAddress)))
                modelCode = ReadWord(ModelCodeAddress, 0, cancellationToken, retryCountOverride: OnlineIdentifyRetryCount);

            ushort firmwareVersion;
            using (CommunicationLogService.BeginScope(BuildOnlineIdentifyReadLogSource(FirmwareVersionAddress)))
                firmwareVersion = ReadWord(FirmwareVersionAddress, 0, cancellationToken, retryCountOverride: OnlineIdentifyRetryCount);

            return new LegacyInverterDeviceInfo(softwareVersion, modelCode, powerSection, firmwareVersion);
        }, cancellationToken);
    }

    /// <summary>
    /// Completes normally when the device answers the communication test and throws otherwise.
    /// </summary>
    public Task ProbeOnlineAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            StabilizeLegacyReadChannel();

            // The loop runs at most twice. A validation InvalidOperationException on attempt 0
            // triggers recovery and one more exchange; the same error on attempt 1 reaches the
            // caller. Errors thrown by Exchange itself are not caught here.
            for (var attempt = 0; ; attempt++)
            {
                var request = LegacyInverterFrameCodec.CreateCommunicationTestFrame();
                var response = Exchange(
                    request,
                    responseLength: 8,
                    cancellationToken,
                    responseReadTimeoutMilliseconds: OnlineStateProbeReadTimeoutMilliseconds,
                    retryCountOverride: OnlineStateProbeRetryCount);

                try
                {
                    LegacyInverterFrameCodec.ValidateCommunicationTestResponse(response);
                    return;
                }
                catch (InvalidOperationException) when (attempt < OnlineStateProbeUnexpectedFrameRetryCount)
                {
                    // An unexpected acknowledgement is answered by re-stabilizing and retrying the probe once.
                    StabilizeLegacyReadChannelAfterFailure();
                }
            }
        }, cancellationToken);
    }

    public Task SwitchBaudRateAsync(int baudRate, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => SwitchBaudRateCore(baudRate, cancellationToken), cancellationToken);
    }

    public Task StartOscilloscopeAsync(LegacyOscilloscopeConfiguration configuration, CancellationToken cancellationToken = default)
    {
        // A null configuration is rejected synchronously, before any task exists.
        ArgumentNullException.ThrowIfNull(configuration);
        return Task.Run(() => StartOscilloscopeCore(configuration, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// When canceled while hunting for a frame, the result is a frame with no samples rather than
    /// an exception.
    /// </summary>
    public Task<LegacyOscilloscopeFrame> ReadOscilloscopeFrameAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ReadOscilloscopeFrameCore(cancellationToken), cancellationToken);
    }

    public Task StopOscilloscopeAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() => StopOscilloscopeCore(cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Forwards the progress callback to the inherited ReadAsync overload.
    /// </summary>
    Task<IReadOnlyCollection<ParameterValue>> IParameterReadProgressConnection.ReadAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        Action<ParameterDefinition, int>? parameterReading,
        CancellationToken cancellationToken)
    {
        return ReadAsync(definitions, parameterReading, cancellationToken);
    }

    /// <summary>
    /// valueRead fires for successfully read values and for unsupported placeholders. Failed
    /// parameters appear only in the returned collection.
    /// </summary>
    public Task<IReadOnlyCollection<ParameterValue>> ReadStatusMonitorIncrementalAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        Action<ParameterValue> valueRead,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(valueRead);
        return ReadAsync(definitions, parameterReading: null, valueRead, cancellationToken);
    }

    /// <summary>
    /// The two shorter overloads fill the missing callbacks with null and end in the four-argument
    /// ReadCore.
    /// </summary>
    protected override IReadOnlyCollection<ParameterValue> ReadCore(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken)
    {
        return ReadCore(definitions, parameterReading: null, cancellationToken);
    }

    protected override IReadOnlyCollection<ParameterValue> ReadCore(
        IReadOnlyCollection<ParameterDefinition> definitions,
        Action<ParameterDefinition, int>? parameterReading,
        CancellationToken cancellationToken)
    {
        return ReadCore(definitions, parameterReading, valueRead: null, cancellationToken);
    }

    /// <summary>
    /// Reads in ascending address order whatever the input order, so results, progress indices and
    /// callbacks follow the sorted order. Only cancellation ends the batch early; every other error
    /// becomes a failed entry for that parameter.
    /// </summary>
    protected override IReadOnlyCollection<ParameterValue> ReadCore(
        IReadOnlyCollection<ParameterDefinition> definitions,
        Action<ParameterDefinition, int>? parameterReading,
        Action<ParameterValue>? valueRead,
        CancellationToken cancellationToken)
    {
        var results = new List<ParameterValue>(definitions.Count);
        StabilizeLegacyReadChannel();

        var orderedDefinitions = definitions.OrderBy(item => item.Address).ToArray();
        // The unlock read is issued at most once per call, just before the first protected
        // parameter in sorted order.
        var factoryUnlocked = false;

        for (var definitionIndex = 0; definitionIndex < orderedDefinitions.Length; definitionIndex++)
        {
            var definition = orderedDefinitions[definitionIndex];
            cancellationToken.ThrowIfCancellationRequested();
            // The index passed here is the position in the sorted array, not in the caller's
            // collection.
            parameterReading?.Invoke(definition, definitionIndex);

            // Unsupported definitions cause no serial traffic and report their default value.
            if (IsReadUnsupported(definition))
            {
                var unsupportedValue = new ParameterValue(definition.Key, definition.DefaultValue);
                results.Add(unsupportedValue);
                valueRead?.Invoke(unsupportedValue);
                continue;
            }

            using var logScope = CommunicationLogService.BeginScope(
                BuildReadParameterLogSource(definition));
            // With a per-value callback, this parameter's logs go through a deferral object. This
            // method flushes it explicitly only in the failure branch.
            using var deferredLogs = valueRead is null ? null : CommunicationLogService.DeferCurrentAsyncLogs();
            try
            {
                if (!factoryUnlocked && IsFactoryProtectedParameter(definition))
                {
                    EnsureFactoryUnlocked(cancellationToken);
                    factoryUnlocked = true;
                }

                // A WordLength of 0 or less still reads one word.
                var words = new ushort[Math.Max(definition.WordLength, 1)];

                for (var wordIndex = 0; wordIndex < words.Length; wordIndex++)
                {
                    // The checked cast throws OverflowException when a definition runs past 0xFFFF
                    // (for example address 0xFFFF with two words). The general catch then records
                    // a failed value with code 256.
                    var address = checked((ushort)(definition.Address + wordIndex));
                    words[wordIndex] = ReadWord(address, 0, cancellationToken, retryCountOverride: 1);
                }

                var logicalValue = ConvertRawWordsToLogicalValue(definition, words);
                var value = new ParameterValue(definition.Key, logicalValue);
                results.Add(value);
                valueRead?.Invoke(value);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not turned into a failed parameter.
                throw;
            }
            catch (Exception exception)
            {
                // Clearing the channel first keeps leftovers of the failed exchange from being
                // read as the next parameter's reply.
                StabilizeLegacyReadChannel();
                var errorMessage = $"参数 {FormatReadParameterName(definition)} 读取失败：{exception.Message}";
                deferredLogs?.Flush();
                results.Add(ParameterValue.Failed(definition.Key, ResolveReadErrorCode(exception), errorMessage));
            }
        }

        return results;
    }

    /// <summary>
    /// Repeats the warm-up read from identification with the default retry count and discards the
    /// reply.
    /// </summary>
    private void EnsureFactoryUnlocked(CancellationToken cancellationToken)
    {
        using (CommunicationLogService.BeginScope("读取PD组密码解锁"))
            ReadWord(ProductCodeWarmupAddress, ProductCodeWarmupValue, cancellationToken);
    }
    /// <summary>
    /// Protected when the group is PD (any case) or the address's high byte is 0x0D, meaning
    /// 0x0D00–0x0DFF (3328–3583).
    /// </summary>
    private static bool IsFactoryProtectedParameter(ParameterDefinition definition)
    {
        return string.Equals(definition.Group, "PD", StringComparison.OrdinalIgnoreCase)
            || ((ushort)(definition.Address >> 8) == 0x0d);
    }

    private static string BuildReadParameterLogSource(ParameterDefinition definition)
    {
        return $"读取参数({FormatReadParameterName(definition)})";
    }

    /// <summary>
    /// Builds the parameter name for logs. For example, key P0-01 with a blank display name,
    /// address 0x0100 and two words gives "P0-01 地址=0x0100~0x0101". A whitespace-only display name
    /// adds nothing.
    /// </summary>
    private static string FormatReadParameterName(ParameterDefinition definition)
    {
        var displayName = string.IsNullOrWhiteSpace(definition.DisplayName) ? string.Empty : $" {definition.DisplayName}";
        var wordLength = Math.Max(definition.WordLength, 1);
        var lastAddress = definition.Address + wordLength - 1;
        var addressText = wordLength <= 1
            ? $"0x{definition.Address:X4}"
            : $"0x{definition.Address:X4}~0x{lastAddress:X4}";
        return $"{definition.Key}{displayName} 地址={addressText}";
    }

    /// <summary>
    /// Writes in the caller's order, unlike reads. There is a 50 ms pause between parameters but
    /// none between the words of one parameter. An exception on any word stops the remaining
    /// writes, and words already written stay written.
    /// </summary>
    protected override void WriteCore(IReadOnlyCollection<ParameterWriteRequest> values, CancellationToken cancellationToken)
    {
        var isFirstWrite = true;

        foreach (var item in values)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!isFirstWrite)
            {
                Thread.Sleep(ParameterWriteIntervalMilliseconds);
            }

            var definition = item.Definition;
            var words = ConvertLogicalValueToRawWords(definition, item.Value);

            for (var wordIndex = 0; wordIndex < words.Length; wordIndex++)
            {
                var address = checked((ushort)(definition.Address + wordIndex));
                WriteParameterWordWithSaveBusyRetry(address, words[wordIndex], cancellationToken);
            }

            isFirstWrite = false;
        }
    }

    /// <summary>
    /// Each try sends the word and validates that the reply echoes this address and value. Only
    /// DeviceCommunicationException with ErrorCode 4 is retried; any other error, or a ninth code-4
    /// failure, propagates.
    /// </summary>
    private void WriteParameterWordWithSaveBusyRetry(ushort address, ushort value, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var request = LegacyInverterFrameCodec.CreateWriteParameterFrame(address, value);
                var response = Exchange(request, responseLength: 8, cancellationToken);
                LegacyInverterFrameCodec.ValidateWriteParameterResponse(response, address, value);
                return;
            }
            catch (DeviceCommunicationException exception)
                when (exception.ErrorCode == 4 &&
                      attempt < SaveParameterBusyRetryCount)
            {
                Thread.Sleep(SaveParameterBusyRetryDelayMilliseconds);
            }
        }
    }

    /// <summary>
    /// Order matters. The configure frame goes out at the current rate, the port switches only
    /// after the device accepts it, the communication test runs at the new rate, then channels are
    /// set and sampling starts. The running flag is set last.
    /// </summary>
    private void StartOscilloscopeCore(LegacyOscilloscopeConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Baud rate the port must use while sampling, taken from the configuration's code.
        var normalBaudRate = LegacyInverterFrameCodec.ResolveOscilloscopeBaudRate(configuration.BaudRateCode);
        // Saved before any frame is sent, so the failure path below can always restore it.
        _oscilloscopeNormalBaudRate = ExecuteWithPortLock(port => port.BaudRate);

        try
        {
            var configureCommandRequest = LegacyInverterFrameCodec.CreateConfigureOscilloscopeParametersFrame(
                configuration.BaudRateCode,
                configuration.SampleIntervalCode,
                configuration.SampleCount);
            var configureCommandResponse = Exchange(configureCommandRequest, responseLength: 8, cancellationToken);
            LegacyInverterFrameCodec.ValidateConfigureOscilloscopeParametersResponse(configureCommandResponse);

            if (_oscilloscopeNormalBaudRate != normalBaudRate)
            {
                // Uses a 100 ms read timeout while sampling and reuses the 500 ms probe value as
                // the write timeout.
                ReconfigurePort(normalBaudRate, readTimeoutMilliseconds: 100, writeTimeoutMilliseconds: OnlineStateProbeReadTimeoutMilliseconds);
            }

            var communicationTestRequest = LegacyInverterFrameCodec.CreateCommunicationTestFrame();
            var communicationTestResponse = Exchange(communicationTestRequest, responseLength: 8, cancellationToken);
            LegacyInverterFrameCodec.ValidateCommunicationTestResponse(communicationTestResponse);

            var configureChannelsRequest = LegacyInverterFrameCodec.CreateConfigureOscilloscopeChannelsFrame(configuration.ChannelValue);
            var configureChannelsResponse = Exchange(configureChannelsRequest, responseLength: 8, cancellationToken);
            LegacyInverterFrameCodec.ValidateConfigureOscilloscopeChannelsResponse(configureChannelsResponse);

            // Both buffers are emptied so the start reply is not mixed with earlier bytes. The 0
            // is only a placeholder result for ExecuteWithPortLock.
            ExecuteWithPortLock(port =>
            {
                port.DiscardInBuffer();
                port.DiscardOutBuffer();
                return 0;
            });

            var startRequest = LegacyInverterFrameCodec.CreateStartOscilloscopeFrame();
            var startResponse = Exchange(startRequest, responseLength: 8, cancellationToken);
            LegacyInverterFrameCodec.ValidateStartOscilloscopeResponse(startResponse);

            // Input is dropped after the start reply so frame hunting begins on fresh data.
            ExecuteWithPortLock(port =>
            {
                port.DiscardInBuffer();
                return 0;
            });

            _oscilloscopeRunning = true;
        }
        catch
        {
            // Tears down without sending the stop command: restores the saved baud rate, clears
            // buffers and resets both fields, then rethrows the original error.
            StopOscilloscopeCore(CancellationToken.None, suppressStopCommand: true);
            throw;
        }
    }

    private void SwitchBaudRateCore(int baudRate, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_oscilloscopeRunning)
        {
            throw new InvalidOperationException("示波器采集中不能切换通讯波特率，请先停止采集。");
        }

        // Switching is refused while sampling because the port is running at the oscilloscope
        // rate.
        SwitchOseBaudRate(baudRate, cancellationToken);
    }

    private LegacyOscilloscopeFrame ReadOscilloscopeFrameCore(CancellationToken cancellationToken)
    {
        if (!_oscilloscopeRunning)
        {
            throw new InvalidOperationException("示波器尚未启动，无法读取采样帧。");
        }

        // A null buffer means cancellation interrupted the hunt.
        var frameBytes = ExecuteWithPortLock(port => ReadOscilloscopeFrameBuffer(port, cancellationToken));
        if (frameBytes is null)
        {
            return new LegacyOscilloscopeFrame(DateTime.Now, Array.Empty<ushort>());
        }

        var frame = LegacyInverterFrameCodec.ParseOscilloscopeFrame(frameBytes);
        return new LegacyOscilloscopeFrame(DateTime.Now, frame);
    }

    /// <summary>
    /// The saved rate is copied first because the finally block clears the field. Restoring the
    /// rate, stabilizing and resetting state run even when the stop command throws, including on
    /// cancellation. Stop errors other than cancellation are swallowed.
    /// </summary>
    private void StopOscilloscopeCore(CancellationToken cancellationToken, bool suppressStopCommand = false)
    {
        var normalBaudRate = _oscilloscopeNormalBaudRate;

        try
        {
            // When not running, or when called from a failed start, no stop frame is sent, but the
            // port is still restored and cleared.
            if (!suppressStopCommand && _oscilloscopeRunning)
            {
                try
                {
                    SendStopOscilloscopeBestEffort(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Stop must still unwind the polling state if the device ignores the final command.
                }
            }
        }
        finally
        {
            if (normalBaudRate is int restoredBaudRate)
            {
                ReconfigurePort(restoredBaudRate, Profile.SerialPort.ReadTimeoutMilliseconds, Profile.SerialPort.WriteTimeoutMilliseconds);
            }

            StabilizeAfterStopOscilloscope();

            _oscilloscopeRunning = false;
            _oscilloscopeNormalBaudRate = null;
        }
    }

    /// <summary>
    /// Writes the stop frame directly under the port lock instead of through Exchange. It then
    /// looks briefly for a valid reply and ignores validation failures.
    /// </summary>
    private void SendStopOscilloscopeBestEffort(CancellationToken cancellationToken)
    {
        var request = LegacyInverterFrameCodec.CreateStopOscilloscopeFrame();
        ExecuteWithPortLock(port =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            port.Write(request, 0, request.Length);

            var response = TryReadStopOscilloscopeResponse(port, cancellationToken);
            if (response is not null)
            {
                try
                {
                    LegacyInverterFrameCodec.ValidateStopOscilloscopeResponse(response);
                }
                catch
                {
                    // Continue teardown even if a stale sample frame was observed during shutdown.
                }
            }

            return 0;
        });
    }

    /// <summary>
    /// Searches up to 300 ms for an 8-byte reply starting with 0xa5. Each read timeout is clamped
    /// to 1–30 ms so the deadline is checked often: 500 becomes 30, and -1 becomes 1. The original
    /// timeout is restored in finally.
    /// </summary>
    private static byte[]? TryReadStopOscilloscopeResponse(SerialPort port, CancellationToken cancellationToken)
    {
        var originalTimeout = port.ReadTimeout;
        var deadline = Environment.TickCount64 + StopOscilloscopeResponseSearchTimeoutMilliseconds;

        try
        {
            port.ReadTimeout = Math.Min(Math.Max(originalTimeout, 1), 30);

            while (Environment.TickCount64 < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var responseHeader = TryReadByteWithinSearchWindow(port, deadline, cancellationToken);
                if (responseHeader is null)
                {
                    return null;
                }

                var responseHeaderByte = responseHeader.Value;
                // Bytes before a header are dropped, such as sample data still arriving.
                if (responseHeaderByte != 0xa5)
                {
                    continue;
                }

                var response = new byte[8];
                response[0] = 0xa5;
                // Returns null when the remaining seven bytes do not arrive before the shared
                // deadline.
                if (!TryFillBufferWithinSearchWindow(port, response, 1, response.Length - 1, deadline, cancellationToken))
                {
                    return null;
                }

                // A rejected candidate's bytes are already consumed, so scanning resumes with the
                // byte after them.
                try
                {
                    LegacyInverterFrameCodec.ValidateStopOscilloscopeResponse(response);
                    return response;
                }
                catch
                {
                    // Keep scanning within the original search window if this was a checksum collision.
                }
            }

            return null;
        }
        finally
        {
            port.ReadTimeout = originalTimeout;
        }
    }

    /// <summary>
    /// Returns the next byte, or null once the deadline passes. Each read timeout simply tries
    /// again.
    /// </summary>
    private static int? TryReadByteWithinSearchWindow(SerialPort port, long deadline, CancellationToken cancellationToken)
    {
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true only when all length bytes arrived before the deadline. A zero-byte read ends
    /// the fill early with false.
    /// </summary>
    private static bool TryFillBufferWithinSearchWindow(
        SerialPort port,
        byte[] buffer,
        int offset,
        int length,
        long deadline,
        CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < length && Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var bytesRead = port.Read(buffer, offset + totalRead, length - totalRead);
                if (bytesRead <= 0)
                {
                    return false;
                }

                totalRead += bytesRead;
            }
            catch (TimeoutException)
            {
            }
        }

        return totalRead == length;
    }

    /// <summary>
    /// Clears, waits 150 ms and clears again, so bytes that arrive during the pause are also
    /// dropped.
    /// </summary>
    private void StabilizeAfterStopOscilloscope()
    {
        // Any sample bytes still queued after the stop command are stale and are discarded
        // before the next parameter read.
        ExecuteWithPortLock(port =>
        {
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            Thread.Sleep(StopOscilloscopeRecoveryDelayMilliseconds);
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            return 0;
        });
    }

    /// <summary>
    /// Hunts for the 0xaa 0x55 header, then reads 66 more bytes into a 68-byte frame. Invalid
    /// frames are discarded and the hunt restarts. There is no deadline: the method returns only on
    /// a valid frame, on cancellation (null), or when FillBuffer throws.
    /// </summary>
    private static byte[]? ReadOscilloscopeFrameBuffer(SerialPort port, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            int headerByte;
            try
            {
                headerByte = port.ReadByte();
            }
            catch (TimeoutException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                continue;
            }

            if (headerByte != 0xaa)
            {
                continue;
            }

            // A timeout or a mismatch on the second byte sends the hunt back to looking for 0xaa.
            int secondByte;
            try
            {
                secondByte = port.ReadByte();
            }
            catch (TimeoutException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }

                continue;
            }

            if (secondByte != 0x55)
            {
                continue;
            }

            var content = new byte[68];
            content[0] = 0xaa;
            content[1] = 0x55;
            if (!FillBuffer(port, content, 2, 66, cancellationToken))
            {
                return null;
            }

            if (LegacyInverterFrameCodec.IsValidOscilloscopeFrame(content))
            {
                return content;
            }
        }
    }

    /// <summary>
    /// Unlike TryFillBufferWithinSearchWindow, there is no deadline; it waits across timeouts until
    /// the buffer is full or cancellation is seen. A zero-byte read throws TimeoutException, which
    /// ReadOscilloscopeFrameBuffer does not catch.
    /// </summary>
    private static bool FillBuffer(SerialPort port, byte[] buffer, int offset, int length, CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < length)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            int bytesRead;
            try
            {
                bytesRead = port.Read(buffer, offset + totalRead, length - totalRead);
            }
            catch (TimeoutException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                continue;
            }

            if (bytesRead <= 0)
            {
                throw new TimeoutException("读取老变频示波器采样帧超时。");
            }

            totalRead += bytesRead;
        }

        return true;
    }

    /// <summary>
    /// requestValue is 0 for ordinary reads and 7418 for the warm-up read. An address-echo mismatch
    /// gets one more exchange after a 150 ms recovery; any other parse error propagates at once.
    /// </summary>
    private ushort ReadWord(ushort address, ushort requestValue, CancellationToken cancellationToken, int? retryCountOverride = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            var request = LegacyInverterFrameCodec.CreateReadParameterFrame(address, requestValue);
            var response = Exchange(
                request,
                responseLength: 8,
                cancellationToken,
                responseReadTimeoutMilliseconds: ParameterReadTimeoutMilliseconds,
                retryCountOverride: retryCountOverride);
            try
            {
                return LegacyInverterFrameCodec.ParseReadParameterResponse(response, address);
            }
            catch (InvalidOperationException exception) when (attempt < AddressEchoRetryCount && IsAddressEchoMismatch(exception))
            {
                StabilizeLegacyReadChannelAfterFailure();
            }
        }
    }

    private static string BuildOnlineIdentifyReadLogSource(ushort address)
    {
        return $"{"读取参数"}({FormatOnlineIdentifyParameterName(address)})";
    }

    /// <summary>
    /// The high byte becomes the group in unpadded hex, with 0x0D shown as PD. For example, 0x0D03
    /// gives PD-03, 0x0810 gives P8-10 and 0x2F00 gives P2F-00.
    /// </summary>
    private static string FormatOnlineIdentifyParameterName(ushort address)
    {
        var group = (address >> 8) & 0xff;
        return $"{(group == 0x0d ? "PD" : $"P{group:X}")}-{address & 0xff:X2}";
    }

    /// <summary>
    /// Discards both buffers with a 20 ms settle, used before batches and after a failed parameter.
    /// </summary>
    private void StabilizeLegacyReadChannel()
    {
        StabilizePort(
            ReadChannelStabilizeDelayMilliseconds,
            discardInput: true,
            discardOutput: true);
    }

    /// <summary>
    /// Same as the normal stabilize but with the longer 150 ms delay, used before retrying a probe
    /// or read.
    /// </summary>
    private void StabilizeLegacyReadChannelAfterFailure()
    {
        StabilizePort(
            FailureRecoveryDelayMillisecondsValue,
            discardInput: true,
            discardOutput: true);
    }

    /// <summary>
    /// The ReadWord retry depends only on the exception message containing one of these two fixed
    /// markers. No error code is checked.
    /// </summary>
    private static bool IsAddressEchoMismatch(InvalidOperationException exception)
    {
        return exception.Message.Contains("地址回显", StringComparison.Ordinal)
            || exception.Message.Contains("鍦板潃鍥炴樉", StringComparison.Ordinal);
    }

    /// <summary>
    /// Device errors keep their own code; every other exception, such as overflow or a parse error,
    /// maps to 256.
    /// </summary>
    private static int ResolveReadErrorCode(Exception exception)
    {
        return exception is DeviceCommunicationException device
            ? device.ErrorCode
            : 256;
    }

    /// <summary>
    /// For a single word, hex and unsigned values come back as 0–65535, and signed values are
    /// reinterpreted: 0xFFFF gives -1 and 0x8000 gives -32768. An empty list gives 0, although
    /// ReadCore always reads at least one word.
    /// </summary>
    private static long ConvertRawWordsToLogicalValue(ParameterDefinition definition, IReadOnlyList<ushort> words)
    {
        if (words.Count == 0)
        {
            return 0;
        }

        if (words.Count == 1)
        {
            var raw = words[0];
            if (definition.IsHex)
            {
                return raw;
            }

            return definition.IsUnsigned ? raw : unchecked((short)raw);
        }

        // Fallback for unexpected legacy multi-word real-time fields.
        return CombineWords(words);
    }

    /// <summary>
    /// PE encoding takes precedence over the hex and unsigned flags. Other single-word values keep
    /// their low 16 bits without range checks: -1 gives 0xFFFF and 70000 gives 0x1170.
    /// </summary>
    private static ushort[] ConvertLogicalValueToRawWords(ParameterDefinition definition, long logicalValue)
    {
        var wordLength = Math.Max(definition.WordLength, 1);
        if (wordLength == 1)
        {
            if (RequiresPeGroupWriteEncoding(definition))
            {
                return [EncodePeGroupLogicalValue(logicalValue)];
            }

            if (definition.IsHex || definition.IsUnsigned)
            {
                return [unchecked((ushort)logicalValue)];
            }

            return [unchecked((ushort)(short)logicalValue)];
        }

        return SplitWords(logicalValue, wordLength);
    }

    /// <summary>
    /// Stores the hundreds in the high byte and the remainder in the low byte. For example, 1234
    /// gives 12 and 34, which is 0x0C22 (3106). Values outside 0–25599 throw
    /// ArgumentOutOfRangeException before any frame is sent.
    /// </summary>
    private static ushort EncodePeGroupLogicalValue(long logicalValue)
    {
        if (logicalValue is < 0 or > PeGroupMaximumLogicalWriteValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(logicalValue),
                logicalValue,
                $"PE 组写入值必须在 0 至 {PeGroupMaximumLogicalWriteValue} 之间。");
        }

        var integerPart = logicalValue / 100;
        var fractionalPart = logicalValue % 100;
        return checked((ushort)((integerPart << 8) | fractionalPart));
    }

    /// <summary>
    /// Every condition must hold. Keys containing a dot and multi-word definitions keep the plain
    /// encoding.
    /// </summary>
    private static bool RequiresPeGroupWriteEncoding(ParameterDefinition definition)
    {
        return definition.WordLength == 1
               && string.Equals(definition.Group, "PE", StringComparison.OrdinalIgnoreCase)
               && definition.Key.StartsWith("PE-", StringComparison.OrdinalIgnoreCase)
               && !definition.Key.Contains('.', StringComparison.Ordinal)
               && definition.Address >= PeGroupStartAddress
               && definition.Address <= PeGroupEndAddress;
    }

    /// <summary>
    /// A definition that is not ReadWrite and has address 0 is never sent to the device.
    /// </summary>
    private static bool IsReadUnsupported(ParameterDefinition definition)
    {
        return definition.Access != ParameterAccess.ReadWrite && definition.Address == 0;
    }
}
