/*
 * View models for a three-level checkbox tree (a virtual root, parameter groups and parameter
 * rows) and for the simpler nodes of the batch download result page. Each parameter row can only
 * be checked when it is selectable. Groups listen to their rows, and the root listens to its
 * groups, so a change to any row is recomputed upward into a tri-state IsChecked. When a group or
 * the root is set to a definite value, that value is pushed down to the selectable children. A
 * guard flag on each parent keeps a recomputed value from being pushed back down to the children.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Inverter.UI.Base;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Localization;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// 差异化参数分组快照。
/// </summary>
public sealed record BatchDownloadGroupSnapshot(
	string Group,
	string DisplayName,
	IReadOnlyList<BatchDownloadParameterSnapshot> Parameters);

/// <summary>
/// 差异化参数配置页面中的单行参数节点。
/// </summary>
public sealed partial class BatchDownloadParameterItemViewModel : BaseViewModel
{
	[ObservableProperty]
	private bool _isChecked;

	public BatchDownloadParameterItemViewModel(BatchDownloadParameterSnapshot snapshot)
	{
		Key = snapshot.Key;
		Group = snapshot.Group;
		Name = UiLanguageService.Instance.Translate(snapshot.Name);
		CurrentValue = UiLanguageService.Instance.Translate(snapshot.CurrentValue);
		DefaultValue = UiLanguageService.Instance.Translate(snapshot.DefaultValue);
		NumericValue = snapshot.NumericValue;
		IsDifferent = snapshot.IsDifferent;
		CanSelect = snapshot.CanSelect;
		// The backing field is written directly, so construction raises no change notification. A
		// row starts checked only when the snapshot marks it checked and it is selectable.
		_isChecked = snapshot.IsChecked && snapshot.CanSelect;
	}

	public string Key { get; }

	public string Group { get; }

	public string Name { get; }

	public string CurrentValue { get; }

	public string DefaultValue { get; }

	public long? NumericValue { get; }

	/// <summary>
	/// The private setter raises no notification by itself, so ApplyDifference raises
	/// PropertyChanged by hand when the value changes.
	/// </summary>
	public bool IsDifferent { get; private set; }

	public bool CanSelect { get; }

	/// <summary>
	/// IsChecked is reassigned even when IsDifferent is unchanged. A differing, selectable row is
	/// therefore re-checked even if the user had unchecked it, and a row that no longer differs is
	/// unchecked.
	/// </summary>
	public void ApplyDifference(bool isDifferent)
	{
		if (IsDifferent != isDifferent)
		{
			IsDifferent = isDifferent;
			OnPropertyChanged(nameof(IsDifferent));
		}

		IsChecked = isDifferent && CanSelect;
	}

	/// <summary>
	/// This hook undoes any attempt to check a non-selectable row. Setting false calls the hook
	/// again with false, which stops the recursion.
	/// </summary>
	partial void OnIsCheckedChanged(bool value)
	{
		if (!CanSelect && value)
		{
			IsChecked = false;
		}
	}
}

/// <summary>
/// 差异化参数分组节点。
/// </summary>
public sealed partial class BatchDownloadGroupItemViewModel : BaseViewModel
{
	/// <summary>
	/// This flag is true while UpdateCheckedState writes IsChecked, so OnIsCheckedChanged does not
	/// push the computed value back down to the rows.
	/// </summary>
	private bool _isUpdatingCheckedState;

	[ObservableProperty]
	private bool _isExpanded;

	[ObservableProperty]
	private bool? _isChecked;

	public BatchDownloadGroupItemViewModel(BatchDownloadGroupSnapshot snapshot)
	{
		Group = snapshot.Group;
		DisplayName = UiLanguageService.Instance.Translate(snapshot.DisplayName);
		Parameters = new ObservableCollection<BatchDownloadParameterItemViewModel>(
			snapshot.Parameters.Select(parameter => new BatchDownloadParameterItemViewModel(parameter)));
		// A group starts expanded only if at least one of its parameters differs.
		_isExpanded = snapshot.Parameters.Any(parameter => parameter.IsDifferent);
		foreach (var parameter in Parameters)
		{
			parameter.PropertyChanged += Parameter_PropertyChanged;
		}

		// This runs after the subscriptions so the group's starting state matches its rows.
		UpdateCheckedState();
	}

	public string Group { get; }

	public string DisplayName { get; }

	/// <summary>
	/// 将子参数行的选择框列与分组行的选择框列物理对齐。
	/// 子行先经过 24px 的分组缩进，因此这里保留 12px 剩余缩进，
	/// 再补 12px 即可与分组行的选择控件中心对齐；右侧间距保留 14px。
	/// </summary>
	public Thickness SelectColumnPadding => new(36, 0, 14, 0);

	public ObservableCollection<BatchDownloadParameterItemViewModel> Parameters { get; }

	public bool HasDifferentParameters => Parameters.Any(parameter => parameter.IsDifferent);

	public bool HasSelectableParameters => Parameters.Any(parameter => parameter.CanSelect);

	public IReadOnlyList<BatchDownloadParameterItemViewModel> GetSelectedParameters()
	{
		// A checked, selectable row is still left out when it has no NumericValue.
		return Parameters.Where(parameter => parameter.IsChecked && parameter.CanSelect && parameter.NumericValue.HasValue).ToArray();
	}

	public void ApplyDifferences(Func<BatchDownloadParameterItemViewModel, bool> differenceSelector)
	{
		ArgumentNullException.ThrowIfNull(differenceSelector);
		foreach (var parameter in Parameters)
		{
			parameter.ApplyDifference(differenceSelector(parameter));
		}

		// Expansion is reset from the new differences, which overrides any expand or collapse the
		// user made.
		IsExpanded = Parameters.Any(parameter => parameter.IsDifferent);
		OnPropertyChanged(nameof(HasDifferentParameters));
		UpdateCheckedState();
	}

	private void Parameter_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(BatchDownloadParameterItemViewModel.IsChecked))
		{
			UpdateCheckedState();
		}
	}

	/// <summary>
	/// Only selectable rows count. For example, with 3 selectable rows: 0 checked gives false, 3
	/// gives true, and 1 gives null (indeterminate). A group with no selectable rows is false.
	/// </summary>
	private void UpdateCheckedState()
	{
		_isUpdatingCheckedState = true;
		var selectable = Parameters.Where(parameter => parameter.CanSelect).ToArray();
		if (selectable.Length == 0)
		{
			IsChecked = false;
			_isUpdatingCheckedState = false;
			return;
		}

		var selectedCount = selectable.Count(parameter => parameter.IsChecked);
		IsChecked = selectedCount == 0 ? false : selectedCount == selectable.Length ? true : null;
		_isUpdatingCheckedState = false;
	}

	/// <summary>
	/// A null (indeterminate) value is never pushed down. While the loop runs, each row change
	/// recomputes this group, so observers can see temporary values such as null before the final
	/// one.
	/// </summary>
	partial void OnIsCheckedChanged(bool? value)
	{
		if (_isUpdatingCheckedState || !value.HasValue)
		{
			return;
		}

		foreach (var parameter in Parameters)
		{
			if (parameter.CanSelect)
			{
				parameter.IsChecked = value.Value;
			}
		}
	}
}

/// <summary>
/// 所有差异化参数组的虚拟根节点。
/// </summary>
public sealed partial class BatchDownloadRootItemViewModel : BaseViewModel
{
	private bool _isUpdatingCheckedState;

	[ObservableProperty]
	private bool _isExpanded;

	[ObservableProperty]
	private bool? _isChecked;

	public BatchDownloadRootItemViewModel(string displayName)
	{
		DisplayName = displayName;
		Groups = new ObservableCollection<BatchDownloadGroupItemViewModel>();
		_isExpanded = true;
	}

	public string DisplayName { get; }

	/// <summary>
	/// 虚拟根节点下分组行的选择框列与子参数行的选择框列对齐；
	/// 左侧本身没有缩进，因此保留 12px 左间距，右侧与子参数行统一为 14px。
	/// </summary>
	public Thickness SelectColumnPadding => new(12, 0, 14, 0);

	public ObservableCollection<BatchDownloadGroupItemViewModel> Groups { get; }

	public bool HasChildren => Groups.Count > 0;

	public bool HasDifferentParameters => Groups.Any(group => group.HasDifferentParameters);

	public bool HasSelectableParameters => Groups.Any(group => group.HasSelectableParameters);

	/// <summary>
	/// Old groups are unsubscribed before the clear, so groups that were dropped can no longer
	/// trigger this root's recomputation.
	/// </summary>
	public void ReloadGroups(IEnumerable<BatchDownloadGroupItemViewModel> groups)
	{
		foreach (var group in Groups)
		{
			group.PropertyChanged -= Group_PropertyChanged;
		}

		Groups.Clear();
		foreach (var group in groups)
		{
			group.PropertyChanged += Group_PropertyChanged;
			Groups.Add(group);
		}

		OnPropertyChanged(nameof(HasChildren));
		OnPropertyChanged(nameof(HasDifferentParameters));
		OnPropertyChanged(nameof(HasSelectableParameters));
		UpdateCheckedState();
	}

	public void ApplyDifferences(Func<BatchDownloadParameterItemViewModel, bool> differenceSelector)
	{
		ArgumentNullException.ThrowIfNull(differenceSelector);
		foreach (var group in Groups)
		{
			group.ApplyDifferences(differenceSelector);
		}

		OnPropertyChanged(nameof(HasDifferentParameters));
		UpdateCheckedState();
	}

	/// <summary>
	/// This re-raises the derived properties and recomputes the check state, for cases where group
	/// contents changed without going through ReloadGroups or ApplyDifferences.
	/// </summary>
	public void RefreshState()
	{
		OnPropertyChanged(nameof(HasChildren));
		OnPropertyChanged(nameof(HasDifferentParameters));
		OnPropertyChanged(nameof(HasSelectableParameters));
		UpdateCheckedState();
	}

	private void Group_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(BatchDownloadGroupItemViewModel.IsChecked))
		{
			UpdateCheckedState();
		}
	}

	private void UpdateCheckedState()
	{
		_isUpdatingCheckedState = true;
		// Groups with no selectable parameters are ignored. If none are left, the root is false.
		var selectableGroups = Groups.Where(group => group.HasSelectableParameters).ToArray();
		if (selectableGroups.Length == 0)
		{
			IsChecked = false;
			_isUpdatingCheckedState = false;
			return;
		}

		// The root state comes from every selectable leaf, not from the groups' states. For
		// example, if group A has 2 of 2 checked and group B has 0 of 3 checked, the result is
		// null.
		var selectableParameters = selectableGroups
			.SelectMany(group => group.Parameters)
			.Where(parameter => parameter.CanSelect)
			.ToArray();
		IsChecked = selectableParameters.Length == 0
			? false
			: selectableParameters.All(parameter => parameter.IsChecked)
				? true
				: selectableParameters.All(parameter => !parameter.IsChecked)
					? false
					: null;
		_isUpdatingCheckedState = false;
	}

	/// <summary>
	/// Setting the root assigns each selectable group, and each group's own hook then assigns its
	/// rows. Every row change bubbles back up and recomputes this root under its guard.
	/// </summary>
	partial void OnIsCheckedChanged(bool? value)
	{
		if (_isUpdatingCheckedState || !value.HasValue)
		{
			return;
		}

		foreach (var group in Groups)
		{
			if (group.HasSelectableParameters)
			{
				group.IsChecked = value.Value;
			}
		}
	}
}

/// <summary>
/// 批量下载结果页面中的单条参数结果。
/// </summary>
public sealed class BatchDownloadResultParameterItemViewModel : BaseViewModel
{
	public BatchDownloadResultParameterItemViewModel(string key, string resultText, bool success)
	{
		Key = key;
		// Only the result text goes through translation; the key is kept as given.
		ResultText = UiLanguageService.Instance.Translate(resultText);
		Success = success;
	}

	public string Key { get; }

	public string ResultText { get; }

	public bool Success { get; }
}

/// <summary>
/// 批量下载结果页面中的参数组节点。
/// </summary>
public sealed partial class BatchDownloadResultGroupItemViewModel : BaseViewModel
{
	[ObservableProperty]
	private bool _isExpanded;

	public BatchDownloadResultGroupItemViewModel(string group)
	{
		Group = group;
		// The group name is put into a template string before translation, so the lookup is done
		// on the combined text.
		DisplayName = UiLanguageService.Instance.Translate($"{group}组参数");
		Parameters = new ObservableCollection<BatchDownloadResultParameterItemViewModel>();
		_isExpanded = true;
	}

	public string Group { get; }

	public string DisplayName { get; }

	public ObservableCollection<BatchDownloadResultParameterItemViewModel> Parameters { get; }
}
