/*
 * Declares a reader that asynchronously returns a LegacyInverterDeviceInfo and accepts optional
 * cancellation.
 */
namespace Inverter.Core.Devices;

public interface IInverterDeviceInfoReader
{
    Task<LegacyInverterDeviceInfo> ReadDeviceInfoAsync(CancellationToken cancellationToken = default);
}
