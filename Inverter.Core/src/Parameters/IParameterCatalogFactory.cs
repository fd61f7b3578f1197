/*
 * Declares a factory that builds either the default catalog or one chosen from the descriptors it
 * lists.
 */
namespace Inverter.Core.Parameters;

public interface IParameterCatalogFactory
{
    IParameterCatalog CreateDefaultCatalog();

    IReadOnlyList<ParameterCatalogDescriptor> GetAvailableCatalogs();

    IParameterCatalog CreateCatalog(ParameterCatalogDescriptor descriptor);
}
