/*
 * Shows one of three settings panels according to the selected index of a navigation list. Each
 * selection change sets exactly one panel visible and collapses the other two.
 */
using Inverter.UI.Base;
using System.Windows.Controls;

namespace Inverter.UI.View.SystemSettings;

public partial class SystemSettingsContent : BaseUserControl
{
    public SystemSettingsContent()
    {
        InitializeComponent();
    }

    private void SettingsNavigation_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run before the panel fields are assigned, for example while
        // InitializeComponent is still applying the list's initial selection.
        if (StartupPanel is null || NetworkPanel is null || CommunicationPanel is null)
        {
            return;
        }

        // Index 0, 1 and 2 map to startup, network and communication; -1 or any other index
        // collapses all three.
        StartupPanel.Visibility = SettingsNavigation.SelectedIndex == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        NetworkPanel.Visibility = SettingsNavigation.SelectedIndex == 1
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        CommunicationPanel.Visibility = SettingsNavigation.SelectedIndex == 2
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }
}
