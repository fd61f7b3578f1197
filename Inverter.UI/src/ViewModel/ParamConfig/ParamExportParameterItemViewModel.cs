/*
 * Copies a parameter snapshot into a row whose only mutable state is IsChecked and IsVisible. The
 * owning group view model listens for IsChecked changes to update its three-state check box.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

public sealed partial class ParamExportParameterItemViewModel : BaseViewModel
{
    public ParamExportParameterItemViewModel(ParamExportParameterSnapshot snapshot)
    {
        Key = snapshot.Key;
        Group = snapshot.Group;
        Name = snapshot.Name;
        CurrentValue = snapshot.CurrentValue;
        DefaultValue = snapshot.DefaultValue;
        IsDifferent = snapshot.IsDifferent;
        // Writes the backing field, so the initial value raises no change notification.
        _isChecked = snapshot.IsChecked;
    }

    public string Key { get; }

    public string Group { get; }

    public string Name { get; }

    public string CurrentValue { get; }

    public string DefaultValue { get; }

    public bool IsDifferent { get; }

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isVisible = true;
}
