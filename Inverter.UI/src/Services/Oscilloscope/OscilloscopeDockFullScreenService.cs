using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// Layout helpers shared by the oscilloscope and curve-acquisition views: their dock full screen
/// and their horizontal scrolling.
/// </summary>
public static class OscilloscopeDockFullScreenService
{
    /// <summary>
    /// Turns off horizontal scrolling in every scroll viewer around the view, so the view is laid
    /// out in the width it is given and only its own scroll viewers scroll sideways. Safe to call
    /// on every Loaded.
    /// </summary>
    public static void UseInternalHorizontalScrollingOnly(FrameworkElement view)
    {
        ArgumentNullException.ThrowIfNull(view);
        for (var parent = VisualTreeHelper.GetParent(view); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ScrollViewer scrollViewer)
            {
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }
    }

    /// <summary>
    /// Shows the view's dock document full screen in the main window. The button that asked for it
    /// is hidden while full screen lasts and comes back when the user leaves it (Esc).
    /// </summary>
    public static void Enter(FrameworkElement view, Button button)
    {
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(button);
        if (Window.GetWindow(view) is not MainWindow mainWindow)
        {
            return;
        }

        var previousVisibility = button.Visibility;
        if (mainWindow.EnterOscilloscopeDockFullScreen(() => button.Visibility = previousVisibility))
        {
            button.Visibility = Visibility.Collapsed;
        }
    }
}
