/*
 * Models one row of the multi-device recipe export sheet as eight string fields and flattens it
 * into an ordered list of cells.
 */
using System.Collections.Generic;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Inverter.UI.Services.RecipeExport;

/// <summary>
/// 多设备配方导出表记录。
/// </summary>
internal sealed record MultiRecipeExportWorkbookRow(
    string StationOrIp,
    string DeviceName,
    string DriveModel,
    string FirmwareVersion,
    string ParameterKey,
    string ParameterName,
    string ParameterValue,
    string Remark)
{
    /// <summary>
    /// 获取多设备配方导出表单元格集合。
    /// </summary>
    public IReadOnlyList<string> ToCells()
    {
        // The cells follow the record's parameter order, from station or IP to remark, so each row
        // gives eight cells in fixed columns.
        return
        [
            StationOrIp,
            DeviceName,
            DriveModel,
            FirmwareVersion,
            ParameterKey,
            ParameterName,
            ParameterValue,
            Remark
        ];
    }
}
