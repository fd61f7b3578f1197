/*
 * Probes serial endpoints for inverters and returns the ones whose identity can be read.
 * DiscoverAsync filters and deduplicates the requested endpoints and hands each one to
 * TryDiscoverEndpointAsync. That method tries each serial-settings candidate in turn: it builds a
 * search profile, connects through the connection factory, reads the identity via
 * ReadIdentityAsync and disconnects in a finally block. Every attempt, successful or failed, is
 * written to CommunicationLogService and passed to the optional diagnostic sink. The first
 * candidate that yields an identity ends the search for that endpoint, and the final results are
 * deduplicated by the profile's endpoint.
 */
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Diagnostics;

namespace Inverter.Project.Devices;

public sealed class DeviceDiscoveryService : IDeviceDiscoveryService
{
    private readonly IDeviceConnectionFactory _connectionFactory;
    private readonly IInverterModelCatalog _modelCatalog;

    public DeviceDiscoveryService(
        IDeviceConnectionFactory connectionFactory,
        IInverterModelCatalog modelCatalog)
    {
        _connectionFactory = connectionFactory;
        _modelCatalog = modelCatalog;
    }

    public async Task<IReadOnlyList<DiscoveredDeviceInfo>> DiscoverAsync(
        DeviceDiscoveryRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A ModbusTcp request returns an empty list without probing anything, because the search
        // profiles built here are serial ones only.
        if (request.Protocol == DeviceProtocolKind.ModbusTcp)
        {
            return Array.Empty<DiscoveredDeviceInfo>();
        }

        // The serial candidates are resolved once and reused for every endpoint.
        var serialPortCandidates = ResolveSerialPortCandidates(request);
        var results = new List<DiscoveredDeviceInfo>();
        // Holds the profile endpoints already reported, compared case-insensitively, so the same
        // port never appears twice in the results.
        var discoveredEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Blank entries are dropped, and duplicates that differ only in case are probed once.
        // Whitespace is not trimmed here, so "COM3" and "COM3 " are both probed.
        foreach (var endpoint in request.Endpoints
                     .Where(static item => !string.IsNullOrWhiteSpace(item))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Checked between endpoints, so a cancellation stops the search before the next probe
            // starts.
            cancellationToken.ThrowIfCancellationRequested();

            var discovered = await TryDiscoverEndpointAsync(
                request.Protocol,
                endpoint,
                request.StationAddress,
                serialPortCandidates,
                request.DiagnosticSink,
                cancellationToken);

            // The profile endpoint is the trimmed one. If both "COM3" and "COM3 " answer, Add
            // returns false for the second and only the first result is kept.
            if (discovered is not null && discoveredEndpoints.Add(discovered.Profile.Endpoint))
            {
                results.Add(discovered);
            }
        }

        return results;
    }

    /// <summary>
    /// Returns the identity from the first candidate that connects and identifies. Returns null
    /// when the device is hidden or when every candidate fails.
    /// </summary>
    private async Task<DiscoveredDeviceInfo?> TryDiscoverEndpointAsync(
        DeviceProtocolKind protocol,
        string endpoint,
        int stationAddress,
        IReadOnlyList<SerialPortOptions> serialPortCandidates,
        Action<DeviceDiscoveryDiagnosticInfo>? diagnosticSink,
        CancellationToken cancellationToken)
    {
        foreach (var serialPortOptions in serialPortCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var profile = CreateSearchProfile(protocol, endpoint, stationAddress, serialPortOptions);
            // A separate connection is created for each serial-settings candidate.
            var connection = _connectionFactory.Create(profile);

            try
            {
                using var discoveryScope = CommunicationLogService.BeginScope("在线识别");
                using var connectScope = CommunicationLogService.BeginScope("尝试通讯");
                await connection.ConnectAsync(cancellationToken);
                var identityResult = await ReadIdentityAsync(connection, cancellationToken);
                // A hidden device returns null at once. No further candidates are tried, no
                // success is logged and the sink is not called, but the finally block still
                // disconnects.
                if (IsHiddenDevice(identityResult.DeviceIdentity))
                {
                    return null;
                }

                CommunicationLogService.WriteText("INFO", endpoint, protocol.ToString(), FormatIdentityValues(identityResult.RawDeviceInfo));
                diagnosticSink?.Invoke(new DeviceDiscoveryDiagnosticInfo(
                    endpoint,
                    protocol,
                    stationAddress,
                    serialPortOptions,
                    "识别成功",
                    true,
                    identityResult.RawDeviceInfo,
                    identityResult.NormalizedDeviceInfo,
                    identityResult.DeviceIdentity));
                return new DiscoveredDeviceInfo(profile, identityResult.DeviceIdentity);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets exceptions propagate, including OperationCanceledException, once
                // cancellation is requested. Any other failure is logged and reported, and the
                // loop moves on to the next candidate.
                using var discoveryScope = CommunicationLogService.BeginScope("在线识别");
                using var failureScope = CommunicationLogService.BeginScope("识别失败");
                CommunicationLogService.WriteText(
                    "ERR",
                    endpoint,
                    protocol.ToString(),
                    $"站号={stationAddress}，串口参数={FormatSerialOptions(serialPortOptions)}，失败原因={exception.Message}");

                diagnosticSink?.Invoke(new DeviceDiscoveryDiagnosticInfo(
                    endpoint,
                    protocol,
                    stationAddress,
                    serialPortOptions,
                    "识别失败",
                    false,
                    null,
                    null,
                    null,
                    exception.Message));
            }
            finally
            {
                try
                {
                    // Disconnect errors are swallowed so they neither replace the result nor stop
                    // the loop. This includes a cancellation raised by the token during
                    // disconnect.
                    await connection.DisconnectAsync(cancellationToken);
                }
                catch
                {
                }
            }
        }

        // Reached only when every candidate threw.
        return null;
    }

    private static IReadOnlyList<SerialPortOptions> ResolveSerialPortCandidates(DeviceDiscoveryRequest request)
    {
        // Duplicates are removed by SerialPortOptions equality. An empty list yields exactly one
        // default: Modbus RTU defaults for ModbusRtu and legacy inverter defaults for any other
        // protocol.
        var candidates = request.CandidateSerialPortOptions.Distinct().ToArray();
        if (candidates.Length == 0)
        {
            return [request.Protocol == DeviceProtocolKind.ModbusRtu
                ? SerialPortOptions.ModbusRtuDefaults
                : SerialPortOptions.LegacyInverterDefaults];
        }

        return candidates;
    }

    private static ConnectionProfile CreateSearchProfile(
        DeviceProtocolKind protocol,
        string endpoint,
        int stationAddress,
        SerialPortOptions serialPortOptions)
    {
        // The trimmed endpoint becomes the port, while the profile name keeps the endpoint exactly
        // as requested.
        var trimmedEndpoint = endpoint.Trim();
        var baseProfile = protocol == DeviceProtocolKind.ModbusRtu
            ? ConnectionProfile.CreateModbusRtuSerial(
                "搜索-" + endpoint,
                trimmedEndpoint,
                stationAddress,
                serialPortOptions)
            : ConnectionProfile.CreateLegacyInverterSerial(
                "搜索-" + endpoint,
                trimmedEndpoint,
                stationAddress,
                serialPortOptions);

        // The with-expression returns a copy of the base profile with RetryCount set to 1.
        return baseProfile with { RetryCount = 1 };
    }

    private async Task<DeviceDiscoveryIdentityReadResult> ReadIdentityAsync(
        IDeviceConnection connection,
        CancellationToken cancellationToken)
    {
        using var scope = CommunicationLogService.BeginScope("读取驱动器身份");
        // A connection that does not implement IInverterDeviceInfoReader throws. The caller
        // catches this as a failure for that candidate.
        if (connection is not IInverterDeviceInfoReader deviceInfoReader)
        {
            throw new InvalidOperationException("当前连接不支持变频器身份读取。");
        }

        var rawDeviceInfo = await deviceInfoReader.ReadDeviceInfoAsync(cancellationToken);
        // The normalized info is computed here only for the diagnostics. Resolve normalizes the
        // raw info again on its own.
        var normalized = DeviceIdentityResolver.NormalizeDeviceInfo(rawDeviceInfo);
        var identity = DeviceIdentityResolver.Resolve(rawDeviceInfo, _modelCatalog);
        return new DeviceDiscoveryIdentityReadResult(rawDeviceInfo, normalized, identity);
    }

    private static string FormatIdentityValues(LegacyInverterDeviceInfo deviceInfo)
    {
        return $"产品码={deviceInfo.ProductCode}，机型码={deviceInfo.ModelCode}，功率段={deviceInfo.PowerSection}，固件版本={deviceInfo.FirmwareVersionText}";
    }

    /// <summary>
    /// Matches the prefix case-insensitively on either the series or the model name, so a model
    /// named "vhp6-x" with any series also counts.
    /// </summary>
    private static bool IsHiddenDevice(DeviceIdentity identity)
    {
        return identity.Series.StartsWith("VHP6", StringComparison.OrdinalIgnoreCase) ||
               identity.ModelName.StartsWith("VHP6", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatSerialOptions(SerialPortOptions options)
    {
        // Produces text such as "9600,8,None,One,读超时500ms".
        return $"{options.BaudRate},{options.DataBits},{options.Parity},{options.StopBits},读超时{options.ReadTimeoutMilliseconds}ms";
    }

    /// <summary>
    /// Carries the raw info, the normalized info and the resolved identity from one read, for both
    /// logging and the sink.
    /// </summary>
    private sealed record DeviceDiscoveryIdentityReadResult(
        LegacyInverterDeviceInfo RawDeviceInfo,
        LegacyInverterDeviceInfo NormalizedDeviceInfo,
        DeviceIdentity DeviceIdentity);
}
