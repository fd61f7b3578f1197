using System.IO.Compression;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Constants;
using Inverter.Core.Media;
using Inverter.Core.Media.Models;
using Inverter.Core.Services.Project;
using Inverter.Core.Services.Runtime.Communications.Transports;
using Inverter.Core.Services.Runtime.Modbus;
using Inverter.Protocol.Core.Crc;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Models;
using Inverter.UI.Services.Runtime;
using Inverter.UI.Window;
using Microsoft.Win32;

namespace Inverter.UI.ViewModel.RecipeExport;

/// <summary>
/// Overall result of a multi-recipe download; PartialSuccess means some writes failed.
/// </summary>
internal enum MultiRecipeDownloadOutcome
{
    OnlineSuccess,
    OfflineSuccess,
    PartialSuccess,
    Failed
}
