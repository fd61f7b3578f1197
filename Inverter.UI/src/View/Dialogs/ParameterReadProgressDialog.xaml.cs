/*
 * Code-behind for a progress window that only loads its XAML.
 */
using System.Windows;

namespace Inverter.UI.View.Dialogs
{
    public partial class ParameterReadProgressDialog : Window
    {
        public ParameterReadProgressDialog()
        {
            InitializeComponent();
        }
    }
}
