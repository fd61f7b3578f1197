/*
 * Two sampling modes; StandardOscilloscope is the zero default.
 */
namespace Inverter.UI.Services.Oscilloscope;

public enum OscilloscopeSamplingMode
{
    StandardOscilloscope,
    ServoCurveAcquisition
}
