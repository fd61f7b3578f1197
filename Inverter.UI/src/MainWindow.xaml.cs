/*
 * Hosts the main window, which asks for confirmation before closing and can put its first
 * CenterDock into document full screen. Entering saves rows 0 and 2 of mainGrid and the window's
 * style, resize mode and state, collapses those rows, adds an Esc hint overlay and makes the
 * window borderless and maximized. The only way out is the Escape key handler. It restores the
 * saved values, removes the hint, tells the dock to leave full screen and runs the caller's
 * callback once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Inverter.UI.Localization;
using Inverter.UI.Services.Dialogs;
using Inverter.UI.View;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel;

namespace Inverter.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// These saved values are meaningful only while _isOscilloscopeDockFullScreen is true, and exit
    /// restores them.
    /// </summary>
    private GridLength _fullScreenTopRowHeight;
    private GridLength _fullScreenBottomRowHeight;
    private WindowStyle _fullScreenPreviousWindowStyle;
    private ResizeMode _fullScreenPreviousResizeMode;
    private WindowState _fullScreenPreviousWindowState;
    private CenterDock? _fullScreenCenterDock;
    private Border? _fullScreenExitHint;
    /// <summary>
    /// The callback given to EnterOscilloscopeDockFullScreen, run once when full screen ends.
    /// </summary>
    private Action? _fullScreenExited;
    private bool _isOscilloscopeDockFullScreen;
    /// <summary>
    /// Once the user confirms, later Closing events skip the prompt.
    /// </summary>
    private bool _isCloseConfirmed;

    /// <summary>
    /// Returns false and changes nothing if already in full screen, if no CenterDock is found, or
    /// if the dock declines. Otherwise it returns true.
    /// </summary>
    internal bool EnterOscilloscopeDockFullScreen(Action fullScreenExited)
    {
        if (_isOscilloscopeDockFullScreen)
        {
            return false;
        }

        var centerDock = FindVisualChild<CenterDock>(mainGrid);
        if (centerDock == null || !centerDock.EnterDocumentFullScreen())
        {
            return false;
        }

        _isOscilloscopeDockFullScreen = true;
        _fullScreenCenterDock = centerDock;
        _fullScreenExited = fullScreenExited;
        // The row heights are captured before they are zeroed below, so exit can put back the
        // original layout.
        _fullScreenTopRowHeight = mainGrid.RowDefinitions[0].Height;
        _fullScreenBottomRowHeight = mainGrid.RowDefinitions[2].Height;
        _fullScreenPreviousWindowStyle = WindowStyle;
        _fullScreenPreviousResizeMode = ResizeMode;
        _fullScreenPreviousWindowState = WindowState;

        mainGrid.RowDefinitions[0].Height = new GridLength(0);
        mainGrid.RowDefinitions[2].Height = new GridLength(0);
        ShowOscilloscopeFullScreenExitHint();
        PreviewKeyDown += MainWindow_OscilloscopeFullScreenPreviewKeyDown;
        // The window is dropped to Normal before the style changes and then maximized again, so
        // the maximized size is worked out for the borderless window.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        return true;
    }

    private void ExitOscilloscopeDockFullScreen()
    {
        if (!_isOscilloscopeDockFullScreen)
        {
            return;
        }

        PreviewKeyDown -= MainWindow_OscilloscopeFullScreenPreviewKeyDown;

        // This mirrors the enter order: the style and resize mode are restored while the window is
        // Normal, then the saved state is applied.
        WindowState = WindowState.Normal;
        WindowStyle = _fullScreenPreviousWindowStyle;
        ResizeMode = _fullScreenPreviousResizeMode;
        WindowState = _fullScreenPreviousWindowState;

        mainGrid.RowDefinitions[0].Height = _fullScreenTopRowHeight;
        mainGrid.RowDefinitions[2].Height = _fullScreenBottomRowHeight;
        HideOscilloscopeFullScreenExitHint();
        _fullScreenCenterDock?.ExitDocumentFullScreen();
        _fullScreenCenterDock = null;
        _isOscilloscopeDockFullScreen = false;

        // The field is cleared before the call, so the callback sees the exit already finished and
        // cannot run twice.
        var callback = _fullScreenExited;
        _fullScreenExited = null;
        callback?.Invoke();
    }

    private void MainWindow_OscilloscopeFullScreenPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Marked handled so Escape does not reach other handlers after ending full screen.
        e.Handled = true;
        ExitOscilloscopeDockFullScreen();
    }

    private void ShowOscilloscopeFullScreenExitHint()
    {
        // The hint is not hit-testable, so clicks pass through it to the dock underneath.
        _fullScreenExitHint = new Border
        {
            Margin = new Thickness(12),
            Padding = new Thickness(12, 7, 12, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new SolidColorBrush(Color.FromArgb(0xBE, 0x1E, 0x1E, 0x1E)),
            CornerRadius = new CornerRadius(4),
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = T("按 Esc 退出全屏"),
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            }
        };

        // Spanning every row and using the top z-index keeps the hint visible above the dock while
        // rows 0 and 2 have zero height.
        Grid.SetRowSpan(_fullScreenExitHint, mainGrid.RowDefinitions.Count);
        Panel.SetZIndex(_fullScreenExitHint, int.MaxValue);
        mainGrid.Children.Add(_fullScreenExitHint);
    }

    private void HideOscilloscopeFullScreenExitHint()
    {
        if (_fullScreenExitHint == null)
        {
            return;
        }

        mainGrid.Children.Remove(_fullScreenExitHint);
        _fullScreenExitHint = null;
    }

    /// <summary>
    /// A depth-first search that returns the first match, checking each child before its
    /// descendants, or null if none exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typedChild)
            {
                return typedChild;
            }

            var nestedTypedChild = FindVisualChild<T>(child);
            if (nestedTypedChild != null)
            {
                return nestedTypedChild;
            }
        }

        return null;
    }

    public MainWindow()
    {
        // Enabled before InitializeComponent, so it is active while the XAML content is built.
        UiAutomaticLocalization.Enable();
        InitializeComponent();
        WindowScreenAdaptation.KeepMaximizedWindowInsideWorkArea(this);
        Closing += MainWindow_Closing;
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_isCloseConfirmed)
        {
            return;
        }

        // A view model in project navigation mode gets the short prompt. Any other DataContext
        // gets the longer prompt about autosave.
        string closeTarget = DataContext is MainWindowViewModel viewModel && viewModel.IsProjectNavigationMode
            ? T("是否确定关闭软件？")
            : T("确认关闭软件吗？当前工程会按现有自动保存流程处理。");
        if (!AppMessageBox.ShowConfirm(closeTarget, T("退出确认"), this))
        {
            // Cancelling keeps the window open, and the flag stays false so the next close asks
            // again.
            e.Cancel = true;
            return;
        }

        _isCloseConfirmed = true;
    }

    /// <summary>
    /// Every user-facing string goes through the shared language service.
    /// </summary>
    private static string T(string text) => UiLanguageService.Instance.Translate(text);
}
