namespace Inverter.UI.Services.Faults;

/// <summary>
/// One entry of a fault table: the numeric code, its display label (for example "Err05"), the
/// fault name, its causes and the countermeasure shown to the user.
/// </summary>
public sealed record FaultCodeDefinition(
    long Code,
    string FaultCode,
    string Name,
    string Reason,
    string Countermeasure);
