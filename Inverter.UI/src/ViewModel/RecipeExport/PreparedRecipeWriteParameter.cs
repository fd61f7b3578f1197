/*
 * Records how one recipe parameter was prepared for writing: the parameter, an optional write
 * request, a disposition and an optional error message. CanWrite is true for both Writable and
 * ForceWritable. No factory here produces ForceWritable, so that case must be built through the
 * constructor.
 */
using Inverter.Core.Parameters;
using Inverter.UI.Services.RecipeExport;

namespace Inverter.UI.ViewModel.RecipeExport;

internal sealed record PreparedRecipeWriteParameter(
    MultiRecipeRecipeParameter Parameter,
    ParameterWriteRequest? Request,
    PreparedRecipeParameterDisposition Disposition,
    string? ErrorMessage)
{
    public bool CanWrite => Disposition is PreparedRecipeParameterDisposition.Writable
        or PreparedRecipeParameterDisposition.ForceWritable;

    public bool IsUnchanged => Disposition == PreparedRecipeParameterDisposition.Unchanged;

    public static PreparedRecipeWriteParameter Success(
        MultiRecipeRecipeParameter parameter,
        ParameterWriteRequest request)
    {
        return new PreparedRecipeWriteParameter(
            parameter,
            request,
            PreparedRecipeParameterDisposition.Writable,
            null);
    }

    /// <summary>
    /// Keeps the request even though IsUnchanged is true for this value, so callers can still see
    /// what would have been written.
    /// </summary>
    public static PreparedRecipeWriteParameter Unchanged(
        MultiRecipeRecipeParameter parameter,
        ParameterWriteRequest request)
    {
        return new PreparedRecipeWriteParameter(
            parameter,
            request,
            PreparedRecipeParameterDisposition.Unchanged,
            null);
    }

    /// <summary>
    /// Always stores a null Request; the disposition and message are taken exactly as the caller
    /// passes them.
    /// </summary>
    public static PreparedRecipeWriteParameter Skipped(
        MultiRecipeRecipeParameter parameter,
        PreparedRecipeParameterDisposition disposition,
        string? errorMessage)
    {
        return new PreparedRecipeWriteParameter(
            parameter,
            null,
            disposition,
            errorMessage);
    }
}
