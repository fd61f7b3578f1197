/*
 * Window whose title is translated through UiLanguageService; if the bound
 * MultiRecipeDownloadViewModel reports IsBusy when the window closes, it calls CancelDownload
 * before the base close runs.
 */
using System.ComponentModel;
using System.Windows;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel.RecipeExport;

namespace Inverter.UI.View.RecipeExport
{
    public partial class MultiRecipeDownloadDialog : Window
    {
        public MultiRecipeDownloadDialog()
        {
            InitializeComponent();
            Title = UiLanguageService.Instance.Translate("多机配方下载");
        }

        /// <summary>
        /// Closing is never vetoed here; the cancel request simply comes before the normal close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (DataContext is MultiRecipeDownloadViewModel viewModel
                && viewModel.IsBusy)
            {
                viewModel.CancelDownload();
            }

            base.OnClosing(e);
        }
    }
}
