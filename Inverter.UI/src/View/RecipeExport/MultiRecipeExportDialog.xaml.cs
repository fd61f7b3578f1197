/*
 * Window that loads its XAML and then sets its title from the UI language service's translation.
 */
using Inverter.UI.Localization;
using System.Windows;

namespace Inverter.UI.View.RecipeExport
{
    public partial class MultiRecipeExportDialog : Window
    {
        public MultiRecipeExportDialog()
        {
            InitializeComponent();
            Title = UiLanguageService.Instance.Translate("多机配方导出");
        }
    }
}
