using System.Windows;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

/// <summary>
/// Batch download of a recipe file or a project device's saved values to matching online devices;
/// it closes through the view model's CloseRequested, which BatchDownloadDialogService handles.
/// </summary>
public partial class BatchDownloadDialog : Window
{
    public BatchDownloadDialog(BatchDownloadDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public BatchDownloadDialogViewModel ViewModel { get; }
}
