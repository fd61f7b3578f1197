/*
 * Code-behind for a tuning progress window that only loads its XAML.
 */
using System.Windows;

namespace Inverter.UI.View.Dialogs
{
    public partial class TuningProgressDialog : Window
    {
        public TuningProgressDialog()
        {
            InitializeComponent();
        }
    }
}
