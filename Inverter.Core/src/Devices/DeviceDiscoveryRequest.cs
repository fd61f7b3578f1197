/*
 * Describes one discovery run: the protocol, endpoints and serial settings to try, a station
 * address defaulting to 1, and an optional callback for diagnostics.
 */
using Inverter.Core.Connections;

namespace Inverter.Core.Devices;

public sealed record DeviceDiscoveryRequest(
    DeviceProtocolKind Protocol,
    IReadOnlyList<string> Endpoints,
    IReadOnlyList<SerialPortOptions?> CandidateSerialPortOptions,
    int StationAddress = 1,
    Action<DeviceDiscoveryDiagnosticInfo>? DiagnosticSink = null)
{
    /// <summary>
    /// When no candidates are given, the legacy inverter defaults are used; otherwise the first
    /// candidate is used, even if it is null.
    /// </summary>
    public SerialPortOptions? SerialPortOptions
        => CandidateSerialPortOptions.Count > 0
            ? CandidateSerialPortOptions[0]
            : SerialPortOptions.LegacyInverterDefaults;
}
