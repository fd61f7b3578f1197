/*
 * Declares an asynchronous contract for an oscilloscope capture: start it with a configuration,
 * read frames one per awaited call, then stop it; every method accepts an optional cancellation
 * token.
 */
namespace Inverter.Protocol.Connections;

public interface ILegacyOscilloscopeTransport
{
    Task StartOscilloscopeAsync(LegacyOscilloscopeConfiguration configuration, CancellationToken cancellationToken = default);

    Task<LegacyOscilloscopeFrame> ReadOscilloscopeFrameAsync(CancellationToken cancellationToken = default);

    Task StopOscilloscopeAsync(CancellationToken cancellationToken = default);
}
