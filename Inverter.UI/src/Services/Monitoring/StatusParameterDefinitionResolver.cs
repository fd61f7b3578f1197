using Inverter.Core.Parameters;

namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// Picks the monitor (status) parameters of a catalog: the groups that
/// <see cref="ParameterGroupPolicy.IsStatusGroup"/> marks, in the catalog's group order, each group
/// in its address order.
/// </summary>
public static class StatusParameterDefinitionResolver
{
    public static IReadOnlyList<ParameterDefinition> GetDefinitions(IParameterCatalog catalog)
    {
        return catalog.Groups
            .Where(ParameterGroupPolicy.IsStatusGroup)
            .SelectMany(catalog.GetDefinitionsForGroup)
            .ToArray();
    }
}
