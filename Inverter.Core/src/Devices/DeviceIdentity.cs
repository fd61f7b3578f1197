/*
 * Identifies a device by series, model, firmware and catalog id, with optional numeric codes and a
 * display string.
 */
namespace Inverter.Core.Devices;

public sealed record DeviceIdentity(
    string Series,
    string ModelName,
    string FirmwareVersion,
    string CatalogId,
    int? ProductCode = null,
    int? ModelCode = null,
    int? PowerSection = null)
{
    /// <summary>
    /// Firmware that is null or whitespace is left out, so the text is just the model name rather
    /// than "Model / ".
    /// </summary>
    public string DisplayText
        => string.IsNullOrWhiteSpace(FirmwareVersion)
            ? ModelName
            : $"{ModelName} / {FirmwareVersion}";
}
