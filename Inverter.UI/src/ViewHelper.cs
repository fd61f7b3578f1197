/*
 * Holds shared references to the main window and top menu, both null until assigned.
 */
using Inverter.UI.View;
using System.Windows;

namespace Inverter.UI;

internal static class ViewHelper
{
    internal static Window MainWindow { set; get; } = null;
    internal static TopMenu TopMenu { set; get; } = null;
}
