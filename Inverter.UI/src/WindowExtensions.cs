/*
 * Shows a dialog modally, owned by the window stored in ViewHelper.MainWindow.
 */
using System.Windows;

namespace Inverter.UI;

internal static class WindowExtensions
{
    public static bool? ShowDialogWithOwnerIn(this Window dialog)
    {
        dialog.Owner = ViewHelper.MainWindow;
        return dialog.ShowDialog();
    }
}
