/*
 * Code-behind that only loads the panel's XAML.
 */
using Inverter.UI.Base;
using System.Windows.Controls;

namespace Inverter.UI.View.StatusParam;

public partial class StatusParamPanel : BaseUserControl
{
    public StatusParamPanel()
    {
        InitializeComponent();
    }
}
