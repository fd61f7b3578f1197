/*
 * Drives a dialog that copies a chosen set of parameter values from one source to every checked,
 * matched online device session. The source is either a recipe file parsed against the current
 * session's catalog or a project device's saved values. Reading a source builds group and
 * parameter view models under RootNode, re-evaluates which targets match the source identity, and
 * auto-checks those that can be selected. A download rebinds each write request to the target's
 * own catalog and records missing or read-only parameters as skipped results. It writes the rest
 * through the target session, then merges skipped and written results into per-device status,
 * success rate, detail rows, log entries and an overall summary. Property-change handlers on
 * parameter and target rows keep the counts, row visibility, the tri-state header checkbox and the
 * CanReadSource/CanStartDownload flags current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Devices;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.Dialogs;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.ParamConfig;
using Inverter.UI.ViewModel.Dialogs;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ParameterAccess = Inverter.Core.Parameters.ParameterAccess;
using ParameterCatalog = Inverter.Core.Parameters.IParameterCatalog;
using ParameterChangeState = Inverter.Core.Parameters.ParameterChangeState;
using ParameterDefinition = Inverter.Core.Parameters.ParameterDefinition;
using ParameterWriteRequest = Inverter.Core.Parameters.ParameterWriteRequest;

namespace Inverter.UI.ViewModel.ParamConfig
{
    /// <summary>
    /// 批量下载页面 ViewModel。继承 <see cref="BaseViewModel"/>，
    /// 纯 UI 状态（OverallProgressText 等）走本地属性。
    /// </summary>
    public sealed partial class BatchDownloadDialogViewModel : BaseViewModel
    {
        // 应用宿主（会话与工程访问）和当前会话
        private readonly InverterApplicationHost _applicationHost;
        /// <summary>
        /// Session the dialog was opened for. Its catalog parses recipe files, its identity is the
        /// match reference for recipe sources, and its project-device entry is the default source
        /// option.
        /// </summary>
        private readonly IDeviceSession _currentSession;

        /// <summary>
        /// Catalog of the loaded source. StartDownload refuses to run while it is null, and write
        /// requests are first built against it before being rebound for each target.
        /// </summary>
        private ParameterCatalog? _sourceCatalog;
        /// <summary>
        /// Identity that targets are matched against; while it is null, every target counts as
        /// unmatched.
        /// </summary>
        private DeviceIdentity? _sourceDeviceIdentity;
        /// <summary>
        /// Session id of a project-device source, and null for recipe files; used to flag the
        /// target row that is the source device itself.
        /// </summary>
        private string? _sourceSessionId;
        /// <summary>
        /// Re-entrancy guard, raised while UpdateTargetDevicesAllChecked writes the header value so
        /// the setter does not push that value back onto every device row.
        /// </summary>
        private bool _isUpdatingTargetDevicesAllChecked;
        /// <summary>
        /// Backing store for the header checkbox; null represents a mix of checked and unchecked
        /// visible, selectable rows.
        /// </summary>
        private bool? _targetDevicesAllChecked;
        /// <summary>
        /// Kind of the last loaded source rather than the currently selected option; it drives the
        /// value column header and hides the default column for recipe sources.
        /// </summary>
        private BatchDownloadSourceKind _loadedSourceKind = BatchDownloadSourceKind.ProjectDevice;

        /// <summary>
        /// Step total shown in the recipe read progress dialog; step 1 is reported before parsing
        /// and this value after, so the bar goes from one third straight to full.
        /// </summary>
        private const int RecipeFileReadProgressSteps = 3;

        /// <summary>
        /// Generated observable property; its change hook refreshes the two source-kind flags and
        /// command availability.
        /// </summary>
        [ObservableProperty] private BatchDownloadSourceOption? _selectedSourceOption;
        [ObservableProperty] private string _recipeFilePath = string.Empty;
        /// <summary>
        /// Consulted only before a source is loaded; once source data exists, visibility is decided
        /// by CanSelect and this filter is ignored.
        /// </summary>
        [ObservableProperty] private bool _onlyShowVersionMatchedDevices;
        [ObservableProperty] private bool _onlyShowCheckedDevices;
        [ObservableProperty] private string _sourceSummaryText = string.Empty;
        [ObservableProperty] private string _targetSummaryText = string.Empty;
        [ObservableProperty] private string _resultSummaryText = string.Empty;
        /// <summary>
        /// TotalParameterCount and SelectedParameterCount are recomputed from Groups by
        /// UpdateParameterSelectionStats, never set elsewhere.
        /// </summary>
        [ObservableProperty] private int _totalParameterCount;
        [ObservableProperty] private int _selectedParameterCount;
        /// <summary>
        /// MatchedDeviceCount counts rows with CanSelect; SelectedDeviceCount counts only those
        /// that are also checked.
        /// </summary>
        [ObservableProperty] private int _matchedDeviceCount;
        [ObservableProperty] private int _selectedDeviceCount;
        /// <summary>
        /// Percentage from 0 to 100 of finished write steps, where the total is selected devices
        /// times request count.
        /// </summary>
        [ObservableProperty] private double _overallProgressValue;
        [ObservableProperty] private string _overallProgressText = string.Empty;

        /// <summary>
        /// 创建批量下载页面的动态数据。
        /// </summary>
        public BatchDownloadDialogViewModel(InverterApplicationHost applicationHost, IDeviceSession currentSession)
        {
            _applicationHost = applicationHost;
            _currentSession = currentSession;

            // Captured once at construction and not refreshed if the session's name changes later.
            DeviceDisplayName = currentSession.DisplayName;

            SourceOptions = [];
            // RootNode owns the group collection and Groups is the same instance, so
            // RootNode.ReloadGroups is immediately visible through Groups.
            RootNode = new BatchDownloadRootItemViewModel(UiLanguageService.Instance.Translate("功能码"));
            Groups = RootNode.Groups;
            TargetDevices = [];
            Logs = [];

            // Source options are built first so the current session's entry becomes the default
            // selection; target rows are built next, while HasSourceData is still false.
            RebuildSourceOptions();
            RebuildTargetDevices();
            SourceSummaryText = UiLanguageService.Instance.Translate("请选择配方文件或工程设备，然后点击读取。");
            TargetSummaryText = UiLanguageService.Instance.Translate("读取源数据后会自动匹配相同在线设备。");
            // Same text that UpdateOverallProgress produces for a zero total.
            OverallProgressText = "0 / 0";
            ResultSummaryText = string.Empty;
        }

        /// <summary>
        /// 批量下载数据需要传递的字段
        /// </summary>
        public string DeviceDisplayName { get; }
        public ObservableCollection<BatchDownloadSourceOption> SourceOptions { get; }
        public BatchDownloadRootItemViewModel RootNode { get; }
        public ObservableCollection<BatchDownloadGroupItemViewModel> Groups { get; }
        public ObservableCollection<BatchDownloadTargetDeviceItemViewModel> TargetDevices { get; }
        public ObservableCollection<BatchDownloadLogEntry> Logs { get; }
        /// <summary>
        /// Logs changes do not raise this on their own, so AddLog and ClearDownloadState raise it
        /// by hand.
        /// </summary>
        public bool HasLogs => Logs.Count > 0;

        /// <summary>
        /// 窗体关闭请求事件。
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        public bool IsRecipeFileSource => SelectedSourceOption?.Kind == BatchDownloadSourceKind.RecipeFile;
        public bool IsProjectDeviceSource => SelectedSourceOption?.Kind == BatchDownloadSourceKind.ProjectDevice;
        /// <summary>
        /// Depends on the private _loadedSourceKind, so ApplySourceData raises change notifications
        /// for this and the next two properties itself.
        /// </summary>
        public string SourceValueHeaderText => UiLanguageService.Instance.Translate(_loadedSourceKind == BatchDownloadSourceKind.RecipeFile ? "导入值" : "当前值");
        /// <summary>
        /// A zero width together with Collapsed visibility hides the default-value column whenever
        /// a recipe file is the loaded source.
        /// </summary>
        public GridLength SourceDefaultColumnWidth => _loadedSourceKind == BatchDownloadSourceKind.RecipeFile ? new GridLength(0) : new GridLength(200);
        public Visibility SourceDefaultColumnVisibility => _loadedSourceKind == BatchDownloadSourceKind.RecipeFile ? Visibility.Collapsed : Visibility.Visible;
        public bool HasSourceData => RootNode.HasChildren;
        public bool HasDifferentSourceParameters => RootNode.HasDifferentParameters;
        /// <summary>
        /// Reading is enabled only for a project-device selection; recipe files are read by the
        /// browse command, which calls ReadSourceAsync directly after a file is chosen.
        /// </summary>
        public bool CanReadSource => !IsBusy && SelectedSourceOption?.Kind == BatchDownloadSourceKind.ProjectDevice;
        /// <summary>
        /// Needs at least one row that is both checked and selectable; a checked row that cannot be
        /// selected does not enable the download.
        /// </summary>
        public bool CanStartDownload => !IsBusy && HasSourceData && SelectedParameterCount > 0 && TargetDevices.Any(device => device.IsChecked && device.CanSelect);

        /// <summary>
        /// 目标设备全选绑定值。
        /// </summary>
        public bool? TargetDevicesAllChecked
        {
            get { return _targetDevicesAllChecked; }
            set
            {
                // The equality check stops repeated notifications and ends the loop when device
                // updates call back into UpdateTargetDevicesAllChecked.
                if (_targetDevicesAllChecked == value)
                {
                    return;
                }

                _targetDevicesAllChecked = value;
                OnPropertyChanged(nameof(TargetDevicesAllChecked));
                // A null (mixed) value or a value written by UpdateTargetDevicesAllChecked only
                // updates the header; only a real user choice fans out to the rows.
                if (_isUpdatingTargetDevicesAllChecked || value is null)
                {
                    return;
                }

                // The sequence is snapshotted because each IsChecked change runs
                // TargetDevice_PropertyChanged, which recomputes visibility; with
                // OnlyShowCheckedDevices on, unchecking hides rows and would change the filtered
                // sequence mid-loop.
                foreach (var device in GetHeaderSelectableTargetDevices().ToArray())
                {
                    device.IsChecked = value.Value;
                }
            }
        }

        [RelayCommand]
        private async Task SelectDifferentParametersAsync()
        {
            // Compares against the checked, selectable targets, or against every selectable target
            // when none is checked.
            var targetDevices = TargetDevices
                .Where(device => device.IsChecked && device.CanSelect)
                .ToArray();
            if (targetDevices.Length == 0)
            {
                targetDevices = TargetDevices
                    .Where(device => device.CanSelect)
                    .ToArray();
            }

            if (targetDevices.Length == 0)
            {
                AppMessageBox.ShowInfo("当前没有可比较的同型号在线目标设备。", "批量下载");
                return;
            }

            try
            {
                IsBusy = true;
                NotifyStateChanged();

                // Targets are refreshed one after another, each behind its own progress dialog, so
                // the comparison below uses freshly read device values.
                foreach (var targetDevice in targetDevices)
                {
                    await ParameterReadProgressDialogService.ShowAsync(
                        "正在读取目标设备参数: " + targetDevice.DisplayName,
                        progress => targetDevice.Session.RefreshAsync(progress),
                        ParameterReadProgressDialogStyle.DownloadProgress);
                }

                // Hands the root a per-parameter predicate to apply across the tree; selection
                // counts and compare texts are then recomputed because the checked set may have
                // changed.
                RootNode.ApplyDifferences(parameter =>
                    IsDifferentFromAnyTarget(parameter, targetDevices));

                UpdateParameterSelectionStats();
                UpdateDeviceCompareTexts();
                NotifyStateChanged();

                // A zero selection count after applying differences is reported as the source
                // already matching the compared targets.
                if (SelectedParameterCount == 0)
                {
                    AppMessageBox.ShowInfo("源参数与所选目标驱动器参数一致，没有需要下载的差异参数。", "批量下载");
                }
            }
            catch (Exception ex)
            {
                // A failure on any target ends the loop before ApplyDifferences runs, so this call
                // leaves the parameter selection unchanged.
                AddLog("读取目标设备参数失败：" + ex.Message, true);
                AppMessageBox.ShowInfo("读取目标设备参数失败：" + ex.Message, "批量下载");
            }
            finally
            {
                // The busy flag is cleared in every outcome so the commands become available
                // again.
                IsBusy = false;
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// Returns true as soon as one target has the parameter in its catalog and either has no
        /// actual value or a different one. Example: source 50, target A holds 50, B lacks the key,
        /// C has no value read: A and B are passed over, and C returns true.
        /// </summary>
        private static bool IsDifferentFromAnyTarget(
            BatchDownloadParameterItemViewModel parameter,
            IReadOnlyCollection<BatchDownloadTargetDeviceItemViewModel> targetDevices)
        {
            // A parameter without a numeric value is never treated as different.
            if (parameter.NumericValue is null)
            {
                return false;
            }

            foreach (var target in targetDevices)
            {
                // A target whose catalog lacks the key is ignored rather than counted as
                // different.
                if (!target.Session.Catalog.TryGetDefinition(parameter.Key, out var targetDefinition)
                    || targetDefinition is null)
                {
                    continue;
                }

                // Values are compared with exact equality; a missing actual value falls through to
                // return true just like an unequal one.
                if (target.Session.Runtime.TryGetActualValue(targetDefinition.Key, out var targetValue)
                    && targetValue == parameter.NumericValue.Value)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        [RelayCommand]
        private async Task BrowseRecipeFileAsync()
        {
            // Cancelling the file picker leaves the loaded source untouched; confirming a file
            // reads it immediately.
            if (!SelectRecipeFile())
            {
                return;
            }

            await ReadSourceAsync();
        }

        [RelayCommand]
        private async Task ReadSourceAsync()
        {
            // The selection is captured first because RebuildSourceOptions replaces every option
            // instance.
            var sourceOption = SelectedSourceOption;
            if (sourceOption is null)
            {
                AppMessageBox.ShowInfo("请先选择批量下载的数据来源。", "批量下载");
                return;
            }

            // A recipe source with a blank path stops here, before any busy state or clearing
            // happens.
            if (sourceOption.Kind == BatchDownloadSourceKind.RecipeFile && string.IsNullOrWhiteSpace(RecipeFilePath))
            {
                AppMessageBox.ShowInfo("请先选择配方文件。", "批量下载");
                return;
            }

            try
            {
                IsBusy = true;
                NotifyStateChanged();

                // Rebuilding picks up sessions added or removed since the dialog opened, then
                // reselects the option with the same kind and case-insensitively equal session id.
                // If that session is gone, the selection RebuildSourceOptions made is kept.
                RebuildSourceOptions();
                SelectedSourceOption = SourceOptions.FirstOrDefault(option =>
                        option.Kind == sourceOption.Kind
                        && string.Equals(option.SessionId, sourceOption.SessionId, StringComparison.OrdinalIgnoreCase))
                    ?? SelectedSourceOption;
                // Falls back to the captured option only if the selection is null after the
                // rebuild.
                var currentSourceOption = SelectedSourceOption ?? sourceOption;
                // Target rows are recreated from the current sessions, and the previous log,
                // result summary and progress are cleared before reading; the previously loaded
                // groups stay until ApplySourceData replaces them.
                RebuildTargetDevices();
                ClearDownloadState();
                var sourceData = currentSourceOption.Kind == BatchDownloadSourceKind.RecipeFile
                    ? await ReadRecipeFileSourceWithProgressAsync()
                    : await ReadProjectDeviceSourceAsync(currentSourceOption);
                // Null means the reader already showed a message explaining why, so nothing more
                // is reported.
                if (sourceData is null)
                {
                    return;
                }

                ApplySourceData(sourceData);
            }
            catch (Exception ex)
            {
                // Exceptions from either reader are both written to the log as errors and shown to
                // the user.
                AddLog("读取源数据失败：" + ex.Message, true);
                AppMessageBox.ShowInfo("读取源数据失败：" + ex.Message, "批量下载");
            }
            finally
            {
                IsBusy = false;
                NotifyStateChanged();
            }
        }

        [RelayCommand]
        private async Task StartDownloadAsync()
        {
            // Nothing can be downloaded until a source catalog and at least one group exist.
            if (_sourceCatalog is null || Groups.Count == 0)
            {
                AppMessageBox.ShowInfo("请先读取批量下载的数据来源。", "批量下载");
                return;
            }

            // Builds requests from the checked parameters against the source catalog; each target
            // later gets them rebound to its own catalog.
            var requests = BatchDownloadSelectionBuilder.BuildWriteRequests(_sourceCatalog, Groups);
            if (requests.Count == 0)
            {
                AppMessageBox.ShowInfo("当前没有可下载的参数，请先勾选有效参数。", "批量下载");
                return;
            }

            // Refreshes online and match flags without auto-checking, so the user's unchecked rows
            // stay unchecked, but any row that can no longer be selected is unchecked. This also
            // clears every row's previous progress and details.
            RefreshTargetDeviceStates(autoCheckMatchedDevices: false);

            var selectedDevices = TargetDevices
                .Where(device => device.IsChecked && device.CanSelect)
                .ToArray();
            if (selectedDevices.Length == 0)
            {
                AppMessageBox.ShowInfo("当前没有可下载的目标设备，请先勾选已匹配的在线设备。", "批量下载");
                return;
            }

            try
            {
                IsBusy = true;
                NotifyStateChanged();
                // The overall total is devices times requests, for example 3 devices × 40
                // parameters = 120 steps.
                ResetProgress(selectedDevices, requests.Count);
                AddLog($"开始批量下载，共 {selectedDevices.Length} 台设备，{requests.Count} 条参数。");
                await ExecuteBatchDownloadAsync(selectedDevices, requests);
            }
            catch (Exception ex)
            {
                ResultSummaryText = UiLanguageService.Instance.Translate("批量下载异常终止：" + ex.Message);
                AddLog(ResultSummaryText, true);
                AppMessageBox.ShowInfo(ResultSummaryText, "批量下载");
            }
            finally
            {
                // The finally block re-enables the commands and rewrites the target summary even
                // after an aborted run.
                IsBusy = false;
                NotifyStateChanged();
                UpdateTargetSelectionStats();
            }
        }

        [RelayCommand]
        private void ExpandGroup(object? target)
        {
            // The root node is handled directly; a group or parameter row is resolved to its
            // group, and any other argument is ignored.
            if (target is BatchDownloadRootItemViewModel root)
            {
                root.IsExpanded = true;
                return;
            }

            var group = ResolveGroupItem(target);
            if (group is not null)
            {
                group.IsExpanded = true;
            }
        }

        [RelayCommand]
        private void CollapseGroup(object? target)
        {
            // Mirrors ExpandGroup: root directly, group or parameter row through ResolveGroupItem,
            // anything else ignored.
            if (target is BatchDownloadRootItemViewModel root)
            {
                root.IsExpanded = false;
                return;
            }

            var group = ResolveGroupItem(target);
            if (group is not null)
            {
                group.IsExpanded = false;
            }
        }

        [RelayCommand]
        private void ExpandAllGroups()
        {
            // Only top-level groups change; the root's own expanded state is left as it is.
            foreach (var group in Groups)
            {
                group.IsExpanded = true;
            }
        }

        [RelayCommand]
        private void CollapseAllGroups()
        {
            foreach (var group in Groups)
            {
                group.IsExpanded = false;
            }
        }

        [RelayCommand]
        private void CompareDevice(BatchDownloadTargetDeviceItemViewModel? targetDevice)
        {
            if (targetDevice is null)
            {
                return;
            }

            AppMessageBox.ShowInfo("参数界面对比功能接口待接入。\n目标设备：" + targetDevice.DisplayName, "批量下载");
        }

        [RelayCommand]
        private void ShowDownloadDetails(BatchDownloadTargetDeviceItemViewModel? targetDevice)
        {
            // Only rows that have recorded download details open the result dialog.
            if (targetDevice is null || !targetDevice.HasDownloadDetails)
            {
                return;
            }

            // The owner is the active batch download window if there is one, otherwise the
            // application's main window, so the dialog centres over it.
            var dialog = new BatchDownloadResultDialog(targetDevice)
            {
                Owner = Application.Current?.Windows
                    .OfType<BatchDownloadDialog>()
                    .FirstOrDefault(window => window.IsActive)
                    ?? Application.Current?.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // ShowDialog blocks until the result dialog is closed.
            dialog.ShowDialog();
        }

        [RelayCommand]
        private void Close()
        {
            // Closing is refused while a read, comparison or download holds IsBusy; CloseRequested
            // carries false as its argument.
            if (IsBusy)
            {
                AppMessageBox.ShowInfo("下载进行中，暂不允许关闭窗口。", "批量下载");
                return;
            }

            CloseRequested?.Invoke(this, false);
        }

        /// <summary>
        /// Devices are processed one at a time in list order. Each device accounts for exactly
        /// requests.Count steps of the overall progress, whether it succeeds, partly succeeds or
        /// throws.
        /// </summary>
        private async Task ExecuteBatchDownloadAsync(
            IReadOnlyList<BatchDownloadTargetDeviceItemViewModel> selectedDevices,
            IReadOnlyList<ParameterWriteRequest> requests)
        {
            // For example, 2 devices × 10 requests gives 20 steps.
            var totalSteps = selectedDevices.Count * requests.Count;
            var finishedSteps = 0;
            var successDeviceCount = 0;
            var partialSuccessDeviceCount = 0;
            var failedDeviceCount = 0;

            foreach (var targetDevice in selectedDevices)
            {
                targetDevice.StatusText = FormatProgressPercent(0);
                targetDevice.SuccessRateText = "-";
                targetDevice.ProgressValue = 0;
                targetDevice.ClearDownloadDetails();

                // A request whose key is missing from the target catalog becomes a failed result
                // instead of a write. The others are rebound to the target's definitions, so
                // access and limits come from the target.
                var targetRequests = RebindRequestsForTarget(targetDevice.Session, requests, out var missingDefinitionResults);
                // The read-only check runs on the rebound requests, so the target's own access
                // flag decides what is skipped.
                var skippedResults = missingDefinitionResults
                    .Concat(BuildPreWriteSkippedResults(targetRequests))
                    .ToArray();
                // Keyed case-insensitively by parameter key; if a key appears twice, the last
                // result wins.
                var skippedResultMap = skippedResults
                    .GroupBy(result => result.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
                // Only requests without a skip result reach the session write.
                var pendingRequests = targetRequests
                    .Where(request => !skippedResultMap.ContainsKey(request.Definition.Key))
                    .ToArray();
                // Skipped entries count as already completed. Example: 10 requests, 2 skipped, 3
                // reported written gives the device (2+3)×100/10 = 50% and overall progress base +
                // 5.
                var skippedCount = skippedResults.Length;
                // Captured per device because finishedSteps advances after the write, while
                // Progress callbacks are posted to the captured context and may run later.
                var deviceProgressBase = finishedSteps;
                var progress = new Progress<SessionParameterWriteProgress>(progressValue =>
                {
                    // The percentage is taken over the full request count, not over the pending
                    // requests.
                    targetDevice.ProgressValue = requests.Count == 0
                        ? 0
                        : (skippedCount + progressValue.CompletedCount) * 100d / requests.Count;
                    targetDevice.StatusText = FormatProgressPercent(targetDevice.ProgressValue);
                    UpdateOverallProgress(deviceProgressBase + skippedCount + progressValue.CompletedCount, totalSteps);
                });

                IReadOnlyList<SessionParameterWriteResult> results;
                try
                {
                    // Shows the skipped entries as done before any write starts.
                    UpdateOverallProgress(deviceProgressBase + skippedCount, totalSteps);
                    // When every request was skipped, no session call is made and the skip results
                    // become the device's results.
                    if (pendingRequests.Length == 0)
                    {
                        results = skippedResults;
                    }
                    else
                    {
                        // Called with CancellationToken.None, so a running write cannot be
                        // cancelled from this dialog.
                        var writeResults = await targetDevice.Session.WriteParametersAsync(pendingRequests, progress, CancellationToken.None);
                        results = skippedResults.Concat(writeResults).ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // A thrown write fails the whole device. Its steps are still added to the
                    // finished total, and every request gets a detail row: skipped ones keep their
                    // skip text, the rest carry the exception message. The loop then moves on to
                    // the next device.
                    finishedSteps += requests.Count;
                    // Keeps whatever percentage the last progress report reached before the
                    // failure.
                    targetDevice.StatusText = FormatProgressPercent(targetDevice.ProgressValue);
                    targetDevice.SuccessRateText = FormatSuccessRatePercent(0, requests.Count);
                    foreach (var request in requests)
                    {
                        if (skippedResultMap.TryGetValue(request.Definition.Key, out var skippedResult))
                        {
                            targetDevice.AddDownloadResult(request.Definition, FormatWriteResultText(skippedResult), false);
                        }
                        else
                        {
                            targetDevice.AddDownloadResult(request.Definition, "写入失败：" + ex.Message, false);
                        }
                    }

                    UpdateOverallProgress(finishedSteps, totalSteps);
                    UpdateSingleDeviceCompareText(targetDevice);
                    failedDeviceCount++;
                    AddLog(targetDevice.DisplayName + " 下载失败：" + ex.Message, true);
                    continue;
                }

                // The device's full step share is credited at once, replacing any partial progress
                // reports.
                finishedSteps += requests.Count;
                UpdateOverallProgress(finishedSteps, totalSteps);

                // One result per key, the last one winning, matched case-insensitively against the
                // original requests.
                var resultMap = results
                    .GroupBy(result => result.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
                // Success is counted over the original request list, so a request with no returned
                // result counts as unsuccessful.
                var successCount = requests.Count(request =>
                    resultMap.TryGetValue(request.Definition.Key, out var result) && result.Success);
                // A request with no returned result gets a synthesized failure, so every request
                // is either a success or part of failedResults.
                var failedResults = requests
                    .Select(request => resultMap.TryGetValue(request.Definition.Key, out var result)
                        ? result
                        : new SessionParameterWriteResult(request.Definition.Key, request.Value, false, "无返回结果"))
                    .Where(result => !result.Success)
                    .ToArray();
                // Skips are results whose message marks read-only, below-minimum or above-maximum
                // values. Missing-parameter results carry none of these marks and count as
                // failures. Example: 10 requests, 6 succeed, 2 read-only, 2 rejected gives 4
                // failed results, 2 skipped and 2 real failures.
                var skippedWriteCount = failedResults.Count(IsWriteSkipped);
                var failedCount = failedResults.Length - skippedWriteCount;

                targetDevice.ProgressValue = 100;
                targetDevice.StatusText = FormatProgressPercent(targetDevice.ProgressValue);
                targetDevice.SuccessRateText = FormatSuccessRatePercent(successCount, requests.Count);

                // Uncertain means the message says the write status is unknown or unconfirmed.
                var uncertainCount = failedResults.Count(IsWriteStatusUncertain);
                string deviceResultKey;
                // The first matching branch picks the label. Example: 10 requests all uncertain
                // gives the status-unknown label, while 10 failed with only 3 uncertain gives the
                // failed label.
                if (failedResults.Length == 0)
                {
                    deviceResultKey = "下载完成";
                }
                else if (failedCount == 0 && skippedWriteCount == failedResults.Length)
                {
                    deviceResultKey = "下载完成（已跳过不可写参数）";
                }
                else if (failedResults.Length == requests.Count && uncertainCount == failedResults.Length)
                {
                    deviceResultKey = "下载状态未知";
                }
                else if (failedResults.Length == requests.Count)
                {
                    deviceResultKey = "下载失败";
                }
                else if (uncertainCount > 0)
                {
                    deviceResultKey = "部分成功（含未确认）";
                }
                else
                {
                    deviceResultKey = "部分成功";
                }

                var deviceResultText = UiLanguageService.Instance.Translate(deviceResultKey);

                // The device tally uses its own rule: no failed results counts as success, no
                // successes with at least one real failure counts as failed, and everything else
                // as partial. For example, 10 skipped and 0 successes counts as partial.
                if (failedResults.Length == 0)
                {
                    successDeviceCount++;
                }
                else if (successCount == 0 && failedCount > 0)
                {
                    failedDeviceCount++;
                }
                else
                {
                    partialSuccessDeviceCount++;
                }

                AddLog($"{targetDevice.DisplayName} {deviceResultText}，成功 {successCount} 条，跳过 {skippedWriteCount} 条，失败 {failedCount} 条。");

                // Detail rows follow the original request order, with a failure row for any
                // request that got no result.
                foreach (var request in requests)
                {
                    if (!resultMap.TryGetValue(request.Definition.Key, out var result))
                    {
                        targetDevice.AddDownloadResult(request.Definition, "写入失败：无返回结果", false);
                        continue;
                    }

                    var resultText = FormatWriteResultText(result);
                    // A successful write to a PowerCycle or PowerCycleLocked parameter gets a note
                    // that it takes effect after power is cycled.
                    if (result.Success
                        && request.Definition.ChangeState is ParameterChangeState.PowerCycle or ParameterChangeState.PowerCycleLocked)
                    {
                        resultText += "（需重新上电后生效）";
                    }

                    targetDevice.AddDownloadResult(request.Definition, resultText, result.Success);
                }

                foreach (var failedResult in failedResults)
                {
                    // Skipped entries are logged without the error flag; real and uncertain
                    // failures are flagged as errors.
                    AddLog($"{targetDevice.DisplayName} - {failedResult.Key} {FormatWriteResultText(failedResult)}", !IsWriteSkipped(failedResult));
                }

                UpdateSingleDeviceCompareText(targetDevice);
            }

            // The summary is written once, after every device has been processed.
            ResultSummaryText = UiLanguageService.Instance.Translate($"下载完成：成功 {successDeviceCount} 台，部分成功 {partialSuccessDeviceCount} 台，失败 {failedDeviceCount} 台。");
            AddLog(ResultSummaryText);
        }

        /// <summary>
        /// Source fields are stored first so matching and column layout use the new source, then
        /// the groups are loaded, then target states are refreshed with every selectable row
        /// auto-checked, and finally the counts are recomputed.
        /// </summary>
        private void ApplySourceData(BatchDownloadSourceData sourceData)
        {
            _loadedSourceKind = sourceData.SourceKind;
            _sourceCatalog = sourceData.Catalog;
            _sourceDeviceIdentity = sourceData.SourceIdentity;
            _sourceSessionId = sourceData.SourceSessionId;
            // These computed properties read a private field that raises no notification of its
            // own.
            OnPropertyChanged(nameof(SourceValueHeaderText));
            OnPropertyChanged(nameof(SourceDefaultColumnWidth));
            OnPropertyChanged(nameof(SourceDefaultColumnVisibility));

            ReloadGroups(sourceData.Groups);
            // Auto-check mode sets IsChecked to CanSelect for every row, so unselectable rows end
            // up unchecked.
            RefreshTargetDeviceStates(autoCheckMatchedDevices: true);
            UpdateParameterSelectionStats();
            UpdateTargetSelectionStats();
            UpdateDeviceCompareTexts();

            SourceSummaryText = UiLanguageService.Instance.Translate($"已读取 {sourceData.SourceDescription}，共 {TotalParameterCount} 条参数，当前勾选 {SelectedParameterCount} 条。");
            ResultSummaryText = string.Empty;
            AddLog(SourceSummaryText);
        }

        /// <summary>
        /// Shows a message and returns null for a blank path, a missing file, or a file that yields
        /// no usable groups.
        /// </summary>
        private BatchDownloadSourceData? ReadRecipeFileSource()
        {
            if (string.IsNullOrWhiteSpace(RecipeFilePath))
            {
                AppMessageBox.ShowInfo("请先选择配方文件。", "批量下载");
                return null;
            }

            if (!File.Exists(RecipeFilePath))
            {
                AppMessageBox.ShowInfo("选择的配方文件不存在，请重新选择。", "批量下载");
                return null;
            }

            // The file is parsed against the current session's catalog, so the source uses that
            // session's catalog and identity, and targets are matched against that identity.
            var groupSnapshots = BatchDownloadSnapshotBuilder.BuildRecipeFileSnapshots(RecipeFilePath, _currentSession.Catalog);
            if (groupSnapshots.Count == 0)
            {
                AppMessageBox.ShowInfo("配方文件中没有可用于批量下载的有效参数。", "批量下载");
                return null;
            }

            // A null session id means no target row is flagged as the source device.
            return new BatchDownloadSourceData(
                BatchDownloadSourceKind.RecipeFile,
                _currentSession.Catalog,
                _currentSession.DeviceIdentity,
                null,
                UiLanguageService.Instance.Translate("配方文件 " + Path.GetFileName(RecipeFilePath)),
                groupSnapshots);
        }

        private async Task<BatchDownloadSourceData?> ReadRecipeFileSourceWithProgressAsync()
        {
            BatchDownloadSourceData? sourceData = null;
            // The callback runs ReadRecipeFileSource synchronously and returns a completed task;
            // the result comes back through the captured local, since the callback itself returns
            // only a Task.
            await ParameterReadProgressDialogService.ShowAsync(
                UiLanguageService.Instance.Translate("正在读取功能码: " + Path.GetFileName(RecipeFilePath)),
                progress =>
                {
                    progress.Report(new ParameterReadProgressInfo(
                        Path.GetFileName(RecipeFilePath),
                        1,
                        RecipeFileReadProgressSteps,
                        string.Empty,
                        string.Empty,
                        UiLanguageService.Instance.Translate("正在读取配方文件...")));
                    sourceData = ReadRecipeFileSource();
                    progress.Report(new ParameterReadProgressInfo(
                        Path.GetFileName(RecipeFilePath),
                        RecipeFileReadProgressSteps,
                        RecipeFileReadProgressSteps,
                        string.Empty,
                        string.Empty,
                        UiLanguageService.Instance.Translate("配方文件读取完成。")));
                    return Task.CompletedTask;
                },
                ParameterReadProgressDialogStyle.DownloadProgress);
            return sourceData;
        }

        private bool SelectRecipeFile()
        {
            // The picker opens pre-filled with the current path; the method returns true only when
            // the user confirms, after storing the chosen path.
            var dialog = new OpenFileDialog
            {
                Title = UiLanguageService.Instance.Translate("选择配方文件"),
                Filter = "CSV (*.csv)|*.csv|TXT (*.txt)|*.txt|All Files (*.*)|*.*",
                FileName = RecipeFilePath
            };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            RecipeFilePath = dialog.FileName;
            return true;
        }

        private Task<BatchDownloadSourceData?> ReadProjectDeviceSourceAsync(BatchDownloadSourceOption sourceOption)
        {
            // All checks are synchronous, and each rejection shows a message and returns a
            // completed task with a null result.
            if (string.IsNullOrWhiteSpace(sourceOption.SessionId))
            {
                AppMessageBox.ShowInfo("请选择工程设备。", "批量下载");
                return Task.FromResult<BatchDownloadSourceData?>(null);
            }

            var session = _applicationHost.Sessions.GetSession(sourceOption.SessionId);
            if (session is null)
            {
                AppMessageBox.ShowInfo("选中的工程设备不存在，请重新选择。", "批量下载");
                return Task.FromResult<BatchDownloadSourceData?>(null);
            }

            // Uses the values saved in the project rather than live device values; a session with
            // nothing saved cannot serve as a source.
            if (!_applicationHost.Projects.TryGetSavedActualValues(session.SessionId, out var savedValues))
            {
                AppMessageBox.ShowInfo("当前工程设备尚未保存参数，请先读取参数并保存工程。", "批量下载");
                return Task.FromResult<BatchDownloadSourceData?>(null);
            }

            var groupSnapshots = BatchDownloadSnapshotBuilder.BuildSavedProjectSnapshots(session.Catalog, savedValues);
            if (groupSnapshots.Count == 0)
            {
                AppMessageBox.ShowInfo("当前工程设备没有可用于批量下载的参数。", "批量下载");
                return Task.FromResult<BatchDownloadSourceData?>(null);
            }

            // The session id is kept so that the same session's row is flagged as the source
            // device in the target list.
            return Task.FromResult<BatchDownloadSourceData?>(new BatchDownloadSourceData(
                BatchDownloadSourceKind.ProjectDevice,
                session.Catalog,
                session.DeviceIdentity,
                session.SessionId,
                UiLanguageService.Instance.Translate("工程设备 " + session.DisplayName),
                groupSnapshots));
        }

        /// <summary>
        /// The recipe option always comes first, followed by one project-device option per session
        /// in host order. Selection prefers the previous kind and session id, then the current
        /// session's entry, then the first option. On the first call nothing is selected, so the
        /// current session's entry wins.
        /// </summary>
        private void RebuildSourceOptions()
        {
            var previousSelectionKind = SelectedSourceOption?.Kind;
            var previousSessionId = SelectedSourceOption?.SessionId;

            SourceOptions.Clear();
            SourceOptions.Add(new BatchDownloadSourceOption(
                BatchDownloadSourceKind.RecipeFile,
                UiLanguageService.Instance.Translate("配方文件"),
                null));
            foreach (var session in _applicationHost.Sessions.Sessions)
            {
                SourceOptions.Add(new BatchDownloadSourceOption(
                    BatchDownloadSourceKind.ProjectDevice,
                    BuildSourceOptionDisplayName(session),
                    session.SessionId));
            }

            // A previous recipe selection survives because both session ids are null and
            // string.Equals treats two nulls as equal.
            SelectedSourceOption = SourceOptions.FirstOrDefault(option =>
                    option.Kind == previousSelectionKind
                    && string.Equals(option.SessionId, previousSessionId, StringComparison.OrdinalIgnoreCase))
                ?? SourceOptions.FirstOrDefault(option =>
                    option.Kind == BatchDownloadSourceKind.ProjectDevice
                    && string.Equals(option.SessionId, _currentSession.SessionId, StringComparison.OrdinalIgnoreCase))
                ?? SourceOptions.FirstOrDefault();
        }

        private void RebuildTargetDevices()
        {
            // Old rows are unsubscribed before clearing so discarded rows no longer call back into
            // this view model.
            foreach (var targetDevice in TargetDevices)
            {
                targetDevice.PropertyChanged -= TargetDevice_PropertyChanged;
            }

            TargetDevices.Clear();
            foreach (var session in _applicationHost.Sessions.Sessions)
            {
                // Every session gets a row, offline ones included; only IsOnline is set here, and
                // the match and source flags stay at their defaults until
                // RefreshTargetDeviceStates runs.
                var targetDevice = new BatchDownloadTargetDeviceItemViewModel(session)
                {
                    IsOnline = session.IsOnline,
                    StatusText = FormatProgressPercent(0)
                };
                targetDevice.PropertyChanged += TargetDevice_PropertyChanged;
                TargetDevices.Add(targetDevice);
            }

            UpdateTargetDeviceVisibility();
            UpdateTargetSelectionStats();
        }

        private void ReloadGroups(IReadOnlyList<BatchDownloadGroupSnapshot> groupSnapshots)
        {
            // The handler is detached from the old parameter rows first so replaced rows stop
            // driving the counts.
            foreach (var group in Groups)
            {
                foreach (var parameter in group.Parameters)
                {
                    parameter.PropertyChanged -= Parameter_PropertyChanged;
                }
            }

            var groups = new List<BatchDownloadGroupItemViewModel>(groupSnapshots.Count);
            foreach (var groupSnapshot in groupSnapshots)
            {
                var group = new BatchDownloadGroupItemViewModel(groupSnapshot);
                foreach (var parameter in group.Parameters)
                {
                    parameter.PropertyChanged += Parameter_PropertyChanged;
                }

                groups.Add(group);
            }

            // RootNode backs Groups, so the new list becomes visible through Groups; the dependent
            // flags and counts are then raised or recomputed.
            RootNode.ReloadGroups(groups);
            OnPropertyChanged(nameof(HasSourceData));
            OnPropertyChanged(nameof(HasDifferentSourceParameters));
            UpdateParameterSelectionStats();
        }

        private void RefreshTargetDeviceStates(bool autoCheckMatchedDevices)
        {
            // Recomputes each row's online, match and source flags and wipes its previous
            // progress, success rate and details.
            foreach (var targetDevice in TargetDevices)
            {
                targetDevice.IsOnline = targetDevice.Session.IsOnline;
                targetDevice.IsVersionMatched = IsTargetDeviceMatched(targetDevice.Session.DeviceIdentity);
                // The source flag needs a non-blank source session id that matches
                // case-insensitively, so a recipe source never flags any row.
                targetDevice.IsSourceDevice = !string.IsNullOrWhiteSpace(_sourceSessionId)
                    && string.Equals(targetDevice.SessionId, _sourceSessionId, StringComparison.OrdinalIgnoreCase);
                // The status text is computed after the flags because it depends on CanSelect.
                targetDevice.StatusText = ResolveTargetStatusText(targetDevice);
                targetDevice.SuccessRateText = "-";
                targetDevice.ProgressValue = 0;
                targetDevice.ClearDownloadDetails();

                // In auto-check mode checked state mirrors CanSelect; otherwise only rows that
                // cannot be selected are unchecked and the user's choices are kept.
                if (autoCheckMatchedDevices)
                {
                    targetDevice.IsChecked = targetDevice.CanSelect;
                }
                else if (!targetDevice.CanSelect)
                {
                    targetDevice.IsChecked = false;
                }
            }

            UpdateTargetDeviceVisibility();
            UpdateTargetSelectionStats();
        }

        private string ResolveTargetStatusText(BatchDownloadTargetDeviceItemViewModel targetDevice)
        {
            // Shows "-" before any source is loaded or for a row that cannot be selected, and 0%
            // otherwise.
            if (!HasSourceData || !targetDevice.CanSelect)
            {
                return "-";
            }

            return FormatProgressPercent(0);
        }

        /// <summary>
        /// Before any source is loaded, nothing matches.
        /// </summary>
        private bool IsTargetDeviceMatched(DeviceIdentity targetIdentity)
        {
            if (_sourceDeviceIdentity is null)
            {
                return false;
            }

            // The actual identity comparison is delegated to BatchDownloadSelectionBuilder.
            return BatchDownloadSelectionBuilder.IsTargetDeviceMatched(_sourceDeviceIdentity, targetIdentity);
        }

        private void UpdateDeviceCompareTexts()
        {
            foreach (var targetDevice in TargetDevices)
            {
                targetDevice.CompareText = "-";
            }
        }

        private static void UpdateSingleDeviceCompareText(BatchDownloadTargetDeviceItemViewModel targetDevice)
        {
            targetDevice.CompareText = "-";
        }

        private void Parameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes on parameter rows trigger recounting; any other property
            // change is ignored.
            if (e.PropertyName != nameof(BatchDownloadParameterItemViewModel.IsChecked))
            {
                return;
            }

            UpdateParameterSelectionStats();
            UpdateDeviceCompareTexts();
            NotifyStateChanged();
        }

        private void TargetDevice_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these four properties affect visibility, selectable counts or the header
            // checkbox. Each check toggle therefore recomputes visibility for every row.
            if (e.PropertyName != nameof(BatchDownloadTargetDeviceItemViewModel.IsChecked)
                && e.PropertyName != nameof(BatchDownloadTargetDeviceItemViewModel.IsOnline)
                && e.PropertyName != nameof(BatchDownloadTargetDeviceItemViewModel.IsVersionMatched)
                && e.PropertyName != nameof(BatchDownloadTargetDeviceItemViewModel.IsSourceDevice))
            {
                return;
            }

            UpdateTargetDeviceVisibility();
            UpdateTargetSelectionStats();
            NotifyStateChanged();
        }

        private void UpdateParameterSelectionStats()
        {
            // Counts every parameter across the groups, and the selected ones as reported by each
            // group; RootNode.RefreshState then lets the root reflect its children's new state.
            TotalParameterCount = Groups.SelectMany(group => group.Parameters).Count();
            SelectedParameterCount = Groups.SelectMany(group => group.GetSelectedParameters()).Count();
            RootNode.RefreshState();
            OnPropertyChanged(nameof(HasSourceData));
            OnPropertyChanged(nameof(HasDifferentSourceParameters));
            NotifyStateChanged();
        }

        private void UpdateTargetSelectionStats()
        {
            MatchedDeviceCount = TargetDevices.Count(device => device.CanSelect);
            SelectedDeviceCount = TargetDevices.Count(device => device.IsChecked && device.CanSelect);
            // Before a source is loaded, the summary keeps the placeholder text regardless of the
            // counts.
            TargetSummaryText = UiLanguageService.Instance.Translate(HasSourceData
                ? $"已匹配 {MatchedDeviceCount} 台在线设备，当前勾选 {SelectedDeviceCount} 台。"
                : "读取源数据后会自动匹配相同在线设备。");
            // The header is recomputed because the counts above may have changed which rows are
            // checked.
            UpdateTargetDevicesAllChecked();
            NotifyStateChanged();
        }

        private void UpdateTargetDeviceVisibility()
        {
            foreach (var targetDevice in TargetDevices)
            {
                // With a source loaded, only selectable rows show, and only checked ones when
                // OnlyShowCheckedDevices is on; the version filter is ignored then. Before a
                // source, both filters apply as chosen, so with both off every row is visible.
                targetDevice.IsVisible = HasSourceData
                    ? targetDevice.CanSelect && (!OnlyShowCheckedDevices || targetDevice.IsChecked)
                    : (!OnlyShowVersionMatchedDevices || targetDevice.IsVersionMatched)
                        && (!OnlyShowCheckedDevices || targetDevice.IsChecked);
            }

            // The header considers only visible rows, so it must be recomputed after visibility
            // changes.
            UpdateTargetDevicesAllChecked();
        }

        private void ClearDownloadState()
        {
            ResultSummaryText = string.Empty;
            // A zero total puts the bar at 0 with the text "0 / 0".
            UpdateOverallProgress(0, 0);
            Logs.Clear();
            OnPropertyChanged(nameof(HasLogs));
        }

        private void ResetProgress(IEnumerable<BatchDownloadTargetDeviceItemViewModel> selectedDevices, int parameterCount)
        {
            // Every row is reset, not only the selected ones, so unselected rows do not keep
            // results from an earlier run.
            foreach (var targetDevice in TargetDevices)
            {
                targetDevice.ProgressValue = 0;
                targetDevice.SuccessRateText = "-";
                targetDevice.StatusText = ResolveTargetStatusText(targetDevice);
                targetDevice.ClearDownloadDetails();
            }

            UpdateOverallProgress(0, selectedDevices.Count() * parameterCount);
            ResultSummaryText = string.Empty;
        }

        private void UpdateOverallProgress(int completed, int total)
        {
            // Example: 7 of 20 gives 35 and the text "7 / 20 (35%)"; 1 of 3 gives 33.33… shown as
            // 33.3%. A zero or negative total gives 0.
            OverallProgressValue = total <= 0 ? 0 : completed * 100d / total;
            OverallProgressText = total <= 0 ? "0 / 0" : $"{completed} / {total} ({OverallProgressValue:0.#}%)";
        }

        private IEnumerable<BatchDownloadTargetDeviceItemViewModel> GetHeaderSelectableTargetDevices()
        {
            // The header only acts on rows that are both visible and selectable, so hidden rows
            // are never toggled by it.
            return TargetDevices.Where(device => device.IsVisible && device.CanSelect);
        }

        private void UpdateTargetDevicesAllChecked()
        {
            // The guard is up for the whole computation. No rows gives false, all checked gives
            // true, none checked gives false, and a mix gives null.
            _isUpdatingTargetDevicesAllChecked = true;
            var devices = GetHeaderSelectableTargetDevices().ToArray();
            bool? allChecked;
            if (devices.Length == 0)
            {
                allChecked = false;
            }
            else if (devices.All(device => device.IsChecked))
            {
                allChecked = true;
            }
            else if (devices.All(device => !device.IsChecked))
            {
                allChecked = false;
            }
            else
            {
                allChecked = null;
            }

            // Written through the setter while the guard is up, so only the header and its
            // notification change.
            TargetDevicesAllChecked = allChecked;
            _isUpdatingTargetDevicesAllChecked = false;
        }

        private static string BuildSourceOptionDisplayName(IDeviceSession session)
        {
            // The identity text is appended in parentheses only when it is not blank.
            if (!string.IsNullOrWhiteSpace(session.DeviceIdentity.DisplayText))
            {
                return session.DisplayName + " (" + session.DeviceIdentity.DisplayText + ")";
            }

            return session.DisplayName;
        }

        private static string FormatProgressPercent(double progressValue)
        {
            // Clamps to 0–100 and formats invariantly with up to six significant digits:
            // 33.3333333 becomes "33.3333%", and 100 becomes "100%".
            return Math.Clamp(progressValue, 0, 100).ToString("G6", CultureInfo.InvariantCulture) + "%";
        }

        private static string FormatSuccessRatePercent(int successCount, int totalCount)
        {
            // Example: 7 of 9 gives "77.7778%"; a zero total gives "0%" instead of dividing.
            if (totalCount <= 0)
            {
                return "0%";
            }

            return FormatProgressPercent(successCount * 100d / totalCount);
        }

        private static IReadOnlyList<SessionParameterWriteResult> BuildPreWriteSkippedResults(IReadOnlyList<ParameterWriteRequest> requests)
        {
            var results = new List<SessionParameterWriteResult>();
            foreach (var request in requests)
            {
                // Each skip becomes a failed result whose message contains the read-only mark,
                // which IsWriteSkipped later recognises as a skip.
                var skipReason = GetPreWriteSkipReason(request);
                if (skipReason is not null)
                {
                    results.Add(new SessionParameterWriteResult(request.Definition.Key, request.Value, false, skipReason));
                }
            }

            return results;
        }

        private static IReadOnlyList<ParameterWriteRequest> RebindRequestsForTarget(
            IDeviceSession session,
            IReadOnlyList<ParameterWriteRequest> sourceRequests,
            out IReadOnlyList<SessionParameterWriteResult> missingDefinitionResults)
        {
            // Order is preserved, and each source request lands in exactly one of the two lists.
            var reboundRequests = new List<ParameterWriteRequest>(sourceRequests.Count);
            var missingResults = new List<SessionParameterWriteResult>();
            foreach (var request in sourceRequests)
            {
                if (!session.Catalog.TryGetDefinition(request.Definition.Key, out var targetDefinition)
                    || targetDefinition is null)
                {
                    // This message carries no skip mark, so a missing parameter is later counted
                    // as a real failure rather than a skip.
                    missingResults.Add(new SessionParameterWriteResult(
                        request.Definition.Key,
                        request.Value,
                        false,
                        "当前设备缺少参数 " + request.Definition.Key + "，已跳过下载。"));
                }
                else
                {
                    reboundRequests.Add(new ParameterWriteRequest(targetDefinition, request.Value));
                }
            }

            missingDefinitionResults = missingResults;
            return reboundRequests;
        }

        private static string? GetPreWriteSkipReason(ParameterWriteRequest request)
        {
            ParameterDefinition definition = request.Definition;
            // Only ReadOnly access leads to a skip here; other access levels and value ranges are
            // left to the session write.
            if (definition.Access == ParameterAccess.ReadOnly)
            {
                return "参数 " + definition.Key + " 为只读参数，已跳过下载。";
            }

            return null;
        }

        private static string FormatWriteResultText(SessionParameterWriteResult result)
        {
            // Success first, then skips; a message already starting with an uncertain prefix is
            // returned unchanged so the prefix is not doubled.
            if (result.Success)
            {
                return "写入成功";
            }

            if (IsWriteSkipped(result))
            {
                return "已跳过：" + result.ErrorMessage;
            }

            var errorMessage = result.ErrorMessage ?? string.Empty;
            if (errorMessage.StartsWith("写入未确认", StringComparison.Ordinal)
                || errorMessage.StartsWith("写入状态未知", StringComparison.Ordinal))
            {
                return errorMessage;
            }

            // A message with the uncertain mark elsewhere in its text gets the status-unknown
            // prefix; any other message gets the failure prefix.
            return IsWriteStatusUncertain(result)
                ? "写入状态未知：" + errorMessage
                : "写入失败：" + errorMessage;
        }

        private static bool IsWriteStatusUncertain(SessionParameterWriteResult result)
        {
            // A null message is never uncertain; the check is an ordinal substring match on either
            // mark.
            return (result.ErrorMessage?.Contains("写入状态未知", StringComparison.Ordinal) ?? false)
                || (result.ErrorMessage?.Contains("写入未确认", StringComparison.Ordinal) ?? false);
        }

        private static bool IsWriteSkipped(SessionParameterWriteResult result)
        {
            // A skip is classified purely by substring; only the read-only text is produced inside
            // this class.
            var errorMessage = result.ErrorMessage ?? string.Empty;
            return errorMessage.Contains("只读参数", StringComparison.Ordinal)
                || errorMessage.Contains("小于最小值", StringComparison.Ordinal)
                || errorMessage.Contains("大于最大值", StringComparison.Ordinal);
        }

        private void AddLog(string message, bool isError = false)
        {
            // Stamps local time as HH:mm:ss and translates the message here, so callers pass
            // untranslated text.
            Logs.Add(new BatchDownloadLogEntry(
                DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                UiLanguageService.Instance.Translate(message),
                isError));
            OnPropertyChanged(nameof(HasLogs));
        }

        private void NotifyStateChanged()
        {
            // These two computed flags depend on IsBusy, the selection, the counts and the target
            // rows, none of which notify them, so every state change calls this method.
            OnPropertyChanged(nameof(CanReadSource));
            OnPropertyChanged(nameof(CanStartDownload));
        }

        private BatchDownloadGroupItemViewModel? ResolveGroupItem(object? target)
        {
            // A parameter row resolves to the first group whose Group name matches
            // case-insensitively; any other argument gives null.
            if (target is BatchDownloadGroupItemViewModel group)
            {
                return group;
            }

            if (target is BatchDownloadParameterItemViewModel parameter)
            {
                return Groups.FirstOrDefault(item =>
                    string.Equals(item.Group, parameter.Group, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        partial void OnSelectedSourceOptionChanged(BatchDownloadSourceOption? value)
        {
            // Notifies the two flags computed from the selected option, plus the command flags.
            OnPropertyChanged(nameof(IsRecipeFileSource));
            OnPropertyChanged(nameof(IsProjectDeviceSource));
            NotifyStateChanged();
        }

        partial void OnRecipeFilePathChanged(string value)
        {
            // Re-evaluates the command flags when the recipe path changes.
            NotifyStateChanged();
        }

        partial void OnOnlyShowVersionMatchedDevicesChanged(bool value)
        {
            // A filter change alters visibility first, then the counts and the header, which
            // depend on it.
            UpdateTargetDeviceVisibility();
            UpdateTargetSelectionStats();
        }

        partial void OnOnlyShowCheckedDevicesChanged(bool value)
        {
            // Same sequence as the version filter: visibility first, then counts and header.
            UpdateTargetDeviceVisibility();
            UpdateTargetSelectionStats();
        }
    }
}
