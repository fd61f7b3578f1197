/*
 * Defines the two scopes a parameter copy can take.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Localization;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// Scope of a parameter copy.
/// </summary>
public enum ParameterCopyMode
{
    /// <summary>
    /// Declared first, so it is the value an uninitialized ParameterCopyMode holds (zero).
    /// </summary>
    DeviceFunctionCode,
    MotorParameterGroup
}
