/*
 * Holds the display state of a parameter-read progress dialog and turns incoming progress reports
 * into localized text. The constructor seeds placeholder text with zero counts, and each
 * UpdateProgress call then overwrites every bound field from one ParameterReadProgressInfo. A
 * blank device name or message is replaced by a translated default. LocalizeRuntimeText tries the
 * translation service first. Only in English mode, and only when the service returns the text
 * unchanged, does it match known Chinese message templates and rebuild them in English around
 * their variable part, using TryTranslateWrapped to cut that part out.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Sessions;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.Dialogs;

public sealed partial class ParameterReadProgressDialogViewModel : BaseViewModel
{
    public ParameterReadProgressDialogViewModel(string title, ParameterReadProgressDialogStyle style)
    {
        // The title goes through the same runtime localization as progress messages, so a blank
        // title becomes an empty string.
        Title = LocalizeRuntimeText(title);
        Style = style;
        DeviceName = Localization.UiLanguageService.Instance.Translate("正在准备");
        Message = Localization.UiLanguageService.Instance.Translate("正在准备读取参数...");
        ProgressText = "0 / 0";
        PercentageText = "0%";
    }

    public ParameterReadProgressDialogStyle Style { get; }
    [ObservableProperty] private string _title;
    [ObservableProperty] private string _deviceName;
    [ObservableProperty] private string _message;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressText;
    [ObservableProperty] private string _percentageText;
    [ObservableProperty] private string _currentParameterKey = string.Empty;
    [ObservableProperty] private string _currentGroup = string.Empty;

    public void UpdateProgress(ParameterReadProgressInfo progress)
    {
        // A non-blank device name is shown exactly as reported; only messages pass through runtime
        // localization.
        DeviceName = string.IsNullOrWhiteSpace(progress.DeviceName)
            ? Localization.UiLanguageService.Instance.Translate("正在读取参数")
            : progress.DeviceName;
        Message = string.IsNullOrWhiteSpace(progress.Message)
            ? Localization.UiLanguageService.Instance.Translate("正在读取参数...")
            : LocalizeRuntimeText(progress.Message);
        CurrentParameterKey = progress.CurrentParameterKey;
        CurrentGroup = progress.CurrentGroup;
        ProgressValue = progress.Percentage;
        // For example, Current 3 and Total 12 give "3 / 12".
        ProgressText = $"{progress.Current} / {progress.Total}";
        // The "0" format rounds to a whole number, so a percentage of 42.6 shows as "43%".
        PercentageText = $"{progress.Percentage:0}%";
    }

    private static string LocalizeRuntimeText(string sourceText)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
        {
            return string.Empty;
        }

        var normalized = sourceText.Trim();
        var language = Localization.UiLanguageService.Instance;
        var translated = language.TranslateWithoutTracking(normalized);
        // Any text the service changed is returned as is; outside English mode, untranslated text
        // is also returned unchanged and no template matching runs.
        if (!language.IsEnglish || !string.Equals(translated, normalized, StringComparison.Ordinal))
        {
            return translated;
        }

        if (TryTranslateWrapped(normalized, "正在读取 ", " 的全部参数", "Reading all parameters from {0}", out translated))
        {
            return translated;
        }

        if (TryTranslateWrapped(normalized, "正在读取 ", " 的参数", "Reading parameters from {0}", out translated))
        {
            return translated;
        }

        if (TryTranslateWrapped(normalized, "正在刷新 ", " 的全部参数", "Refreshing all parameters for {0}", out translated))
        {
            return translated;
        }

        if (TryTranslateWrapped(normalized, "正在刷新 ", " 的参数", "Refreshing parameters for {0}", out translated))
        {
            return translated;
        }

        // An empty suffix means only the prefix must match, and everything after it becomes the
        // inserted value.
        if (TryTranslateWrapped(normalized, "正在读取功能码: ", string.Empty, "Reading function codes: {0}", out translated))
        {
            return translated;
        }

        if (TryTranslateWrapped(normalized, "参数组 ", " 当前没有可读取参数。", "Parameter group {0} has no readable parameters.", out translated))
        {
            return translated;
        }

        if (TryTranslateWrapped(normalized, "正在读取 ", " 组参数...", "Reading parameter group {0}...", out translated))
        {
            return translated;
        }

        // The section name is the text between the leading marker and the first occurrence of the
        // middle marker; everything after that marker is kept untranslated as the detail.
        if (normalized.StartsWith("已完成 ", StringComparison.Ordinal) &&
            normalized.Contains(" 组参数读取：", StringComparison.Ordinal))
        {
            var prefixIndex = normalized.IndexOf(" 组参数读取：", StringComparison.Ordinal);
            var sectionName = normalized.Substring("已完成 ".Length, prefixIndex - "已完成 ".Length);
            var detail = normalized[(prefixIndex + " 组参数读取：".Length)..];
            return $"Completed reading parameter group {sectionName}: {detail}";
        }

        // These prefix-only fallbacks come after the specific templates that share the same
        // prefix, so the full templates win; only the leading word is swapped.
        if (normalized.StartsWith("正在读取 ", StringComparison.Ordinal))
        {
            return "Reading " + normalized["正在读取 ".Length..];
        }

        if (normalized.StartsWith("已读取 ", StringComparison.Ordinal))
        {
            return "Read " + normalized["已读取 ".Length..];
        }

        // Unmatched text comes back trimmed but otherwise unchanged.
        return normalized;
    }

    /// <summary>
    /// Uses ordinal matching. On failure the output is the source text and the result is false.
    /// </summary>
    private static bool TryTranslateWrapped(string sourceText, string prefix, string suffix, string format, out string translatedText)
    {
        if (!sourceText.StartsWith(prefix, StringComparison.Ordinal) ||
            (!string.IsNullOrEmpty(suffix) && !sourceText.EndsWith(suffix, StringComparison.Ordinal)))
        {
            translatedText = sourceText;
            return false;
        }

        // For prefix "ab", suffix "cd" and source "abXYcd", innerLength is 6 - 2 - 2 = 2 and the
        // inner text is "XY"; a source that is only prefix plus suffix gives 0 and is rejected.
        var innerLength = sourceText.Length - prefix.Length - suffix.Length;
        if (innerLength <= 0)
        {
            translatedText = sourceText;
            return false;
        }

        var inner = sourceText.Substring(prefix.Length, innerLength);
        translatedText = string.Format(format, inner);
        return true;
    }
}
