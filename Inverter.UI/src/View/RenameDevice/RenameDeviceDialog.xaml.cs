/*
 * The first time the dialog's content is rendered, this releases mouse capture, clears prior focus
 * and puts keyboard focus in the name box with its text selected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Inverter.UI.View.RenameDevice
{
    public partial class RenameDeviceDialog : Window
    {
        /// <summary>
        /// Makes the focus setup run only on the first ContentRendered.
        /// </summary>
        private bool _hasInitializedInputFocus;

        public RenameDeviceDialog()
        {
            InitializeComponent();
            this.ContentRendered += RenameDeviceDialog_ContentRendered;
        }

        private void RenameDeviceDialog_ContentRendered(object sender, EventArgs e)
        {
            if (_hasInitializedInputFocus)
            {
                return;
            }

            _hasInitializedInputFocus = true;

            Mouse.Capture(null);
            Keyboard.ClearFocus();

            this.Activate();
            NameTextBox.Focus();
            Keyboard.Focus(NameTextBox);
            NameTextBox.SelectAll();
            // Repeats the same steps at Input priority, after pending higher-priority dispatcher
            // work, so focus and selection hold if that work moved them.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                Mouse.Capture(null);
                Keyboard.ClearFocus();
                this.Activate();
                NameTextBox.Focus();
                Keyboard.Focus(NameTextBox);
                NameTextBox.SelectAll();
            }));
        }
    }
}
