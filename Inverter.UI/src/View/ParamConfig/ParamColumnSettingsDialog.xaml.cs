using System.Windows;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

/// <summary>
/// Column display settings of the parameter grid; the page applies ViewModel.Items when it
/// returns true.
/// </summary>
public partial class ParamColumnSettingsDialog : Window
{
    public ParamColumnSettingsDialog(ParamColumnSettingsViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public ParamColumnSettingsViewModel ViewModel { get; }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
