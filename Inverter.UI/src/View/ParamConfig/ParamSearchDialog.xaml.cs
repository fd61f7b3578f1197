/*
 * Window that runs a search on its view model, either from the button or from Enter in the text
 * box, and turns a chosen result row into a selection. Enter in the results grid or a double-click
 * on a row stores the selected row on the view model and then raises ResultInvoked so the owner
 * can act on it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

public partial class ParamSearchDialog : Window
{
    public ParamSearchDialog(ParamSearchDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public ParamSearchDialogViewModel ViewModel { get; }

    public event Action<ParamSearchResultRowViewModel>? ResultInvoked;

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ExecuteSearch();
    }

    private void DialogSearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ViewModel.ExecuteSearch();
        e.Handled = true;
    }

    private void SearchResultsGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ConfirmSelection();
        e.Handled = true;
    }

    private void SearchResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores double-clicks on headers or empty space, so only a click inside a row confirms.
        if (ItemsControl.ContainerFromElement(SearchResultsGrid, e.OriginalSource as DependencyObject) is not DataGridRow)
        {
            return;
        }

        ConfirmSelection();
    }

    private void ConfirmSelection()
    {
        if (SearchResultsGrid.SelectedItem is not ParamSearchResultRowViewModel selectedResult)
        {
            return;
        }

        // The view model is set before the event is raised, so handlers already see the new
        // selection.
        ViewModel.SelectedResult = selectedResult;
        ResultInvoked?.Invoke(selectedResult);
    }
}
