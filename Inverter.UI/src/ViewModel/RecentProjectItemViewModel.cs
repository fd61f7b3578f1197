/*
 * Holds one recent-project entry for a list, pairing the file path with an open command supplied
 * by the caller.
 */
using System.IO;
using System.Windows.Input;

namespace Inverter.UI.ViewModel;

/// <summary>
/// 表示工具栏下拉窗口中的一条最近项目记录。
/// </summary>
public sealed class RecentProjectItemViewModel
{
    public RecentProjectItemViewModel(int index, string filePath, ICommand openCommand)
    {
        IndexText = index.ToString();
        FilePath = filePath;
        // Only the display copy is normalized. Where the separator is '\', C:\p\x.proj shows as
        // C:/p/x.proj, while FilePath keeps the backslashes.
        DisplayPath = filePath.Replace(Path.DirectorySeparatorChar, '/');
        OpenCommand = openCommand;
    }

    public string IndexText { get; }

    public string FilePath { get; }

    public string DisplayPath { get; }

    public ICommand OpenCommand { get; }
}
