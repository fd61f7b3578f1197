using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Inverter.UI.Services.RecipeExport;

/// <summary>
/// Writes the multi-device recipe workbook that <see cref="MultiRecipeExportWorkbookReader"/>
/// reads: one sheet, a header row, then one text row per parameter in the column order of
/// <see cref="MultiRecipeExportWorkbookRow.ToCells"/>.
/// </summary>
internal static class MultiRecipeExportWorkbookBuilder
{
    private const string WorksheetName = "多机配方";

    /// <summary>
    /// Same order as MultiRecipeExportWorkbookRow.ToCells; the reader finds its columns by these
    /// names.
    /// </summary>
    private static readonly string[] Headers =
    [
        "从站号/IP",
        "设备名称",
        "驱动器型号",
        "固件版本",
        "功能码",
        "功能码名称",
        "参数值",
        "备注"
    ];

    public static void Save(string filePath, IReadOnlyList<MultiRecipeExportWorkbookRow> rows)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(rows);

        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet(WorksheetName);
        WriteRow(sheet.CreateRow(0), Headers);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            WriteRow(sheet.CreateRow(rowIndex + 1), rows[rowIndex].ToCells());
        }

        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        workbook.Write(stream, leaveOpen: false);
    }

    /// <summary>
    /// Every cell is text, so values such as "0001" or "50.00" are read back exactly as written.
    /// </summary>
    private static void WriteRow(IRow row, IReadOnlyList<string> cells)
    {
        for (var columnIndex = 0; columnIndex < cells.Count; columnIndex++)
        {
            row.CreateCell(columnIndex, CellType.String).SetCellValue(cells[columnIndex]);
        }
    }
}
