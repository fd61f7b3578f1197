/*
 * Window that binds its controls to the supplied view model and keeps a separate header aligned
 * with the horizontally scrolled rows.
 */
using System.Windows;
using System.Windows.Controls;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

public partial class ParamImportDialog : Window
{
    public ParamImportDialog(ParamImportDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public ParamImportDialogViewModel ViewModel { get; }

    private void RowsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Negated so that scrolling the rows 40 right shifts the header 40 left.
        ImportHeaderTranslateTransform.X = -e.HorizontalOffset;
    }
}
