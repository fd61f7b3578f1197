/*
 * Shows the manufacturer password window modally, centred on the main window, and reduces its
 * nullable dialog result to a bool.
 */
using Inverter.UI.View.ManufacturerPassword;

namespace Inverter.UI.Services.Dialogs;

/// <summary>
/// 负责展示厂商参数入口的密码弹窗，避免菜单命令直接参与窗口生命周期管理。
/// </summary>
internal static class ManufacturerPasswordDialogService
{
    /// <summary>
    /// 弹出厂商密码窗口，并返回用户是否通过验证。
    /// </summary>
    /// <returns>密码验证通过返回 <see langword="true"/>，取消或关闭返回 <see langword="false"/>。</returns>
    public static bool ShowDialog()
    {
        ManufacturerPasswordDialog dialog = new()
        {
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };

        // ShowDialog returns bool?, so both null and false, as when the window closes without
        // DialogResult being set, become false.
        return dialog.ShowDialog() == true;
    }
}
