/*
 * Describes one checkable drop-down entry. Text and command are fixed, and IsChecked starts from
 * the constructor argument and raises change notifications when set later.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Inverter.UI.ViewModel;

/// <summary>
/// 表示工具栏按钮下拉菜单中的可勾选菜单项。
/// </summary>
public sealed partial class ToolbarDropDownItemViewModel : ObservableObject
{
    public ToolbarDropDownItemViewModel(string text, bool isChecked, ICommand command)
    {
        Text = text;
        IsChecked = isChecked;
        Command = command;
    }

    public string Text { get; }

    public ICommand Command { get; }

    [ObservableProperty]
    public partial bool IsChecked { get; set; }
}
