/*
 * Holds the bindable title, device name and status message of a tuning progress dialog. The title
 * and the initial message are translated once at construction, while the device name is shown
 * unchanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.Dialogs;

public sealed partial class TuningProgressDialogViewModel : BaseViewModel
{
    public TuningProgressDialogViewModel(string title, string deviceName)
    {
        Title = Localization.UiLanguageService.Instance.Translate(title);
        DeviceName = deviceName;
        Message = Localization.UiLanguageService.Instance.Translate("正在准备调谐...");
    }

    [ObservableProperty]
    private string _title;

    [ObservableProperty]
    private string _deviceName;

    [ObservableProperty]
    private string _message;
}
