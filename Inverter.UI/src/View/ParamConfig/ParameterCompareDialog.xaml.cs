/*
 * Window that keeps a header scroll viewer in step with the content's horizontal scrolling and
 * lets drag thumbs resize grid columns. Each thumb's Tag names the grid, the column index and a
 * minimum width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.View.ParamConfig;

public partial class ParameterCompareDialog : Window
{
    public ParameterCompareDialog(ParameterCompareDialogViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
    }

    public ParameterCompareDialogViewModel ViewModel { get; }

    private void CompareContentScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Skips events from vertical-only scrolling, where neither the offset nor the content
        // width changed.
        if (e.HorizontalChange == 0 && e.ExtentWidthChange == 0)
        {
            return;
        }

        CompareHeaderScrollViewer?.ScrollToHorizontalOffset(e.HorizontalOffset);
    }

    private void ColumnThumb_OnDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.Tag is not string tag)
        {
            return;
        }

        // The Tag must have the form name:index:minWidth. Any other shape, an unknown grid or an
        // out-of-range index is ignored.
        var parts = tag.Split(':', StringSplitOptions.None);
        if (parts.Length != 3)
        {
            return;
        }

        if (FindName(parts[0]) is not Grid grid ||
            !int.TryParse(parts[1], out var columnIndex) ||
            !double.TryParse(parts[2], out var minWidth) ||
            columnIndex < 0 ||
            columnIndex >= grid.ColumnDefinitions.Count)
        {
            return;
        }

        var column = grid.ColumnDefinitions[columnIndex];
        // Adds the drag to the current rendered width and clamps at the minimum. For example,
        // width 100 dragged by -70 with minimum 60 becomes 60.
        var proposedWidth = Math.Max(minWidth, column.ActualWidth + e.HorizontalChange);
        column.Width = new GridLength(proposedWidth);
    }
}
