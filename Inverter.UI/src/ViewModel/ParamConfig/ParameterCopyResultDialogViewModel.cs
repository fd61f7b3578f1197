using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// The outcome of one parameter copy to one target device, one row per copied function code.
/// </summary>
public sealed class ParameterCopyResultDialogViewModel : BaseViewModel
{
    public ParameterCopyResultDialogViewModel(
        string targetDeviceName,
        IReadOnlyList<ParameterCopyResultParameterItemViewModel> parameters,
        string summaryText)
    {
        TargetDeviceName = targetDeviceName;
        Parameters = parameters;
        SummaryText = summaryText;
    }

    public string TargetDeviceName { get; }

    public IReadOnlyList<ParameterCopyResultParameterItemViewModel> Parameters { get; }

    public string SummaryText { get; }

    /// <summary>
    /// The rows the result dialog exports.
    /// </summary>
    public IReadOnlyList<ParameterCopyResultParameterItemViewModel> GetParameters()
    {
        return Parameters;
    }
}

/// <summary>
/// One copied function code and what became of it on the target.
/// </summary>
public sealed class ParameterCopyResultParameterItemViewModel : BaseViewModel
{
    public ParameterCopyResultParameterItemViewModel(string key, string name, string resultText, bool success)
    {
        Key = key;
        Name = name;
        ResultText = resultText;
        Success = success;
    }

    public string Key { get; }

    public string Name { get; }

    public string ResultText { get; }

    public bool Success { get; }
}
