/*
 * Per-parameter download result: written, unchanged, not writable or failed; Written is default.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using Inverter.UI.Services.ParamConfig;

namespace Inverter.UI.ViewModel.RecipeExport;

public enum MultiRecipeDownloadParameterResultKind
{
    Written,
    Unchanged,
    NotWritable,
    Failed
}
