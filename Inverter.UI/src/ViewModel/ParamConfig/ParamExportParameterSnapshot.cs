/*
 * Immutable inputs: a group holds its parameters, and each carries display values, a flag for
 * differing from its default, and its initial selection.
 */
namespace Inverter.UI.ViewModel.ParamConfig;

public sealed record ParamExportParameterSnapshot(
    string Key,
    string Group,
    string Name,
    string CurrentValue,
    string DefaultValue,
    bool IsDifferent,
    bool IsChecked);

public sealed record ParamExportGroupSnapshot(
    string Group,
    string DisplayName,
    IReadOnlyList<ParamExportParameterSnapshot> Parameters);
