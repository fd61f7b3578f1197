/*
 * Works out the lower and upper write limits of parameters whose limits depend on other
 * parameters' current values. It also orders batches of parameter writes so that parameters
 * bounding one another are written in dependency order. A fixed rule table lists, per target key,
 * the parameters that bound it. The table is indexed by target for range lookups and scanned in
 * full when ordering. ResolveRange starts from a definition's static limits and replaces each side
 * with a referenced value, taken first from the request batch, then from the runtime's pending
 * value, then from its actual value. OrderWriteRequests uses GetRelatedWriteKeys to pick out
 * requests that bound one another, sorts those by upper-bound references, and appends the rest
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

/// <summary>
/// Holds no instance state; both static tables are built once at type initialization and only read
/// afterwards, so the public methods need no call order.
/// </summary>
internal static class DynamicParameterRangeValidationService
{
    /// <summary>
    /// Each entry reads as a target key, then an optional lower-bound endpoint, then an optional
    /// upper-bound endpoint, then the two flags that ResolveRange reads as the per-side
    /// only-when-static-missing switches. A null endpoint leaves that side static. Pairs such as
    /// P2-18 and P2-20 bound each other from opposite sides, while P4-20 and P4-21 each cap the
    /// other through a maximum-minus-parameter expression. The last flag is set only on P6-38,
    /// P6-45, A2-79 and A2-86, all of which have only an upper endpoint.
    /// </summary>
    private static readonly IReadOnlyList<DynamicWriteRangeRule> Rules =
    [
        new DynamicWriteRangeRule("P0-09", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P0-10", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P0-15", DynamicWriteRangeEndpoint.Parameter("P0-17"), DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P0-16", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P0-17", null, DynamicWriteRangeEndpoint.Parameter("P0-15"), false, false),
        new DynamicWriteRangeRule("P1-04", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P1-10", null, DynamicWriteRangeEndpoint.Parameter("P1-03"), false, false),
        new DynamicWriteRangeRule("P2-18", null, DynamicWriteRangeEndpoint.Parameter("P2-20"), false, false),
        new DynamicWriteRangeRule("P2-20", DynamicWriteRangeEndpoint.Parameter("P2-18"), null, false, false),
        new DynamicWriteRangeRule("P2-22", null, DynamicWriteRangeEndpoint.Parameter("P2-24"), false, false),
        new DynamicWriteRangeRule("P2-24", DynamicWriteRangeEndpoint.Parameter("P2-22"), null, false, false),
        new DynamicWriteRangeRule("P2-26", null, DynamicWriteRangeEndpoint.Parameter("P2-28"), false, false),
        new DynamicWriteRangeRule("P2-28", DynamicWriteRangeEndpoint.Parameter("P2-26"), null, false, false),
        new DynamicWriteRangeRule("P2-30", null, DynamicWriteRangeEndpoint.Parameter("P2-32"), false, false),
        new DynamicWriteRangeRule("P2-32", DynamicWriteRangeEndpoint.Parameter("P2-30"), DynamicWriteRangeEndpoint.Parameter("P2-34"), false, false),
        new DynamicWriteRangeRule("P2-34", DynamicWriteRangeEndpoint.Parameter("P2-32"), DynamicWriteRangeEndpoint.Parameter("P2-36"), false, false),
        new DynamicWriteRangeRule("P2-38", null, DynamicWriteRangeEndpoint.Parameter("P2-40"), false, false),
        new DynamicWriteRangeRule("P2-40", DynamicWriteRangeEndpoint.Parameter("P2-38"), DynamicWriteRangeEndpoint.Parameter("P2-42"), false, false),
        new DynamicWriteRangeRule("P2-42", DynamicWriteRangeEndpoint.Parameter("P2-40"), DynamicWriteRangeEndpoint.Parameter("P2-44"), false, false),
        new DynamicWriteRangeRule("P2-44", DynamicWriteRangeEndpoint.Parameter("P2-42"), null, false, false),
        new DynamicWriteRangeRule("P2-66", null, DynamicWriteRangeEndpoint.Parameter("P2-68"), false, false),
        new DynamicWriteRangeRule("P2-68", DynamicWriteRangeEndpoint.Parameter("P2-66"), null, false, false),
        new DynamicWriteRangeRule("P4-20", null, DynamicWriteRangeEndpoint.MaximumMinusParameter("P4-21", "100.0%-P4-21"), false, false),
        new DynamicWriteRangeRule("P4-21", null, DynamicWriteRangeEndpoint.MaximumMinusParameter("P4-20", "100.0%-P4-20"), false, false),
        new DynamicWriteRangeRule("P4-23", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P5-01", null, DynamicWriteRangeEndpoint.Parameter("P5-03"), false, false),
        new DynamicWriteRangeRule("P5-03", DynamicWriteRangeEndpoint.Parameter("P5-01"), DynamicWriteRangeEndpoint.Parameter("P5-05"), false, false),
        new DynamicWriteRangeRule("P5-05", null, DynamicWriteRangeEndpoint.Parameter("P1-04"), false, false),
        new DynamicWriteRangeRule("P5-08", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P5-10", null, DynamicWriteRangeEndpoint.Parameter("P1-02"), false, false),
        new DynamicWriteRangeRule("P6-04", null, DynamicWriteRangeEndpoint.Parameter("P6-05"), false, false),
        new DynamicWriteRangeRule("P6-05", DynamicWriteRangeEndpoint.Parameter("P6-04"), DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("P6-38", null, DynamicWriteRangeEndpoint.Parameter("PC-67"), false, true),
        new DynamicWriteRangeRule("P6-45", null, DynamicWriteRangeEndpoint.Parameter("P6-04"), false, true),
        new DynamicWriteRangeRule("PA-07", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PA-14", null, DynamicWriteRangeEndpoint.Parameter("PA-15"), false, false),
        new DynamicWriteRangeRule("PA-15", DynamicWriteRangeEndpoint.Parameter("PA-14"), null, false, false),
        new DynamicWriteRangeRule("PA-29", null, DynamicWriteRangeEndpoint.Parameter("PA-30"), false, false),
        new DynamicWriteRangeRule("PA-30", DynamicWriteRangeEndpoint.Parameter("PA-29"), null, false, false),
        new DynamicWriteRangeRule("PA-32", DynamicWriteRangeEndpoint.Parameter("PA-33"), null, false, false),
        new DynamicWriteRangeRule("PA-33", null, DynamicWriteRangeEndpoint.Parameter("PA-32"), false, false),
        new DynamicWriteRangeRule("PC-00", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-11", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-12", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-13", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-14", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-15", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-18", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-20", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-22", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-24", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-42", null, DynamicWriteRangeEndpoint.Parameter("PC-43"), false, false),
        new DynamicWriteRangeRule("PC-43", DynamicWriteRangeEndpoint.Parameter("PC-42"), null, false, false),
        new DynamicWriteRangeRule("PC-55", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-57", DynamicWriteRangeEndpoint.Parameter("PC-59"), DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PC-59", null, DynamicWriteRangeEndpoint.Parameter("PC-57"), false, false),
        new DynamicWriteRangeRule("PF-04", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("PF-06", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("A2-04", null, DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("A2-10", null, DynamicWriteRangeEndpoint.Parameter("A2-03"), false, false),
        new DynamicWriteRangeRule("A2-45", null, DynamicWriteRangeEndpoint.Parameter("A2-46"), false, false),
        new DynamicWriteRangeRule("A2-46", DynamicWriteRangeEndpoint.Parameter("A2-45"), DynamicWriteRangeEndpoint.Parameter("P0-13"), false, false),
        new DynamicWriteRangeRule("A2-79", null, DynamicWriteRangeEndpoint.Parameter("PC-67"), false, true),
        new DynamicWriteRangeRule("A2-86", null, DynamicWriteRangeEndpoint.Parameter("P6-04"), false, true),
        new DynamicWriteRangeRule("A5-08", null, DynamicWriteRangeEndpoint.Parameter("A5-09"), false, false),
        new DynamicWriteRangeRule("A5-09", DynamicWriteRangeEndpoint.Parameter("A5-08"), null, false, false),
        new DynamicWriteRangeRule("A5-10", null, DynamicWriteRangeEndpoint.Parameter("A5-11"), false, false),
        new DynamicWriteRangeRule("A5-11", DynamicWriteRangeEndpoint.Parameter("A5-10"), null, false, false),
        new DynamicWriteRangeRule("A8-15", null, DynamicWriteRangeEndpoint.Parameter("A8-16"), false, false),
        new DynamicWriteRangeRule("A8-16", DynamicWriteRangeEndpoint.Parameter("A8-15"), null, false, false),
        new DynamicWriteRangeRule("A8-26", DynamicWriteRangeEndpoint.Parameter("P0-17"), DynamicWriteRangeEndpoint.Parameter("P0-15"), false, false),
        new DynamicWriteRangeRule("A8-34", null, DynamicWriteRangeEndpoint.Parameter("P0-15"), false, false),
        new DynamicWriteRangeRule("A8-38", null, DynamicWriteRangeEndpoint.Parameter("P0-15"), false, false),
    ];

    /// <summary>
    /// Case-insensitive lookup by target key for ResolveRange. Grouping before ToDictionary keeps a
    /// duplicated target from throwing; the later table entry would win.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DynamicWriteRangeRule> RulesByTarget =
        Rules.GroupBy(rule => rule.TargetKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the limits a write of definition must satisfy, with display text for each side.
    /// Example: P2-18's upper side is P2-20. If the catalog defines P2-20 and requestValues holds
    /// P2-20 = 500, the maximum becomes 500 with text "P2-20(500)", while the minimum keeps the
    /// static limit.
    /// </summary>
    public static DynamicWriteRange ResolveRange(
        IParameterCatalog catalog,
        IParameterRuntime runtime,
        ParameterDefinition definition,
        IReadOnlyDictionary<string, long> requestValues)
    {
        // Static limits seed both sides and are the fallback whenever a dynamic side cannot be
        // resolved; a missing static limit gets empty text.
        var minimum = new DynamicWriteRangeSide(definition.MinimumValue, FormatStaticText(definition.MinimumValue));
        var maximum = new DynamicWriteRangeSide(definition.MaximumValue, FormatStaticText(definition.MaximumValue));

        // Parameters without a rule keep their static limits unchanged.
        if (!RulesByTarget.TryGetValue(definition.Key, out var rule))
            return new DynamicWriteRange(minimum, maximum);

        // When a side's flag is set and the definition already has a static limit on that side,
        // the endpoint is dropped so the static value stands; without the flag the rule's endpoint
        // is tried first.
        var minimumEndpoint = rule.MinimumOnlyWhenStaticMissing && definition.MinimumValue.HasValue
            ? null
            : rule.MinimumEndpoint;
        var maximumEndpoint = rule.MaximumOnlyWhenStaticMissing && definition.MaximumValue.HasValue
            ? null
            : rule.MaximumEndpoint;

        minimum = ResolveEndpoint(catalog, runtime, definition, requestValues, minimumEndpoint, minimum);
        maximum = ResolveEndpoint(catalog, runtime, definition, requestValues, maximumEndpoint, maximum);

        return new DynamicWriteRange(minimum, maximum);
    }

    /// <summary>
    /// Puts related requests first, sorted so that a parameter named as another's upper endpoint is
    /// written before that other one. All remaining requests follow in their original order. A
    /// batch with at most one request, or with no related pair, comes back as the same list
    /// instance.
    /// </summary>
    public static IReadOnlyList<ParameterWriteRequest> OrderWriteRequests(
        IReadOnlyList<ParameterWriteRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);

        if (requests.Count <= 1)
            return requests;

        var relatedKeys = GetRelatedWriteKeys(requests);
        if (relatedKeys.Count == 0)
            return requests;

        // Requests for the same key stay together, in input order, once grouped.
        var relatedRequests = requests
            .Where(request => relatedKeys.Contains(request.Definition.Key))
            .ToArray();
        var requestGroupsByKey = relatedRequests
            .GroupBy(request => request.Definition.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        // dependentsByReferences maps a reference key to the targets that must wait for it;
        // incomingCounts counts, per target, how many distinct references in the batch it still
        // waits for.
        var dependentsByReferences = requestGroupsByKey.Keys
            .ToDictionary(key => key, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var incomingCounts = requestGroupsByKey.Keys
            .ToDictionary(key => key, _ => 0, StringComparer.OrdinalIgnoreCase);

        foreach (var rule in Rules)
        {
            // Only upper endpoints create ordering edges; lower endpoints make keys related but
            // never delay a write. Example: P0-17's upper side is P0-15, so P0-15 goes before
            // P0-17, even though P0-15's lower side names P0-17. The null check must come before
            // ContainsKey, which throws on a null key. Self-references are skipped, and a false
            // result from HashSet.Add stops a repeated edge from being counted twice.
            var reference = rule.MaximumEndpoint?.ReferenceParameterKey;
            if (string.IsNullOrWhiteSpace(reference) ||
                !requestGroupsByKey.ContainsKey(reference) ||
                !requestGroupsByKey.ContainsKey(rule.TargetKey) ||
                string.Equals(reference, rule.TargetKey, StringComparison.OrdinalIgnoreCase) ||
                !dependentsByReferences[reference].Add(rule.TargetKey))
                continue;

            incomingCounts[rule.TargetKey]++;
        }

        var pending = new HashSet<string>(requestGroupsByKey.Keys, StringComparer.OrdinalIgnoreCase);
        var ordered = new List<ParameterWriteRequest>(relatedRequests.Length);
        // Topological sort: each pass takes one key with no unmet references, choosing the highest
        // Address of its first request and, on a tie, the key that sorts last ignoring case.
        while (pending.Count > 0)
        {
            var readyKey = pending
                .Where(key => incomingCounts[key] == 0)
                .OrderByDescending(key => requestGroupsByKey[key][0].Definition.Address)
                .ThenByDescending(key => key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            // No ready key means every remaining key waits, directly or not, on a cycle, as P4-20
            // and P4-21 do through their maximum-minus-parameter limits. The rest are then emitted
            // in the same address order and the loop stops.
            if (string.IsNullOrWhiteSpace(readyKey))
            {
                ordered.AddRange(
                    pending
                        .OrderByDescending(key => requestGroupsByKey[key][0].Definition.Address)
                        .ThenByDescending(key => key, StringComparer.OrdinalIgnoreCase)
                        .SelectMany(key => requestGroupsByKey[key]));
                break;
            }

            pending.Remove(readyKey);
            ordered.AddRange(requestGroupsByKey[readyKey]);

            // Releases the targets that waited on the key just written; a target becomes ready
            // once its count reaches zero.
            foreach (var dependentKey in dependentsByReferences[readyKey])
                incomingCounts[dependentKey]--;
        }

        // Unrelated requests keep their original relative order after the sorted block.
        ordered.AddRange(requests.Where(request => !relatedKeys.Contains(request.Definition.Key)));
        return ordered;
    }

    /// <summary>
    /// Returns the keys of requests that share a rule with another requested key, through either
    /// endpoint. Both reference and target are added only when both are in the batch; for example,
    /// a batch of P2-18, P2-20 and P0-01 yields {P2-18, P2-20}. An empty batch yields an empty set.
    /// </summary>
    public static IReadOnlySet<string> GetRelatedWriteKeys(
        IReadOnlyCollection<ParameterWriteRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);

        var requestKeys = requests
            .Select(request => request.Definition.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var relatedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rule in Rules)
        {
            foreach (var referenceKey in GetReferenceParameterKeys(rule))
            {
                if (!requestKeys.Contains(referenceKey) || !requestKeys.Contains(rule.TargetKey))
                    continue;

                relatedKeys.Add(referenceKey);
                relatedKeys.Add(rule.TargetKey);
            }
        }

        return relatedKeys;
    }

    /// <summary>
    /// Yields the lower endpoint's reference, then the upper's; a rule with both yields two keys.
    /// </summary>
    private static IEnumerable<string> GetReferenceParameterKeys(DynamicWriteRangeRule rule)
    {
        if (rule.MinimumEndpoint is not null)
            yield return rule.MinimumEndpoint.ReferenceParameterKey;
        if (rule.MaximumEndpoint is not null)
            yield return rule.MaximumEndpoint.ReferenceParameterKey;
    }

    /// <summary>
    /// Computes one side of the range. It returns fallback unchanged when the endpoint is null,
    /// when the catalog has no definition for the referenced key, or when no value for that key can
    /// be found.
    /// </summary>
    private static DynamicWriteRangeSide ResolveEndpoint(
        IParameterCatalog catalog,
        IParameterRuntime runtime,
        ParameterDefinition targetDefinition,
        IReadOnlyDictionary<string, long> requestValues,
        DynamicWriteRangeEndpoint? endpoint,
        DynamicWriteRangeSide fallback)
    {
        if (endpoint is null)
            return fallback;

        if (!catalog.TryGetDefinition(endpoint.ReferenceParameterKey, out _) ||
            !TryGetEffectiveParameterValue(runtime, requestValues, endpoint.ReferenceParameterKey, out var referenceValue))
        {
            return fallback;
        }

        // Subtracts the reference value from the target's static maximum, or from the fallback's
        // value when that maximum is missing; with neither, the side stays static. Example: a
        // static maximum of 1000 and P4-21 = 300 give P4-20 a maximum of 700, shown as the rule's
        // expression text followed by "(300)".
        if (endpoint.Kind == DynamicWriteRangeEndpointKind.MaximumMinusParameter)
        {
            var maximum = targetDefinition.MaximumValue ?? fallback.Value;
            if (!maximum.HasValue)
                return fallback;

            return new DynamicWriteRangeSide(
                maximum.Value - referenceValue,
                $"{endpoint.ExpressionText}({referenceValue})");
        }

        // A plain parameter endpoint uses the reference value as the bound itself, replacing
        // rather than narrowing the static limit.
        return new DynamicWriteRangeSide(
            referenceValue,
            $"{endpoint.ReferenceParameterKey}({referenceValue})");
    }

    /// <summary>
    /// Looks in the batch's requested values first, then the runtime's pending value, then its
    /// actual value; the first hit wins. The requestValues lookup uses that dictionary's own key
    /// comparer.
    /// </summary>
    private static bool TryGetEffectiveParameterValue(
        IParameterRuntime runtime,
        IReadOnlyDictionary<string, long> requestValues,
        string parameterKey,
        out long value)
    {
        if (requestValues.TryGetValue(parameterKey, out value))
            return true;
        if (runtime.TryGetPendingValue(parameterKey, out value))
            return true;
        return runtime.TryGetActualValue(parameterKey, out value);
    }

    /// <summary>
    /// Invariant culture keeps the text free of locale-specific digits or signs; null becomes an
    /// empty string, matching a side with no static limit.
    /// </summary>
    private static string FormatStaticText(long? value)
    {
        return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
