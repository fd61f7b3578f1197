namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// A source of oscilloscope samples: started with a configuration, read batch by batch until it is
/// stopped. Implemented by the demo, polling, legacy-protocol and servo-curve sources that the
/// oscilloscope and curve-acquisition views pick from.
/// </summary>
public interface IOscilloscopeSampleSource
{
    /// <summary>
    /// Name shown in the view's status text while sampling.
    /// </summary>
    string SourceName { get; }

    Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default);

    ValueTask<OscilloscopeSampleBatch?> ReadAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
