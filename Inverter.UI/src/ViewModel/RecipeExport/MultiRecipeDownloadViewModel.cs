/*
 * Loads a multi-device recipe workbook, lets the user pick one device's recipe from it, and
 * downloads that recipe's parameters to the checked devices among the host's open sessions.
 * Opening a file fills RecipeDevices and selects the first recipe. Selecting a recipe re-applies
 * it to every target item. StartDownloadAsync then walks the checked targets in display-name
 * order, writing to online sessions with WriteParametersAsync and to offline ones with
 * ReplaceLocalParametersAsync, and stops at the first target that is not a full success.
 * Per-parameter results go to a result dialog at the end. Session and item events keep the target
 * list, the counts and the tri-state select-all value current, while IsBusy and
 * _hasFinalDownloadFeedback decide when those refreshes may touch the displayed state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.Services.RecipeExport;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.RecipeExport;
using Microsoft.Win32;

namespace Inverter.UI.ViewModel.RecipeExport;

internal sealed partial class MultiRecipeDownloadViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Document key passed to the base class for this page.
    /// </summary>
    public const string PageKey = "MultiRecipeDownload";
    /// <summary>
    /// A recipe parameter whose definition key equals this, compared ignoring case, is never
    /// written; PrepareWriteParameters reports it as a CommandParameter.
    /// </summary>
    private const string ParameterInitializationKey = "P8-02";

    private readonly InverterApplicationHost _applicationHost;
    /// <summary>
    /// Paused for the whole download loop through a lease that StartDownloadAsync disposes when its
    /// try block ends.
    /// </summary>
    private readonly MonitoringPauseCoordinatorService _monitoringPauseCoordinatorService;
    /// <summary>
    /// Set only while UpdateSelectionStats assigns AllTargetsChecked, so OnAllTargetsCheckedChanged
    /// does not push that computed value back onto every target.
    /// </summary>
    private bool _isUpdatingAllTargetsChecked;
    /// <summary>
    /// Set once a download finishes, is interrupted or is cancelled, and cleared only when the next
    /// download starts. While set, refresh, recipe-selection and language handlers leave
    /// ResultSummaryText alone, so the final summary stays visible.
    /// </summary>
    private bool _hasFinalDownloadFeedback;
    /// <summary>
    /// Source for the running download only; CancelDownload signals it, and StartDownloadAsync
    /// clears it in finally if it still holds the same instance.
    /// </summary>
    private CancellationTokenSource? _downloadCancellationTokenSource;

    /// <summary>
    /// Replaced as a whole when a file is opened, so HasRecipeDevices is raised by hand after the
    /// swap.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MultiRecipeRecipeSourceItemViewModel> _recipeDevices;

    /// <summary>
    /// Rebuilt by ReloadTargetDevices rather than edited in place; each item is subscribed to
    /// PropertyChanged and to its session's SessionUpdated.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MultiRecipeDownloadTargetItemViewModel> _targetDevices;

    [ObservableProperty]
    private MultiRecipeRecipeSourceItemViewModel? _selectedRecipeDevice;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// True when every selectable target is checked, false when none is or none is selectable, and
    /// null for a mix.
    /// </summary>
    [ObservableProperty]
    private bool? _allTargetsChecked;

    [ObservableProperty]
    private string _recipeFilePath = string.Empty;

    [ObservableProperty]
    private string _resultSummaryText = string.Empty;

    /// <summary>
    /// Subscribes to host session changes, which Dispose detaches. Both collections are set before
    /// ReloadTargetDevices, which reads TargetDevices to carry over check marks and feedback; on
    /// this first call the list is empty.
    /// </summary>
    public MultiRecipeDownloadViewModel(
        InverterApplicationHost applicationHost,
        MonitoringPauseCoordinatorService monitoringPauseCoordinatorService,
        DocumentNavigationRequest request)
        : base(
            PageKey,
            UiLanguageService.Instance.Translate("多机配方下载"),
            request.ResolveRegion(DockDocumentRegion.Center),
            canClose: true)
    {
        _applicationHost = applicationHost;
        _monitoringPauseCoordinatorService = monitoringPauseCoordinatorService;
        _applicationHost.Sessions.SessionsChanged += Sessions_SessionsChanged;

        RecipeDevices = [];
        TargetDevices = [];
        ResultSummaryText = UiLanguageService.Instance.Translate("请先打开多机配方导出的文件。");
        ReloadTargetDevices();
    }

    public bool HasRecipeDevices => RecipeDevices.Count > 0;

    public string SelectedRecipeDeviceDisplayText => SelectedRecipeDevice is null
        ? UiLanguageService.Instance.Translate("未选择配方")
        : UiLanguageService.Instance.Translate(SelectedRecipeDevice.DisplayText);

    /// <summary>
    /// Counts targets reporting IsIdentityMatched; it is only used in the text written by
    /// RefreshTargets.
    /// </summary>
    public int MatchedTargetCount => TargetDevices.Count(item => item.IsIdentityMatched);

    /// <summary>
    /// Uses the same filter as StartDownloadAsync, so a checked item that cannot be selected is
    /// neither counted nor downloaded.
    /// </summary>
    public int SelectedTargetCount => TargetDevices.Count(item => item.IsChecked && item.CanSelect);

    public bool CanInteract => !IsBusy;

    /// <summary>
    /// Also the CanExecute of StartDownloadCommand. Being computed, it is re-queried only when
    /// NotifyCanExecuteChanged is called from OnIsBusyChanged, OnSelectedRecipeDeviceChanged or
    /// UpdateSelectionStats.
    /// </summary>
    public bool CanStartDownload => !IsBusy && SelectedRecipeDevice is not null && SelectedTargetCount > 0;

    /// <summary>
    /// Cancels any running download first, then detaches from the host and from every current item
    /// and its session, so no handler can reach this disposed page.
    /// </summary>
    public override void Dispose()
    {
        CancelDownload();
        _applicationHost.Sessions.SessionsChanged -= Sessions_SessionsChanged;
        foreach (var target in TargetDevices)
        {
            target.PropertyChanged -= TargetDevice_PropertyChanged;
            target.Session.SessionUpdated -= Session_SessionUpdated;
        }

        base.Dispose();
    }

    [RelayCommand(CanExecute = nameof(CanOpenRecipeFile))]
    private void OpenRecipeFile()
    {
        // The dialog starts at the previously loaded path, which is empty before the first
        // successful load.
        var dialog = new OpenFileDialog
        {
            Title = UiLanguageService.Instance.Translate("打开多机配方文件"),
            Filter = UiLanguageService.Instance.TranslateFileDialogFilter("Excel 文件 (*.xlsx)|*.xlsx"),
            DefaultExt = ".xlsx",
            CheckFileExists = true,
            Multiselect = false,
            FileName = RecipeFilePath
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // An empty result returns early, leaving the previous path, recipe list and selection
            // untouched.
            var devices = MultiRecipeExportWorkbookReader.Read(dialog.FileName)
                .Select(device => new MultiRecipeRecipeSourceItemViewModel(device))
                .ToArray();
            if (devices.Length == 0)
            {
                AppMessageBox.ShowInfo(
                    UiLanguageService.Instance.Translate("配方文件中没有可用的驱动器参数。"),
                    UiLanguageService.Instance.Translate("多机配方下载"));
                return;
            }

            // Setting SelectedRecipeDevice to the first recipe runs OnSelectedRecipeDeviceChanged,
            // which applies that recipe to all targets.
            RecipeFilePath = dialog.FileName;
            RecipeDevices = new ObservableCollection<MultiRecipeRecipeSourceItemViewModel>(devices);
            SelectedRecipeDevice = RecipeDevices.FirstOrDefault();
            OnPropertyChanged(nameof(HasRecipeDevices));
        }
        catch (Exception ex)
        {
            // Any read error is shown with its message, and the previously loaded recipes stay in
            // place.
            AppMessageBox.ShowInfo(
                UiLanguageService.Instance.Translate($"读取配方文件失败：{ex.Message}"),
                UiLanguageService.Instance.Translate("多机配方下载"));
        }
    }

    private bool CanOpenRecipeFile()
    {
        return !IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanRefreshTargets))]
    private void RefreshTargets()
    {
        // Rebuilds the list from the host's current sessions and then re-applies the selected
        // recipe.
        ReloadTargetDevices();
        RefreshTargetStates();
        // The counts message is written only when no final download result is showing, so a
        // finished run's summary survives a refresh.
        if (!_hasFinalDownloadFeedback)
        {
            ResultSummaryText = SelectedRecipeDevice is null
                ? UiLanguageService.Instance.Translate("设备状态已刷新，请先选择文件中的驱动器配方。")
                : UiLanguageService.Instance.Translate($"设备状态已刷新，当前可下载 {MatchedTargetCount} 台，已勾选 {SelectedTargetCount} 台。");
        }
    }

    private bool CanRefreshTargets()
    {
        return !IsBusy;
    }

    [RelayCommand(CanExecute = nameof(CanStartDownload))]
    private async Task StartDownloadAsync()
    {
        // CanStartDownload checks only the selection. This check also covers a selected item whose
        // RecipeDevice is null.
        if (SelectedRecipeDevice?.RecipeDevice is null)
        {
            AppMessageBox.ShowInfo(
                UiLanguageService.Instance.Translate("请先选择文件中的驱动器配方。"),
                UiLanguageService.Instance.Translate("多机配方下载"));
            return;
        }

        // Snapshot of the checked targets. It keeps TargetDevices order, which is display name,
        // and later list rebuilds or check changes do not affect this run.
        var selectedTargets = TargetDevices.Where(item => item.IsChecked && item.CanSelect).ToArray();
        if (selectedTargets.Length == 0)
        {
            AppMessageBox.ShowInfo(
                UiLanguageService.Instance.Translate("请先勾选要下载的当前设备。"),
                UiLanguageService.Instance.Translate("多机配方下载"));
            return;
        }

        // IsBusy disables all commands and makes Session_SessionUpdated ignore updates, so target
        // items are not refreshed under a running download.
        IsBusy = true;
        _hasFinalDownloadFeedback = false;
        ResultSummaryText = UiLanguageService.Instance.Translate($"开始下载：配方 {SelectedRecipeDevice.DisplayText}，目标设备 {selectedTargets.Length} 台。");

        // The local reference lets finally dispose exactly this run's source, whatever the field
        // holds by then.
        var downloadCancellationTokenSource = new CancellationTokenSource();
        _downloadCancellationTokenSource = downloadCancellationTokenSource;
        var onlineSuccessCount = 0;
        var offlineSuccessCount = 0;
        var partialSuccessCount = 0;
        var failedCount = 0;
        var interrupted = false;
        var parameterResults = new List<MultiRecipeDownloadParameterResult>();

        // All selected targets show a waiting state before the first write, so targets not yet
        // reached are distinguishable from finished ones.
        foreach (var target in selectedTargets)
        {
            target.ClearFinalFeedback();
            target.ProgressValue = 0;
            target.ProgressText = "0%";
            target.ResultText = UiLanguageService.Instance.Translate("等待下载");
        }

        try
        {
            using var monitoringPauseLease = _monitoringPauseCoordinatorService.PauseWithoutWaiting();

            for (var targetIndex = 0; targetIndex < selectedTargets.Length; targetIndex++)
            {
                var target = selectedTargets[targetIndex];
                // Cancellation is checked between targets; a cancel during a write reaches the
                // session call through the same token.
                downloadCancellationTokenSource.Token.ThrowIfCancellationRequested();
                var outcome = await DownloadToTargetAsync(target, SelectedRecipeDevice.RecipeDevice, parameterResults, downloadCancellationTokenSource.Token);
                // Freezes the target's feedback after each target, so a list rebuild during or
                // after the run restores it.
                target.KeepCurrentFeedbackAsFinal();
                // For example, with three targets where the first is an online success and the
                // second a partial success, the counts become one online and one partial, the run
                // is marked interrupted, and the third target is never attempted.
                switch (outcome)
                {
                    case MultiRecipeDownloadOutcome.OnlineSuccess:
                        onlineSuccessCount++;
                        break;
                    case MultiRecipeDownloadOutcome.OfflineSuccess:
                        offlineSuccessCount++;
                        break;
                    case MultiRecipeDownloadOutcome.PartialSuccess:
                        partialSuccessCount++;
                        interrupted = true;
                        break;
                    default:
                        failedCount++;
                        interrupted = true;
                        break;
                }

                // Any outcome other than online or offline success stops the run. The remaining
                // targets get a not-executed message and are frozen, which also keeps the cancel
                // handler from overwriting them.
                if (interrupted)
                {
                    foreach (var remainingTarget in selectedTargets.Skip(targetIndex + 1))
                    {
                        remainingTarget.ProgressValue = 0;
                        remainingTarget.ProgressText = "0%";
                        remainingTarget.ResultText = UiLanguageService.Instance.Translate("前置设备下载失败，未执行。");
                        remainingTarget.KeepCurrentFeedbackAsFinal();
                    }

                    break;
                }
            }

            ResultSummaryText = interrupted
                ? UiLanguageService.Instance.Translate($"下载已中断：在线成功 {onlineSuccessCount} 台，离线成功 {offlineSuccessCount} 台，部分成功 {partialSuccessCount} 台，失败 {failedCount} 台。")
                : UiLanguageService.Instance.Translate($"下载完成：在线成功 {onlineSuccessCount} 台，离线成功 {offlineSuccessCount} 台，部分成功 {partialSuccessCount} 台，失败 {failedCount} 台。");
            _hasFinalDownloadFeedback = true;
        }
        catch (OperationCanceledException)
        {
            // Targets already finished keep their own results; only those without final feedback
            // get the cancelled message. No counts are reported on this path.
            ResultSummaryText = UiLanguageService.Instance.Translate("多机配方下载已取消。");
            foreach (var target in selectedTargets.Where(item => !item.HasFinalFeedback))
            {
                target.ResultText = UiLanguageService.Instance.Translate("下载已取消。");
                target.KeepCurrentFeedbackAsFinal();
            }

            _hasFinalDownloadFeedback = true;
        }
        finally
        {
            // Once cleared, a later CancelDownload does nothing, and Dispose cannot touch the
            // disposed source.
            if (ReferenceEquals(_downloadCancellationTokenSource, downloadCancellationTokenSource))
            {
                _downloadCancellationTokenSource = null;
            }

            downloadCancellationTokenSource.Dispose();
            IsBusy = false;
            // Runs after IsBusy is cleared, so counts, CanStartDownload and the select-all value
            // reflect the current checks again.
            UpdateSelectionStats();
            // The modal result dialog opens after completion, interruption and cancellation alike,
            // listing rows for every target processed before the run ended.
            if (parameterResults.Count > 0)
            {
                ShowDownloadResultDialog(parameterResults);
            }
        }
    }

    /// <summary>
    /// Downloads one recipe to one target and returns its outcome, appending one result row per
    /// prepared parameter to parameterResults. A cancellation is rethrown to the caller. Any other
    /// write exception becomes a Failed outcome.
    /// </summary>
    private async Task<MultiRecipeDownloadOutcome> DownloadToTargetAsync(
        MultiRecipeDownloadTargetItemViewModel target,
        MultiRecipeRecipeDevice recipeDevice,
        ICollection<MultiRecipeDownloadParameterResult> parameterResults,
        CancellationToken cancellationToken)
    {
        target.ProgressValue = 0;
        target.ProgressText = "0%";

        // An unselectable target fails with its initial result text and adds no parameter rows.
        if (!target.CanSelect)
        {
            target.ResultText = target.InitialResultText;
            return MultiRecipeDownloadOutcome.Failed;
        }

        // ToArray runs the lazy iterator once, so each parameter's disposition is fixed for the
        // rest of the method.
        var preparedParameters = PrepareWriteParameters(target.Session, recipeDevice).ToArray();
        // A recipe with no parameters is Failed, which interrupts the whole run, and adds no
        // parameter rows.
        if (preparedParameters.Length == 0)
        {
            target.ProgressValue = 100;
            target.ProgressText = "100%";
            target.ResultText = UiLanguageService.Instance.Translate("配方中没有可下载的有效参数。");
            return MultiRecipeDownloadOutcome.Failed;
        }

        // Read once so the write path, the messages and the outcome agree even if the session's
        // online state changes during the write.
        var isOnlineDownload = target.Session.IsOnline;
        IReadOnlyList<Inverter.Core.Sessions.SessionParameterWriteResult> writeResults = [];

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each request is compared with the session's current value, and equal ones become
            // Unchanged so they are not written.
            preparedParameters = preparedParameters.Select(item => MarkUnchangedParameter(target.Session, item)).ToArray();
            var nonWritableCount = preparedParameters.Count(item => !item.CanWrite);
            var unchangedCount = preparedParameters.Count(item => item.IsUnchanged);
            // Only Writable entries with ReadWrite access are sent. A Writable entry with any
            // other access gets no result and is counted as failed below.
            var parametersToWrite = preparedParameters
                .Where(item => item.Disposition == PreparedRecipeParameterDisposition.Writable && item.Request?.Definition.Access == ParameterAccess.ReadWrite)
                .Select(item => item.Request!)
                .ToArray();
            // Skipped parameters count as already done: with 10 prepared and completedBeforeWrite
            // 5, the bar starts at 50% and each write report adds its CompletedCount out of 10.
            var completedBeforeWrite = nonWritableCount + unchangedCount;
            UpdateTargetProgress(target, completedBeforeWrite, preparedParameters.Length);
            // When nothing is sent, writeResults stays empty and the counting below still runs.
            if (parametersToWrite.Length > 0)
            {
                // The Progress callbacks update the target item. Progress<T> posts to the context
                // captured when it is created, which here is the caller's.
                writeResults = isOnlineDownload
                    ? await target.Session.WriteParametersAsync(
                        parametersToWrite,
                        new Progress<SessionParameterWriteProgress>(value =>
                            UpdateTargetProgress(target, completedBeforeWrite + value.CompletedCount, preparedParameters.Length)),
                        cancellationToken)
                    : await target.Session.ReplaceLocalParametersAsync(
                        parametersToWrite,
                        new Progress<SessionParameterWriteProgress>(value =>
                            UpdateTargetProgress(target, completedBeforeWrite + value.CompletedCount, preparedParameters.Length)),
                        cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown unchanged so StartDownloadAsync's cancel handler deals with it instead of
            // recording a failure.
            throw;
        }
        catch (Exception ex)
        {
            // With an empty map and the exception message as operationError, every Writable row
            // reports that message and every other row keeps its own status.
            AddParameterResults(target, preparedParameters, new Dictionary<string, SessionParameterWriteResult>(StringComparer.OrdinalIgnoreCase), parameterResults, ex.Message);
            target.ProgressValue = 100;
            target.ProgressText = "100%";
            target.ResultText = isOnlineDownload
                ? UiLanguageService.Instance.Translate($"在线下载失败：{ex.Message}")
                : UiLanguageService.Instance.Translate($"离线更新失败：{ex.Message}");
            return MultiRecipeDownloadOutcome.Failed;
        }

        // Results are keyed ignoring case, and when a key appears more than once the last result
        // wins.
        var resultMap = writeResults
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        AddParameterResults(target, preparedParameters, resultMap, parameterResults, operationError: null);

        // This is the total number of prepared parameters, writable or not, as passed to the
        // result text.
        var writableCount = preparedParameters.Length;
        var successCount = 0;
        var skippedCount = preparedParameters.Count(item => item.Disposition == PreparedRecipeParameterDisposition.Unchanged);
        var readOnlyCount = preparedParameters.Count(item => item.Disposition == PreparedRecipeParameterDisposition.ReadOnly);
        var statusParameterCount = preparedParameters.Count(item => item.Disposition == PreparedRecipeParameterDisposition.StatusParameter);
        var commandParameterCount = preparedParameters.Count(item => item.Disposition == PreparedRecipeParameterDisposition.CommandParameter);
        var missingCount = preparedParameters.Count(item => item.Disposition == PreparedRecipeParameterDisposition.MissingDefinition);
        var invalidCount = preparedParameters.Count(item => item.Disposition is PreparedRecipeParameterDisposition.ConfidentialValueUnavailable or PreparedRecipeParameterDisposition.InvalidValue);
        var rejectedCount = 0;
        var failedCount = 0;

        // Only Writable entries decide the outcome. A missing result counts as failed, and a
        // rejection message counts as rejected rather than failed.
        foreach (var prepared in preparedParameters.Where(item => item.Disposition == PreparedRecipeParameterDisposition.Writable))
        {
            if (!resultMap.TryGetValue(prepared.Parameter.Key, out var result))
            {
                failedCount++;
                continue;
            }

            if (result.Success)
            {
                successCount++;
                continue;
            }

            if (IsWriteRejected(result))
            {
                rejectedCount++;
            }
            else
            {
                failedCount++;
            }
        }

        target.ProgressValue = 100;
        target.ProgressText = "100%";
        var operationName = isOnlineDownload ? "在线下载" : "离线更新";
        target.ResultText = UiLanguageService.Instance.TranslateRecipeDownloadResult(
            operationName,
            writableCount,
            successCount,
            skippedCount,
            readOnlyCount,
            statusParameterCount,
            commandParameterCount,
            missingCount,
            invalidCount,
            rejectedCount,
            failedCount);
        // Rejections do not count against success. For example, 3 successes with 2 rejections is a
        // full success, 3 successes with 1 failure is PartialSuccess, and 0 successes with 1
        // failure is Failed.
        if (failedCount == 0)
        {
            return isOnlineDownload ? MultiRecipeDownloadOutcome.OnlineSuccess : MultiRecipeDownloadOutcome.OfflineSuccess;
        }

        return successCount > 0 ? MultiRecipeDownloadOutcome.PartialSuccess : MultiRecipeDownloadOutcome.Failed;
    }

    /// <summary>
    /// Adds one row per prepared parameter, in recipe order, each labelled with the target's
    /// CurrentDeviceText.
    /// </summary>
    private static void AddParameterResults(
        MultiRecipeDownloadTargetItemViewModel target,
        IEnumerable<PreparedRecipeWriteParameter> preparedParameters,
        IReadOnlyDictionary<string, SessionParameterWriteResult> resultMap,
        ICollection<MultiRecipeDownloadParameterResult> parameterResults,
        string? operationError)
    {
        foreach (var prepared in preparedParameters)
        {
            var result = CreateParameterResult(
                target.Session,
                target.CurrentDeviceText,
                prepared,
                resultMap,
                operationError);
            parameterResults.Add(result);
        }
    }

    /// <summary>
    /// The checks run in a fixed order: unchanged, other skipped dispositions, operation error,
    /// missing result, failed result, success. Because operationError is checked after the
    /// disposition checks, unchanged and skipped rows keep their own status even when the whole
    /// write threw.
    /// </summary>
    private static MultiRecipeDownloadParameterResult CreateParameterResult(
        IDeviceSession session,
        string deviceName,
        PreparedRecipeWriteParameter parameter,
        IReadOnlyDictionary<string, SessionParameterWriteResult> resultMap,
        string? operationError)
    {
        var recipeParameter = parameter.Parameter;
        var (functionName, valueText) = ResolveResultParameterDisplay(session, parameter);
        if (parameter.Disposition == PreparedRecipeParameterDisposition.Unchanged)
        {
            return new MultiRecipeDownloadParameterResult(
                deviceName,
                recipeParameter.Key,
                functionName,
                valueText,
                "无需写入",
                "当前设备值与配方值一致。",
                MultiRecipeDownloadParameterResultKind.Unchanged);
        }

        if (parameter.Disposition != PreparedRecipeParameterDisposition.Writable)
        {
            return new MultiRecipeDownloadParameterResult(
                deviceName,
                recipeParameter.Key,
                functionName,
                valueText,
                "不可写",
                parameter.ErrorMessage ?? "该参数不允许写入。",
                MultiRecipeDownloadParameterResultKind.NotWritable);
        }

        if (!string.IsNullOrWhiteSpace(operationError))
        {
            return new MultiRecipeDownloadParameterResult(
                deviceName,
                recipeParameter.Key,
                functionName,
                valueText,
                "写入失败",
                operationError,
                MultiRecipeDownloadParameterResultKind.Failed);
        }

        if (!resultMap.TryGetValue(recipeParameter.Key, out var result))
        {
            return new MultiRecipeDownloadParameterResult(
                deviceName,
                recipeParameter.Key,
                functionName,
                valueText,
                "写入失败",
                "设备未返回该参数的写入结果。",
                MultiRecipeDownloadParameterResultKind.Failed);
        }

        // IsWriteRejected chooses between the NotWritable and Failed kinds, matching how
        // DownloadToTargetAsync counts the same result.
        if (!result.Success)
        {
            return new MultiRecipeDownloadParameterResult(
                deviceName,
                recipeParameter.Key,
                functionName,
                valueText,
                IsWriteRejected(result) ? "不可写" : "写入失败",
                result.ErrorMessage ?? "设备拒绝写入。",
                IsWriteRejected(result)
                    ? MultiRecipeDownloadParameterResultKind.NotWritable
                    : MultiRecipeDownloadParameterResultKind.Failed);
        }

        return new MultiRecipeDownloadParameterResult(
            deviceName,
            recipeParameter.Key,
            functionName,
            valueText,
            "写入成功",
            string.Empty,
            MultiRecipeDownloadParameterResultKind.Written);
    }

    /// <summary>
    /// Uses the request's definition, or else a catalog lookup by key. Without a definition, the
    /// raw recipe name and value text are returned. For definitions with options, the value text is
    /// parsed and re-rendered as the localized option text. If parsing fails, the raw text is kept.
    /// </summary>
    private static (string FunctionName, string ValueText) ResolveResultParameterDisplay(
        IDeviceSession session,
        PreparedRecipeWriteParameter parameter)
    {
        var recipeParameter = parameter.Parameter;
        var writeDefinition = parameter.Request?.Definition;
        if (writeDefinition is null && !session.Catalog.TryGetDefinition(recipeParameter.Key, out writeDefinition))
        {
            return (recipeParameter.Name, recipeParameter.ValueText);
        }

        var functionName = ParameterLocalizationService.Instance.GetDisplayName(writeDefinition, recipeParameter.Name);
        if (writeDefinition.Options.Count == 0
            || !ParameterLocalizationService.Instance.TryParseDisplayValue(writeDefinition, recipeParameter.ValueText, out var value))
        {
            return (functionName, recipeParameter.ValueText);
        }

        return (
            functionName,
            ParameterLocalizationService.Instance.GetDisplayValue(writeDefinition, value));
    }

    /// <summary>
    /// The owner is the active visible window, or else the main window. The call blocks until the
    /// dialog closes.
    /// </summary>
    private static void ShowDownloadResultDialog(IEnumerable<MultiRecipeDownloadParameterResult> parameterResults)
    {
        var viewModel = new MultiRecipeDownloadResultDialogViewModel(parameterResults);
        var dialog = new MultiRecipeDownloadResultDialog(viewModel)
        {
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive && window.IsVisible)
                ?? Application.Current?.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Entries without a request were skipped during preparation and are returned as they are.
    /// </summary>
    private static PreparedRecipeWriteParameter MarkUnchangedParameter(IDeviceSession session, PreparedRecipeWriteParameter parameter)
    {
        if (parameter.Request is null)
        {
            return parameter;
        }

        // A current value equal to the requested one under == turns the entry into Unchanged,
        // carrying the same request.
        var currentValue = ParameterRuntimeValueResolver.GetCurrentValueOrDefault(session, parameter.Request.Definition);
        return currentValue == parameter.Request.Value
            ? PreparedRecipeWriteParameter.Unchanged(parameter.Parameter, parameter.Request)
            : parameter;
    }

    /// <summary>
    /// Does nothing when no download is running. It is also called from Dispose.
    /// </summary>
    public void CancelDownload()
    {
        _downloadCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Lazily yields one entry per recipe parameter, in order. The first matching check decides the
    /// entry: missing definition, status group, the initialization key, read-only access, then
    /// unparsable value. So a read-only parameter in a status group is reported as StatusParameter.
    /// </summary>
    private static IEnumerable<PreparedRecipeWriteParameter> PrepareWriteParameters(
        IDeviceSession session,
        MultiRecipeRecipeDevice recipeDevice)
    {
        foreach (var recipeParameter in recipeDevice.Parameters)
        {
            if (!session.Catalog.TryGetDefinition(recipeParameter.Key, out var definition) || definition is null)
            {
                yield return PreparedRecipeWriteParameter.Skipped(
                    recipeParameter,
                    PreparedRecipeParameterDisposition.MissingDefinition,
                    $"当前设备缺少功能码 {recipeParameter.Key}。");
                continue;
            }

            if (ParameterGroupPolicy.IsStatusGroup(definition.Group))
            {
                yield return PreparedRecipeWriteParameter.Skipped(
                    recipeParameter,
                    PreparedRecipeParameterDisposition.StatusParameter,
                    $"功能码 {recipeParameter.Key} 为监控参数。");
                continue;
            }

            if (string.Equals(definition.Key, ParameterInitializationKey, StringComparison.OrdinalIgnoreCase))
            {
                yield return PreparedRecipeWriteParameter.Skipped(
                    recipeParameter,
                    PreparedRecipeParameterDisposition.CommandParameter,
                    $"功能码 {recipeParameter.Key} 为初始化命令参数。");
                continue;
            }

            if (definition.Access == ParameterAccess.ReadOnly)
            {
                yield return PreparedRecipeWriteParameter.Skipped(
                    recipeParameter,
                    PreparedRecipeParameterDisposition.ReadOnly,
                    $"功能码 {recipeParameter.Key} 为只读参数。");
                continue;
            }

            if (!ParameterLocalizationService.Instance.TryParseDisplayValue(definition, recipeParameter.ValueText, out var value))
            {
                yield return PreparedRecipeWriteParameter.Skipped(
                    recipeParameter,
                    PreparedRecipeParameterDisposition.InvalidValue,
                    $"功能码 {recipeParameter.Key} 的参数值无法解析。");
                continue;
            }

            var writeRequest = new ParameterWriteRequest(definition, value);
            yield return PreparedRecipeWriteParameter.Success(recipeParameter, writeRequest);
        }
    }

    /// <summary>
    /// Classifies a failed write as a rejection by looking for substrings in its error message. The
    /// local-language phrases are matched with exact case, and the English ones such as "read-only"
    /// or "below minimum" ignore case. A null message is never a rejection.
    /// </summary>
    private static bool IsWriteRejected(SessionParameterWriteResult result)
    {
        var message = result.ErrorMessage ?? string.Empty;
        return message.Contains("只读参数", StringComparison.Ordinal)
            || message.Contains("小于最小值", StringComparison.Ordinal)
            || message.Contains("大于最大值", StringComparison.Ordinal)
            || message.Contains("运行时不可写", StringComparison.Ordinal)
            || message.Contains("不允许写", StringComparison.Ordinal)
            || message.Contains("不能写", StringComparison.Ordinal)
            || message.Contains("拒绝", StringComparison.Ordinal)
            || message.Contains("read-only", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not writable", StringComparison.OrdinalIgnoreCase)
            || message.Contains("write denied", StringComparison.OrdinalIgnoreCase)
            || message.Contains("rejected", StringComparison.OrdinalIgnoreCase)
            || message.Contains("below minimum", StringComparison.OrdinalIgnoreCase)
            || message.Contains("above maximum", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, 3 of 8 gives 37.5 and "37.5%". Only the text is clamped to 0–100 and rounded to
    /// at most one decimal, not the value. A total of zero or less gives 0.
    /// </summary>
    private static void UpdateTargetProgress(MultiRecipeDownloadTargetItemViewModel target, int completedCount, int totalCount)
    {
        target.ProgressValue = totalCount <= 0 ? 0 : completedCount * 100d / totalCount;
        target.ProgressText = $"{Math.Clamp(target.ProgressValue, 0, 100):0.#}%";
    }

    /// <summary>
    /// Rebuilds the target list from the host's sessions, sorted by display name ignoring case.
    /// Check marks and frozen feedback are carried over by SessionId, also ignoring case, and
    /// sessions no longer present drop out.
    /// </summary>
    private void ReloadTargetDevices()
    {
        var selectedIds = TargetDevices
            .Where(item => item.IsChecked)
            .Select(item => item.SessionId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var finalFeedbackBySessionId = TargetDevices
            .Where(item => item.HasFinalFeedback)
            .ToDictionary(item => item.SessionId, item => item.CaptureFinalFeedback(), StringComparer.OrdinalIgnoreCase);
        // Old items and sessions are detached first so discarded items no longer call back into
        // this page.
        foreach (var target in TargetDevices)
        {
            target.PropertyChanged -= TargetDevice_PropertyChanged;
            target.Session.SessionUpdated -= Session_SessionUpdated;
        }

        TargetDevices = new ObservableCollection<MultiRecipeDownloadTargetItemViewModel>(
            _applicationHost.Sessions.Sessions
                .OrderBy(session => session.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(session =>
                {
                    var item = new MultiRecipeDownloadTargetItemViewModel(session)
                    {
                        IsChecked = selectedIds.Contains(session.SessionId)
                    };
                    if (finalFeedbackBySessionId.TryGetValue(session.SessionId, out var finalFeedback))
                    {
                        item.RestoreFinalFeedback(finalFeedback);
                    }
                    item.PropertyChanged += TargetDevice_PropertyChanged;
                    // Paired with the removal above, so each listed session has one SessionUpdated
                    // handler from this page.
                    session.SessionUpdated += Session_SessionUpdated;
                    return item;
                }));

        RefreshTargetStates();
    }

    /// <summary>
    /// Refreshes each target's session summary, re-applies the selected recipe (or null), then
    /// updates counts and the select-all value.
    /// </summary>
    private void RefreshTargetStates()
    {
        foreach (var target in TargetDevices)
        {
            target.RefreshSessionSummary();
            target.ApplyRecipe(SelectedRecipeDevice?.RecipeDevice);
        }

        UpdateSelectionStats();
    }

    /// <summary>
    /// Raises the computed counts and CanStartDownload, re-queries the download command, and
    /// recomputes AllTargetsChecked.
    /// </summary>
    private void UpdateSelectionStats()
    {
        OnPropertyChanged(nameof(MatchedTargetCount));
        OnPropertyChanged(nameof(SelectedTargetCount));
        OnPropertyChanged(nameof(CanStartDownload));
        StartDownloadCommand.NotifyCanExecuteChanged();
        _isUpdatingAllTargetsChecked = true;
        var selectableTargets = TargetDevices.Where(item => item.CanSelect).ToArray();
        // With no selectable targets the value is false; with all checked, true; with none
        // checked, false; any mix gives null.
        AllTargetsChecked = selectableTargets.Length == 0
            ? false
            : selectableTargets.All(item => item.IsChecked)
                ? true
                : selectableTargets.All(item => !item.IsChecked)
                    ? false
                    : null;
        _isUpdatingAllTargetsChecked = false;
    }

    /// <summary>
    /// Any change in the host's session set rebuilds the whole target list.
    /// </summary>
    private void Sessions_SessionsChanged(object? sender, EventArgs e)
    {
        ReloadTargetDevices();
    }

    private void Session_SessionUpdated(object? sender, EventArgs e)
    {
        // Events from other threads are re-posted to the UI dispatcher and handled there. Without
        // a current application the check is not false, so handling stays on the calling thread.
        if (Application.Current?.Dispatcher.CheckAccess() == false)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Session_SessionUpdated(sender, EventArgs.Empty)));
            return;
        }

        // Ignored during a download so the busy run's target items are not refreshed under it.
        if (IsBusy)
        {
            return;
        }

        foreach (var target in TargetDevices)
        {
            target.RefreshSessionSummary();
        }

        RefreshTargetStates();
    }

    /// <summary>
    /// Only changes to an item's check mark affect the counts and the select-all value.
    /// </summary>
    private void TargetDevice_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MultiRecipeDownloadTargetItemViewModel.IsChecked))
        {
            return;
        }

        UpdateSelectionStats();
    }

    /// <summary>
    /// Re-applies the new recipe to every target and re-queries CanStartDownload. The selection
    /// message is written only when no final download summary is showing.
    /// </summary>
    partial void OnSelectedRecipeDeviceChanged(MultiRecipeRecipeSourceItemViewModel? value)
    {
        RefreshTargetStates();
        if (!_hasFinalDownloadFeedback)
        {
            ResultSummaryText = value is null
                ? UiLanguageService.Instance.Translate("请选择文件中的驱动器配方。")
                : UiLanguageService.Instance.Translate($"已选择配方：{value.DisplayText}，共 {value.ParameterCount} 条参数。");
        }

        OnPropertyChanged(nameof(SelectedRecipeDeviceDisplayText));
        OnPropertyChanged(nameof(CanStartDownload));
        StartDownloadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-raises the localized recipe text and re-applies the recipe to each target. The summary is
    /// rebuilt only when a recipe is selected and no final download result is showing.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        OnPropertyChanged(nameof(SelectedRecipeDeviceDisplayText));
        if (!_hasFinalDownloadFeedback && SelectedRecipeDevice is not null)
        {
            ResultSummaryText = UiLanguageService.Instance.Translate(
                $"已选择配方：{SelectedRecipeDevice.DisplayText}，共 {SelectedRecipeDevice.ParameterCount} 条参数。");
        }

        foreach (var target in TargetDevices)
        {
            target.RefreshSessionSummary();
            target.ApplyRecipe(SelectedRecipeDevice?.RecipeDevice);
        }
    }

    /// <summary>
    /// Every command's availability depends on IsBusy, so all three are re-queried here.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanInteract));
        OnPropertyChanged(nameof(CanStartDownload));
        OpenRecipeFileCommand.NotifyCanExecuteChanged();
        RefreshTargetsCommand.NotifyCanExecuteChanged();
        StartDownloadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ignores the mixed value, which only UpdateSelectionStats sets, and ignores changes made by
    /// that method itself. Each IsChecked change below triggers UpdateSelectionStats under the
    /// guard flag, and the final call recomputes the value after the loop.
    /// </summary>
    partial void OnAllTargetsCheckedChanged(bool? value)
    {
        if (_isUpdatingAllTargetsChecked || value is null)
        {
            return;
        }

        foreach (var target in TargetDevices.Where(item => item.CanSelect))
        {
            target.IsChecked = value.Value;
        }

        UpdateSelectionStats();
    }
}
