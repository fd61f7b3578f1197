/*
 * Opens the multi-recipe export view as a modal dialog, giving its view model a centre-region
 * navigation request keyed "MultiRecipeExport". It follows the same owner and disposal pattern as
 * the download dialog service, without a monitoring pause coordinator.
 */
using Inverter.Project.Host;
using Inverter.UI.View.RecipeExport;
using Inverter.UI.ViewModel;
using Inverter.UI.ViewModel.RecipeExport;
using WpfApplication = System.Windows.Application;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using Inverter.UI.Navigation;

namespace Inverter.UI.Services.Dialogs;

internal static class MultiRecipeExportDialogService
{
    public static void ShowDialog(InverterApplicationHost applicationHost)
    {
        DocumentNavigationRequest documentRequest = new("MultiRecipeExport", null, null, null, DockDocumentRegion.Center);
        MultiRecipeExportViewModel viewModel = new(applicationHost, documentRequest);

        // With no application or main window the owner is null, and the window is then centred on
        // the screen.
        WpfWindow? owner = WpfApplication.Current?.MainWindow;
        MultiRecipeExportDialog dialog = new()
        {
            Owner = owner,
            DataContext = viewModel,
            WindowStartupLocation = owner is null
                ? WpfWindowStartupLocation.CenterScreen
                : WpfWindowStartupLocation.CenterOwner
        };

        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            // The view model is disposed after the modal loop ends, including when ShowDialog
            // throws.
            viewModel.Dispose();
        }
    }
}
