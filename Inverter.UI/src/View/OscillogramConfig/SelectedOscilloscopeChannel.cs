/*
 * Records pair a device session with its name, and a chosen channel with its device; ToString
 * returns the device name for display.
 */
using Inverter.Core.Sessions;
using Inverter.UI.Services.Oscilloscope;

namespace Inverter.UI.View.OscillogramConfig
{
    public sealed record OscilloscopeDeviceSelection(
        string SessionId,
        string DeviceName,
        IDeviceSession Session)
    {
        public override string ToString()
        {
            return DeviceName;
        }
    }

    public sealed record SelectedOscilloscopeChannel(
        OscilloscopeDeviceSelection Device,
        RealOscilloscopeChannelDefinition Channel);
}
