/*
 * Holds one rule saying which parameter keys bound a target's minimum and maximum, and whether
 * each bound applies only when no static bound exists.
 */
namespace Inverter.UI.Services.ParamConfig;

internal sealed record DynamicParameterRangeRule(
    string TargetKey,
    DynamicParameterRangeEndpoint? MinimumEndpoint,
    DynamicParameterRangeEndpoint? MaximumEndpoint,
    string SeriesPattern = "*",
    bool MinimumOnlyWhenStaticMissing = false,
    bool MaximumOnlyWhenStaticMissing = false)
{
    /// <summary>
    /// Yields the minimum's reference key and then the maximum's, skipping null endpoints, so a
    /// rule with neither endpoint yields nothing.
    /// </summary>
    public IEnumerable<string> GetReferenceKeys()
    {
        if (MinimumEndpoint is not null)
        {
            yield return MinimumEndpoint.ReferenceParameterKey;
        }

        if (MaximumEndpoint is not null)
        {
            yield return MaximumEndpoint.ReferenceParameterKey;
        }
    }
}
