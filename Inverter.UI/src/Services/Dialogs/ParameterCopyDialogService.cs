/*
 * Opens the parameter copy dialog modally for the selected device session. The view model requests
 * closing through CloseRequested with an accepted flag. The local handler turns that flag into
 * DialogResult and closes the window, and it is detached once ShowDialog returns or throws.
 */
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.View.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.Dialogs;

/// <summary>
/// 统一创建并显示“参数复制”弹窗，把菜单表面层和模态窗口的生命周期拆开。
/// </summary>
internal static class ParameterCopyDialogService
{
    /// <summary>
    /// 根据当前设备上下文创建参数复制窗口，并以模态方式显示。
    /// </summary>
    /// <param name="applicationHost">工作区宿主，用于提供兼容性规则。</param>
    /// <param name="currentSession">当前选中的设备会话。</param>
    public static void ShowDialog(InverterApplicationHost applicationHost, IDeviceSession currentSession)
    {
        // Null arguments are rejected before the view model or window is created.
        ArgumentNullException.ThrowIfNull(applicationHost);
        ArgumentNullException.ThrowIfNull(currentSession);

        ParameterCopyDialogViewModel viewModel = new(applicationHost, currentSession);

        ParameterCopyDialog dialog = new(viewModel)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };

        // DialogResult records the value ShowDialog hands back, and the handler then closes the
        // window.
        void OnCloseRequested(object? sender, bool accepted)
        {
            dialog.DialogResult = accepted;
            dialog.Close();
        }

        viewModel.CloseRequested += OnCloseRequested;
        try
        {
            // The dialog result is not returned to the caller.
            dialog.ShowDialog();
        }
        finally
        {
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
