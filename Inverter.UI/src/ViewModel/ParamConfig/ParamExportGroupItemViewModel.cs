/*
 * Wraps a group snapshot in one child view model per parameter and keeps a three-state group check
 * box in step with the children. A change to any child's IsChecked recomputes the group state.
 * Setting the group to true or false pushes that value down to every child. A flag stops that
 * recompute from pushing the value back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

public sealed partial class ParamExportGroupItemViewModel : BaseViewModel
{
    /// <summary>
    /// True only while UpdateCheckedState writes IsChecked, so OnIsCheckedChanged does not write
    /// the computed value back into the children.
    /// </summary>
    private bool _isUpdatingCheckedState;

    public ParamExportGroupItemViewModel(ParamExportGroupSnapshot snapshot)
    {
        Group = snapshot.Group;
        DisplayName = snapshot.DisplayName;
        Parameters = new ObservableCollection<ParamExportParameterItemViewModel>(
            snapshot.Parameters.Select(parameter => new ParamExportParameterItemViewModel(parameter)));
        // A group starts expanded only when at least one of its parameters differs from its
        // default.
        _isExpanded = snapshot.Parameters.Any(parameter => parameter.IsDifferent);

        foreach (var child in Parameters)
        {
            child.PropertyChanged += Parameter_PropertyChanged;
        }

        // Starts unfiltered, then derives the initial group check state from the snapshots'
        // IsChecked values.
        UpdateVisibility(false);
        UpdateCheckedState();
    }

    public string Group { get; }

    public string DisplayName { get; }

    public ObservableCollection<ParamExportParameterItemViewModel> Parameters { get; }

    public bool HasDifferentParameters => Parameters.Any(parameter => parameter.IsDifferent);

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool? _isChecked;

    [ObservableProperty]
    private bool _isVisible = true;

    public void UpdateVisibility(bool onlyShowDifferent)
    {
        foreach (var parameter in Parameters)
        {
            // With the filter on, only differing parameters stay visible, and a group whose
            // parameters all match their defaults hides itself.
            parameter.IsVisible = !onlyShowDifferent || parameter.IsDifferent;
        }

        IsVisible = Parameters.Any(parameter => parameter.IsVisible);
    }

    public void SetAllChecked(bool value)
    {
        foreach (var parameter in Parameters)
        {
            parameter.IsChecked = value;
        }
    }

    public void SetDifferentChecked(bool value)
    {
        foreach (var parameter in Parameters)
        {
            // Passing false unchecks everything, while passing true checks the differing
            // parameters and unchecks the rest.
            parameter.IsChecked = value && parameter.IsDifferent;
        }
    }

    public IReadOnlyList<ParamExportParameterItemViewModel> GetSelectedParameters()
        => Parameters.Where(parameter => parameter.IsChecked).ToArray();

    partial void OnIsCheckedChanged(bool? value)
    {
        // Null is the mixed state and gives no value to push down. Each child write below raises
        // PropertyChanged, which recomputes this property to the same value.
        if (_isUpdatingCheckedState || value is null)
        {
            return;
        }

        foreach (var parameter in Parameters)
        {
            parameter.IsChecked = value.Value;
        }
    }

    private void Parameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ParamExportParameterItemViewModel.IsChecked))
        {
            UpdateCheckedState();
        }
    }

    private void UpdateCheckedState()
    {
        _isUpdatingCheckedState = true;
        var checkedCount = Parameters.Count(parameter => parameter.IsChecked);
        // For example, 2 of 3 checked gives null, 3 of 3 gives true, and an empty group counts 0
        // and gives false.
        IsChecked = checkedCount == 0 ? false : checkedCount == Parameters.Count ? true : null;
        _isUpdatingCheckedState = false;
    }
}
