/*
 * BaseUserControl code-behind that only loads its XAML markup.
 */
using Inverter.UI.Base;

namespace Inverter.UI.View.RecipeExport
{
    public partial class MultiRecipeExportView : BaseUserControl
    {
        public MultiRecipeExportView()
        {
            InitializeComponent();
        }
    }
}
