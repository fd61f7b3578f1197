/*
 * Lists fixed motor parameter scopes, each with a header, a group code and an ordered set of keys.
 * Callers resolve a scope from its header text, then use GetDefinitions or HasAnyDefinition to
 * match its keys against a parameter catalog.
 */
using Inverter.Core.Parameters;

namespace Inverter.UI.Services.ParamConfig;

public static class MotorParameterGroupScopeCatalog
{
    private static readonly IReadOnlyList<Scope> Scopes =
    [
        new(
            "P1组 电机基本参数组1",
            "P1",
            ["P1-00", "P1-01", "P1-02", "P1-03", "P1-04", "P1-05", "P1-06", "P1-07", "P1-08", "P1-09", "P1-10", "P1-15", "P1-16", "P1-17", "P1-19"]),
        new(
            "P7组 电机保护参数组",
            "P7",
            ["P7-33", "P7-34", "P7-35", "P7-36", "P7-37", "P7-38"]),
        new(
            "A2组 电机基本参数组2",
            "A2",
            ["A2-00", "A2-01", "A2-02", "A2-03", "A2-04", "A2-05", "A2-06", "A2-07", "A2-08", "A2-09", "A2-10", "A2-15", "A2-16", "A2-17", "A2-19"])
    ];

    public static IReadOnlyList<Scope> GetScopes()
    {
        return Scopes;
    }

    public static bool TryResolveScope(string? argument, out Scope? scope)
    {
        scope = null;
        if (string.IsNullOrWhiteSpace(argument))
        {
            return false;
        }

        // The search accepts a header or a group match, but only a header match succeeds. Passing
        // a group code such as "P1" finds a scope yet still returns false, with scope left null.
        Scope? matchedScope = Scopes.FirstOrDefault(item =>
            string.Equals(item.Header, argument, StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Group, argument, StringComparison.OrdinalIgnoreCase));
        if (matchedScope == null || !string.Equals(matchedScope.Header, argument, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        scope = matchedScope;
        return true;
    }

    public static IReadOnlyList<ParameterDefinition> GetDefinitions(IParameterCatalog catalog, Scope scope)
    {
        // Keeps the scope's key order and skips keys the catalog lacks, so the list can be shorter
        // than Keys or empty.
        var definitions = new List<ParameterDefinition>();
        foreach (string key in scope.Keys)
        {
            if (catalog.TryGetDefinition(key, out ParameterDefinition? definition) && definition != null)
            {
                definitions.Add(definition);
            }
        }

        return definitions;
    }

    public static bool HasAnyDefinition(IParameterCatalog catalog, Scope scope)
    {
        return scope.Keys.Any(key => catalog.TryGetDefinition(key, out _));
    }

    public sealed record Scope(string Header, string Group, IReadOnlyList<string> Keys);
}
