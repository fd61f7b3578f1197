/*
 * Builds keyword search rows from a device session's parameter catalog. Search trims the keyword,
 * sorts the definitions by Address, and turns each one into a snapshot. A snapshot holds the
 * current value, formatted in both raw and localized form, plus the default, range and unit texts.
 * Snapshots are then filtered by a case-insensitive substring match over nine text fields and
 * projected into row view models. A null session or a blank keyword returns an empty list, and the
 * values are only read, never written.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

/// <summary>
/// 个性化参数搜索结果构建器。
/// 职责：把设备参数目录、参数运行值、参数多语言和主窗口当前界面语言汇总为搜索结果行。
/// 说明：个性化搜索与常用参数、系统参数搜索是同层参数设置能力，但结果来源是 IDeviceSession；
/// 因此本类归属 Services.ParamConfig，而不是 Project、Protocol 或 Parameters；
/// 该服务只读取参数值，不写入、不刷新、不改变控制窗口刷新状态。
/// </summary>
internal static class ParameterSearchResultBuilder
{
    /// <summary>
    /// 执行个性化参数搜索。
    /// 职责：按参数地址顺序扫描参数，并在编号、参数名、当前值、值域和参数说明上匹配关键词。
    /// </summary>
    public static IReadOnlyList<ParamSearchResultRowViewModel> Search(IDeviceSession? session, string? keyword)
    {
        // A missing session returns the empty result without touching any catalog.
        if (session is null)
        {
            return Array.Empty<ParamSearchResultRowViewModel>();
        }

        // Trimming comes before the blank check, so "  P01 " searches for "P01" and a
        // whitespace-only keyword returns an empty result.
        var normalizedKeyword = keyword?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
        {
            return Array.Empty<ParamSearchResultRowViewModel>();
        }

        // Every definition is snapshotted before filtering, so value lookup and localization run
        // once per parameter on each search. Sorting by Address makes row order independent of
        // catalog order, and ToList evaluates the query exactly once.
        return session.Catalog.Definitions
            .OrderBy(definition => definition.Address)
            .Select(definition => BuildSnapshot(session, definition))
            .Where(snapshot => MatchesKeyword(snapshot, normalizedKeyword))
            .Select(snapshot => new ParamSearchResultRowViewModel(
                snapshot.Key,
                snapshot.Group,
                snapshot.Name,
                snapshot.CurrentValueDisplayText,
                snapshot.MinimumValueText,
                snapshot.MaximumValueText,
                snapshot.DefaultValueText,
                snapshot.Unit,
                snapshot.IsDifferentFromDefault))
            .ToList();
    }

    /// <summary>
    /// 构建单个参数搜索快照。
    /// 关键流程：复用会话运行值（含待刷新写回值）；取不到运行值时按 0 处理。
    /// </summary>
    private static ParameterSearchSnapshot BuildSnapshot(IDeviceSession session, ParameterDefinition definition)
    {
        // A parameter with no runtime value is treated as 0. If its DefaultValue is nonzero, it is
        // therefore flagged as different from the default.
        var currentValue = ParameterRuntimeValueResolver.GetCurrentValueOrDefault(session, definition.Key, 0L);

        // The arguments are positional and must follow the record's field order. The raw and
        // localized current-value texts are both kept so that a keyword can hit either the number
        // or its display label. A missing minimum or maximum becomes an empty string, which never
        // matches.
        return new ParameterSearchSnapshot(
            definition.Key,
            definition.Group,
            ParameterLocalizationService.Instance.GetDisplayName(definition),
            ParameterLocalizationService.Instance.GetUnit(definition),
            definition.Description,
            ParameterValueTextHelper.FormatRawValue(definition, currentValue),
            ParameterLocalizationService.Instance.GetDisplayValue(definition, currentValue),
            ParameterValueTextHelper.FormatRawValue(definition, definition.DefaultValue),
            definition.MinimumValue is { } minimum ? ParameterValueTextHelper.FormatRawValue(definition, minimum) : string.Empty,
            definition.MaximumValue is { } maximum ? ParameterValueTextHelper.FormatRawValue(definition, maximum) : string.Empty,
            currentValue != definition.DefaultValue);
    }

    /// <summary>
    /// 判断快照是否命中关键词。
    /// 关键流程：编号、参数名、当前值、最小值和最大值都参与匹配，满足“个性化搜索”的范围要求。
    /// </summary>
    private static bool MatchesKeyword(ParameterSearchSnapshot snapshot, string keyword)
    {
        // Group appears in the result row but is not searched. Evaluation stops at the first field
        // that matches.
        return ContainsKeyword(snapshot.Key, keyword)
               || ContainsKeyword(snapshot.Name, keyword)
               || ContainsKeyword(snapshot.Comment, keyword)
               || ContainsKeyword(snapshot.CurrentValueText, keyword)
               || ContainsKeyword(snapshot.CurrentValueDisplayText, keyword)
               || ContainsKeyword(snapshot.MinimumValueText, keyword)
               || ContainsKeyword(snapshot.MaximumValueText, keyword)
               || ContainsKeyword(snapshot.DefaultValueText, keyword)
               || ContainsKeyword(snapshot.Unit, keyword);
    }

    /// <summary>
    /// 判断文本是否包含关键词。
    /// 职责：统一忽略大小写匹配规则，避免不同参数字段使用不同搜索语义。
    /// </summary>
    private static bool ContainsKeyword(string? text, string keyword)
    {
        // Null or whitespace text never matches. The comparison is ordinal and ignores case, so
        // the keyword "abc" matches "xABCy".
        return !string.IsNullOrWhiteSpace(text)
               && text.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 个性化搜索内部快照。
    /// 职责：一次性固化匹配和渲染所需字段，避免构建结果行时重复访问会话和参数本地化服务。
    /// </summary>
    private sealed record ParameterSearchSnapshot(
        string Key,
        string Group,
        string Name,
        string Unit,
        string Comment,
        string CurrentValueText,
        string CurrentValueDisplayText,
        string DefaultValueText,
        string MinimumValueText,
        string MaximumValueText,
        bool IsDifferentFromDefault);
}
