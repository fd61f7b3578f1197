/*
 * Shows the add-device dialog modally in one of two modes and turns an accepted result into
 * creation plans. Both public entry points go through ShowDialogCore, which connects the view
 * model's CloseRequested event to the window's DialogResult only while the modal call runs. In
 * offline mode the confirmed plans are wrapped in a NewProjectCreationPlan with three empty
 * strings, and the offline entry point then hands back only its DevicePlans.
 */
using System.Linq;
using Inverter.Project.Host;
using Inverter.UI.Models.AddDevice;
using Inverter.UI.View.AddDevice;
using Inverter.UI.ViewModel.AddDevice;

namespace Inverter.UI.Services.Dialogs;

internal static class AddDeviceDialogService
{
    public static IReadOnlyList<OfflineDeviceCreationPlan>? ShowOfflineDialog(InverterApplicationHost applicationHost)
    {
        // A cancelled dialog gives a null plan, and the null-conditional access then returns null
        // instead of throwing.
        return ShowDialogCore(new AddDeviceDialogViewModel(applicationHost, isNewProjectMode: false))?.DevicePlans;
    }

    public static NewProjectCreationPlan? ShowNewProjectDialog(InverterApplicationHost applicationHost)
    {
        return ShowDialogCore(new AddDeviceDialogViewModel(applicationHost, isNewProjectMode: true));
    }

    private static NewProjectCreationPlan? ShowDialogCore(AddDeviceDialogViewModel viewModel)
    {
        AddDeviceDialog dialog = new()
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };

        // Lets the view model close the window; the accepted flag set on DialogResult becomes the
        // value ShowDialog returns.
        void OnCloseRequested(object? sender, bool accepted)
        {
            dialog.DialogResult = accepted;
            dialog.Close();
        }

        viewModel.CloseRequested += OnCloseRequested;
        try
        {
            // ShowDialog blocks until the window closes, and any result other than true, such as
            // cancel or the close box, yields null.
            return dialog.ShowDialog() != true
                ? null
                : viewModel.IsNewProjectMode
                    ? viewModel.GetNewProjectCreationPlan()
                    : new NewProjectCreationPlan(
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        viewModel.GetConfirmedPlans().ToArray());
        }
        finally
        {
            // Detaching in finally drops the view model's reference to the window even if
            // ShowDialog throws.
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
