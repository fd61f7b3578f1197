/*
 * Edits a device display name that starts as the current name. Confirm validates it and either
 * sets StatusMessage to the first failing rule or raises CloseRequested with true. Cancel raises
 * CloseRequested with false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.RenameDevice;

/// <summary>
/// 重命名设备弹窗 ViewModel。
/// </summary>
public sealed partial class RenameDeviceDialogViewModel : BaseViewModel
{
    private readonly IReadOnlyCollection<string> _existingNames;

    [ObservableProperty]
    private string _newDisplayName = string.Empty;

    public RenameDeviceDialogViewModel(string currentDisplayName, IReadOnlyCollection<string> existingNames)
    {
        CurrentDisplayName = currentDisplayName;
        NewDisplayName = currentDisplayName;
        _existingNames = existingNames;
    }

    public event EventHandler<bool>? CloseRequested;

    public string CurrentDisplayName { get; }

    public string CurrentDeviceDisplayText => Localization.UiLanguageService.Instance.Translate("当前设备：") + CurrentDisplayName;

    /// <summary>
    /// The label is built with Translate each time it is read, so a language switch only needs a
    /// change notification.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        OnPropertyChanged(nameof(CurrentDeviceDisplayText));
    }

    [RelayCommand]
    private void Confirm()
    {
        var validationMessage = ValidateNewDisplayName();
        if (!string.IsNullOrWhiteSpace(validationMessage))
        {
            StatusMessage = validationMessage;
            return;
        }

        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, false);
    }

    /// <summary>
    /// The checks run in order and the first failure wins. Whitespace is checked before other
    /// characters so spaces get their own message. char.IsLetterOrDigit accepts CJK ideographs as
    /// letters.
    /// </summary>
    private string? ValidateNewDisplayName()
    {
        if (string.IsNullOrWhiteSpace(NewDisplayName))
        {
            return "设备名称不能为空。";
        }

        if (NewDisplayName.Any(char.IsWhiteSpace))
        {
            return "设备名称不能包含空格。";
        }

        if (NewDisplayName.Any(character => !(char.IsLetterOrDigit(character) || character == '_' || character == '-')))
        {
            return "设备名称只允许中文、字母、数字、下划线和连字符，不能包含其它符号。";
        }

        // The comparison ignores case. Keeping the current name, even with a case change such as
        // "Pump1" to "PUMP1", passes even when existingNames contains it.
        var hasDuplicate = _existingNames.Any(name => string.Equals(name, NewDisplayName, StringComparison.OrdinalIgnoreCase));
        if (hasDuplicate && !string.Equals(CurrentDisplayName, NewDisplayName, StringComparison.OrdinalIgnoreCase))
        {
            return "工程中已存在同名设备，请使用其它名称。";
        }

        return null;
    }
}
