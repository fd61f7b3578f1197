/*
 * String constants naming control block diagram sections, from frequency reference and jump
 * settings through analog, digital and pulse inputs to position, speed and current loops. Each
 * value equals its field name except Ai, Ao, Di and Do, whose values are written in upper case.
 */
namespace Inverter.UI.ViewModel.ControlBlockDiagram;

internal static class DiagramKeys
{
    public const string FrequencyReferenceSettings = "FrequencyReferenceSettings";
    public const string FrequencyJumpSettings = "FrequencyJumpSettings";
    public const string SwingFrequencySettings = "SwingFrequencySettings";
    public const string TerminalTrimSettings = "TerminalTrimSettings";
    public const string HighSpeedPulseInput = "HighSpeedPulseInput";
    public const string TorqueReference = "TorqueReference";
    public const string Ai = "AI";
    public const string Ao = "AO";
    public const string Di = "DI";
    public const string Do = "DO";
    public const string PulseReferenceDivider = "PulseReferenceDivider";
    public const string PositionLoop = "PositionLoop";
    public const string SpindlePositioning = "SpindlePositioning";
    public const string DigitalPositioning = "DigitalPositioning";
    public const string SpeedLoop = "SpeedLoop";
    public const string CurrentLoop = "CurrentLoop";
}
