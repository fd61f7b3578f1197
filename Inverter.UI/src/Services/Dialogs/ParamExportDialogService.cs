/*
 * Shows the parameter export dialog modally and reports how many items the view model last
 * exported. The snapshot loader supplied by the caller is passed straight to the view model.
 * Closing is driven by the view model's CloseRequested event, which is attached only while the
 * dialog is open.
 */
using Inverter.UI.View.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.Dialogs;

internal static class ParamExportDialogService
{
    public static int? ShowDialog(
        string deviceDisplayName,
        string suggestedFileName,
        Func<IReadOnlyList<ParamExportGroupSnapshot>> loadSnapshots)
    {
        ParamExportDialogViewModel viewModel = new(
            deviceDisplayName,
            suggestedFileName,
            loadSnapshots);

        ParamExportDialog dialog = new(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };

        void OnCloseRequested(object? sender, bool accepted)
        {
            dialog.DialogResult = accepted;
            dialog.Close();
        }

        viewModel.CloseRequested += OnCloseRequested;
        try
        {
            // Returning null for a dialog that was not accepted lets callers tell a cancel apart
            // from an accepted export whose count is zero.
            return dialog.ShowDialog() == true ? viewModel.LastExportedCount : null;
        }
        finally
        {
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
