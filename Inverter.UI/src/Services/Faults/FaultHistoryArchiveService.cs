/*
 * Keeps a capped spreadsheet archive of fault records in a Log folder under the application base
 * directory. Every change is a full read-modify-write under one process-wide lock: existing rows
 * are read into string arrays, changed in memory, and the whole workbook is regenerated. TryAppend
 * adds new records, skipping any that match an existing row on fault time, session, function code
 * and fault code, then trims the oldest rows beyond 500. TryRemoveDriveHistorySnapshots deletes
 * rows for three specific function codes. Both methods report failures through a false result and
 * the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Inverter.Project.Projects;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Inverter.UI.Services.Faults;

internal static class FaultHistoryArchiveService
{
    /// <summary>
    /// Cap on stored data rows, excluding the header. When an append pushes the total past this,
    /// the oldest rows are dropped first.
    /// </summary>
    private const int MaximumRecordCount = 500;
    private const string ArchiveFileName = "故障记录.xlsx";
    private const string WorksheetName = "历史故障";

    /// <summary>
    /// Serializes every read-modify-write of the archive file within this process, so two
    /// concurrent appends cannot each read the old rows and overwrite each other's additions.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Column order here is the schema of the archive. BuildRow fills values in the same order,
    /// SetColumnWidths has one width per column, and IsSameFaultRecord and the removal filter
    /// address columns by index (1, 4, 6 and 10), so inserting or reordering a header means
    /// updating all of them.
    /// </summary>
    private static readonly string[] Headers =
    [
        "连接时间",
        "故障发生时间",
        "归档时间",
        "设备名称",
        "会话ID",
        "记录类型",
        "功能码",
        "故障名称",
        "故障值",
        "单位",
        "故障码",
        "故障类型",
        "运行频率",
        "输出电流",
        "母线电压",
        "输入端子状态",
        "输出端子状态",
        "驱动状态",
        "上电时间",
        "运行时间",
        "位置信息",
        "故障原因",
        "处理方法",
    ];
    /// <summary>
    /// Function codes whose rows TryRemoveDriveHistorySnapshots deletes. The match is on the text
    /// stored in column 6, compared with the set's default case-sensitive comparer.
    /// </summary>
    private static readonly HashSet<string> DriveHistoryFunctionCodes = new()
    {
        "P7-00",
        "P7-01",
        "P7-02",
    };

    public static bool TryAppend(
        string sessionId,
        string deviceName,
        DateTime connectedAt,
        IEnumerable<InverterProjectFaultRecordValue> faultRecords,
        out string? errorMessage)
    {
        errorMessage = null;
        // Materializes the sequence once, so it is enumerated a single time even though it is
        // checked for emptiness and then looped over.
        var records = faultRecords.ToList();
        // An empty batch returns success without touching or creating the file.
        if (records.Count == 0)
        {
            return true;
        }

        try
        {
            lock (SyncRoot)
            {
                var filePath = GetArchiveFilePath();
                var rows = ReadExistingRows(filePath);
                foreach (var faultRecord in records)
                {
                    // Each record takes its own archive timestamp from the current local time, so
                    // records in one batch can differ by a second.
                    var row = BuildRow(
                        sessionId,
                        deviceName,
                        connectedAt,
                        DateTime.Now,
                        faultRecord);
                    // Rows added earlier in this loop are already in the list, so duplicates
                    // within the same batch are skipped too. For example, two records with the
                    // same session, fault time text, function code "P7-00" and fault code 2
                    // produce one row.
                    if (!rows.Any(existingRow => IsSameFaultRecord(existingRow, row)))
                    {
                        rows.Add(row);
                    }
                }

                if (rows.Count > MaximumRecordCount)
                {
                    // New rows are appended at the end, so removing from index 0 drops the oldest.
                    // For example, 498 existing rows plus 12 new ones gives 510, and the first 10
                    // rows are removed to leave 500.
                    rows.RemoveRange(0, rows.Count - MaximumRecordCount);
                }

                WriteWorkbook(filePath, rows);
            }

            return true;
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns true without writing when the file is absent or no row matches, so calling it again
    /// is harmless.
    /// </summary>
    public static bool TryRemoveDriveHistorySnapshots(out string? errorMessage)
    {
        errorMessage = null;

        try
        {
            lock (SyncRoot)
            {
                var filePath = GetArchiveFilePath();
                if (!File.Exists(filePath))
                {
                    return true;
                }

                var rows = ReadExistingRows(filePath);
                // Index 6 holds the function code written by BuildRow.
                var removed = rows.RemoveAll(row =>
                    row.Length > 6 &&
                    DriveHistoryFunctionCodes.Contains(row[6]));
                if (removed > 0)
                {
                    WriteWorkbook(filePath, rows);
                }
            }

            return true;
        }
        catch (Exception exception)
        {
            errorMessage = exception.Message;
            return false;
        }
    }

    private static string GetArchiveFilePath() =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", ArchiveFileName);

    /// <summary>
    /// Two rows count as the same fault when the fault time, session ID, function code and raw
    /// fault code columns match, ignoring case. Rows shorter than the full column count never match
    /// anything.
    /// </summary>
    private static bool IsSameFaultRecord(IReadOnlyList<string> left, IReadOnlyList<string> right) =>
        left.Count >= Headers.Length &&
        right.Count >= Headers.Length &&
        string.Equals(left[1], right[1], StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left[4], right[4], StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left[6], right[6], StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left[10], right[10], StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the data rows as arrays exactly Headers.Length long, reading columns beyond the
    /// schema not at all.
    /// </summary>
    private static List<string[]> ReadExistingRows(string filePath)
    {
        var rows = new List<string[]>();
        if (!File.Exists(filePath))
        {
            return rows;
        }

        // Opened with read/write sharing so the read can proceed while another handle, for example
        // a spreadsheet viewer, has the file open.
        using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new XSSFWorkbook(stream);
        // Reads the first sheet whatever its name, and assumes the first row is the header.
        var sheet = workbook.GetSheetAt(0);
        var formatter = new DataFormatter(CultureInfo.CurrentCulture);

        // Starts at row 1 to skip the header. LastRowNum is inclusive, and rows that are missing
        // or entirely blank are dropped, so gaps in the sheet disappear after the next rewrite.
        for (var rowIndex = 1; rowIndex <= sheet.LastRowNum; rowIndex++)
        {
            var row = sheet.GetRow(rowIndex);
            if (row is null)
            {
                continue;
            }

            var values = new string[Headers.Length];
            var hasContent = false;
            for (var columnIndex = 0; columnIndex < Headers.Length; columnIndex++)
            {
                values[columnIndex] = formatter.FormatCellValue(row.GetCell(columnIndex));
                hasContent |= !string.IsNullOrWhiteSpace(values[columnIndex]);
            }

            if (hasContent)
            {
                rows.Add(values);
            }
        }

        return rows;
    }

    /// <summary>
    /// Produces one value per header in the same order. The fault-time column falls back to the
    /// archive time when the record carries no time text, and all timestamps use a fixed
    /// culture-independent "yyyy-MM-dd HH:mm:ss" format.
    /// </summary>
    private static string[] BuildRow(
        string sessionId,
        string deviceName,
        DateTime connectedAt,
        DateTime archivedAt,
        InverterProjectFaultRecordValue faultRecord) =>
    [
        connectedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        string.IsNullOrWhiteSpace(faultRecord.DateTimeText)
            ? archivedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : faultRecord.DateTimeText,
        archivedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        deviceName,
        sessionId,
        faultRecord.RecordName,
        faultRecord.FunctionCode,
        faultRecord.Name,
        faultRecord.Value,
        faultRecord.Unit,
        faultRecord.RawFaultCode.ToString(CultureInfo.InvariantCulture),
        faultRecord.FaultType,
        faultRecord.RunningFrequency,
        faultRecord.OutputCurrent,
        faultRecord.BusVoltage,
        faultRecord.InputTerminalState,
        faultRecord.OutputTerminalState,
        faultRecord.DriveState,
        faultRecord.PowerOnTime,
        faultRecord.RunningTime,
        faultRecord.PositionInfo,
        faultRecord.FaultReason,
        faultRecord.Solution,
    ];

    /// <summary>
    /// Rebuilds the whole workbook from the rows instead of editing the old file. Every cell is
    /// written as text, and arrays shorter than the header are padded with empty cells.
    /// </summary>
    private static void WriteWorkbook(string filePath, IReadOnlyList<string[]> rows)
    {
        var directoryPath = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet(WorksheetName);
        var headerStyle = CreateHeaderStyle(workbook);
        var headerRow = sheet.CreateRow(0);
        for (var columnIndex = 0; columnIndex < Headers.Length; columnIndex++)
        {
            var cell = headerRow.CreateCell(columnIndex, CellType.String);
            cell.SetCellValue(Headers[columnIndex]);
            cell.CellStyle = headerStyle;
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var excelRow = sheet.CreateRow(rowIndex + 1);
            var values = rows[rowIndex];
            for (var columnIndex = 0; columnIndex < Headers.Length; columnIndex++)
            {
                excelRow.CreateCell(
                    columnIndex,
                    CellType.String).SetCellValue(
                        columnIndex < values.Length ? values[columnIndex] : string.Empty);
            }
        }

        sheet.CreateFreezePane(0, 1);
        // The filter range covers the header plus all data rows. With zero rows, Math.Max keeps
        // the range at the header row alone.
        sheet.SetAutoFilter(new NPOI.SS.Util.CellRangeAddress(0, Math.Max(0, rows.Count), 0, Headers.Length - 1));
        SetColumnWidths(sheet);

        // The workbook is written to a sibling temporary file first and then moved over the
        // archive, so a failure while writing leaves the previous archive intact.
        var temporaryPath = filePath + ".tmp";
        using (var stream = File.Open(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            workbook.Write(stream, leaveOpen: false);
        }

        File.Move(temporaryPath, filePath, overwrite: true);
    }

    private static ICellStyle CreateHeaderStyle(IWorkbook workbook)
    {
        var style = workbook.CreateCellStyle();
        style.FillForegroundColor = IndexedColors.LightCornflowerBlue.Index;
        style.FillPattern = FillPattern.SolidForeground;
        style.Alignment = HorizontalAlignment.Center;
        style.VerticalAlignment = VerticalAlignment.Center;
        style.BorderBottom = BorderStyle.Thin;
        style.BorderLeft = BorderStyle.Thin;
        style.BorderRight = BorderStyle.Thin;
        style.BorderTop = BorderStyle.Thin;

        var font = workbook.CreateFont();
        font.IsBold = true;
        style.SetFont(font);
        return style;
    }

    /// <summary>
    /// NPOI widths are in 1/256 of a character, so a width of 20 becomes 5120 units. The array must
    /// keep one entry per header column.
    /// </summary>
    private static void SetColumnWidths(ISheet sheet)
    {
        int[] widths =
        [
            20,
            20,
            20,
            18,
            20,
            12,
            10,
            18,
            18,
            10,
            10,
            18,
            14,
            14,
            14,
            18,
            18,
            14,
            14,
            14,
            14,
            30,
            30,
        ];

        for (var index = 0; index < widths.Length; index++)
        {
            sheet.SetColumnWidth(index, widths[index] * 256);
        }
    }
}
