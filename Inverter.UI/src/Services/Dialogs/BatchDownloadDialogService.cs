/*
 * Opens the batch download dialog modally for one host and device session and returns nothing to
 * the caller. The view model asks to close through CloseRequested, and the local handler sets
 * DialogResult and closes the window. That subscription exists only while ShowDialog is blocking.
 */
using Inverter.Core.Sessions;
using Inverter.Project.Host;
using Inverter.UI.View.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.Dialogs;

/// <summary>
/// 统一创建和显示批量下载弹窗，避免菜单按钮与右键菜单出现两套启动逻辑。
/// </summary>
internal static class BatchDownloadDialogService
{
    /// <summary>
    /// 以模态方式展示批量下载弹窗，并使用独立于菜单项的 ViewModel 管理下载状态。
    /// </summary>
    /// <param name="applicationHost">当前工作区宿主。</param>
    /// <param name="currentSession">触发下载的设备会话。</param>
    public static void ShowDialog(InverterApplicationHost applicationHost, IDeviceSession currentSession)
    {
        // Both arguments are checked before any window is built, so a null input throws
        // ArgumentNullException and nothing is shown.
        ArgumentNullException.ThrowIfNull(applicationHost);
        ArgumentNullException.ThrowIfNull(currentSession);

        BatchDownloadDialogViewModel viewModel = new(applicationHost, currentSession);
        BatchDownloadDialog dialog = new(viewModel)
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
            // The dialog result is discarded, so the caller learns nothing about how the download
            // ended.
            dialog.ShowDialog();
        }
        finally
        {
            // Detaching in finally removes the handler even when the modal loop throws.
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
