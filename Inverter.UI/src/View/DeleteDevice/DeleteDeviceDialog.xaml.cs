/*
 * Code-behind for a device list dialog in which clicking anywhere on a row toggles that row's
 * check state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Inverter.UI.Models.DeleteDevice;

namespace Inverter.UI.View.DeleteDevice
{
    public partial class DeleteDeviceDialog : Window
    {
        public DeleteDeviceDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This is a preview handler, so it runs before the grid's own click logic. It selects the
        /// row, flips IsChecked and marks the event handled so the grid does not process the same
        /// click again.
        /// </summary>
        private void DeviceRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is DataGridRow row) || !(row.DataContext is DeleteDeviceListItem item))
            {
                return;
            }

            row.IsSelected = true;
            item.IsChecked = !item.IsChecked;
            e.Handled = true;
        }
    }
}
