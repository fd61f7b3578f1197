/*
 * Which function codes an export includes: those differing from default, all, or a selection.
 * DifferentFromDefault is zero.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel.ParamConfig;
using Clipboard = System.Windows.Clipboard;

namespace Inverter.UI.ViewModel.RecipeExport;

public enum MultiRecipeExportMode
{
    DifferentFromDefault,
    AllFunctionCodes,
    SelectedFunctionCodes
}
