namespace Inverter.UI.Services.Faults;

/// <summary>
/// The default fault table that the fault page and the history sync consult. The only table the
/// program holds is <see cref="FaultCodeEnglishCatalog"/>, so lookups are handed on to it.
/// </summary>
internal static class FaultCodeCatalog
{
    /// <summary>
    /// Returns false for any code not in the table; the caller then uses its own fallback text.
    /// </summary>
    public static bool TryGet(long code, out FaultCodeDefinition definition) =>
        FaultCodeEnglishCatalog.TryGet(code, out definition);
}
