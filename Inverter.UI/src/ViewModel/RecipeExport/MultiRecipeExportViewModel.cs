/*
 * Lets the user pick several device sessions and parameter function groups, then writes their
 * function-code values into one .xlsx workbook. ReloadOptions rebuilds the device and group lists
 * from the host's sessions and keeps earlier check states. Each item's IsChecked change feeds
 * OnSelectionStateChanged, which raises the summary properties and re-evaluates the Export
 * command. Export asks for a path, builds rows per checked device through
 * EnumerateExportDefinitions and hands them to the workbook builder. Dispose must run to detach
 * the handlers on the session registry and on every item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Navigation;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.Services.RecipeExport;
using Inverter.UI.View.Dialogs;
using Microsoft.Win32;

namespace Inverter.UI.ViewModel.RecipeExport;

/// <summary>
/// 多机配方导出文档视图模型
/// </summary>
public sealed partial class MultiRecipeExportViewModel : DockDocumentViewModel
{
    /// <summary>
    /// Holds the session registry and project store; its SessionsChanged event is subscribed here
    /// and detached in Dispose.
    /// </summary>
    private readonly InverterApplicationHost _applicationHost;

    public MultiRecipeExportViewModel(InverterApplicationHost applicationHost, DocumentNavigationRequest request)
        : base(PageKey, UiLanguageService.Instance.Translate("多机配方导出"), request.ResolveRegion(DockDocumentRegion.Center), canClose: true)
    {
        _applicationHost = applicationHost;
        // Any change to the session set triggers a full ReloadOptions.
        _applicationHost.Sessions.SessionsChanged += Sessions_SessionsChanged;

        RecipeName = UiLanguageService.Instance.Translate("多机配方");
        Devices = new ObservableCollection<MultiRecipeExportDeviceItemViewModel>();
        FunctionGroups = new ObservableCollection<MultiRecipeExportFunctionGroupItemViewModel>();

        // Both collections are empty at this point, so ReloadOptions treats this as the first load
        // and checks every device and group.
        ReloadOptions();
    }

    public const string PageKey = "MultiRecipeExport";

    [ObservableProperty]
    private ObservableCollection<MultiRecipeExportDeviceItemViewModel> _devices;

    [ObservableProperty]
    private ObservableCollection<MultiRecipeExportFunctionGroupItemViewModel> _functionGroups;

    [ObservableProperty]
    private string _recipeName = string.Empty;

    [ObservableProperty]
    private MultiRecipeExportMode _exportMode;

    public bool HasDevices => Devices.Count > 0;

    public bool HasFunctionGroups => FunctionGroups.Count > 0;

    /// <summary>
    /// Recounted on each read; callers get fresh values only because OnSelectionStateChanged raises
    /// this name.
    /// </summary>
    public int SelectedDeviceCount => Devices.Count(item => item.IsChecked);

    public string SelectedDeviceSummaryText
        => UiLanguageService.Instance.Translate($"已选驱动器：{SelectedDeviceCount}");

    public string ExportModeDisplayText
        => ExportMode switch
        {
            MultiRecipeExportMode.DifferentFromDefault => UiLanguageService.Instance.Translate("导出与默认值不同的功能码"),
            MultiRecipeExportMode.AllFunctionCodes => UiLanguageService.Instance.Translate("导出所有功能码"),
            MultiRecipeExportMode.SelectedFunctionCodes => UiLanguageService.Instance.Translate("导出关注功能码"),
            _ => UiLanguageService.Instance.Translate("导出与默认值不同的功能码")
        };

    public string ExportModeSummaryText
        => UiLanguageService.Instance.Translate($"导出方式：{ExportModeDisplayText}");

    /// <summary>
    /// Enumerates every checked device's export definitions on each read, so with many devices or
    /// large catalogs each notification repeats that work.
    /// </summary>
    public int SelectedParameterCount
        => Devices.Where(item => item.IsChecked)
            .Sum(item => CountExportDefinitions(item.Session, ExportMode));

    public string SelectedParameterSummaryText
        => UiLanguageService.Instance.Translate($"预计参数：{SelectedParameterCount}");

    /// <summary>
    /// The three mode flags act as one radio group: setting any one to true switches ExportMode,
    /// while setting one to false does nothing.
    /// </summary>
    public bool ExportDifferentFromDefaultMode
    {
        get => ExportMode == MultiRecipeExportMode.DifferentFromDefault;
        set
        {
            if (value)
            {
                ExportMode = MultiRecipeExportMode.DifferentFromDefault;
            }
        }
    }

    public bool ExportAllFunctionCodesMode
    {
        get => ExportMode == MultiRecipeExportMode.AllFunctionCodes;
        set
        {
            if (value)
            {
                ExportMode = MultiRecipeExportMode.AllFunctionCodes;
            }
        }
    }

    public bool ExportSelectedFunctionCodesMode
    {
        get => ExportMode == MultiRecipeExportMode.SelectedFunctionCodes;
        set
        {
            if (value)
            {
                ExportMode = MultiRecipeExportMode.SelectedFunctionCodes;
            }
        }
    }

    /// <summary>
    /// Both the device selection and the recipe name drive this, so OnSelectionStateChanged and
    /// OnRecipeNameChanged each refresh it.
    /// </summary>
    public bool CanExport
        => SelectedDeviceCount > 0 &&
           !string.IsNullOrWhiteSpace(RecipeName);

    [RelayCommand]
    private void Refresh()
    {
        ReloadOptions();
    }

    [RelayCommand]
    private void SelectAllDevices()
    {
        SetDeviceSelection(isChecked: true);
    }

    [RelayCommand]
    private void ClearDevices()
    {
        SetDeviceSelection(isChecked: false);
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void Export()
    {
        var selectedDevices = Devices
            .Where(item => item.IsChecked)
            .ToArray();
        // Repeats the selection check because the command can still run before the can-execute
        // state has been refreshed.
        if (selectedDevices.Length == 0)
        {
            AppMessageBox.ShowInfo("请先勾选要导出的驱动器。", "多机配方导出");
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = UiLanguageService.Instance.Translate("导出多机配方"),
            Filter = UiLanguageService.Instance.TranslateFileDialogFilter("Excel 文件 (*.xlsx)|*.xlsx"),
            DefaultExt = ".xlsx",
            AddExtension = true,
            FileName = BuildSuggestedFileName()
        };
        // ShowDialog returns a nullable bool, and cancel or close both leave it not true, so
        // nothing is written.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Rows are built only after a path is chosen, so a mode that yields no rows ends with
            // a message and no file.
            var rows = BuildExportRows(selectedDevices, ExportMode);
            if (rows.Count == 0)
            {
                AppMessageBox.ShowInfo("当前导出方式下没有可导出的功能码。", "多机配方导出");
                return;
            }

            MultiRecipeExportWorkbookBuilder.Save(dialog.FileName, rows);

            StatusMessage = $"已导出 {selectedDevices.Length} 台驱动器，{rows.Count} 条功能码。";
            AppMessageBox.ShowInfo(StatusMessage, "多机配方导出");
        }
        catch (Exception ex)
        {
            // Any failure during row building or saving is caught and reported through the status
            // text and a message box.
            StatusMessage = $"导出失败：{ex.Message}";
            AppMessageBox.ShowInfo(StatusMessage, "多机配方导出");
        }
    }

    /// <summary>
    /// Mode text and summaries are translated when read, so raising their names re-renders them;
    /// ReloadOptions also rebuilds the group titles and status line in the new language.
    /// </summary>
    protected override void OnLanguageChangedInternal()
    {
        OnPropertyChanged(nameof(ExportModeDisplayText));
        OnPropertyChanged(nameof(SelectedDeviceSummaryText));
        OnPropertyChanged(nameof(ExportModeSummaryText));
        OnPropertyChanged(nameof(SelectedParameterSummaryText));
        ReloadOptions();
    }

    public override void Dispose()
    {
        _applicationHost.Sessions.SessionsChanged -= Sessions_SessionsChanged;
        // Items hold a reference back to this handler, so each one is detached before the view
        // model is dropped.
        UnsubscribeItems(Devices.Cast<INotifyPropertyChanged>());
        UnsubscribeItems(FunctionGroups.Cast<INotifyPropertyChanged>());
        base.Dispose();
    }

    /// <summary>
    /// Rebuilds both lists from the live sessions and carries the user's checks across by session
    /// id and group name, case-insensitively.
    /// </summary>
    private void ReloadOptions()
    {
        // For example, if the project had no sessions, both lists stay empty, so every reload
        // counts as first and all devices check themselves as soon as any appear.
        var isFirstLoad = Devices.Count == 0 && FunctionGroups.Count == 0;
        // Captured before the collections are replaced, because the old items are the only record
        // of what was checked.
        var selectedDeviceIds = Devices
            .Where(item => item.IsChecked)
            .Select(item => item.SessionId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedGroups = FunctionGroups
            .Where(item => item.IsChecked)
            .Select(item => item.Group)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Old items are detached first so that discarded items do not keep firing selection
        // updates.
        UnsubscribeItems(Devices.Cast<INotifyPropertyChanged>());
        UnsubscribeItems(FunctionGroups.Cast<INotifyPropertyChanged>());

        // Sorted by display name; after the first load a device keeps its check only if its
        // SessionId was checked before, so newly added sessions start unchecked.
        Devices = new ObservableCollection<MultiRecipeExportDeviceItemViewModel>(
            _applicationHost.Sessions.Sessions
                .OrderBy(session => session.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Select(session => new MultiRecipeExportDeviceItemViewModel(
                    session,
                    isFirstLoad || selectedDeviceIds.Contains(session.SessionId))));

        FunctionGroups = new ObservableCollection<MultiRecipeExportFunctionGroupItemViewModel>(
            BuildFunctionGroupItems(selectedGroups, isFirstLoad));

        SubscribeItems(Devices.Cast<INotifyPropertyChanged>());
        SubscribeItems(FunctionGroups.Cast<INotifyPropertyChanged>());
        OnSelectionStateChanged();
        // The status line is set after the summaries are raised and reflects the new device count.
        StatusMessage = Devices.Count == 0
            ? "当前工程还没有驱动器，无法导出多机配方。"
            : $"已加载 {Devices.Count} 台驱动器，当前导出方式为“{ExportModeDisplayText}”。";
    }

    private IReadOnlyList<MultiRecipeExportFunctionGroupItemViewModel> BuildFunctionGroupItems(
        IReadOnlySet<string> selectedGroups,
        bool isFirstLoad)
    {
        // Merges definitions from all sessions by group name. For example, if two devices both
        // define key "P0-01" in group "P0", the group counts one parameter, and groups are ordered
        // by their lowest address.
        return _applicationHost.Sessions.Sessions
            .SelectMany(session => session.Catalog.Definitions)
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group))
            .GroupBy(definition => definition.Group, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                Group = group.Key,
                DisplayName = FunctionCodeGroupTitleHelper.BuildDisplayTitle(group.Key),
                ParameterCount = group.Select(definition => definition.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                MinAddress = group.Min(definition => definition.Address)
            })
            .OrderBy(item => item.MinAddress)
            .ThenBy(item => item.Group, StringComparer.OrdinalIgnoreCase)
            .Select(item => new MultiRecipeExportFunctionGroupItemViewModel(
                item.Group,
                item.DisplayName,
                item.ParameterCount,
                isFirstLoad || selectedGroups.Contains(item.Group)))
            .ToArray();
    }

    /// <summary>
    /// Adds one row per device and exported definition, in device order, so N checked devices with
    /// M codes each give N×M rows.
    /// </summary>
    private List<MultiRecipeExportWorkbookRow> BuildExportRows(
        IReadOnlyList<MultiRecipeExportDeviceItemViewModel> selectedDevices,
        MultiRecipeExportMode exportMode)
    {
        var rows = new List<MultiRecipeExportWorkbookRow>();
        foreach (var device in selectedDevices)
        {
            foreach (var definition in EnumerateExportDefinitions(device.Session, exportMode))
            {
                // The same resolver is used by the difference filter, so the exported value is the
                // one that was compared against the default.
                var rawValue = ParameterRuntimeValueResolver.GetCurrentValueOrDefault(device.Session, definition);
                rows.Add(new MultiRecipeExportWorkbookRow(
                    device.StationOrIp,
                    device.DeviceName,
                    device.DriveModel,
                    device.Session.DeviceIdentity.FirmwareVersion,
                    definition.Key,
                    definition.DisplayName,
                    ParameterLocalizationService.Instance.GetDisplayValue(definition, rawValue),
                    string.Empty));
            }
        }

        return rows;
    }

    /// <summary>
    /// Reads the group checks at call time, so counts and exports always reflect the current group
    /// selection.
    /// </summary>
    private IEnumerable<ParameterDefinition> EnumerateExportDefinitions(
        IDeviceSession session,
        MultiRecipeExportMode exportMode)
    {
        var checkedGroups = FunctionGroups
            .Where(item => item.IsChecked)
            .Select(item => item.Group)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The query is deferred and sorted by address, then key, giving a stable row order within
        // each device.
        var functionGroupDefinitions = session.Catalog.Definitions
            .Where(definition => ParameterGroupPolicy.IsFunctionGroup(definition.Group) &&
                                 checkedGroups.Contains(definition.Group))
            .OrderBy(definition => definition.Address)
            .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase);

        // DifferentFromDefault and AllFunctionCodes stay within the checked groups;
        // SelectedFunctionCodes takes its keys from the project's attention list, and the group
        // checks do not filter it.
        return exportMode switch
        {
            MultiRecipeExportMode.DifferentFromDefault => functionGroupDefinitions
                .Where(definition => ParameterRuntimeValueResolver.GetCurrentValueOrDefault(session, definition) != definition.DefaultValue),
            MultiRecipeExportMode.AllFunctionCodes => functionGroupDefinitions,
            MultiRecipeExportMode.SelectedFunctionCodes => GetAttentionDefinitions(session),
            _ => Array.Empty<ParameterDefinition>()
        };
    }

    /// <summary>
    /// Returns an empty list when the project has no attention codes for this session.
    /// </summary>
    private IReadOnlyList<ParameterDefinition> GetAttentionDefinitions(IDeviceSession session)
    {
        var attentionKeys = _applicationHost.Projects.GetAttentionFunctionCodes(session.SessionId);
        if (attentionKeys.Count == 0)
        {
            return Array.Empty<ParameterDefinition>();
        }

        // Keys missing from this session's catalog, or outside function groups, are dropped, so a
        // shared attention key list can give different rows per device.
        return attentionKeys
            .Select(key => session.Catalog.TryGetDefinition(key, out var definition) ? definition : null)
            .Where(definition => definition is not null && ParameterGroupPolicy.IsFunctionGroup(definition.Group))
            .OrderBy(definition => definition!.Address)
            .ThenBy(definition => definition!.Key, StringComparer.OrdinalIgnoreCase)
            .Cast<ParameterDefinition>()
            .ToArray();
    }

    private int CountExportDefinitions(IDeviceSession session, MultiRecipeExportMode exportMode)
    {
        return EnumerateExportDefinitions(session, exportMode).Count();
    }

    private void SetDeviceSelection(bool isChecked)
    {
        foreach (var item in Devices)
        {
            item.IsChecked = isChecked;
        }
    }

    /// <summary>
    /// Builds the default save name from the recipe name. For example, "A/B" becomes "A_B" followed
    /// by a timestamp and .xlsx, because '/' is not a valid file-name character.
    /// </summary>
    private string BuildSuggestedFileName()
    {
        var recipeName = RecipeName.Trim();
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            recipeName = recipeName.Replace(invalidChar, '_');
        }

        // If the trimmed name is blank, it falls back to the default recipe title.
        var safeName = string.IsNullOrWhiteSpace(recipeName) ? "多机配方" : recipeName;
        return $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
    }

    private void Sessions_SessionsChanged(object? sender, EventArgs e)
    {
        ReloadOptions();
    }

    /// <summary>
    /// Both item types are routed here, and only IsChecked changes matter because other property
    /// changes do not affect counts or CanExport.
    /// </summary>
    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MultiRecipeExportDeviceItemViewModel.IsChecked) ||
            e.PropertyName == nameof(MultiRecipeExportFunctionGroupItemViewModel.IsChecked))
        {
            OnSelectionStateChanged();
        }
    }

    /// <summary>
    /// Central refresh point: raises every derived property that depends on the lists or the mode
    /// and re-queries the Export command.
    /// </summary>
    private void OnSelectionStateChanged()
    {
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasFunctionGroups));
        OnPropertyChanged(nameof(SelectedDeviceCount));
        OnPropertyChanged(nameof(SelectedParameterCount));
        OnPropertyChanged(nameof(SelectedDeviceSummaryText));
        OnPropertyChanged(nameof(ExportModeSummaryText));
        OnPropertyChanged(nameof(SelectedParameterSummaryText));
        OnPropertyChanged(nameof(CanExport));
        // Without this the generated command keeps its last CanExecute result even after CanExport
        // changes.
        ExportCommand.NotifyCanExecuteChanged();
    }

    private void SubscribeItems(IEnumerable<INotifyPropertyChanged> items)
    {
        foreach (var item in items)
        {
            item.PropertyChanged += Item_PropertyChanged;
        }
    }

    private void UnsubscribeItems(IEnumerable<INotifyPropertyChanged> items)
    {
        foreach (var item in items)
        {
            item.PropertyChanged -= Item_PropertyChanged;
        }
    }

    /// <summary>
    /// Generated property hook: a blank or whitespace-only name must disable export immediately.
    /// </summary>
    partial void OnRecipeNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanExport));
        ExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Changing the mode changes which flag reads true and the expected parameter count, so the
    /// radio flags and all selection summaries are raised.
    /// </summary>
    partial void OnExportModeChanged(MultiRecipeExportMode value)
    {
        OnPropertyChanged(nameof(ExportModeDisplayText));
        OnPropertyChanged(nameof(ExportDifferentFromDefaultMode));
        OnPropertyChanged(nameof(ExportAllFunctionCodesMode));
        OnPropertyChanged(nameof(ExportSelectedFunctionCodesMode));
        OnSelectionStateChanged();
    }
}
