/*
 * Where a batch download takes its values: a recipe file or a project device. RecipeFile is zero,
 * so it is the default.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;
using Inverter.UI.ViewModel;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;

namespace Inverter.UI.ViewModel.ParamConfig;

public enum BatchDownloadSourceKind
{
    RecipeFile,
    ProjectDevice
}
