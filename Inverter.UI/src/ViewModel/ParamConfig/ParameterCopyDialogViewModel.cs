/*
 * Drives the parameter-copy dialog. It lists the source session's writable function codes, or
 * those of one motor group, each with the value the source holds, plus the project sessions that
 * can receive them. The constructor picks the targets and the motor scopes and builds the first
 * list. Changing the mode or the selected motor scope rebuilds the list through the generated
 * change hooks. CopyAsync checks that something is ticked on both sides, then runs
 * CopyCheckedAsync, which writes to each checked target in turn through CopyToTargetAsync. It then
 * raises CloseRequested and shows a modal result window per target; Close is refused while IsBusy
 * is set.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.ParamConfig;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// Copies the values of the current device (the source) to other devices of the project: every
/// writable function code, or one motor parameter group. Only devices the batch download would
/// match (same model, power section and firmware) are offered as targets.
/// </summary>
public sealed partial class ParameterCopyDialogViewModel : BaseViewModel
{
    private const string DialogTitle = "Ui.ParameterCopy.Title|参数拷贝";

    /// <summary>
    /// The source catalog decides which codes are offered, and the source runtime supplies the
    /// values that are copied.
    /// </summary>
    private readonly IDeviceSession _sourceSession;

    [ObservableProperty]
    private ParameterCopyMode _copyMode;

    [ObservableProperty]
    private MotorParameterGroupScopeCatalog.Scope? _selectedMotorScope;

    public ParameterCopyDialogViewModel(InverterApplicationHost applicationHost, IDeviceSession currentSession)
    {
        _sourceSession = currentSession;
        // The display name is followed by the identity text in brackets, or shown alone when the
        // identity text is blank.
        SourceDeviceName = string.IsNullOrWhiteSpace(currentSession.DeviceIdentity.DisplayText)
            ? currentSession.DisplayName
            : $"{currentSession.DisplayName} ({currentSession.DeviceIdentity.DisplayText})";
        // Targets are all other sessions, by SessionId, that the batch-download match accepts for
        // the source identity. None starts checked, because IsChecked defaults to false.
        Targets = new ObservableCollection<ParameterCopyTargetItemViewModel>(applicationHost.Sessions.Sessions
            .Where(session => session.SessionId != currentSession.SessionId
                && BatchDownloadSelectionBuilder.IsTargetDeviceMatched(currentSession.DeviceIdentity, session.DeviceIdentity))
            .Select(session => new ParameterCopyTargetItemViewModel(session)));
        // Only the motor groups the source's catalog holds are offered.
        MotorScopes = MotorParameterGroupScopeCatalog.GetScopes()
            .Where(scope => MotorParameterGroupScopeCatalog.HasAnyDefinition(currentSession.Catalog, scope))
            .ToArray();
        // The field is set, not the property, so OnSelectedMotorScopeChanged does not run here,
        // and RebuildParameters builds the list once. When no motor scope is offered this is null,
        // and motor mode then lists nothing.
        _selectedMotorScope = MotorScopes.FirstOrDefault();
        RebuildParameters();
        // The message depends only on whether any target matched.
        StatusMessage = Targets.Count == 0
            ? "Ui.ParameterCopy.NoMatchedTarget|工程中没有与源设备型号和固件版本一致的其它设备。"
            : "Ui.ParameterCopy.SelectParameters|请勾选需要拷贝的功能码。";
    }

    public string SourceDeviceName { get; }

    public ObservableCollection<ParameterCopyParameterItemViewModel> Parameters { get; } = [];

    public ObservableCollection<ParameterCopyTargetItemViewModel> Targets { get; }

    public IReadOnlyList<MotorParameterGroupScopeCatalog.Scope> MotorScopes { get; }

    /// <summary>
    /// Each of these is bound to one radio button. The getters follow CopyMode, and
    /// OnCopyModeChanged raises change notifications for both.
    /// </summary>
    public bool IsDeviceFunctionCodeMode
    {
        get => CopyMode == ParameterCopyMode.DeviceFunctionCode;
        set
        {
            // Only the radio button being checked changes the mode.
            if (value)
            {
                CopyMode = ParameterCopyMode.DeviceFunctionCode;
            }
        }
    }

    public bool IsMotorParameterGroupMode
    {
        get => CopyMode == ParameterCopyMode.MotorParameterGroup;
        set
        {
            if (value)
            {
                CopyMode = ParameterCopyMode.MotorParameterGroup;
            }
        }
    }

    /// <summary>
    /// Raised with true after a copy and with false when the dialog is closed without one.
    /// </summary>
    public event EventHandler<bool>? CloseRequested;

    [RelayCommand]
    private async Task CopyAsync()
    {
        // Rows start checked, so this only triggers when the user unticks every row or the list is
        // empty.
        if (!Parameters.Any(parameter => parameter.IsChecked))
        {
            AppMessageBox.ShowInfo("Ui.ParameterCopy.NoParameter|请至少勾选一条可拷贝的功能码。", DialogTitle);
            return;
        }

        if (!Targets.Any(target => target.IsChecked))
        {
            AppMessageBox.ShowInfo("Ui.ParameterCopy.NoTarget|请先选择目标设备。", DialogTitle);
            return;
        }

        // Write failures become failed rows inside CopyToTargetAsync, so results holds one entry
        // per checked target.
        var results = await CopyCheckedAsync();
        // The dialog closes before the results show, one result window per target.
        CloseRequested?.Invoke(this, true);
        foreach (var result in results)
        {
            // ShowDialog is modal, so each result window opens only after the previous one has
            // closed.
            ShowResultDialog(result);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // IsBusy is true only inside CopyCheckedAsync, from its start until its finally block.
        if (IsBusy)
        {
            AppMessageBox.ShowInfo("Ui.ParameterCopy.Busy|拷贝进行中，暂不允许关闭窗口。", DialogTitle);
            return;
        }

        CloseRequested?.Invoke(this, false);
    }

    /// <summary>
    /// Copies the checked function codes to the checked targets one after another and returns one
    /// result per target. A target that fails does not stop the others.
    /// </summary>
    internal async Task<IReadOnlyList<ParameterCopyResultDialogViewModel>> CopyCheckedAsync()
    {
        // The ticked rows and targets are copied into arrays before the first await, so the copy
        // uses the selection as it was when it started.
        var parameters = Parameters.Where(parameter => parameter.IsChecked).ToArray();
        var targets = Targets.Where(target => target.IsChecked).ToArray();
        var results = new List<ParameterCopyResultDialogViewModel>(targets.Length);
        try
        {
            IsBusy = true;
            StatusMessage = "Ui.ParameterCopy.Running|正在执行参数拷贝...";
            // Targets are written one after another, never in parallel. Each target's StatusText
            // is updated as soon as its own copy ends.
            foreach (var target in targets)
            {
                var result = await CopyToTargetAsync(target.Session, parameters);
                target.StatusText = result.SummaryText;
                results.Add(result);
            }

            StatusMessage = "Ui.ParameterCopy.Completed|拷贝完成";
        }
        finally
        {
            // Clearing IsBusy in finally lets Close work again even when a copy throws.
            IsBusy = false;
        }

        return results;
    }

    /// <summary>
    /// Values are bound to the target's own definitions by key. An online target is written
    /// through the device, an offline one gets the values in its stored copy.
    /// </summary>
    private static async Task<ParameterCopyResultDialogViewModel> CopyToTargetAsync(
        IDeviceSession target,
        IReadOnlyList<ParameterCopyParameterItemViewModel> parameters)
    {
        // Keys compare without regard to case, so a write result's key finds the source row even
        // if its case differs.
        var outcomes = new Dictionary<string, (string Text, bool Success)>(StringComparer.OrdinalIgnoreCase);
        var requests = new List<ParameterWriteRequest>(parameters.Count);
        foreach (var parameter in parameters)
        {
            // Each source row ends in exactly one of four states: source not read, missing on the
            // target, read-only on the target, or queued as a write request. The lookup uses the
            // target's catalog, so the request carries the target's own definition together with
            // the source value.
            if (parameter.Value is not long value)
            {
                outcomes[parameter.Key] = (T("Ui.ParameterCopy.SourceNotRead|源设备当前值未读取"), false);
            }
            else if (!target.Catalog.TryGetDefinition(parameter.Key, out var definition) || definition is null)
            {
                outcomes[parameter.Key] = (T("Ui.ParameterCopy.TargetMissing|目标设备无对应功能码"), false);
            }
            else if (definition.Access != ParameterAccess.ReadWrite)
            {
                outcomes[parameter.Key] = (T("Ui.ParameterCopy.TargetReadOnly|目标功能码只读"), false);
            }
            else
            {
                requests.Add(new ParameterWriteRequest(definition, value));
            }
        }

        try
        {
            if (requests.Count > 0)
            {
                // All queued requests go out in one call, and each returned result overwrites the
                // outcome for its key.
                var writeResults = target.IsOnline
                    ? await target.WriteParametersAsync(requests)
                    : await target.ReplaceLocalParametersAsync(requests);
                foreach (var writeResult in writeResults)
                {
                    // A failed result's text ends with its ErrorMessage, or with nothing after the
                    // colon when that message is null.
                    outcomes[writeResult.Key] = writeResult.Success
                        ? (T("Ui.ParameterCopy.WriteSucceeded|写入成功"), true)
                        : (F("Ui.ParameterCopy.WriteFailed|写入失败：{0}", writeResult.ErrorMessage ?? string.Empty), false);
                }
            }
        }
        catch (Exception ex)
        {
            // A failed connect or write leaves every request without a result failed with its
            // reason.
            foreach (var request in requests)
            {
                outcomes.TryAdd(request.Definition.Key, (F("Ui.ParameterCopy.WriteFailed|写入失败：{0}", ex.Message), false));
            }
        }

        // Rows follow the source order. A key with no recorded outcome, such as a request the
        // write call returned no result for, is shown as failed with "no result".
        var items = parameters
            .Select(parameter => outcomes.TryGetValue(parameter.Key, out var outcome)
                ? new ParameterCopyResultParameterItemViewModel(parameter.Key, parameter.Name, outcome.Text, outcome.Success)
                : new ParameterCopyResultParameterItemViewModel(parameter.Key, parameter.Name, T("Ui.ParameterCopy.NoResult|无返回结果"), false))
            .ToArray();
        var successCount = items.Count(item => item.Success);
        return new ParameterCopyResultDialogViewModel(
            target.DisplayName,
            items,
            UiLanguageService.Instance.Translate($"参数拷贝完成：成功 {successCount} 条，失败 {items.Length - successCount} 条。"));
    }

    private static void ShowResultDialog(ParameterCopyResultDialogViewModel result)
    {
        // The owner is the application's main window, because CopyAsync has already asked this
        // dialog to close.
        var dialog = new ParameterCopyResultDialog(result)
        {
            Owner = Application.Current?.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Lists the writable definitions of the scope with the value the source holds for each.
    /// </summary>
    private void RebuildParameters()
    {
        // Motor mode takes the selected scope's definitions, or none when no scope is selected.
        // Function mode takes every catalog definition whose group IsFunctionGroup accepts.
        IEnumerable<ParameterDefinition> definitions = CopyMode == ParameterCopyMode.MotorParameterGroup
            ? SelectedMotorScope is null
                ? []
                : MotorParameterGroupScopeCatalog.GetDefinitions(_sourceSession.Catalog, SelectedMotorScope)
            : _sourceSession.Catalog.Definitions.Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group));
        // The same collection instance is cleared and refilled. Every rebuild resets the ticks,
        // because new rows start checked.
        Parameters.Clear();
        foreach (var definition in definitions.Where(definition => definition.Access == ParameterAccess.ReadWrite))
        {
            // A key with no actual value in the source runtime gets a null value. It is shown as
            // not read and reported as "source not read" when copied.
            Parameters.Add(new ParameterCopyParameterItemViewModel(
                definition,
                _sourceSession.Runtime.TryGetActualValue(definition.Key, out var value) ? value : null));
        }
    }

    partial void OnCopyModeChanged(ParameterCopyMode value)
    {
        OnPropertyChanged(nameof(IsDeviceFunctionCodeMode));
        OnPropertyChanged(nameof(IsMotorParameterGroupMode));
        RebuildParameters();
    }

    partial void OnSelectedMotorScopeChanged(MotorParameterGroupScopeCatalog.Scope? value)
    {
        // In function-code mode the motor scope does not affect the list, so nothing is rebuilt.
        if (CopyMode == ParameterCopyMode.MotorParameterGroup)
        {
            RebuildParameters();
        }
    }

    private static string T(string keyWithFallback) => UiLanguageService.Instance.Translate(keyWithFallback);

    /// <summary>
    /// Formats the translated template with the current culture, for example putting an error
    /// message in place of {0}.
    /// </summary>
    private static string F(string keyWithFallback, params object[] args) => string.Format(CultureInfo.CurrentCulture, T(keyWithFallback), args);
}
