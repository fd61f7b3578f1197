/*
 * Immutable sampling settings: frequency in hertz, sample count and natural frequency.
 */
namespace Inverter.UI.Services.Oscilloscope;

public sealed record ServoCurveSamplingOptions(
    int FrequencyHz,
    int SampleCount,
    int NaturalFrequency);
