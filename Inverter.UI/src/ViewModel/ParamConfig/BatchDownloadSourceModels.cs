/*
 * Two immutable records for batch download: a selectable source option and one parameter's
 * captured values, difference flag and selection state.
 */
namespace Inverter.UI.ViewModel.ParamConfig;

public sealed record BatchDownloadSourceOption(BatchDownloadSourceKind Kind, string DisplayName, string? SessionId = null);

public sealed record BatchDownloadParameterSnapshot(
    string Key,
    string Group,
    string Name,
    string CurrentValue,
    string? DefaultValue,
    long? NumericValue,
    bool IsDifferent,
    bool CanSelect,
    bool IsChecked);
