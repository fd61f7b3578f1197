/*
 * Two dialog styles; DownloadProgress is the zero default.
 */
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.Dialogs;

public enum ParameterReadProgressDialogStyle
{
    DownloadProgress,
    Initialization
}
