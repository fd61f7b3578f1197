/*
 * Modal gate that returns DialogResult true only when the typed password exactly matches a
 * constant, using an ordinal, case-sensitive comparison. Pressing Enter in the box and clicking
 * the confirm button both go through ConfirmPassword. A mismatch shows an info box owned by this
 * dialog, clears the box and focuses it again, leaving the dialog open for another try.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Inverter.UI.Localization;

namespace Inverter.UI.View.ManufacturerPassword
{
    public partial class ManufacturerPasswordDialog : Window
    {
        private const string ManufacturerPassword = "CHANGE_ME";

        public ManufacturerPasswordDialog()
        {
            InitializeComponent();
            ContentRendered += ManufacturerPasswordDialog_ContentRendered;
        }

        /// <summary>
        /// Focus is set right away and again at Input priority after queued work has run, so the
        /// password box holds keyboard focus even if something else takes focus during the first
        /// display.
        /// </summary>
        private void ManufacturerPasswordDialog_ContentRendered(object? sender, EventArgs e)
        {
            PasswordInput.Focus();
            Keyboard.Focus(PasswordInput);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PasswordInput.Focus();
                Keyboard.Focus(PasswordInput);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void PasswordInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking Enter as handled stops it from routing further once it has triggered the
            // check.
            e.Handled = true;
            ConfirmPassword();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmPassword();
        }

        private void ConfirmPassword()
        {
            if (string.Equals(
                    PasswordInput.Password,
                    ManufacturerPassword,
                    StringComparison.Ordinal))
            {
                // The caller's ShowDialog sees true.
                DialogResult = true;
                Close();
                return;
            }

            Inverter.UI.View.Dialogs.AppMessageBox.ShowInfo(
                UiLanguageService.Instance.Translate("密码错误。"),
                UiLanguageService.Instance.Translate("厂家功能密码"),
                this);
            PasswordInput.Clear();
            PasswordInput.Focus();
        }
    }
}
