/*
 * Internal enum with two endpoint kinds; Parameter is the default.
 */
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal enum DynamicParameterRangeEndpointKind
{
    Parameter,
    MaximumMinusParameter
}
