/*
 * Provides modal info and confirm dialogs styled inside the app, used in place of the system
 * message box. Both static entry points build the window the same way: they translate the caption
 * and message, choose an owner, and raise the window to the front once it has rendered. A style
 * step then sets the icon colours, glyph, button text and Cancel visibility before ShowDialog. The
 * OK, Cancel and close buttons only set DialogResult, which closes the modal window and ends
 * ShowDialog.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Inverter.UI.View.Dialogs
{
    public partial class AppMessageBox : Window
    {
        /// <summary>
        /// The constructor is private, so instances are created only through ShowInfo and
        /// ShowConfirm.
        /// </summary>
        private AppMessageBox()
        {
            InitializeComponent();
        }

        public static void ShowInfo(string message, string caption, Window? owner = null)
        {
            var dialog = CreateDialog(message, caption, owner);
            dialog.ApplyInfoStyle();
            dialog.ShowDialog();
        }

        public static bool ShowConfirm(string message, string caption, Window? owner = null)
        {
            var dialog = CreateDialog(message, caption, owner);
            dialog.ApplyConfirmStyle();
            // ShowDialog returns a nullable bool, and only an explicit true from the OK button
            // counts as confirmation.
            return dialog.ShowDialog() == true;
        }

        private static AppMessageBox CreateDialog(string message, string caption, Window? owner)
        {
            var dialog = new AppMessageBox();
            string localizedCaption = Inverter.UI.Localization.UiLanguageService.Instance.Translate(caption);
            string localizedMessage = Inverter.UI.Localization.UiLanguageService.Instance.Translate(message);
            dialog.Owner = ResolveOwner(owner);
            dialog.Title = localizedCaption;
            // The caption goes both to the window title and to the in-window title block, so it
            // appears in both places.
            dialog.TitleTextBlock.Text = localizedCaption;
            dialog.MessageTextBlock.Text = localizedMessage;
            // Setting Topmost and activating after the first render keeps the dialog in front even
            // when it ends up with no owner.
            dialog.ContentRendered += (_, _) => BringToApplicationFront(dialog);
            return dialog;
        }

        /// <summary>
        /// Owner fallback order: the passed window if it is usable, else the first usable window
        /// that is active, else the main window if it is usable, else any usable window, else null,
        /// in which case the dialog has no owner.
        /// </summary>
        private static Window? ResolveOwner(Window? owner)
        {
            if (IsUsableOwner(owner))
            {
                return owner;
            }

            var application = Application.Current;
            if (application is null)
            {
                return null;
            }

            var activeWindow = application.Windows
                .OfType<Window>()
                .FirstOrDefault(window => IsUsableOwner(window) && window.IsActive);
            if (activeWindow is not null)
            {
                return activeWindow;
            }

            if (IsUsableOwner(application.MainWindow))
            {
                return application.MainWindow;
            }

            return application.Windows
                .OfType<Window>()
                .FirstOrDefault(IsUsableOwner);
        }

        /// <summary>
        /// A window counts as usable only when it is visible and its dispatcher has not begun
        /// shutting down.
        /// </summary>
        private static bool IsUsableOwner(Window? window)
        {
            return window is not null && window.IsVisible && !window.Dispatcher.HasShutdownStarted;
        }

        private static void BringToApplicationFront(Window dialog)
        {
            dialog.Topmost = true;
            dialog.Activate();
        }

        /// <summary>
        /// The info style hides Cancel, so OK is the only choice and starts with focus.
        /// </summary>
        private void ApplyInfoStyle()
        {
            IconHost.Background = CreateBrush("#E7F3FF");
            IconTextBlock.Foreground = CreateBrush("#1F8FE5");
            IconTextBlock.Text = "i";
            OkButton.Content = Inverter.UI.Localization.UiLanguageService.Instance.Translate(
                "Ui.Common.Ok|确定");
            CancelButton.Visibility = Visibility.Collapsed;
            OkButton.Focus();
        }

        /// <summary>
        /// The confirm style shows Cancel and gives it the initial focus rather than OK.
        /// </summary>
        private void ApplyConfirmStyle()
        {
            IconHost.Background = CreateBrush("#FFF4E5");
            IconTextBlock.Foreground = CreateBrush("#D97706");
            IconTextBlock.Text = "?";
            OkButton.Content = Inverter.UI.Localization.UiLanguageService.Instance.Translate(
                "Ui.Common.Ok|确定");
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.Focus();
        }

        private static SolidColorBrush CreateBrush(string color)
        {
            // ConvertFromString returns an object, which is cast to Color to build the brush.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, so no explicit
            // Close is needed.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
