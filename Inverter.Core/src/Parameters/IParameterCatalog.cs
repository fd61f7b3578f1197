/*
 * Declares a parameter catalog with an id, group names, and two definition lists, Definitions and
 * AllDefinitions, each with a matching per-group lookup. It also offers a Try-pattern lookup by
 * key.
 */
namespace Inverter.Core.Parameters;

public interface IParameterCatalog
{
    string CatalogId { get; }

    IReadOnlyList<ParameterDefinition> Definitions { get; }

    IReadOnlyList<ParameterDefinition> AllDefinitions { get; }

    IReadOnlyCollection<string> Groups { get; }

    IReadOnlyList<ParameterDefinition> GetDefinitionsForGroup(string group);

    IReadOnlyList<ParameterDefinition> GetAllDefinitionsForGroup(string group);

    bool TryGetDefinition(string key, out ParameterDefinition definition);
}
