/*
 * Shows the parameter import dialog modally for snapshots the caller has already read from a file,
 * and reports the count the view model last imported. The applyImport callback is passed straight
 * to the view model. CloseRequested is attached only for the lifetime of the modal call.
 */
using Inverter.UI.View.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.Dialogs;

internal static class ParamImportDialogService
{
    public static int? ShowDialog(
        string deviceDisplayName,
        string sourceFileName,
        IReadOnlyList<ParamImportGroupSnapshot> snapshots,
        Action<IReadOnlyList<ParamImportSelection>> applyImport)
    {
        ParamImportDialogViewModel viewModel = new(
            deviceDisplayName,
            sourceFileName,
            snapshots,
            applyImport);

        ParamImportDialog dialog = new(viewModel)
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
            // Null means the dialog was not accepted; an accepted dialog always returns the view
            // model's count, which may be zero.
            return dialog.ShowDialog() == true ? viewModel.LastImportedCount : null;
        }
        finally
        {
            // Detached in finally so the event no longer keeps the closed window reachable.
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
