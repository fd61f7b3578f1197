/*
 * Opens the multi-recipe download view as a modal dialog. Its view model receives a navigation
 * request built for the centre region, along with the monitoring pause coordinator. The view model
 * is disposed once the window closes, whether or not ShowDialog throws.
 */
using Inverter.Project.Host;
using Inverter.UI.Services.Monitoring;
using Inverter.UI.View.RecipeExport;
using Inverter.UI.ViewModel;
using Inverter.UI.ViewModel.RecipeExport;
using WpfApplication = System.Windows.Application;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
using Inverter.UI.Navigation;

namespace Inverter.UI.Services.Dialogs;

internal static class MultiRecipeDownloadDialogService
{
    public static void ShowDialog(InverterApplicationHost applicationHost, MonitoringPauseCoordinatorService monitoringPauseCoordinatorService)
    {
        // The view model constructor needs a document request, so one is built here with only the
        // key and the centre region set and the other three arguments null.
        DocumentNavigationRequest documentRequest = new("MultiRecipeDownload", null, null, null, DockDocumentRegion.Center);
        MultiRecipeDownloadViewModel viewModel = new(applicationHost, monitoringPauseCoordinatorService, documentRequest);

        // Owner is null when there is no application or main window, and the startup location
        // below then falls back to the screen centre.
        WpfWindow? owner = WpfApplication.Current?.MainWindow;
        MultiRecipeDownloadDialog dialog = new()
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
            // Disposal sits in finally so it runs on every exit path from the modal call.
            viewModel.Dispose();
        }
    }
}
