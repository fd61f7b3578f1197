/*
 * Code-behind that only loads the view's XAML via InitializeComponent.
 */
using Inverter.UI.Base;
using System.Windows.Controls;

namespace Inverter.UI.View.SystemSettings;

public partial class SystemSettingsView : BaseUserControl
{
    public SystemSettingsView()
    {
        InitializeComponent();
    }
}
