using System.Windows;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

/// <summary>
/// Bit-level editor of a hex parameter; the page reads ViewModel.EditedValue when it returns true.
/// </summary>
public partial class HexValueEditorDialog : Window
{
    public HexValueEditorDialog(HexValueEditorViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public HexValueEditorViewModel ViewModel { get; }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
