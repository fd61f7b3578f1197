/*
 * Backs one row in a multi-recipe download list, with one row per device session. It keeps the
 * row's check state, whether the row may be selected, and its display, progress and result texts.
 * ApplyRecipe decides whether the row is selectable by comparing the session's model and firmware
 * with the chosen recipe device. While HasFinalFeedback is set, the progress and result of a
 * finished download stay on screen: ApplyRecipe recomputes only the selection state and
 * InitialResultText. CaptureFinalFeedback and RestoreFinalFeedback save and re-apply those three
 * values, and ClearFinalFeedback lets the next ApplyRecipe reset them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.RecipeExport;

namespace Inverter.UI.ViewModel.RecipeExport;

internal sealed partial class MultiRecipeDownloadTargetItemViewModel : BaseViewModel
{
    /// <summary>
    /// Forced back to false by OnIsCheckedChanged whenever CanSelect is false, and cleared by
    /// ApplyRecipe when the identity does not match.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isIdentityMatched;

    /// <summary>
    /// Becomes true only when ApplyRecipe gets a recipe whose model and firmware match this
    /// session; it gates IsChecked.
    /// </summary>
    [ObservableProperty]
    private bool _canSelect;

    [ObservableProperty]
    private string _currentDeviceText = string.Empty;

    [ObservableProperty]
    private string _addressText = string.Empty;

    [ObservableProperty]
    private string _downloadModeText = string.Empty;

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _resultText = string.Empty;

    /// <summary>
    /// Status text from the most recent ApplyRecipe; it is updated even while ResultText is held as
    /// final feedback.
    /// </summary>
    [ObservableProperty]
    private string _initialResultText = string.Empty;

    public MultiRecipeDownloadTargetItemViewModel(IDeviceSession session)
    {
        Session = session;
        SessionId = session.SessionId;
        ProgressText = "0%";
        ProgressValue = 0;
        ResultText = UiLanguageService.Instance.Translate("请选择上方配方");
        // Both texts start out equal, so ResultText matches InitialResultText until feedback is
        // kept as final.
        InitialResultText = ResultText;
        RefreshSessionSummary();
    }

    public IDeviceSession Session { get; }

    public string SessionId { get; }

    public bool IsOfflineProfile => !Session.IsOnline;

    /// <summary>
    /// When true, ApplyRecipe leaves ProgressValue, ProgressText and ResultText untouched so a
    /// finished download's outcome is not overwritten.
    /// </summary>
    public bool HasFinalFeedback { get; private set; }

    public void RefreshSessionSummary()
    {
        CurrentDeviceText = BuildCurrentDeviceText(Session);
        AddressText = ResolveStationOrIp(Session);
        DownloadModeText = UiLanguageService.Instance.Translate(Session.IsOnline ? "在线" : "离线");
    }

    /// <summary>
    /// A null recipe and a mismatched recipe both make the row unselectable, and each path returns
    /// early; only a match reaches the branch that sets CanSelect to true.
    /// </summary>
    public void ApplyRecipe(MultiRecipeRecipeDevice? recipeDevice)
    {
        if (!HasFinalFeedback)
        {
            ProgressValue = 0;
            ProgressText = "0%";
        }

        if (recipeDevice == null)
        {
            IsIdentityMatched = false;
            CanSelect = false;
            InitialResultText = UiLanguageService.Instance.Translate("请选择上方配方");
            if (!HasFinalFeedback)
            {
                ResultText = InitialResultText;
            }

            return;
        }

        IsIdentityMatched = IsRecipeIdentityMatched(Session, recipeDevice);
        if (!IsIdentityMatched)
        {
            CanSelect = false;
            InitialResultText = UiLanguageService.Instance.Translate("型号或固件版本不一致");
            if (!HasFinalFeedback)
            {
                ResultText = InitialResultText;
            }

            IsChecked = false;
            return;
        }

        CanSelect = true;
        InitialResultText = UiLanguageService.Instance.Translate(Session.IsOnline ? "可在线下载" : "可离线更新");
        if (!HasFinalFeedback)
        {
            ResultText = InitialResultText;
        }
    }

    public void ClearFinalFeedback()
    {
        HasFinalFeedback = false;
    }

    public void KeepCurrentFeedbackAsFinal()
    {
        HasFinalFeedback = true;
    }

    public MultiRecipeDownloadFeedback CaptureFinalFeedback()
    {
        return new MultiRecipeDownloadFeedback(ProgressValue, ProgressText, ResultText);
    }

    public void RestoreFinalFeedback(MultiRecipeDownloadFeedback feedback)
    {
        ProgressValue = feedback.ProgressValue;
        ProgressText = feedback.ProgressText;
        ResultText = feedback.ResultText;
        HasFinalFeedback = true;
    }

    /// <summary>
    /// Resetting IsChecked here re-enters the handler with false, which does nothing, so there is
    /// no loop. Clearing CanSelect later does not uncheck the row by itself.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (value && !CanSelect)
        {
            IsChecked = false;
        }
    }

    private static string BuildCurrentDeviceText(IDeviceSession session)
    {
        // Collapses spaced slashes, so "ABC / V1.2" shows as "ABC/V1.2". The result is wrapped
        // with the session display name in full-width parentheses and then passed through
        // Translate.
        var deviceText = string.IsNullOrWhiteSpace(session.DeviceIdentity.DisplayText)
            ? UiLanguageService.Instance.Translate("未识别")
            : session.DeviceIdentity.DisplayText.Replace(" / ", "/", StringComparison.Ordinal);
        return UiLanguageService.Instance.Translate($"{deviceText}（{session.DisplayName}）");
    }

    private static string ResolveStationOrIp(IDeviceSession session)
    {
        var profile = session.Profile.Kind == ConnectionKind.Offline
            ? session.ConfiguredProfile
            : session.Profile;
        if (!string.IsNullOrWhiteSpace(profile.Endpoint)
            && (profile.Endpoint.Contains('.') || profile.Kind == ConnectionKind.EtherCat))
        {
            return profile.Endpoint;
        }

        return profile.StationAddress.ToString();
    }

    /// <summary>
    /// Returns false when either side yields no model candidate. When either firmware is blank
    /// after normalizing, the model match alone is enough.
    /// </summary>
    private static bool IsRecipeIdentityMatched(
        IDeviceSession session,
        MultiRecipeRecipeDevice recipeDevice)
    {
        var currentModelCandidates = BuildModelCandidates(
            session.DeviceIdentity.ModelName,
            session.Catalog.CatalogId,
            session.DeviceIdentity.DisplayText);
        var recipeModelCandidates = BuildModelCandidates(
            recipeDevice.ModelName,
            recipeDevice.IdentityText,
            recipeDevice.DisplayText);
        if (currentModelCandidates.Length == 0 || recipeModelCandidates.Length == 0)
        {
            return false;
        }

        // Model match is case-insensitive equality of any candidate pair, so "ABC100" does not
        // match "ABC1004".
        if (!currentModelCandidates.Any(currentModel =>
                recipeModelCandidates.Any(recipeModel =>
                    string.Equals(currentModel, recipeModel, StringComparison.OrdinalIgnoreCase))))
        {
            return false;
        }

        var currentFirmware = NormalizeIdentityPart(session.DeviceIdentity.FirmwareVersion);
        var recipeFirmware = NormalizeIdentityPart(recipeDevice.FirmwareVersion);
        if (string.IsNullOrWhiteSpace(currentFirmware) || string.IsNullOrWhiteSpace(recipeFirmware))
        {
            return true;
        }

        // Firmware must be equal ignoring case, so "V1.2" does not match "V1.23".
        return string.Equals(currentFirmware, recipeFirmware, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flattens every value into its split candidates, normalizes them, then drops empty ones and
    /// the normalized unrecognized placeholder so that placeholder never counts as a model. For
    /// example, "ABC-100 / V1.2" yields "ABC100V1.2" and "ABC100".
    /// </summary>
    private static string[] BuildModelCandidates(params string?[] values)
    {
        return values
            .SelectMany(SplitIdentityCandidates)
            .Select(NormalizeIdentityPart)
            .Where(value => !string.IsNullOrWhiteSpace(value)
                            && !string.Equals(value, NormalizeIdentityPart("未识别"), StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Yields the whole trimmed value plus its prefix before the first '/', full-width '（' or ASCII
    /// '('. A separator at index 0 adds nothing. "ABC（Drive1）" yields "ABC（Drive1）" and "ABC".
    /// </summary>
    private static IEnumerable<string?> SplitIdentityCandidates(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        var trimmed = value.Trim();
        yield return trimmed;

        var slashIndex = trimmed.IndexOf('/');
        if (slashIndex > 0)
        {
            yield return trimmed[..slashIndex].Trim();
        }

        var zhIndex = trimmed.IndexOf('（');
        if (zhIndex > 0)
        {
            yield return trimmed[..zhIndex].Trim();
        }

        var enIndex = trimmed.IndexOf('(');
        if (enIndex > 0)
        {
            yield return trimmed[..enIndex].Trim();
        }
    }

    /// <summary>
    /// Removes ASCII spaces, slashes, hyphens and underscores after trimming, so "ABC_100 - X"
    /// becomes "ABC100X". Other whitespace inside the value stays.
    /// </summary>
    private static string NormalizeIdentityPart(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim()
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("/", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);
    }
}

/// <summary>
/// Snapshot of a row's progress and result texts, used to re-apply feedback through
/// RestoreFinalFeedback.
/// </summary>
internal sealed record MultiRecipeDownloadFeedback(
    double ProgressValue,
    string ProgressText,
    string ResultText);
