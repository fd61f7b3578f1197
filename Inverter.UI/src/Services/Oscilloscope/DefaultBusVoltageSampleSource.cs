/*
 * Produces simulated oscilloscope samples without touching a device. StartAsync stores the
 * configuration, resets the shared phase and marks the source as started. Each ReadAsync advances
 * that phase and returns one value per configured channel, built from a sine, a cosine or a linear
 * ramp of the phase. StopAsync clears the started flag, so later reads return empty batches until
 * StartAsync is called again.
 */
namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// 默认母线电压示例源实现。
/// 设计意图：用简单的正弦波与斜坡虚拟出各通道变化趋势，仅用于界面联调与演示刷新。
/// </summary>
public sealed class DefaultBusVoltageSampleSource : IOscilloscopeSampleSource
{
    /// <summary>
    /// Assigned by StartAsync; if it is still null during a read, the read treats it as having no
    /// channels.
    /// </summary>
    private OscilloscopeSampleConfiguration? _configuration;
    /// <summary>
    /// All channels share this phase. It resets to 0 on each start and grows by 0.09 per read, so
    /// the ramp channels keep rising for as long as reads continue.
    /// </summary>
    private double _phase;
    /// <summary>
    /// The fixed seed makes channel 3's noise repeat the same sequence on every run.
    /// </summary>
    private readonly Random _random = new(20260516);
    private bool _isStarted;

    public string SourceName => "默认母线电压示例源";

    public Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default)
    {
        _configuration = configuration;
        _phase = 0.0;
        _isStarted = true;
        return Task.CompletedTask;
    }

    public ValueTask<OscilloscopeSampleBatch> ReadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Before StartAsync, or after StopAsync, the batch carries a timestamp but no channel
        // data.
        if (!_isStarted)
        {
            return ValueTask.FromResult(new OscilloscopeSampleBatch(DateTime.Now, Array.Empty<OscilloscopeChannelSamples>()));
        }

        // The phase advances before any value is computed, so the first read after a start already
        // uses 0.09. For example, channel 1 then reads 50 + sin(0.09) × 20 ≈ 51.8, and channel 54
        // reads 1009.
        _phase += 0.09;
        var channels = new List<OscilloscopeChannelSamples>();

        foreach (var definition in _configuration?.Channels ?? Array.Empty<OscilloscopeChannelDefinition>())
        {
            // Channel codes not listed here yield 0. Channels 8 and 9 output a square wave whose
            // phase is offset by BitStart × 0.6, so different bit starts switch at different
            // reads.
            double value = definition.ChannelCode switch
            {
                1 => 50.0 + Math.Sin(_phase) * 20.0,
                2 => 48.0 + Math.Cos(_phase * 0.8) * 18.0,
                3 => 320.0 + Math.Sin(_phase * 0.18) * 3.0 + (_random.NextDouble() - 0.5) * 0.4,
                4 => 8.0 + Math.Abs(Math.Sin(_phase * 1.4)) * 5.0,
                5 => 220.0 + Math.Sin(_phase * 0.9) * 60.0,
                6 => Math.Sin(_phase * 0.6) * 80.0,
                // 开关量通道：按位起点错开相位输出 0/1
                8 or 9 => Math.Sin(_phase + definition.BitStart * 0.6) >= 0 ? 1.0 : 0.0,
                10 => 5.0 + Math.Sin(_phase * 0.5) * 2.0,
                11 => 4.0 + Math.Cos(_phase * 0.7) * 2.0,
                12 => 3.0 + Math.Sin(_phase * 0.4) * 1.5,
                13 => 1800.0 + Math.Sin(_phase * 0.6) * 400.0,
                14 => 18.0 + Math.Sin(_phase * 0.6) * 4.0,
                15 => 60.0 + Math.Sin(_phase * 0.3) * 10.0,
                16 => 55.0 + Math.Cos(_phase * 0.3) * 12.0,
                // 演示用线性上升斜坡
                54 => 1000.0 + _phase * 100.0,
                55 => 10.0 + _phase * 1.0,
                _ => 0.0
            };

            // Every channel gets a single-element array, so each read contributes exactly one
            // point per channel.
            channels.Add(new OscilloscopeChannelSamples(definition.Key, new[] { value }));
        }

        return ValueTask.FromResult(new OscilloscopeSampleBatch(DateTime.Now, channels));
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        _isStarted = false;
        return Task.CompletedTask;
    }
}
