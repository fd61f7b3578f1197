/*
 * Window that receives its result view model through the constructor and sets it as DataContext
 * after InitializeComponent.
 */
using System.Windows;
using Inverter.UI.ViewModel.RecipeExport;

namespace Inverter.UI.View.RecipeExport
{
    public partial class MultiRecipeDownloadResultDialog : Window
    {
        public MultiRecipeDownloadResultDialog(MultiRecipeDownloadResultDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
