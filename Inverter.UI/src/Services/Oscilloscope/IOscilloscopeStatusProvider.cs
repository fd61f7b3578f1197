/*
 * Contract exposing one read-only string: the last status message.
 */
namespace Inverter.UI.Services.Oscilloscope;

public interface IOscilloscopeStatusProvider
{
    string LastStatusMessage { get; }
}
