/*
 * Declares a cancellable service that turns a DeviceDiscoveryRequest into a read-only list of
 * discovered devices.
 */
namespace Inverter.Core.Devices;

public interface IDeviceDiscoveryService
{
    Task<IReadOnlyList<DiscoveredDeviceInfo>> DiscoverAsync(
        DeviceDiscoveryRequest request,
        CancellationToken cancellationToken = default);
}
