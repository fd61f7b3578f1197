/*
 * Starts the WPF application by enabling window and data-grid behaviors, building the host and
 * main view model, binding them to the main window, optionally reopening the last project, and
 * then showing the window.
 */
using Inverter.Project.Host;
using Inverter.UI.Localization;
using Inverter.UI.Services.Settings;
using Inverter.UI.Services.Dialogs;
using Inverter.UI.Behaviors;
using Inverter.UI.ViewModel;

namespace Inverter.Application.Main
{

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            // Reading Instance and discarding it only gets the language singleton evaluated before
            // any window is built.
            _ = UiLanguageService.Instance;

            WindowScreenAdaptation.Enable();
            DataGridTextOverflowToolTipBehavior.Enable();
            var host = InverterApplicationHost.CreateDefault();
            var mainWindowViewModel = MainWindowViewModel.CreateInstance(host);
            var mainWindow = new Inverter.UI.MainWindow();
            mainWindow.DataContext = mainWindowViewModel;
            MainWindow = mainWindow;
            // The last project is reopened only when the saved setting does not ask for project
            // navigation at startup.
            if (!StartupPageSettingsService.LoadShowProjectNavigationOnStartup())
            {
                mainWindowViewModel.TryOpenLastProjectOnStartup();
            }
            mainWindow.Show();
            
        }
    }

}
