/*
 * Checks its arguments, builds the parameter compare view model for the given host and session,
 * and shows that window modally, centred on the main window.
 */
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.View.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.Dialogs;

/// <summary>
/// 统一创建并显示参数对比窗口，把新窗口的初始化细节固定在菜单服务层。
/// </summary>
internal static class ParameterCompareDialogService
{
    public static void ShowDialog(InverterApplicationHost applicationHost, IDeviceSession currentSession)
    {
        // A null host or session throws before any window is created.
        ArgumentNullException.ThrowIfNull(applicationHost);
        ArgumentNullException.ThrowIfNull(currentSession);

        ParameterCompareDialogViewModel viewModel = new(applicationHost, currentSession);
        ParameterCompareDialog dialog = new(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };

        // This service attaches no close handler, and the dialog result is discarded.
        dialog.ShowDialog();
    }
}
