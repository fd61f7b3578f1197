/*
 * Observable view-model base that keeps status text both raw and translated, and re-translates it
 * when the shared language service raises LanguageChanged. The constructor subscribes to that
 * singleton, so Dispose must run to unsubscribe.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Localization;

namespace Inverter.UI.Base;

/// <summary>
/// Base ViewModel for self-owned UI ViewModels.
/// </summary>
public partial class BaseViewModel : ObservableObject
{
    private string _statusMessage = string.Empty;
    private string _statusMessageSource = string.Empty;

    public BaseViewModel()
    {
        UiLanguageService.Instance.LanguageChanged += UiLanguageService_LanguageChanged;
    }

    [ObservableProperty]
    private bool _isBusy;
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // Null is stored as empty; keeping the source lets a later language change translate
            // it again.
            _statusMessageSource = value ?? string.Empty;
            SetProperty(ref _statusMessage, UiLanguageService.Instance.Translate(_statusMessageSource));
        }
    }

    protected virtual void OnLanguageChangedInternal()
    {
    }

    private void UiLanguageService_LanguageChanged(object? sender, EventArgs e)
    {
        // The name is passed explicitly because SetProperty would otherwise report this handler's
        // name as the changed property.
        SetProperty(ref _statusMessage, UiLanguageService.Instance.Translate(_statusMessageSource), nameof(StatusMessage));
        OnLanguageChangedInternal();
    }

    public virtual void Dispose()
    {
        UiLanguageService.Instance.LanguageChanged -= UiLanguageService_LanguageChanged;
    }
}
