/*
 * Identifies a parameter catalog by series, optional power segment and firmware. For example,
 * series "X" with segment "7" gives the ModelKey "X-7", shown as "X-7 / firmware".
 */
namespace Inverter.Core.Parameters;

public sealed record ParameterCatalogDescriptor(
    string Series,
    string? PowerSegment,
    string FirmwareVersion,
    string? CatalogId,
    string? LibraryFilePath)
{
    public string ModelKey =>
        string.IsNullOrWhiteSpace(PowerSegment)
            ? Series
            : $"{Series}-{PowerSegment}";

    public string DisplayName =>
        $"{ModelKey} / {FirmwareVersion}";
}
