/*
 * Two wizard field control kinds; Editor is the zero default.
 */
using Inverter.UI.Base;
using Inverter.UI.ViewModel.Dialogs;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.ViewModel.ParameterWizard;

public enum ParameterWizardFieldControlKind
{
    Editor,
    ActionButton
}
