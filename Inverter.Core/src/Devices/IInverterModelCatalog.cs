/*
 * Declares a model catalog with Try-pattern lookups by code triple or by model name, plus
 * resolution of a DeviceIdentity from a catalog id.
 */
namespace Inverter.Core.Devices;

public interface IInverterModelCatalog
{
    bool TryFindByCodes(
        ushort modelCode,
        ushort powerSection,
        ushort productCode,
        out InverterModelDefinition definition);

    DeviceIdentity ResolveFromCatalogId(string catalogId);
    bool TryFindByModelName(string modelName, out InverterModelDefinition definition);
}
