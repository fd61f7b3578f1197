/*
 * Internal summary of a multi-recipe download: online or offline success, partial success, or
 * failure. OnlineSuccess is the zero default.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Models;
using Microsoft.Win32;

namespace Inverter.UI.ViewModel.RecipeExport;

internal enum MultiRecipeDownloadOutcome
{
    OnlineSuccess,
    OfflineSuccess,
    PartialSuccess,
    Failed
}
