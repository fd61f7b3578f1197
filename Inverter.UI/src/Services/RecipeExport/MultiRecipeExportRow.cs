/*
 * Holds one exported recipe row, and ToCells returns its seven fields as strings in declaration
 * order, from StationOrIp to Remark, one per column.
 */
namespace Inverter.UI.Services.RecipeExport;

internal sealed record MultiRecipeExportRow(
    string StationOrIp,
    string DeviceName,
    string DriveModel,
    string ParameterKey,
    string ParameterName,
    string ParameterValue,
    string Remark)
{
    public IReadOnlyList<string> ToCells()
    {
        return
        [
            StationOrIp,
            DeviceName,
            DriveModel,
            ParameterKey,
            ParameterName,
            ParameterValue,
            Remark
        ];
    }
}
