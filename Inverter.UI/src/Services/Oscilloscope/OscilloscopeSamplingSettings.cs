/*
 * Holds the oscilloscope sampling mode plus the servo-curve frequency and sample count; Default
 * picks standard mode with 100 and 100.
 */
namespace Inverter.UI.Services.Oscilloscope;

public sealed record OscilloscopeSamplingSettings(
    OscilloscopeSamplingMode Mode,
    int ServoCurveFrequencyHz,
    int ServoCurveSampleCount)
{
    public static OscilloscopeSamplingSettings Default { get; } = new(
        OscilloscopeSamplingMode.StandardOscilloscope,
        100,
        100);
}
