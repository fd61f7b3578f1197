/*
 * Describes one toolbar button with fixed text, icon, tab key and an optional page target, plus
 * observable open and selected state for its popups. Command and the clear-recent command can be
 * reassigned after construction. Both collections start empty for callers to fill.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.ViewModel;
/// <summary>
/// 表示工具栏按钮或下拉菜单，并绑定对应的 MVVM 命令。
/// </summary>
public sealed partial class ToolbarActionViewModel : ObservableObject
{
    public ToolbarActionViewModel(
        string topTabKey,
        string text,
        string iconSource,
        ICommand command,
        string? pageKey = null,
        DockDocumentRegion? preferredRegion = null,
        Func<bool>? isSelectedEvaluator = null)
    {
        TopTabKey = topTabKey;
        Text = text;
        IconSource = iconSource;
        Command = command;
        PageKey = pageKey;
        PreferredRegion = preferredRegion;
        IsSelectedEvaluator = isSelectedEvaluator;
    }

    public string TopTabKey { get; }

    public string Text { get; }

    public string IconSource { get; }

    /// <summary>
    /// Command has a setter, but setting it raises no change notification, so an existing binding
    /// keeps the old command.
    /// </summary>
    public ICommand Command { get; set; }

    public ObservableCollection<RecentProjectItemViewModel> RecentProjects { get; } = [];

    public ObservableCollection<ToolbarDropDownItemViewModel> DropDownItems { get; } = [];

    public ICommand? ClearRecentProjectRecordsCommand { get; set; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial bool IsRecentProjectListOpen { get; set; }

    [ObservableProperty]
    public partial bool IsDropDownOpen { get; set; }

    public string? PageKey { get; }

    public DockDocumentRegion? PreferredRegion { get; }

    /// <summary>
    /// This class only stores the evaluator and never uses it to update IsSelected.
    /// </summary>
    public Func<bool>? IsSelectedEvaluator { get; }
}
