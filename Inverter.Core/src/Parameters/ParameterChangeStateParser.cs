/*
 * Turns a text setting into the state in which a parameter may be changed. The names RUN, STOP,
 * PWR and PWROFF are matched without regard to case after trimming, and otherwise an integer code
 * is tried. Blank, unknown or unparsable input falls back to Run.
 */
using System.Globalization;

namespace Inverter.Core.Parameters;

public static class ParameterChangeStateParser
{
    public static ParameterChangeState Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return ParameterChangeState.Run;
        }

        string trimmed = value.Trim();
        if (string.Equals(trimmed, "RUN", StringComparison.OrdinalIgnoreCase))
        {
            return ParameterChangeState.Run;
        }

        if (string.Equals(trimmed, "STOP", StringComparison.OrdinalIgnoreCase))
        {
            return ParameterChangeState.Stop;
        }

        if (string.Equals(trimmed, "PWR", StringComparison.OrdinalIgnoreCase))
        {
            return ParameterChangeState.PowerCycle;
        }

        if (string.Equals(trimmed, "PWROFF", StringComparison.OrdinalIgnoreCase))
        {
            return ParameterChangeState.PowerCycleLocked;
        }

        // The numeric codes do not follow the name order: 2 means PowerCycleLocked and 3 means
        // PowerCycle. Signs are allowed, so "-1" parses but maps to Run.
        return int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numericValue)
            ? numericValue switch
            {
                0 => ParameterChangeState.Stop,
                1 => ParameterChangeState.Run,
                2 => ParameterChangeState.PowerCycleLocked,
                3 => ParameterChangeState.PowerCycle,
                _ => ParameterChangeState.Run
            }
            : ParameterChangeState.Run;
    }
}
