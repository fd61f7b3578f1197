/*
 * Records describe a discovered device: the profile that reached it with its identity, the raw
 * codes a legacy inverter reports, and a model catalog entry.
 */
using Inverter.Core.Parameters;

namespace Inverter.Core.Devices;

public sealed record DiscoveredDeviceInfo(
    Inverter.Core.Connections.ConnectionProfile Profile,
    DeviceIdentity DeviceIdentity);

public sealed record LegacyInverterDeviceInfo(
    ushort ProductCode,
    ushort ModelCode,
    ushort PowerSection,
    ushort FirmwareVersion)
{
    /// <summary>
    /// D4 zero-pads to four digits, so 12 becomes 0012. Values above 9999 print all five digits.
    /// </summary>
    public string FirmwareVersionText => FirmwareVersion.ToString("D4");
}

public sealed record InverterModelDefinition(
    string SeriesName,
    int ProductCode,
    string ModelName,
    int ModelCode,
    int PowerSection);
