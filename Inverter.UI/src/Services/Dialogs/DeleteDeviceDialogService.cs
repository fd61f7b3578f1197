/*
 * Shows the delete-device dialog modally and returns the session ids the user selected, or null
 * when the dialog is not accepted. The view model closes the window through CloseRequested, which
 * is subscribed only for the duration of the modal call.
 */
using Inverter.Project.Host;
using Inverter.UI.View.DeleteDevice;
using Inverter.UI.ViewModel.DeleteDevice;
using System.Linq;

namespace Inverter.UI.Services.Dialogs;

internal static class DeleteDeviceDialogService
{
    public static IReadOnlyList<string>? ShowDialog(InverterApplicationHost applicationHost)
    {
        DeleteDeviceDialogViewModel viewModel = new(applicationHost);
        DeleteDeviceDialog dialog = new()
        {
            DataContext = viewModel,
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
            // ToArray copies the selection into a new array, so an accepted dialog with nothing
            // selected returns an empty array rather than null.
            return dialog.ShowDialog() == true
                ? viewModel.GetSelectedSessionIds().ToArray()
                : null;
        }
        finally
        {
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
