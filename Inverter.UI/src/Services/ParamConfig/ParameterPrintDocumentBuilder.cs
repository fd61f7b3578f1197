/*
 * Builds a printable FlowDocument for one parameter group of a device: a bold title paragraph
 * followed by one bordered table. The first table row holds the fixed headers, and each later row
 * holds eight display fields of a ParameterRowViewModel. The number of columns follows Headers,
 * and each row is filled in the same order, so the header array and the row values must stay
 * aligned.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal static class ParameterPrintDocumentBuilder
{
    /// <summary>
    /// The order of these eight header texts must match the order of the values passed to CreateRow
    /// in Build.
    /// </summary>
    private static readonly string[] Headers = ["参数", "参数名称", "当前值", "默认值", "最小值", "最大值", "单位", "注释"];

    public static FlowDocument Build(string deviceDisplayName, string selectedGroup, IEnumerable<ParameterRowViewModel> rows)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(30),
            FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei"),
            FontSize = 12
        };

        document.Blocks.Add(new Paragraph(new Run($"{deviceDisplayName} - {selectedGroup} 参数表"))
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var table = new Table();
        // One TableColumn is added per header, and the widths are left at their defaults.
        foreach (var _ in Headers)
        {
            table.Columns.Add(new TableColumn());
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);
        rowGroup.Rows.Add(CreateRow(Headers, isHeader: true));

        foreach (var row in rows)
        {
            // These values follow Headers one to one, from Key through Comment.
            rowGroup.Rows.Add(CreateRow([
                row.Key,
                row.Name,
                row.CurrentValue,
                row.DefaultValueText,
                row.MinimumValueText,
                row.MaximumValueText,
                row.Unit,
                row.Comment
            ], isHeader: false));
        }

        document.Blocks.Add(table);
        return document;
    }

    private static TableRow CreateRow(IEnumerable<string> values, bool isHeader)
    {
        var row = new TableRow();
        foreach (var item in values)
        {
            // Null text becomes an empty Run. The header row differs from the data rows only by
            // its SemiBold weight.
            row.Cells.Add(new TableCell(new Paragraph(new Run(item ?? string.Empty)))
            {
                BorderBrush = System.Windows.Media.Brushes.LightGray,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(4),
                FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal
            });
        }

        return row;
    }
}
