using System.Windows;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

/// <summary>
/// Per-parameter results of one target device of a batch download.
/// </summary>
public partial class BatchDownloadResultDialog : Window
{
    public BatchDownloadResultDialog(BatchDownloadTargetDeviceItemViewModel targetDevice)
    {
        InitializeComponent();
        ViewModel = new BatchDownloadResultDialogViewModel(targetDevice);
        DataContext = ViewModel;
    }

    public BatchDownloadResultDialogViewModel ViewModel { get; }
}
