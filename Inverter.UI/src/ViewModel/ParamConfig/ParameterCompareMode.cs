/*
 * Three comparison pairings: two devices, a device against a file, or two files.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Localization;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;

namespace Inverter.UI.ViewModel.ParamConfig;

public enum ParameterCompareMode
{
    DeviceVsDevice,
    DeviceVsFile,
    FileVsFile
}
