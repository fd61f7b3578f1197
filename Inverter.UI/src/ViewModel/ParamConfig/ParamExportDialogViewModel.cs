/*
 * Drives the parameter export dialog. Snapshots from the supplied delegate become group view
 * models, and each parameter item is subscribed so that IsChecked changes recompute the two
 * select-mode flags. Setting either flag pushes check states down to the groups, and a guard flag
 * keeps the two directions from re-triggering each other. Export gathers the checked items, asks
 * for a path and writes a CSV. It then records the count and raises CloseRequested with true.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;
using Microsoft.Win32;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.View.Dialogs;

namespace Inverter.UI.ViewModel.ParamConfig
{
    /// <summary>
    /// 参数导出弹窗 ViewModel
    /// </summary>
    public sealed partial class ParamExportDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Called at construction and on every Refresh; each result fully replaces the contents of
        /// Groups.
        /// </summary>
        private readonly Func<IReadOnlyList<ParamExportGroupSnapshot>> _loadSnapshots;
        /// <summary>
        /// True while this class assigns the select-mode properties itself, so their change hooks
        /// return early instead of rewriting every check state.
        /// </summary>
        private bool _isUpdatingSelectionModes;

        /// <summary>
        /// 初始化参数弹窗
        /// </summary>
        /// <param name="deviceDisplayName">当前设备显示名称</param>
        /// <param name="suggestedFileName">默认文件名</param>
        /// <param name="loadSnapshots">参数快照加载委托</param>
        public ParamExportDialogViewModel(
            string deviceDisplayName,
            string suggestedFileName,
            Func<IReadOnlyList<ParamExportGroupSnapshot>> loadSnapshots)
        {
            DeviceDisplayName = deviceDisplayName;
            SuggestedFileName = suggestedFileName;
            _loadSnapshots = loadSnapshots;
            // Groups must exist before ReloadSnapshots runs, because that method first iterates it
            // to unsubscribe old items.
            Groups = [];
            ReloadSnapshots();
        }

        /// <summary>
        /// 当前设备显示名称
        /// </summary>
        public string DeviceDisplayName { get; }

        /// <summary>
        /// 默认文件名
        /// </summary>
        public string SuggestedFileName { get; }

        /// <summary>
        /// 功能组分组列表
        /// </summary>
        public ObservableCollection<ParamExportGroupItemViewModel> Groups { get; }

        /// <summary>
        /// Changing this runs OnOnlyShowDifferentChanged, which reapplies visibility in every
        /// group.
        /// </summary>
        [ObservableProperty]
        private bool _onlyShowDifferent;

        /// <summary>
        /// Reads true only while every parameter is checked. A user change checks or unchecks all
        /// parameters and clears SelectDifferentParameters.
        /// </summary>
        [ObservableProperty]
        private bool _selectAllParameters;

        /// <summary>
        /// Reads true only when the checked set is exactly the set of differing parameters, no more
        /// and no fewer.
        /// </summary>
        [ObservableProperty]
        private bool _selectDifferentParameters;

        /// <summary>
        /// 最近一次导出数量
        /// </summary>
        public int LastExportedCount { get; private set; }

        /// <summary>
        /// 请求关闭弹窗
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// 展开指定参数分组
        /// </summary>
        [RelayCommand]
        private void ExpandGroup(object target)
        {
            // The target may be a group or a parameter row, so the command works from either
            // template.
            var group = ResolveGroupItem(target);
            if (group is not null)
                group.IsExpanded = true;
        }

        /// <summary>
        /// 折叠指定参数分组
        /// </summary>
        [RelayCommand]
        private void CollapseGroup(object target)
        {
            var group = ResolveGroupItem(target);
            if (group is not null)
                group.IsExpanded = false;
        }

        /// <summary>
        /// 展开所有参数分组
        /// </summary>
        [RelayCommand]
        private void ExpandAllGroups()
        {
            foreach (var group in Groups)
                group.IsExpanded = true;
        }

        /// <summary>
        /// 折叠所有参数分组
        /// </summary>
        [RelayCommand]
        private void CollapseAllGroups()
        {
            foreach (var group in Groups)
                group.IsExpanded = false;
        }

        /// <summary>
        /// 刷新当前参数快照
        /// </summary>
        [RelayCommand]
        private void Refresh()
        {
            ReloadSnapshots();
        }

        /// <summary>
        /// 选择 CSV 文件并导出当前已勾选参数
        /// </summary>
        [RelayCommand]
        private void Export()
        {
            // Collected in group order, which becomes the row order of the CSV.
            var selectedParameters = Groups
                .SelectMany(group => group.GetSelectedParameters())
                .ToList();
            // With nothing checked, no file dialog opens and LastExportedCount keeps its previous
            // value.
            if (selectedParameters.Count == 0)
            {
                AppMessageBox.ShowInfo("请先勾选需要导出的参数。", "导出参数");
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = UiLanguageService.Instance.Translate("导出参数"),
                Filter = "CSV (*.csv)|*.csv",
                FileName = SuggestedFileName
            };

            // Cancelling leaves the export dialog open and writes nothing.
            if (dialog.ShowDialog() != true)
                return;

            // Overwrites the chosen file as UTF-8 with a byte order mark; an I/O exception
            // propagates and skips the close below.
            File.WriteAllText(
                dialog.FileName,
                BuildCsvContent(selectedParameters),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            LastExportedCount = selectedParameters.Count;
            // The true argument is raised only after a completed write.
            CloseRequested?.Invoke(this, true);
        }

        private void ReloadSnapshots()
        {
            // Detach handlers from the old items before clearing, so discarded items no longer
            // drive UpdateSelectionModeStates.
            foreach (var group in Groups)
            {
                foreach (var parameter in group.Parameters)
                    parameter.PropertyChanged -= Parameter_PropertyChanged;
            }

            Groups.Clear();
            var snapshots = _loadSnapshots();
            foreach (var snapshot in snapshots)
            {
                var group = new ParamExportGroupItemViewModel(snapshot);
                foreach (var parameter in group.Parameters)
                    parameter.PropertyChanged += Parameter_PropertyChanged;

                Groups.Add(group);
            }

            // The new groups start without the current filter or flag states, so both are
            // reapplied here.
            OnOnlyShowDifferentChanged(OnlyShowDifferent);
            UpdateSelectionModeStates();
        }

        private void Parameter_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParamExportParameterItemViewModel.IsChecked))
                UpdateSelectionModeStates();
        }

        private void UpdateSelectionModeStates()
        {
            var allParameters = Groups.SelectMany(group => group.Parameters).ToArray();
            var differentParameters = allParameters.Where(parameter => parameter.IsDifferent).ToArray();

            // With no parameters, both flags come out false.
            var isAllChecked = allParameters.Length > 0 && allParameters.All(parameter => parameter.IsChecked);
            // Example: 10 parameters, 3 differing. Checking exactly those 3 gives true, but also
            // checking one non-differing item makes the checked count 4, which is not 3, so it
            // gives false.
            var isDifferentChecked = differentParameters.Length > 0
                && differentParameters.All(parameter => parameter.IsChecked)
                && differentParameters.Length == allParameters.Count(parameter => parameter.IsChecked);

            // Under the guard, these assignments update the bound checkboxes without cascading
            // into SetAllChecked or SetDifferentChecked.
            _isUpdatingSelectionModes = true;
            SelectAllParameters = isAllChecked;
            SelectDifferentParameters = isDifferentChecked;
            _isUpdatingSelectionModes = false;
        }

        private ParamExportGroupItemViewModel? ResolveGroupItem(object target)
        {
            // A parameter is mapped to its group by comparing the Group strings
            // case-insensitively. If nothing matches, null is returned and the expand and collapse
            // commands do nothing.
            return target switch
            {
                ParamExportGroupItemViewModel group => group,
                ParamExportParameterItemViewModel parameter => Groups.FirstOrDefault(
                    item => string.Equals(item.Group, parameter.Group, StringComparison.OrdinalIgnoreCase)),
                _ => null
            };
        }

        /// <summary>
        /// The header order must match the order of each row array. Quoting and joining are left to
        /// ParameterCsvHelper.
        /// </summary>
        private static string BuildCsvContent(IEnumerable<ParamExportParameterItemViewModel> parameters)
        {
            var languageService = UiLanguageService.Instance;
            return ParameterCsvHelper.BuildCsvContent(
                [
                    languageService.Translate("功能组"),
                    languageService.Translate("参数"),
                    languageService.Translate("参数名称"),
                    languageService.Translate("当前值"),
                    languageService.Translate("默认值"),
                    languageService.Translate("是否不同")
                ],
                parameters.Select(parameter => new string[]
                {
                    parameter.Group,
                    parameter.Key,
                    parameter.Name,
                    parameter.CurrentValue,
                    parameter.DefaultValue,
                    languageService.Translate(parameter.IsDifferent ? "是" : "否")
                }));
        }

        partial void OnOnlyShowDifferentChanged(bool value)
        {
            foreach (var group in Groups)
                group.UpdateVisibility(value);
        }

        partial void OnSelectAllParametersChanged(bool value)
        {
            // Skip when the value is being set by UpdateSelectionModeStates rather than by the
            // user.
            if (_isUpdatingSelectionModes)
                return;

            // Clear the other mode under the guard so that its hook does not run
            // SetDifferentChecked(false) and undo this selection.
            _isUpdatingSelectionModes = true;
            SelectDifferentParameters = false;
            _isUpdatingSelectionModes = false;

            // Any IsChecked notifications raised here come back through Parameter_PropertyChanged
            // and recompute both flags.
            foreach (var group in Groups)
                group.SetAllChecked(value);
        }

        partial void OnSelectDifferentParametersChanged(bool value)
        {
            if (_isUpdatingSelectionModes)
                return;

            // Mirrors the select-all hook: clear the other mode without letting its hook uncheck
            // everything.
            _isUpdatingSelectionModes = true;
            SelectAllParameters = false;
            _isUpdatingSelectionModes = false;

            foreach (var group in Groups)
                group.SetDifferentChecked(value);
        }
    }
}
