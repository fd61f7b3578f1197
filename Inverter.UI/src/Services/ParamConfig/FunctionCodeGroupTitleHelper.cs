/*
 * Returns a function-code group's display title through the shared localization service.
 */
namespace Inverter.UI.Services.ParamConfig;

internal static class FunctionCodeGroupTitleHelper
{
    public static string BuildDisplayTitle(string? group)
    {
        return Localization.ParameterLocalizationService.Instance.GetGroupDisplayTitle(group);
    }
}
