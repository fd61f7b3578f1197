/*
 * Shows the per-parameter results of a multi-device recipe download, with summary counts and three
 * hide filters. The constructor copies the input into an array, fills the bound Results collection
 * with every item, and computes the counts once from that full set, so the filters never change
 * the counts. Setting any hide flag calls RefreshResults, which rebuilds Results in place from the
 * copied array. Each result record turns its stored reason text into a localized message: regexes
 * recognise known sentence shapes, and the captured values are placed into translated templates.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.RecipeExport;

/// <summary>
/// 多机配方下载结果弹窗 ViewModel。
/// </summary>
public sealed partial class MultiRecipeDownloadResultDialogViewModel : BaseViewModel
{
    /// <summary>
    /// The copied array is the source for every filter pass, so items hidden by a flag reappear
    /// when that flag is cleared.
    /// </summary>
    private readonly IReadOnlyList<MultiRecipeDownloadParameterResult> _allResults;

    /// <summary>
    /// When true, NotWritable results are hidden. The generated setter then calls
    /// OnHideNotWritableChanged.
    /// </summary>
    [ObservableProperty]
    private bool _hideNotWritable;

    /// <summary>
    /// When true, results of kind Unchanged are hidden.
    /// </summary>
    [ObservableProperty]
    private bool _hideUnwritten;

    /// <summary>
    /// When true, results of kind Written are hidden.
    /// </summary>
    [ObservableProperty]
    private bool _hideImportedSuccess;

    public MultiRecipeDownloadResultDialogViewModel(IEnumerable<MultiRecipeDownloadParameterResult> results, bool isFunctionCodeImportResult = false)
    {
        // ToArray enumerates the input once, so a lazy query passed in is not run again by the
        // Count calls or by each filter refresh.
        _allResults = results.ToArray();
        IsFunctionCodeImportResult = isFunctionCodeImportResult;
        Results = new ObservableCollection<MultiRecipeDownloadParameterResult>(_allResults);
        TotalCount = _allResults.Count;
        SuccessCount = _allResults.Count(item => item.IsSuccess);
        NotWritableCount = _allResults.Count(item => item.IsNotWritable);
        // Example: 3 Written, 2 Unchanged, 1 NotWritable and 1 Failed give TotalCount 7,
        // SuccessCount 5, NotWritableCount 1 and FailedCount 1. A kind outside these four would
        // count only toward TotalCount.
        FailedCount = _allResults.Count(item => item.IsFailed);
    }

    /// <summary>
    /// The same instance lives for the whole dialog and is changed in place rather than replaced,
    /// so this getter-only property needs no change notification.
    /// </summary>
    public ObservableCollection<MultiRecipeDownloadParameterResult> Results { get; }

    public int TotalCount { get; }

    public int SuccessCount { get; }

    public int NotWritableCount { get; }

    public int FailedCount { get; }

    public bool IsFunctionCodeImportResult { get; }

    private void RefreshResults()
    {
        // The three conditions are ANDed, so a result stays unless an enabled flag matches its
        // kind. For example, with HideUnwritten and HideImportedSuccess on, only NotWritable,
        // Failed and any other kinds remain. The query is lazy and reads _allResults, not Results,
        // so the Clear below does not empty it.
        var filteredResults = _allResults.Where(result =>
            (!HideNotWritable || !result.IsNotWritable) &&
            (!HideUnwritten || result.Kind != MultiRecipeDownloadParameterResultKind.Unchanged) &&
            (!HideImportedSuccess || result.Kind != MultiRecipeDownloadParameterResultKind.Written));
        // Clearing and re-adding keeps the same collection instance the view is bound to.
        Results.Clear();
        foreach (var result in filteredResults)
        {
            Results.Add(result);
        }
    }

    /// <summary>
    /// This is a generated hook that runs after the property changes. All three hooks ignore the
    /// value and reapply every filter together.
    /// </summary>
    partial void OnHideNotWritableChanged(bool value)
    {
        RefreshResults();
    }

    partial void OnHideUnwrittenChanged(bool value)
    {
        RefreshResults();
    }

    partial void OnHideImportedSuccessChanged(bool value)
    {
        RefreshResults();
    }
}

/// <summary>
/// 多机配方下载单个参数结果。
/// </summary>
public sealed record MultiRecipeDownloadParameterResult(
    string DeviceName,
    string Key,
    string Name,
    string ValueText,
    string StatusText,
    string ReasonText,
    MultiRecipeDownloadParameterResultKind Kind)
{
    /// <summary>
    /// StatusText is stored untranslated and translated on each read, so the current UI language
    /// applies.
    /// </summary>
    public string DisplayStatusText => Localization.UiLanguageService.Instance.Translate(StatusText);

    public string DisplayReasonText => TranslateReasonText(ReasonText);

    /// <summary>
    /// Tries the shapes in a fixed order and returns on the first match. The translation key is
    /// always the fixed sentence, and only the captured values vary. Text that matches none of the
    /// shapes goes to TranslateCommunicationError.
    /// </summary>
    private static string TranslateReasonText(string reasonText)
    {
        var writeUnconfirmedMatch = WriteUnconfirmedPattern.Match(reasonText);
        if (writeUnconfirmedMatch.Success)
        {
            // The captured communication text is translated again. An embedded OSC error therefore
            // gets its own prefix and detail translated.
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("写入未确认，读回值 {0} 与下发值 {1} 不一致，已按驱动器实际值刷新界面。通讯异常: {2}"),
                writeUnconfirmedMatch.Groups["actual"].Value,
                writeUnconfirmedMatch.Groups["expected"].Value,
                TranslateCommunicationError(writeUnconfirmedMatch.Groups["communication"].Value));
        }

        var readbackNotReturnedMatch = ReadbackNotReturnedPattern.Match(reasonText);
        if (readbackNotReturnedMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("写入状态未知，未读回参数值，请刷新参数确认。通讯异常: {0}"),
                TranslateCommunicationError(readbackNotReturnedMatch.Groups["communication"].Value));
        }

        var readbackConfirmationFailedMatch = ReadbackConfirmationFailedPattern.Match(reasonText);
        if (readbackConfirmationFailedMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("写入状态未知，读回确认失败，请刷新参数确认。通讯异常: {0}; 读回异常: {1}"),
                TranslateCommunicationError(readbackConfirmationFailedMatch.Groups["communication"].Value),
                TranslateCommunicationError(readbackConfirmationFailedMatch.Groups["readback"].Value));
        }

        // This case uses a prefix/suffix check instead of a regex. The range cuts both fixed parts
        // off, so "写入后回读值为 12，与导入值不一致。" yields "12".
        if (reasonText.StartsWith("写入后回读值为 ", StringComparison.Ordinal) && reasonText.EndsWith("，与导入值不一致。", StringComparison.Ordinal))
        {
            var actualValue = reasonText["写入后回读值为 ".Length..^"，与导入值不一致。".Length];
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("写入后回读值为 {0}，与导入值不一致。"),
                actualValue);
        }

        var missingFunctionCodeMatch = MissingFunctionCodePattern.Match(reasonText);
        if (missingFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("当前设备缺少功能码 {0}。"),
                missingFunctionCodeMatch.Groups["key"].Value);
        }

        var statusFunctionCodeMatch = StatusFunctionCodePattern.Match(reasonText);
        if (statusFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("功能码 {0} 为监控参数。"),
                statusFunctionCodeMatch.Groups["key"].Value);
        }

        var commandFunctionCodeMatch = CommandFunctionCodePattern.Match(reasonText);
        if (commandFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("功能码 {0} 为初始化命令参数。"),
                commandFunctionCodeMatch.Groups["key"].Value);
        }

        var readOnlyFunctionCodeMatch = ReadOnlyFunctionCodePattern.Match(reasonText);
        if (readOnlyFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("功能码 {0} 为只读参数。"),
                readOnlyFunctionCodeMatch.Groups["key"].Value);
        }

        var invalidValueFunctionCodeMatch = InvalidValueFunctionCodePattern.Match(reasonText);
        if (invalidValueFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("功能码 {0} 的参数值无法解析。"),
                invalidValueFunctionCodeMatch.Groups["key"].Value);
        }

        // The key group is greedy. If the phrase " 小于最小值 " occurs twice, the split happens at the
        // last occurrence.
        var belowMinimumFunctionCodeMatch = BelowMinimumFunctionCodePattern.Match(reasonText);
        if (belowMinimumFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("功能码 {0} 小于最小值 {1}。"),
                belowMinimumFunctionCodeMatch.Groups["key"].Value,
                belowMinimumFunctionCodeMatch.Groups["value"].Value);
        }

        var aboveMaximumFunctionCodeMatch = AboveMaximumFunctionCodePattern.Match(reasonText);
        if (aboveMaximumFunctionCodeMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("功能码 {0} 大于最大值 {1}。"),
                aboveMaximumFunctionCodeMatch.Groups["key"].Value,
                aboveMaximumFunctionCodeMatch.Groups["value"].Value);
        }

        // Any unrecognised reason, including a plain communication message, ends here.
        return TranslateCommunicationError(reasonText);
    }

    /// <summary>
    /// For the OSC error shape, the two hex digits are uppercased (for example "0x1f" becomes
    /// "0x1F"), and the detail after the full-width colon is translated on its own. Any other text
    /// goes straight to TranslateProtocolDetail.
    /// </summary>
    private static string TranslateCommunicationError(string message)
    {
        var oscMatch = OscCommunicationErrorPattern.Match(message);
        if (oscMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("OSC通讯错误 0x{0}：{1}"),
                oscMatch.Groups["code"].Value.ToUpperInvariant(),
                TranslateProtocolDetail(oscMatch.Groups["detail"].Value));
        }

        return TranslateProtocolDetail(message);
    }

    /// <summary>
    /// A bare unknown-code message is rebuilt around its uppercased code. Any other text is passed
    /// to Translate as a whole-string key.
    /// </summary>
    private static string TranslateProtocolDetail(string message)
    {
        var unknownMatch = UnknownOscErrorPattern.Match(message);
        if (unknownMatch.Success)
        {
            return string.Format(
                Localization.UiLanguageService.Instance.Translate("未知错误码 0x{0}"),
                unknownMatch.Groups["code"].Value.ToUpperInvariant());
        }

        return Localization.UiLanguageService.Instance.Translate(message);
    }

    /// <summary>
    /// Unchanged counts as success alongside Written.
    /// </summary>
    public bool IsSuccess => Kind == MultiRecipeDownloadParameterResultKind.Written || Kind == MultiRecipeDownloadParameterResultKind.Unchanged;

    public bool IsNotWritable => Kind == MultiRecipeDownloadParameterResultKind.NotWritable;

    public bool IsFailed => Kind == MultiRecipeDownloadParameterResultKind.Failed;

    /// <summary>
    /// Returns a hex colour string per kind for the status text. Failed and any other kind fall to
    /// the last arm.
    /// </summary>
    public string StatusForeground => Kind switch
    {
        MultiRecipeDownloadParameterResultKind.Written => "#1F9D55",
        MultiRecipeDownloadParameterResultKind.Unchanged => "#5077A6",
        MultiRecipeDownloadParameterResultKind.NotWritable => "#B7791F",
        _ => "#D64545"
    };

    /// <summary>
    /// Every pattern is anchored with ^ and $, so only whole sentences match. CultureInvariant
    /// keeps matching independent of the current culture. The lazy actual and expected groups split
    /// at the first occurrence of each separator.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WriteUnconfirmedPattern = new(
        "^写入未确认，读回值 (?<actual>.+?) 与下发值 (?<expected>.+?) 不一致，已按驱动器实际值刷新界面。通讯异常: (?<communication>.+)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex ReadbackNotReturnedPattern = new(
        "^写入状态未知，未读回参数值，请刷新参数确认。通讯异常: (?<communication>.+)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex ReadbackConfirmationFailedPattern = new(
        "^写入状态未知，读回确认失败，请刷新参数确认。通讯异常: (?<communication>.+); 读回异常: (?<readback>.+)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The code must be exactly two hex digits, and the detail must follow a full-width colon; a
    /// half-width colon does not match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex OscCommunicationErrorPattern = new(
        "^OSC通讯错误 0x(?<code>[0-9A-Fa-f]{2})：(?<detail>.+)$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex UnknownOscErrorPattern = new(
        "^未知错误码 0x(?<code>[0-9A-Fa-f]{2})$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex MissingFunctionCodePattern = new(
        "^当前设备缺少功能码 (?<key>.+)。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex StatusFunctionCodePattern = new(
        "^功能码 (?<key>.+) 为监控参数。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex CommandFunctionCodePattern = new(
        "^功能码 (?<key>.+) 为初始化命令参数。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex ReadOnlyFunctionCodePattern = new(
        "^功能码 (?<key>.+) 为只读参数。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex InvalidValueFunctionCodePattern = new(
        "^功能码 (?<key>.+) 的参数值无法解析。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex BelowMinimumFunctionCodePattern = new(
        "^功能码 (?<key>.+) 小于最小值 (?<value>.+)。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex AboveMaximumFunctionCodePattern = new(
        "^功能码 (?<key>.+) 大于最大值 (?<value>.+)。$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
