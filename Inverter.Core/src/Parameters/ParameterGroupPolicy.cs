/*
 * Classifies parameter group names: a group starting with U, in any case, is a status group, and
 * any other non-blank group is a function group; null or blank names are neither.
 */
namespace Inverter.Core.Parameters;

// 监控状态参数属于只读数据，应独立于参数组合框和 F 参数编辑入口。
public static class ParameterGroupPolicy
{
    public static bool IsStatusGroup(string? group)
    {
        return !string.IsNullOrWhiteSpace(group)
            && group.StartsWith("U", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsFunctionGroup(string? group)
    {
        return !string.IsNullOrWhiteSpace(group) && !IsStatusGroup(group);
    }
}
