/*
 * Immutable description of one device parameter: register address and word length, access and
 * change state, limits, unit, hex display and optional enumerated options.
 */
namespace Inverter.Core.Parameters;


/// <summary>
/// IsHex and Options drive how ParameterValueTextHelper formats and parses this parameter's values.
/// </summary>
public sealed record ParameterDefinition(
    string Key,
    string DisplayName,
    string Group,
    ushort Address,
    int WordLength = 1,
    long DefaultValue = 0,
    ParameterAccess Access = ParameterAccess.ReadWrite,
    ParameterChangeState ChangeState = ParameterChangeState.Run,
    string Unit = "",
    string Description = "",
    bool IsHex = false,
    IReadOnlyList<ParameterOption>? Options = null,
    long? MinimumValue = null,
    long? MaximumValue = null,
    bool IsUnsigned = true)
{
}
