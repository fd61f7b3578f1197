/*
 * Describes the outcome of one discovery attempt against one endpoint: the settings tried, a
 * message and success flag, and optionally the device info, identity and error.
 */
using Inverter.Core.Connections;

namespace Inverter.Core.Devices;

public sealed record DeviceDiscoveryDiagnosticInfo(
    string Endpoint,
    DeviceProtocolKind Protocol,
    int StationAddress,
    SerialPortOptions? SerialPortOptions,
    string Message,
    bool IsSuccess,
    LegacyInverterDeviceInfo? RawDeviceInfo = null,
    LegacyInverterDeviceInfo? NormalizedDeviceInfo = null,
    DeviceIdentity? DeviceIdentity = null,
    string? ErrorMessage = null);
