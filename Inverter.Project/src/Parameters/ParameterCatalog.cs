/*
 * Indexes parameter definitions by key and by group, with every key and group name compared
 * case-insensitively. The base definitions are merged with optional manufacturer definitions, and
 * the first definition seen for each key is kept. Groups are ordered by their lowest address, so a
 * group at address 5 comes before one at address 10. The group lookups cover either the base
 * definitions alone or the merged set. The records describe write ranges whose ends come from
 * other parameters' keys.
 */
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

internal sealed record DynamicWriteRangeRule(
    string TargetKey,
    DynamicWriteRangeEndpoint MinimumEndpoint,
    DynamicWriteRangeEndpoint MaximumEndpoint,
    bool MinimumOnlyWhenStaticMissing = false,
    bool MaximumOnlyWhenStaticMissing = false);

internal sealed record DynamicWriteRangeEndpoint(
    string ReferenceParameterKey,
    DynamicWriteRangeEndpointKind Kind,
    string ExpressionText)
{
    /// <summary>
    /// The reference key also serves as the endpoint's expression text.
    /// </summary>
    public static DynamicWriteRangeEndpoint Parameter(string referenceParameterKey)
    {
        return new DynamicWriteRangeEndpoint(
            referenceParameterKey,
            DynamicWriteRangeEndpointKind.Parameter,
            referenceParameterKey);
    }

    public static DynamicWriteRangeEndpoint MaximumMinusParameter(
        string referenceParameterKey,
        string expressionText)
    {
        return new DynamicWriteRangeEndpoint(
            referenceParameterKey,
            DynamicWriteRangeEndpointKind.MaximumMinusParameter,
            expressionText);
    }
}

internal sealed record DynamicWriteRange(
    DynamicWriteRangeSide Minimum,
    DynamicWriteRangeSide Maximum);

internal sealed record DynamicWriteRangeSide(long? Value, string Text);

public sealed class ParameterCatalog : IParameterCatalog
{
    private readonly Dictionary<string, ParameterDefinition> _definitions;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<ParameterDefinition>> _definitionsByGroup;
    private readonly IReadOnlyDictionary<string, IReadOnlyList<ParameterDefinition>> _allDefinitionsByGroup;

    public ParameterCatalog(
        string catalogId,
        IEnumerable<ParameterDefinition> definitions,
        IEnumerable<ParameterDefinition>? manufacturerDefinitions = null)
    {
        CatalogId = catalogId;
        Definitions = definitions.ToArray();
        // Base definitions come before manufacturer ones in the concatenation, so a manufacturer
        // entry whose key matches a base key in any casing is dropped. This de-duplication also
        // stops the ToDictionary call at the end of the constructor from throwing on repeated
        // keys.
        AllDefinitions = Definitions
            .Concat(manufacturerDefinitions ?? Array.Empty<ParameterDefinition>())
            .GroupBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        // Only base definitions form Groups, so groups that exist only among manufacturer
        // definitions are never listed. When two groups share the same lowest address, they are
        // ordered by name.
        var groups = Definitions
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Min(definition => definition.Address))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Groups = groups.Select(group => group.Key).ToArray();
        // Each group's key is spelled as it is in the first definition of that group.
        _definitionsByGroup = groups.ToDictionary(
            group => group.Key,
            group => (IReadOnlyList<ParameterDefinition>)group
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            StringComparer.OrdinalIgnoreCase);
        // These groups include manufacturer-only ones, and the dictionary itself keeps no order.
        _allDefinitionsByGroup = AllDefinitions
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<ParameterDefinition>)group
                    .OrderBy(definition => definition.Address)
                    .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);
        _definitions = AllDefinitions.ToDictionary(definition => definition.Key, StringComparer.OrdinalIgnoreCase);
    }

    public string CatalogId { get; }
    public IReadOnlyList<ParameterDefinition> Definitions { get; }
    public IReadOnlyList<ParameterDefinition> AllDefinitions { get; }
    public IReadOnlyCollection<string> Groups { get; }

    /// <summary>
    /// An unknown group yields an empty array rather than throwing.
    /// </summary>
    public IReadOnlyList<ParameterDefinition> GetDefinitionsForGroup(string group) =>
        _definitionsByGroup.TryGetValue(group, out var definitions)
            ? definitions
            : Array.Empty<ParameterDefinition>();

    public IReadOnlyList<ParameterDefinition> GetAllDefinitionsForGroup(string group) =>
        _allDefinitionsByGroup.TryGetValue(group, out var definitions)
            ? definitions
            : Array.Empty<ParameterDefinition>();

    /// <summary>
    /// On a miss, definition holds null even though its type is non-nullable.
    /// </summary>
    public bool TryGetDefinition(string key, out ParameterDefinition definition) =>
        _definitions.TryGetValue(key, out definition!);
}
