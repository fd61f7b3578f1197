/*
 * None is 0, so a default value means no direction.
 */
namespace Inverter.UI.Services.RunControl;

internal enum RunControlDirection
{
    None = 0,
    Forward = 1,
    Reverse = 2
}
