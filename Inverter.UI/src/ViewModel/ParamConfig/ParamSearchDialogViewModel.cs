/*
 * Drives a parameter search dialog. The caller supplies the search function, and each search
 * replaces the result rows with whatever that function returns for the current keyword.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// One read-only result row, with every value held as a display string.
/// </summary>
public sealed record ParamSearchResultRowViewModel(
    string Key, string Group, string Name,
    string CurrentValue, string MinimumValue, string MaximumValue,
    string DefaultValue, string Unit, bool IsDifferentFromDefault);

public sealed partial class ParamSearchDialogViewModel : BaseViewModel
{
    private readonly Func<string, IReadOnlyList<ParamSearchResultRowViewModel>> _searchFunc;

    public ParamSearchDialogViewModel(string initialKeyword, Func<string, IReadOnlyList<ParamSearchResultRowViewModel>> searchFunc)
    {
        _searchFunc = searchFunc;
        // Writes the backing field directly, so no change notification fires before the first
        // search.
        _keyword = initialKeyword;
        SearchResults = new ObservableCollection<ParamSearchResultRowViewModel>();
        ExecuteSearch();
    }

    [ObservableProperty]
    private string _keyword = string.Empty;

    [ObservableProperty]
    private ParamSearchResultRowViewModel? _selectedResult;

    public ObservableCollection<ParamSearchResultRowViewModel> SearchResults { get; }

    public void ExecuteSearch()
    {
        // Results are fetched before clearing, so an exception from the search function leaves the
        // previous rows in place; a null keyword is sent as an empty string.
        var results = _searchFunc(Keyword ?? string.Empty);
        SearchResults.Clear();
        foreach (var item in results) SearchResults.Add(item);
    }
}
