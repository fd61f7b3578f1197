using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.ViewModel.RecipeExport;

/// <summary>
/// Classifies a recipe parameter before writing; only Writable and ForceWritable are meant to be sent to the device.
/// </summary>
internal enum PreparedRecipeParameterDisposition
{
    Writable,
    Unchanged,
    ReadOnly,
    StatusParameter,
    CommandParameter,
    MissingDefinition,
    InvalidValue,
    OutOfRange,
    ForceWritable,
    ConfidentialValueUnavailable
}
