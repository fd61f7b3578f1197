/*
 * Builds the result dialog for one target device's batch download. On construction, it counts
 * every parameter row across the device's result groups to get total, success and failure counts
 * and a rate text. It then fills FilteredGroups with new groups that hold only the rows matching
 * the current filter. The three Show toggles share one filter mode, and turning one on reruns only
 * the filtering. The statistics are never recomputed, so they always describe the full set.
 * GetFilteredParameters flattens whatever FilteredGroups holds when it is called.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// 批量下载结果弹窗的数据对象。
/// 按目标设备生成一份结果快照，避免弹窗内的筛选刷新影响后续日志保存。
/// </summary>
public sealed class BatchDownloadResultDialogViewModel : BaseViewModel
{
    /// <summary>
    /// Source of the result groups; both the one-time statistics pass and every filter rebuild read
    /// its DownloadResultGroups.
    /// </summary>
    private readonly BatchDownloadTargetDeviceItemViewModel _targetDevice;
    /// <summary>
    /// One value backs all three Show getters, so selecting one mode makes the other two read
    /// false.
    /// </summary>
    private BatchDownloadResultFilterMode _filterMode;

    /// <summary>
    /// 构造批量下载结果弹窗数据。
    /// 创建时立即冻结当前目标设备的结果快照，确保统计和日志来自同一份数据。
    /// </summary>
    public BatchDownloadResultDialogViewModel(BatchDownloadTargetDeviceItemViewModel targetDevice)
    {
        _targetDevice = targetDevice;
        FilteredGroups = new ObservableCollection<BatchDownloadResultGroupItemViewModel>();
        // Counts are computed only here, so later filter changes leave them at the full-snapshot
        // values.
        RebuildStatistics();
        // The first fill uses whatever value _filterMode holds before any toggle has been set.
        RebuildFilteredGroups();
    }

    /// <summary>
    /// 弹窗标题使用的目标设备显示名。
    /// 统一复用目标设备模型的显示名，保证标题、统计与日志一致。
    /// </summary>
    public string DisplayName => _targetDevice.DisplayName;

    /// <summary>
    /// 当前目标设备本次下载的总参数数。
    /// 用于顶部统计和弹窗统计模块。
    /// </summary>
    public int TotalCount { get; private set; }

    /// <summary>
    /// 当前目标设备本次下载的成功参数数。
    /// 用于统计展示和下载成功率计算。
    /// </summary>
    public int SuccessCount { get; private set; }

    /// <summary>
    /// 当前目标设备本次下载的失败参数数。
    /// 用于统计展示与筛选控制。
    /// </summary>
    public int FailureCount { get; private set; }

    /// <summary>
    /// 按当前筛选条件过滤后的结果分组。
    /// 弹窗只绑定过滤后的分组，统计卡片继续保留全量数据。
    /// </summary>
    public ObservableCollection<BatchDownloadResultGroupItemViewModel> FilteredGroups { get; }

    /// <summary>
    /// 是否显示全部结果。
    /// 默认选中全部，用于在弹窗内查看整份下载快照。
    /// </summary>
    public bool ShowAllResults
    {
        get => _filterMode == BatchDownloadResultFilterMode.All;
        set
        {
            // A false assignment is ignored, so a toggle is cleared only by choosing another mode,
            // which keeps the three options behaving as a radio group.
            if (value)
            {
                SetFilterMode(BatchDownloadResultFilterMode.All);
            }
        }
    }

    /// <summary>
    /// 是否只显示成功结果。
    /// 用于快速查看本次下载中哪些参数已经回读确认成功。
    /// </summary>
    public bool ShowSuccessResults
    {
        get => _filterMode == BatchDownloadResultFilterMode.Success;
        set
        {
            if (value)
            {
                SetFilterMode(BatchDownloadResultFilterMode.Success);
            }
        }
    }

    /// <summary>
    /// 是否只显示失败结果。
    /// 用于专注查看本次下载失败或异常的参数记录。
    /// </summary>
    public bool ShowFailureResults
    {
        get => _filterMode == BatchDownloadResultFilterMode.Failure;
        set
        {
            if (value)
            {
                SetFilterMode(BatchDownloadResultFilterMode.Failure);
            }
        }
    }

    /// <summary>
    /// 返回按当前筛选条件保存的结果行。
    /// 导出 Excel 时只使用当前筛选结果，避免弹窗展示与日志内容不一致。
    /// </summary>
    public IReadOnlyList<BatchDownloadResultParameterItemViewModel> GetFilteredParameters()
    {
        // Follows the current filter: after choosing Failure, only failed rows are returned, in
        // group order, from groups that have at least one failure.
        return FilteredGroups
            .SelectMany(group => group.Parameters)
            .ToArray();
    }

    /// <summary>
    /// 成功率文本。
    /// 统一保留 6 位有效数字，满足弹窗与日志头部的使用要求。
    /// </summary>
    public string SuccessRateText { get; private set; } = "0%";

    private void SetFilterMode(BatchDownloadResultFilterMode filterMode)
    {
        // Reselecting the active mode returns early, which skips the notifications and an unneeded
        // rebuild.
        if (_filterMode == filterMode)
        {
            return;
        }

        _filterMode = filterMode;
        // All three toggles are notified because both the one that was on and the one now on have
        // changed value.
        OnPropertyChanged(nameof(ShowAllResults));
        OnPropertyChanged(nameof(ShowSuccessResults));
        OnPropertyChanged(nameof(ShowFailureResults));
        RebuildFilteredGroups();
    }

    private void RebuildStatistics()
    {
        // Flattened across every group regardless of the filter; for example, groups with 4, 5 and
        // 1 rows give a TotalCount of 10.
        var parameters = _targetDevice.DownloadResultGroups
            .SelectMany(group => group.Parameters)
            .ToArray();
        TotalCount = parameters.Length;
        SuccessCount = parameters.Count(parameter => parameter.Success);
        // Failures are all rows not flagged Success, which matches the !Success rule in
        // MatchesFilter.
        FailureCount = TotalCount - SuccessCount;
        // Zero rows give 0% instead of dividing by zero. Otherwise, 2 of 3 gives 66.666… and G6
        // formats it as 66.6667%, with the invariant culture keeping a dot as the decimal mark.
        SuccessRateText = TotalCount == 0
            ? "0%"
            : Math.Clamp(SuccessCount * 100d / TotalCount, 0d, 100d).ToString("G6", CultureInfo.InvariantCulture) + "%";
    }

    private void RebuildFilteredGroups()
    {
        // Rebuilt in full on every call: one clear followed by one add per kept group.
        FilteredGroups.Clear();
        foreach (var group in _targetDevice.DownloadResultGroups)
        {
            var parameters = group.Parameters
                .Where(MatchesFilter)
                .ToArray();
            // Groups emptied by the filter are dropped so the dialog shows no header without rows.
            if (parameters.Length == 0)
            {
                continue;
            }

            // 弹窗只保留当前匹配的结果行，保持模块标题和展开控制。
            // 统计区固定反映本次下载的全部成功、失败和成功率。
            var filteredGroup = new BatchDownloadResultGroupItemViewModel(group.Group)
            {
                IsExpanded = group.IsExpanded,
            };
            foreach (var parameter in parameters)
            {
                filteredGroup.Parameters.Add(parameter);
            }

            FilteredGroups.Add(filteredGroup);
        }
    }

    private bool MatchesFilter(BatchDownloadResultParameterItemViewModel parameter)
    {
        // Success and Failure test the row's Success flag; any other mode falls through to true
        // and keeps every row.
        return _filterMode switch
        {
            BatchDownloadResultFilterMode.Success => parameter.Success,
            BatchDownloadResultFilterMode.Failure => !parameter.Success,
            _ => true,
        };
    }
}
