/*
 * One selectable parameter value; DisplayText prefers ValueText over Value, e.g. "3: Stop".
 */
namespace Inverter.Core.Parameters;

public sealed record ParameterOption(
    long Value,
    string Label,
    string? ValueText = null)
{
    public string DisplayText => $"{ValueText ?? Value.ToString()}: {Label}";
}
