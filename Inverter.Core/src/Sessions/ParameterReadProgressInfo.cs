/*
 * Reports read progress for one device. Percentage is clamped to 0–100 (3 of 12 gives 25), and a
 * Total of zero or less gives 0.
 */
namespace Inverter.Core.Sessions;

public sealed record ParameterReadProgressInfo(
    string DeviceName,
    int Current,
    int Total,
    string? CurrentParameterKey,
    string? CurrentGroup,
    string? Message)
{
    public double Percentage
        => Total <= 0
            ? 0
            : Current <= 0
                ? 0
                : Current >= Total
                    ? 100.0
                    : Current * 100.0 / Total;
}
