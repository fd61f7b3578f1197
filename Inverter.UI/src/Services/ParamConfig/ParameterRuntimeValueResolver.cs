/*
 * Reads a parameter's value from a session's runtime, preferring a staged pending value over the
 * actual value.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.ParamConfig;

internal static class ParameterRuntimeValueResolver
{
    public static long GetCurrentValueOrDefault(IDeviceSession session, ParameterDefinition definition)
    {
        return GetCurrentValueOrDefault(session, definition.Key, definition.DefaultValue);
    }

    /// <summary>
    /// Precedence is pending, then actual, then defaultValue, which is 0 when omitted. For example,
    /// actual 10 with pending 20 returns 20.
    /// </summary>
    public static long GetCurrentValueOrDefault(IDeviceSession session, string key, long defaultValue = 0)
    {
        return session.Runtime.TryGetPendingValue(key, out var pendingValue)
            ? pendingValue
            : session.Runtime.TryGetActualValue(key, out var actualValue)
                ? actualValue
                : defaultValue;
    }

    public static ParameterRuntimeValueState GetValueState(IDeviceSession session, string key)
    {
        // The success result is ignored, so after a miss the actual value is whatever the out
        // argument holds. The pending value is null when nothing is staged.
        session.Runtime.TryGetActualValue(key, out var actualValue);
        var pendingValue = session.Runtime.TryGetPendingValue(key, out var stagedValue)
            ? (long?)stagedValue
            : null;
        return new ParameterRuntimeValueState(actualValue, pendingValue);
    }
}
