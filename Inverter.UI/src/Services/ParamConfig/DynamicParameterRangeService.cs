/*
 * Works out each parameter's live minimum and maximum from other parameters' current values, using
 * a fixed rule table that is indexed two ways. The target index feeds BuildRange, which starts
 * from the definition's static range and replaces a side whenever that side's reference value can
 * be read. The source index answers which parameters depend on a key, and GetAffectedDefinitions
 * walks it transitively so the caller knows which rows to refresh after a value changes.
 * ApplyToRows then pushes the resolved bounds, with display text and dynamic flags, into
 * view-model rows. All state is static and read-only after type initialisation.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal static class DynamicParameterRangeService
{
    /// <summary>
    /// Each entry gives a target key, then a minimum endpoint, then a maximum endpoint, and a null
    /// endpoint keeps that side's static bound. Many entries come in mirrored pairs such as
    /// P2-18/P2-20, where each key bounds the other, so the dependency graph contains cycles.
    /// </summary>
    private static readonly IReadOnlyList<DynamicParameterRangeRule> Rules =
    [
        new("P0-09", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P0-10", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P0-15", DynamicParameterRangeEndpoint.Parameter("P0-17"), DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P0-16", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P0-17", null, DynamicParameterRangeEndpoint.Parameter("P0-15")),
        new("P1-04", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P1-10", null, DynamicParameterRangeEndpoint.Parameter("P1-03")),
        new("P2-18", null, DynamicParameterRangeEndpoint.Parameter("P2-20")),
        new("P2-20", DynamicParameterRangeEndpoint.Parameter("P2-18"), null),
        new("P2-22", null, DynamicParameterRangeEndpoint.Parameter("P2-24")),
        new("P2-24", DynamicParameterRangeEndpoint.Parameter("P2-22"), null),
        new("P2-26", null, DynamicParameterRangeEndpoint.Parameter("P2-28")),
        new("P2-28", DynamicParameterRangeEndpoint.Parameter("P2-26"), null),
        new("P2-30", null, DynamicParameterRangeEndpoint.Parameter("P2-32")),
        new("P2-32", DynamicParameterRangeEndpoint.Parameter("P2-30"), DynamicParameterRangeEndpoint.Parameter("P2-34")),
        new("P2-34", DynamicParameterRangeEndpoint.Parameter("P2-32"), DynamicParameterRangeEndpoint.Parameter("P2-36")),
        new("P2-38", null, DynamicParameterRangeEndpoint.Parameter("P2-40")),
        new("P2-40", DynamicParameterRangeEndpoint.Parameter("P2-38"), DynamicParameterRangeEndpoint.Parameter("P2-42")),
        new("P2-42", DynamicParameterRangeEndpoint.Parameter("P2-40"), DynamicParameterRangeEndpoint.Parameter("P2-44")),
        new("P2-44", DynamicParameterRangeEndpoint.Parameter("P2-42"), null),
        new("P2-66", null, DynamicParameterRangeEndpoint.Parameter("P2-68")),
        new("P2-68", DynamicParameterRangeEndpoint.Parameter("P2-66"), null),
        new("P4-20", null, DynamicParameterRangeEndpoint.MaximumMinusParameter("P4-21", "100.0%-P4-21")),
        new("P4-21", null, DynamicParameterRangeEndpoint.MaximumMinusParameter("P4-20", "100.0%-P4-20")),
        new("P4-23", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P5-01", null, DynamicParameterRangeEndpoint.Parameter("P5-03")),
        new("P5-03", DynamicParameterRangeEndpoint.Parameter("P5-01"), DynamicParameterRangeEndpoint.Parameter("P5-05")),
        new("P5-05", null, DynamicParameterRangeEndpoint.Parameter("P1-04")),
        new("P5-08", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P5-10", null, DynamicParameterRangeEndpoint.Parameter("P1-02")),
        new("P6-04", null, DynamicParameterRangeEndpoint.Parameter("P6-05")),
        new("P6-05", DynamicParameterRangeEndpoint.Parameter("P6-04"), DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("P6-38", null, DynamicParameterRangeEndpoint.Parameter("PC-67"), MaximumOnlyWhenStaticMissing: true),
        new("P6-45", null, DynamicParameterRangeEndpoint.Parameter("P6-04"), MaximumOnlyWhenStaticMissing: true),
        new("PA-07", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PA-14", null, DynamicParameterRangeEndpoint.Parameter("PA-15")),
        new("PA-15", DynamicParameterRangeEndpoint.Parameter("PA-14"), null),
        new("PA-29", null, DynamicParameterRangeEndpoint.Parameter("PA-30")),
        new("PA-30", DynamicParameterRangeEndpoint.Parameter("PA-29"), null),
        new("PA-32", DynamicParameterRangeEndpoint.Parameter("PA-33"), null),
        new("PA-33", null, DynamicParameterRangeEndpoint.Parameter("PA-32")),
        new("PC-00", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-11", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-12", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-13", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-14", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-15", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-18", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-20", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-22", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-24", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-42", null, DynamicParameterRangeEndpoint.Parameter("PC-43")),
        new("PC-43", DynamicParameterRangeEndpoint.Parameter("PC-42"), null),
        new("PC-55", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-57", DynamicParameterRangeEndpoint.Parameter("PC-59"), DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PC-59", null, DynamicParameterRangeEndpoint.Parameter("PC-57")),
        new("PF-04", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("PF-06", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("A2-04", null, DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("A2-10", null, DynamicParameterRangeEndpoint.Parameter("A2-03")),
        new("A2-45", null, DynamicParameterRangeEndpoint.Parameter("A2-46")),
        new("A2-46", DynamicParameterRangeEndpoint.Parameter("A2-45"), DynamicParameterRangeEndpoint.Parameter("P0-13")),
        new("A2-79", null, DynamicParameterRangeEndpoint.Parameter("PC-67"), MaximumOnlyWhenStaticMissing: true),
        new("A2-86", null, DynamicParameterRangeEndpoint.Parameter("P6-04"), MaximumOnlyWhenStaticMissing: true),
        new("A5-08", null, DynamicParameterRangeEndpoint.Parameter("A5-09")),
        new("A5-09", DynamicParameterRangeEndpoint.Parameter("A5-08"), null),
        new("A5-10", null, DynamicParameterRangeEndpoint.Parameter("A5-11")),
        new("A5-11", DynamicParameterRangeEndpoint.Parameter("A5-10"), null),
        new("A8-15", null, DynamicParameterRangeEndpoint.Parameter("A8-16")),
        new("A8-16", DynamicParameterRangeEndpoint.Parameter("A8-15"), null),
        new("A8-26", DynamicParameterRangeEndpoint.Parameter("P0-17"), DynamicParameterRangeEndpoint.Parameter("P0-15")),
        new("A8-34", null, DynamicParameterRangeEndpoint.Parameter("P0-15")),
        new("A8-38", null, DynamicParameterRangeEndpoint.Parameter("P0-15"))
    ];

    /// <summary>
    /// Looks up the rule for a target, ignoring case, and if a target were listed twice the later
    /// entry would win because of Last().
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DynamicParameterRangeRule> RulesByTarget =
        Rules.GroupBy(static rule => rule.TargetKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.Last(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each referenced key, ignoring case, to the rules that read it. Distinct keeps a rule
    /// from being listed twice when both its endpoints name the same key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<DynamicParameterRangeRule>> RulesBySource =
        Rules.SelectMany(static rule => rule.GetReferenceKeys().Select(referenceKey => new { ReferenceKey = referenceKey, Rule = rule }))
            .GroupBy(static item => item.ReferenceKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static group => group.Key,
                static group => (IReadOnlyList<DynamicParameterRangeRule>)group.Select(static item => item.Rule).Distinct().ToArray(),
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when any rule's minimum or maximum reads this key, meaning that changing it can
    /// move another parameter's range.
    /// </summary>
    public static bool IsRangeSource(string parameterKey)
    {
        return RulesBySource.ContainsKey(parameterKey);
    }

    /// <summary>
    /// Returns the catalogue definitions whose ranges depend on the source, directly or through
    /// chains, in a breadth-first walk. For example, P0-13 reaches P0-15, and P0-15 in turn reaches
    /// P0-17, A8-26, A8-34 and A8-38. From P0-17 the walk would go back to P0-15, but the visited
    /// set stops it there, so cycles end.
    /// </summary>
    public static IReadOnlyList<ParameterDefinition> GetAffectedDefinitions(
        IParameterCatalog catalog,
        string sourceParameterKey,
        bool includeSource)
    {
        List<ParameterDefinition> result = [];
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        Queue<string> pending = new();

        // Adding the source first also marks it as visited. When the source is left out it stays
        // unvisited, so a cycle such as P0-15 → P0-17 → P0-15 will add the source to the result.
        if (includeSource)
        {
            TryAddDefinition(catalog, sourceParameterKey, result, visited);
        }

        pending.Enqueue(sourceParameterKey);
        while (pending.Count > 0)
        {
            string currentSource = pending.Dequeue();
            if (!RulesBySource.TryGetValue(currentSource, out IReadOnlyList<DynamicParameterRangeRule>? impactedRules))
            {
                continue;
            }

            foreach (DynamicParameterRangeRule rule in impactedRules)
            {
                // A target that was already visited, or that is missing from the catalogue, is not
                // enqueued, so dependents reachable only through a missing key are never reported.
                if (!TryAddDefinition(catalog, rule.TargetKey, result, visited))
                {
                    continue;
                }

                pending.Enqueue(rule.TargetKey);
            }
        }

        // The result is ordered by address, with the key breaking ties ignoring case, so callers
        // get a stable order however the walk reached each definition.
        return result
            .OrderBy(static definition => definition.Address)
            .ThenBy(static definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Recomputes each row's range against the session's current values, with clampOutOfRange
    /// passed through for the row to decide whether to clamp a value that now falls outside it.
    /// Rows whose key has no catalogue definition are left as they are.
    /// </summary>
    public static void ApplyToRows(
        IDeviceSession session,
        IReadOnlyCollection<ParameterRowViewModel> rows,
        bool clampOutOfRange)
    {
        foreach (ParameterRowViewModel row in rows)
        {
            if (!session.Catalog.TryGetDefinition(row.Key, out ParameterDefinition? definition) || definition is null)
            {
                continue;
            }

            DynamicParameterRange range = BuildRange(session, definition);
            row.ApplyDynamicRange(
                range.MinimumValue,
                range.MinimumText,
                range.MinimumIsDynamic,
                range.MaximumValue,
                range.MaximumText,
                range.MaximumIsDynamic,
                clampOutOfRange);
        }
    }

    /// <summary>
    /// Parameters with no rule keep their static range. Otherwise each side is resolved separately,
    /// so one side can be dynamic while the other stays static.
    /// </summary>
    private static DynamicParameterRange BuildRange(IDeviceSession session, ParameterDefinition definition)
    {
        if (!RulesByTarget.TryGetValue(definition.Key, out DynamicParameterRangeRule? rule))
        {
            return DynamicParameterRange.FromDefinition(definition);
        }

        DynamicParameterRange staticRange = DynamicParameterRange.FromDefinition(definition);
        // With the OnlyWhenStaticMissing flags, the rule's endpoint is dropped whenever the
        // definition already has that bound. For example, P6-38 takes PC-67 as its maximum only
        // when its definition has no static maximum.
        DynamicParameterRangeEndpoint? minimumEndpoint = rule.MinimumOnlyWhenStaticMissing && staticRange.MinimumValue.HasValue
            ? null
            : rule.MinimumEndpoint;
        DynamicParameterRangeEndpoint? maximumEndpoint = rule.MaximumOnlyWhenStaticMissing && staticRange.MaximumValue.HasValue
            ? null
            : rule.MaximumEndpoint;

        DynamicParameterRangeSide minimum = ResolveEndpoint(session, definition, minimumEndpoint, staticRange.MinimumValue, staticRange.MinimumText, false);
        DynamicParameterRangeSide maximum = ResolveEndpoint(session, definition, maximumEndpoint, staticRange.MaximumValue, staticRange.MaximumText, true);
        return new DynamicParameterRange(
            minimum.Value,
            minimum.Text,
            minimum.IsDynamic,
            maximum.Value,
            maximum.Text,
            maximum.IsDynamic);
    }

    /// <summary>
    /// Resolves one side of a range, falling back to the static value and text, marked not dynamic,
    /// when there is no endpoint or the reference value can't be read. On success the side is
    /// flagged dynamic.
    /// </summary>
    private static DynamicParameterRangeSide ResolveEndpoint(
        IDeviceSession session,
        ParameterDefinition targetDefinition,
        DynamicParameterRangeEndpoint? endpoint,
        long? fallbackValue,
        string? fallbackText,
        bool isMaximum)
    {
        if (endpoint is null)
        {
            return new DynamicParameterRangeSide(fallbackValue, fallbackText, false);
        }

        if (!TryGetEffectiveParameterValue(session, endpoint.ReferenceParameterKey, out long referenceValue))
        {
            return new DynamicParameterRangeSide(fallbackValue, fallbackText, false);
        }

        // This subtracts the reference value from a maximum, taking the definition's MaximumValue
        // before the side's fallback. For example, with a maximum of 1000 and P4-21 set to 300,
        // P4-20 gets an upper bound of 700, shown as "100.0%-P4-21(300)".
        if (endpoint.Kind == DynamicParameterRangeEndpointKind.MaximumMinusParameter)
        {
            long? maximum = targetDefinition.MaximumValue ?? fallbackValue;
            // With no maximum to subtract from, the static side is kept rather than guessing a
            // bound.
            if (maximum is null)
            {
                return new DynamicParameterRangeSide(fallbackValue, fallbackText, false);
            }

            return new DynamicParameterRangeSide(
                maximum.Value - referenceValue,
                $"{endpoint.ExpressionText}({referenceValue})",
                true);
        }

        // A plain parameter endpoint uses the reference value as the bound itself, and its text
        // shows the key and value, for example "P0-13(500)".
        return new DynamicParameterRangeSide(
            referenceValue,
            $"{endpoint.ReferenceParameterKey}({referenceValue})",
            true);
    }

    /// <summary>
    /// Reads the value a reference parameter has right now, checking the pending edit first, then
    /// the value read from the device. Offline, a parameter with no runtime value falls back to its
    /// catalogue default. Online, it reports failure instead, which leaves the static bound in
    /// place.
    /// </summary>
    private static bool TryGetEffectiveParameterValue(IDeviceSession session, string parameterKey, out long value)
    {
        if (session.Runtime.TryGetPendingValue(parameterKey, out value) ||
            session.Runtime.TryGetActualValue(parameterKey, out value))
        {
            return true;
        }

        if (!session.IsOnline &&
            session.Catalog.TryGetDefinition(parameterKey, out ParameterDefinition? definition) &&
            definition is not null)
        {
            value = definition.DefaultValue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Records a key as visited before checking the catalogue, so a missing key is never looked up
    /// again. Returns true only when a new definition was added, and the caller uses that to decide
    /// whether to keep walking from this key.
    /// </summary>
    private static bool TryAddDefinition(
        IParameterCatalog catalog,
        string parameterKey,
        List<ParameterDefinition> result,
        HashSet<string> visited)
    {
        if (!visited.Add(parameterKey) || !catalog.TryGetDefinition(parameterKey, out ParameterDefinition? definition) || definition is null)
        {
            return false;
        }

        result.Add(definition);
        return true;
    }
}
