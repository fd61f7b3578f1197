/*
 * Rewrites the value range and option list of selected inverter parameters whose values pack
 * several separate settings into individual decimal digits. A static table, keyed by parameter key
 * without regard to case, holds each such parameter's digit fields and the source maximum values
 * for which its entry applies. Each public method first checks for that match and returns its
 * input unchanged when there is none. On a match, it derives the minimum, the maximum or the full
 * option list from the field digits. The minimum and the options are matched on the source maximum
 * passed in, while the maximum is matched on the incoming maximum itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

internal static class ParameterDefinitionCompatibility
{
    /// <summary>
    /// Each entry lists the source maximum values that enable it, then its fields from the least to
    /// the most significant digit. A field's digit starts at its minimum digit and rises by one per
    /// label; for P8-22 the first field spans digits 0 to 2 and the second spans 1 to 2.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DecimalDigitFieldDefinition> DecimalDigitFields =
        new Dictionary<string, DecimalDigitFieldDefinition>(StringComparer.OrdinalIgnoreCase)
        {
            ["P0-20"] = new([11],
                [
                    new DecimalDigitField("运行方向", "默认方向运行", "与默认方向相反方向运行"),
                    new DecimalDigitField("一键禁止反转", "无效", "禁止所有反方向运行")
                ]),
            ["P1-40"] = new([111],
                [
                    new DecimalDigitField("多圈复位功能", "多圈不复位", "多圈复位"),
                    new DecimalDigitField("单圈复位功能", "单圈不复位", "单圈复位"),
                    new DecimalDigitField("故障复位功能", "故障不复位", "故障复位")
                ]),
            ["P2-17"] = new([11, 11111],
                [
                    new DecimalDigitField("X6", "常开信号", "常闭信号"),
                    new DecimalDigitField("X7", "常开信号", "常闭信号")
                ]),
            ["PA-26"] = new([11],
                [
                    new DecimalDigitField("积分分离", "无效", "有效"),
                    new DecimalDigitField("输出到限值后是否停止积分", "继续积分", "停止积分")
                ]),
            ["PB-51"] = new([11],
                [
                    new DecimalDigitField("掉电记忆选择", "掉电不记忆", "掉电记忆"),
                    new DecimalDigitField("停机记忆选择", "停机不记忆", "停机记忆")
                ]),
            ["PC-71"] = new([11],
                [
                    new DecimalDigitField("编码器位置计数清零", "无功能", "编码器反馈计数清零，单次有效"),
                    new DecimalDigitField("外部脉冲指令清零", "无功能", "外部脉冲指令清零")
                ]),
            ["PC-92"] = new([11],
                [
                    new DecimalDigitField("频率水平检测 FDT1 输出", "反馈频率", "给定频率"),
                    new DecimalDigitField("频率水平检测 FDT2 输出", "反馈频率", "给定频率")
                ]),
            ["P7-40"] = new([11],
                [
                    new DecimalDigitField("运行中缺相检测", "禁止", "允许"),
                    new DecimalDigitField("启动前缺相检测", "禁止", "允许")
                ]),
            ["P8-22"] = new([22],
                [
                    new DecimalDigitField("U0-16 的小数点个数", "0 位小数位", "1 位小数位", "2 位小数位"),
                    new DecimalDigitField("U0-17、U0-18 的小数点个数", 1, "1 位小数位", "2 位小数位")
                ]),
            ["P9-07"] = new([1],
                [
                    new DecimalDigitField("个位", "固定为 0"),
                    new DecimalDigitField("十位", "不启用", "启用")
                ],
                MaximumValueOverride: 11),
            ["A5-01"] = new([21],
                [
                    new DecimalDigitField("位置模式和速度模式的切换", "端子切换", "参数切换"),
                    new DecimalDigitField("位置模式运行命令通道选择", "操作面板运行通道", "端子运行命令通道")
                ]),
            ["A5-25"] = new([112],
                [
                    new DecimalDigitField("脉冲形态", "CW/CCW", "AB 相", "脉冲+方向"),
                    new DecimalDigitField("脉冲输入方向", "正向", "反向"),
                    new DecimalDigitField("脉冲输入采样边沿", "下降沿", "上升沿")
                ])
        };

    /// <summary>
    /// On a match, returns the override if one is set, or else the number formed from every field's
    /// minimum digit. For P8-22 that text is "10", giving 10. Without a match, the given minimum is
    /// kept.
    /// </summary>
    public static long? NormalizeMinimumValue(string parameterKey, long? minimumValue, long? sourceMaximumValue)
    {
        return TryGetApplicableDefinition(parameterKey, sourceMaximumValue, out var definition)
            ? definition.MinimumValueOverride ?? ParseDecimalDigitValue(BuildMinimumValueText(definition))
            : minimumValue;
    }

    /// <summary>
    /// The incoming maximum is both the match key and the fallback. For A5-25 with maximum 112, the
    /// largest digits per field are 2, 1 and 1, which reverse to "112". For P9-07 the override 11
    /// replaces the computed 10.
    /// </summary>
    public static long? NormalizeMaximumValue(string parameterKey, long? maximumValue)
    {
        return TryGetApplicableDefinition(parameterKey, maximumValue, out var definition)
            ? definition.MaximumValueOverride ?? ParseDecimalDigitValue(BuildMaximumValueText(definition))
            : maximumValue;
    }

    public static IReadOnlyList<ParameterOption> NormalizeOptions(
        string parameterKey,
        long? sourceMaximumValue,
        IReadOnlyList<ParameterOption> options)
    {
        return TryGetApplicableDefinition(parameterKey, sourceMaximumValue, out var definition)
            ? BuildOptions(definition)
            : options;
    }

    /// <summary>
    /// Returns false when the maximum is null, the key is absent, or the maximum is not among the
    /// entry's source values. In that case definition is null and must not be used.
    /// </summary>
    private static bool TryGetApplicableDefinition(
        string parameterKey,
        long? sourceMaximumValue,
        out DecimalDigitFieldDefinition definition)
    {
        if (sourceMaximumValue is not null
            && DecimalDigitFields.TryGetValue(parameterKey, out definition!)
            && definition.SourceMaximumValues.Contains(sourceMaximumValue.Value))
        {
            return true;
        }

        definition = null!;
        return false;
    }

    private static IReadOnlyList<ParameterOption> BuildOptions(DecimalDigitFieldDefinition definition)
    {
        // The option count is the product of the label counts: 2 × 2 = 4 for P0-20 and 3 × 2 × 2 =
        // 12 for A5-25.
        var optionCount = definition.Fields.Aggregate(1, (count, field) => count * field.Labels.Length);
        var options = new ParameterOption[optionCount];
        for (var optionIndex = 0; optionIndex < optionCount; optionIndex++)
        {
            // Decodes optionIndex as a mixed-radix number, taking the lowest field first. For
            // P0-20 at index 2, field 0 gets 2 % 2 = 0 with a remainder of 1, and field 1 gets 1 %
            // 2 = 1. The digits [0, 1] reverse to "10", which is the value 10.
            var remainder = optionIndex;
            var digits = new int[definition.Fields.Count];
            var labelParts = new string[definition.Fields.Count];
            for (var fieldIndex = 0; fieldIndex < definition.Fields.Count; fieldIndex++)
            {
                var field = definition.Fields[fieldIndex];
                var labelIndex = remainder % field.Labels.Length;
                remainder /= field.Labels.Length;
                var digit = field.MinimumDigit + labelIndex;
                digits[fieldIndex] = digit;
                // Label parts stay in field order, from least significant first, and are joined
                // with "; ". Only the value text is reversed.
                labelParts[fieldIndex] = $"{field.Name}：{field.Labels[labelIndex]}";
            }

            // A field's least significant digit is defined first, so reverse the digits
            // into the inverter's most-significant-to-least-significant value order.
            var valueText = string.Concat(digits.Reverse());
            options[optionIndex] = new ParameterOption(ParseDecimalDigitValue(valueText), string.Join("; ", labelParts), valueText);
        }

        return options;
    }

    private static string BuildMinimumValueText(DecimalDigitFieldDefinition definition)
    {
        // Reversing puts the last-defined, most significant field first, so the concatenated text
        // reads as the parameter value. Leading zeros drop out when parsed, so "00" becomes 0.
        return string.Concat(definition.Fields.Reverse().Select(field => field.MinimumDigit));
    }

    private static string BuildMaximumValueText(DecimalDigitFieldDefinition definition)
    {
        // A field's highest digit is its minimum digit plus its label count minus one.
        return string.Concat(definition.Fields.Reverse().Select(field => field.MinimumDigit + field.Labels.Length - 1));
    }

    private static long ParseDecimalDigitValue(string valueText)
    {
        // Invariant culture keeps the result independent of the current culture. The text holds
        // only the digits built by the callers above.
        return long.Parse(valueText, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SourceMaximumValues decides whether the entry applies at all. When set, the overrides
    /// replace the computed minimum or maximum but leave the option list unchanged.
    /// </summary>
    private sealed record DecimalDigitFieldDefinition(
        IReadOnlyList<long> SourceMaximumValues,
        IReadOnlyList<DecimalDigitField> Fields,
        long? MinimumValueOverride = null,
        long? MaximumValueOverride = null);

    private sealed record DecimalDigitField
    {
        /// <summary>
        /// Fields built through this constructor start at digit 0, so their first label maps to 0.
        /// </summary>
        public DecimalDigitField(string name, params string[] labels) : this(name, 0, labels)
        {
        }

        public DecimalDigitField(string name, int minimumDigit, params string[] labels)
        {
            this.Name = name;
            this.MinimumDigit = minimumDigit;
            this.Labels = labels;
        }

        public string Name { get; }

        public int MinimumDigit { get; }

        public string[] Labels { get; }
    }
}
