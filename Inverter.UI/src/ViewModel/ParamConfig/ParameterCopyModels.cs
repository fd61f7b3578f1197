using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// One function code of the copy source with the value the source holds for it.
/// </summary>
public sealed partial class ParameterCopyParameterItemViewModel : BaseViewModel
{
    [ObservableProperty]
    private bool _isChecked = true;

    public ParameterCopyParameterItemViewModel(ParameterDefinition definition, long? value)
    {
        Key = definition.Key;
        Name = ParameterLocalizationService.Instance.GetDisplayName(definition);
        Value = value;
        // A value the source never reported is shown as unread and is not copied.
        ValueText = value.HasValue
            ? ParameterLocalizationService.Instance.GetDisplayValue(definition, value.Value)
            : UiLanguageService.Instance.Translate("Ui.ParameterCopy.NotRead|未读取");
    }

    public string Key { get; }

    public string Name { get; }

    public long? Value { get; }

    public string ValueText { get; }
}

/// <summary>
/// A device of the project that may receive the copied values.
/// </summary>
public sealed partial class ParameterCopyTargetItemViewModel : BaseViewModel
{
    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private string _statusText;

    public ParameterCopyTargetItemViewModel(IDeviceSession session)
    {
        Session = session;
        DisplayName = session.DisplayName;
        DeviceText = session.DeviceIdentity.DisplayText;
        _statusText = UiLanguageService.Instance.Translate("Ui.ParameterCopy.NotStarted|未开始");
    }

    public IDeviceSession Session { get; }

    public string DisplayName { get; }

    public string DeviceText { get; }

    /// <summary>
    /// Online devices are written; offline devices get the values in their stored copy.
    /// </summary>
    public string ConnectionText => UiLanguageService.Instance.Translate(Session.IsOnline ? "Ui.Common.Online|在线" : "Ui.Common.Offline|离线");
}
