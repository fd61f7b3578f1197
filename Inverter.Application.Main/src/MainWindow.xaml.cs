using Inverter.UI;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel;
using System.Windows;

namespace Inverter.Application.Main
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The window that gets shown at start-up is Inverter.UI.MainWindow, not this class.
        /// </summary>
        public MainWindow()
        {
        }
    }
}
