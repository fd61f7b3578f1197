/*
 * Wraps one recipe device as a list item; its display text and parameter count are read from the
 * wrapped device each time they are accessed.
 */
using Inverter.UI.Base;
using Inverter.UI.Services.RecipeExport;

namespace Inverter.UI.ViewModel.RecipeExport;

internal sealed class MultiRecipeRecipeSourceItemViewModel : BaseViewModel
{
    public MultiRecipeRecipeSourceItemViewModel(MultiRecipeRecipeDevice recipeDevice)
    {
        RecipeDevice = recipeDevice;
    }

    public MultiRecipeRecipeDevice RecipeDevice { get; }

    public string DisplayText => RecipeDevice.DisplayText;

    public int ParameterCount => RecipeDevice.Parameters.Count;
}
