/*
 * Four startup page kinds; FunctionCode is the zero default.
 */
using Inverter.UI.Localization;

namespace Inverter.UI.Services.Settings;

public enum StartupPageKind
{
    FunctionCode,
    Oscilloscope,
    ControlPanel,
    SystemSettings
}
