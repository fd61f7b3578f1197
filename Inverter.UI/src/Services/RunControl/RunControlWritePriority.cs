/*
 * Emergency is 0 and RunControl 10; values 1 through 9 are unassigned.
 */
using System.Windows;
using System.Windows.Threading;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel;

namespace Inverter.UI.Services.RunControl;

public enum RunControlWritePriority
{
    Emergency = 0,
    RunControl = 10
}
