/*
 * Declares a separate connection interface for switching to a given baud rate.
 */
namespace Inverter.Core.Connections;

public interface ILegacyBaudRateSwitchConnection
{
    Task SwitchBaudRateAsync(int baudRate, CancellationToken cancellationToken = default);
}
