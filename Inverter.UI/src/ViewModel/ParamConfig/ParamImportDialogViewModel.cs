/*
 * View models for a parameter import dialog. The constructor turns each group snapshot into a
 * group item, and each group item builds one item per parameter. Each group subscribes to its
 * parameters' IsChecked changes and keeps a three-state group checkbox in line with them. A flag
 * stops that computed value from being pushed back down to the parameters. The dialog applies the
 * visibility filter and the bulk selection to every group. Import gathers checked, importable
 * parameters that have a numeric value, passes them to the callback, and then raises
 * CloseRequested with true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using Inverter.UI.View.Dialogs;

namespace Inverter.UI.ViewModel.ParamConfig
{
    /// <summary>
    /// 表示一条可导入的参数项快照。
    /// </summary>
    /// <param name="Key">参数键名。</param>
    /// <param name="Value">导入值。</param>
    public sealed record ParamImportSelection(string Key, long Value);

    /// <summary>
    /// 表示参数导入弹窗中的单个参数项视图模型。
    /// </summary>
    public sealed partial class ParamImportParameterItemViewModel : BaseViewModel
    {
        /// <summary>
        /// The generated IsChecked property raises PropertyChanged, which the owning group listens
        /// to so it can recompute its own checkbox.
        /// </summary>
        [ObservableProperty]
        private bool _isChecked;

        [ObservableProperty]
        private bool _isVisible = true;

        /// <summary>
        /// 初始化单个参数项视图模型。
        /// </summary>
        /// <param name="snapshot">参数快照。</param>
        public ParamImportParameterItemViewModel(ParamImportParameterSnapshot snapshot)
        {
            Key = snapshot.Key;
            Group = snapshot.Group;
            Name = snapshot.Name;
            ImportValue = snapshot.ImportValue;
            CurrentValue = snapshot.CurrentValue;
            ImportNumericValue = snapshot.ImportNumericValue;
            IsDifferent = snapshot.IsDifferent;
            CanImport = snapshot.CanImport;
            // Sets the backing field directly, so OnIsCheckedChanged does not run and no
            // notification is raised. A snapshot that is marked checked but cannot be imported
            // starts unchecked.
            _isChecked = snapshot.IsChecked && snapshot.CanImport;
        }

        /// <summary>
        /// 获取参数键名。
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// 获取参数所属分组。
        /// </summary>
        public string Group { get; }

        /// <summary>
        /// 获取参数显示名称。
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 获取文件中的导入值。
        /// </summary>
        public string ImportValue { get; }

        /// <summary>
        /// 获取当前参数值。
        /// </summary>
        public string CurrentValue { get; }

        /// <summary>
        /// 获取可参与导入提交的数值。
        /// </summary>
        public long? ImportNumericValue { get; }

        /// <summary>
        /// 获取一个值，指示文件值与当前值是否不同。
        /// </summary>
        public bool IsDifferent { get; }

        /// <summary>
        /// 获取一个值，指示当前参数是否允许导入。
        /// </summary>
        public bool CanImport { get; }

        /// <summary>
        /// Runs after each change. If a non-importable item is checked, it is reset to false. That
        /// reset raises a second change, which runs this hook again with false and stops.
        /// </summary>
        partial void OnIsCheckedChanged(bool value)
        {
            if (!CanImport && value)
            {
                IsChecked = false;
            }
        }
    }

    /// <summary>
    /// 表示参数导入弹窗中的单个分组视图模型。
    /// </summary>
    public sealed partial class ParamImportGroupItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Is true only while UpdateCheckedState writes IsChecked, so OnIsCheckedChanged does not
        /// copy the computed value back onto the parameters.
        /// </summary>
        private bool _isUpdatingCheckedState;

        [ObservableProperty]
        private bool _isExpanded;

        /// <summary>
        /// Three states: true when every importable parameter is checked, false when none is, and
        /// null when only some are.
        /// </summary>
        [ObservableProperty]
        private bool? _isChecked;

        [ObservableProperty]
        private bool _isVisible = true;

        /// <summary>
        /// 初始化单个参数分组视图模型。
        /// </summary>
        /// <param name="snapshot">分组快照。</param>
        public ParamImportGroupItemViewModel(ParamImportGroupSnapshot snapshot)
        {
            Group = snapshot.Group;
            DisplayName = snapshot.DisplayName;
            Parameters = new ObservableCollection<ParamImportParameterItemViewModel>(
                snapshot.Parameters.Select(parameter => new ParamImportParameterItemViewModel(parameter)));
            // The group starts expanded only if at least one parameter both differs from the
            // current value and can be imported.
            _isExpanded = snapshot.Parameters.Any(parameter => parameter.IsDifferent && parameter.CanImport);

            foreach (ParamImportParameterItemViewModel item in Parameters)
            {
                // Every later check or uncheck of a child recomputes the group checkbox through
                // UpdateCheckedState.
                item.PropertyChanged += Parameter_PropertyChanged;
            }

            // With the filter off, every parameter is shown. The group is therefore visible unless
            // it has no parameters at all.
            UpdateVisibility(onlyShowDifferentImportable: false);
            // Derives the initial group state from the checks the parameters were built with.
            UpdateCheckedState();
        }

        /// <summary>
        /// 获取分组键名。
        /// </summary>
        public string Group { get; }

        /// <summary>
        /// 获取分组显示名称。
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// 获取分组下的参数集合。
        /// </summary>
        public ObservableCollection<ParamImportParameterItemViewModel> Parameters { get; }

        /// <summary>
        /// 获取一个值，指示当前分组是否包含值差异参数。
        /// </summary>
        public bool HasDifferentParameters => Parameters.Any(parameter => parameter.IsDifferent && parameter.CanImport);

        /// <summary>
        /// 获取一个值，指示当前分组是否包含可导入参数。
        /// </summary>
        public bool HasImportableParameters => Parameters.Any(parameter => parameter.CanImport);

        /// <summary>
        /// 根据筛选条件更新当前分组中各参数的显示状态。
        /// </summary>
        /// <param name="onlyShowDifferentImportable">是否仅显示值不同且可导入参数。</param>
        public void UpdateVisibility(bool onlyShowDifferentImportable)
        {
            foreach (ParamImportParameterItemViewModel parameter in Parameters)
            {
                // For example, with the filter on, a parameter that differs but cannot be imported
                // is hidden.
                parameter.IsVisible = !onlyShowDifferentImportable || (parameter.IsDifferent && parameter.CanImport);
            }

            // The group hides when none of its parameters is visible, as happens for an empty
            // group or one whose parameters are all filtered out.
            IsVisible = Parameters.Any(parameter => parameter.IsVisible);
        }

        /// <summary>
        /// 根据批量选择开关更新当前分组中值不同参数的勾选状态。
        /// </summary>
        /// <param name="value">批量选择值。</param>
        public void SetDifferentChecked(bool value)
        {
            foreach (ParamImportParameterItemViewModel parameter in Parameters)
            {
                // A value of false unchecks every parameter, including ones the user checked by
                // hand. A value of true checks the parameters that differ and are importable, and
                // unchecks all others. Each change recomputes the group state.
                parameter.IsChecked = value && parameter.IsDifferent && parameter.CanImport;
            }
        }

        /// <summary>
        /// 获取当前已勾选且可导入的参数列表。
        /// </summary>
        /// <returns>已勾选且可导入的参数快照列表。</returns>
        public IReadOnlyList<ParamImportSelection> GetSelectedParameters()
        {
            // Checked items with no numeric value are skipped. As a result, the count of
            // selections can be lower than the count of checked items.
            return Parameters
                .Where(parameter => parameter.IsChecked && parameter.CanImport && parameter.ImportNumericValue.HasValue)
                .Select(parameter => new ParamImportSelection(parameter.Key, parameter.ImportNumericValue!.Value))
                .ToArray();
        }

        private void Parameter_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParamImportParameterItemViewModel.IsChecked))
            {
                UpdateCheckedState();
            }
        }

        private void UpdateCheckedState()
        {
            _isUpdatingCheckedState = true;

            // Non-importable parameters are left out of the count. A group with no importable
            // parameters always shows false.
            ParamImportParameterItemViewModel[] importableParameters = Parameters.Where(parameter => parameter.CanImport).ToArray();
            if (importableParameters.Length == 0)
            {
                IsChecked = false;
                _isUpdatingCheckedState = false;
                return;
            }

            int checkedCount = importableParameters.Count(parameter => parameter.IsChecked);
            // Example with 3 importable parameters: 0 checked gives false, 2 checked gives null,
            // and 3 checked gives true.
            IsChecked = checkedCount == 0
                ? false
                : checkedCount == importableParameters.Length
                    ? true
                    : null;

            _isUpdatingCheckedState = false;
        }

        /// <summary>
        /// Handles a user toggle of the group checkbox. Null is ignored because the indeterminate
        /// state only comes from computation. Each child write inside the loop runs
        /// UpdateCheckedState again. The flag makes the intermediate null or false values return
        /// here without action, and the last recomputation lands on the chosen value.
        /// </summary>
        partial void OnIsCheckedChanged(bool? value)
        {
            if (_isUpdatingCheckedState || value is null)
            {
                return;
            }

            foreach (ParamImportParameterItemViewModel parameter in Parameters)
            {
                if (parameter.CanImport)
                {
                    parameter.IsChecked = value.Value;
                }
            }
        }
    }

    /// <summary>
    /// 表示参数导入弹窗的视图模型。
    /// </summary>
    public sealed partial class ParamImportDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Receives the flattened selections. It is called only when at least one selection exists.
        /// </summary>
        private readonly Action<IReadOnlyList<ParamImportSelection>> _applyImport;

        [ObservableProperty]
        private bool _onlyShowDifferentImportable;

        /// <summary>
        /// Bulk switch that checks or unchecks differing importable parameters in all groups.
        /// </summary>
        [ObservableProperty]
        private bool _selectDifferentParameters;

        /// <summary>
        /// 初始化参数导入弹窗视图模型。
        /// </summary>
        /// <param name="deviceDisplayName">设备显示名称。</param>
        /// <param name="sourceFileName">导入文件名称。</param>
        /// <param name="snapshots">导入快照集合。</param>
        /// <param name="applyImport">导入应用回调。</param>
        public ParamImportDialogViewModel(
            string deviceDisplayName,
            string sourceFileName,
            IReadOnlyList<ParamImportGroupSnapshot> snapshots,
            Action<IReadOnlyList<ParamImportSelection>> applyImport)
        {
            DeviceDisplayName = deviceDisplayName;
            SourceFileName = sourceFileName;
            _applyImport = applyImport;
            Groups = new ObservableCollection<ParamImportGroupItemViewModel>(
                snapshots.Select(snapshot => new ParamImportGroupItemViewModel(snapshot)));
        }

        /// <summary>
        /// 获取设备显示名称。
        /// </summary>
        public string DeviceDisplayName { get; }

        /// <summary>
        /// 获取导入文件名称。
        /// </summary>
        public string SourceFileName { get; }

        /// <summary>
        /// 获取参数分组集合。
        /// </summary>
        public ObservableCollection<ParamImportGroupItemViewModel> Groups { get; }

        /// <summary>
        /// 获取最近一次导入成功的参数数量。
        /// </summary>
        public int LastImportedCount { get; private set; }

        /// <summary>
        /// 在请求关闭弹窗时发生。
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// The target can be a group or one of its parameters. Any other value, or no value, does
        /// nothing.
        /// </summary>
        [RelayCommand]
        private void ExpandGroup(object? target)
        {
            ParamImportGroupItemViewModel? group = ResolveGroupItem(target);
            if (group is not null)
            {
                group.IsExpanded = true;
            }
        }

        [RelayCommand]
        private void CollapseGroup(object? target)
        {
            ParamImportGroupItemViewModel? group = ResolveGroupItem(target);
            if (group is not null)
            {
                group.IsExpanded = false;
            }
        }

        [RelayCommand]
        private void ExpandAllGroups()
        {
            foreach (ParamImportGroupItemViewModel group in Groups)
            {
                group.IsExpanded = true;
            }
        }

        [RelayCommand]
        private void CollapseAllGroups()
        {
            foreach (ParamImportGroupItemViewModel group in Groups)
            {
                group.IsExpanded = false;
            }
        }

        [RelayCommand]
        private void Import()
        {
            // Selections follow group order and then parameter order within each group.
            List<ParamImportSelection> selections = Groups.SelectMany(group => group.GetSelectedParameters()).ToList();
            if (selections.Count == 0)
            {
                // When nothing is selected, the dialog stays open, the callback is not called, and
                // LastImportedCount keeps its previous value.
                AppMessageBox.ShowInfo("请先勾选需要导入的参数。", "导入参数", null);
                return;
            }

            _applyImport(selections);
            // Set only after the callback returns. If the callback throws, the count is not
            // updated and the dialog is not closed.
            LastImportedCount = selections.Count;
            // True signals that the import was applied. Cancel raises false.
            CloseRequested?.Invoke(this, true);
        }

        [RelayCommand]
        private void Cancel()
        {
            CloseRequested?.Invoke(this, false);
        }

        /// <summary>
        /// Finds the group that a command target belongs to.
        /// </summary>
        private ParamImportGroupItemViewModel? ResolveGroupItem(object? target)
        {
            return target switch
            {
                ParamImportGroupItemViewModel group => group,
                ParamImportParameterItemViewModel parameter => Groups.FirstOrDefault(group => string.Equals(group.Group, parameter.Group, StringComparison.OrdinalIgnoreCase)),
                _ => null
            };
        }

        /// <summary>
        /// Reapplies the filter in every group, which also updates each group's own visibility.
        /// </summary>
        partial void OnOnlyShowDifferentImportableChanged(bool value)
        {
            foreach (ParamImportGroupItemViewModel group in Groups)
            {
                group.UpdateVisibility(value);
            }
        }

        /// <summary>
        /// Every group's SetDifferentChecked then recomputes that group's checkbox through the
        /// parameter change handler.
        /// </summary>
        partial void OnSelectDifferentParametersChanged(bool value)
        {
            foreach (ParamImportGroupItemViewModel group in Groups)
            {
                group.SetDifferentChecked(value);
            }
        }
    }
}
