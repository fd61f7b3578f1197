/*
 * Holds a fixed catalog of legacy oscilloscope channels, each tying a group name and a display
 * name to a numeric channel code, unit, scaling coefficient and Y-axis range. CreateChannels
 * builds the list once by calling Add for each entry in a fixed order, and Add wraps each argument
 * set in a new LegacyOscilloscopeChannelDefinition. Channel codes are not unique: code 1 is used
 * by four entries and code 13 appears in two groups, so a lookup by code alone can match several
 * entries.
 */
using System.Collections.Generic;

namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// Immutable value holder: the constructor copies each argument into a get-only property, so an
/// instance never changes after creation.
/// </summary>
public sealed class LegacyOscilloscopeChannelDefinition
{
    public LegacyOscilloscopeChannelDefinition(
        string groupName,
        string displayName,
        ushort channelCode,
        string unit,
        double unitCoefficient,
        double yMinimum,
        double yMaximum)
    {
        GroupName = groupName;
        DisplayName = displayName;
        ChannelCode = channelCode;
        Unit = unit;
        UnitCoefficient = unitCoefficient;
        YMinimum = yMinimum;
        YMaximum = yMaximum;
    }

    public string GroupName { get; }

    public string DisplayName { get; }

    public ushort ChannelCode { get; }

    public string Unit { get; }

    public double UnitCoefficient { get; }

    public double YMinimum { get; }

    public double YMaximum { get; }
}

public static class LegacyOscilloscopeChannelCatalog
{
    /// <summary>
    /// Filled once by CreateChannels when the class is first initialized, and every read returns
    /// that same list instance.
    /// </summary>
    public static IReadOnlyList<LegacyOscilloscopeChannelDefinition> Channels { get; } = CreateChannels();

    private static IReadOnlyList<LegacyOscilloscopeChannelDefinition> CreateChannels()
    {
        var channels = new List<LegacyOscilloscopeChannelDefinition>();

        // Entries appear in the list in call order, which also keeps each group's entries next to
        // each other.
        Add(channels, "P02组-电机1参数组", "设定频率", 2, "Hz", 0.01d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "输出频率", 1, "Hz", 0.01d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "斜坡给定频率", 1, "Hz", 0.01d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "输出电压", 5, "V", 1d, 0d, 500d);
        Add(channels, "P02组-电机1参数组", "输出电流", 4, "A", 0.01d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "电机转速", 1, "rpm", 1d, 0d, 3000d);
        Add(channels, "P02组-电机1参数组", "转矩电流", 6, "%", 0.1d, -200d, 200d);
        Add(channels, "P02组-电机1参数组", "励磁电流", 4, "A", 0.01d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "电机功率", 6, "kW", 0.1d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "电机输出转矩", 6, "%", 0.1d, -200d, 200d);
        Add(channels, "P02组-电机1参数组", "估测电机频率", 1, "Hz", 0.01d, 0d, 100d);
        Add(channels, "P02组-电机1参数组", "直流母线电压", 3, "V", 0.1d, 0d, 800d);

        // All seven input terminal entries share channel code 8 and a 0 to 1 axis range, so only
        // the display name tells them apart.
        Add(channels, "开关量输入端子状态", "X1", 8, "", 1d, 0d, 1d);
        Add(channels, "开关量输入端子状态", "X2", 8, "", 1d, 0d, 1d);
        Add(channels, "开关量输入端子状态", "X3", 8, "", 1d, 0d, 1d);
        Add(channels, "开关量输入端子状态", "X4", 8, "", 1d, 0d, 1d);
        Add(channels, "开关量输入端子状态", "X5", 8, "", 1d, 0d, 1d);
        Add(channels, "开关量输入端子状态", "X6", 8, "", 1d, 0d, 1d);
        Add(channels, "开关量输入端子状态", "X7", 8, "", 1d, 0d, 1d);

        Add(channels, "开关量输出端子状态", "数字调节量", 9, "", 1d, 0d, 1d);
        Add(channels, "开关量输出端子状态", "转矩给定量", 9, "", 1d, 0d, 1d);
        Add(channels, "开关量输出端子状态", "线速度", 9, "", 1d, 0d, 1d);
        Add(channels, "开关量输出端子状态", "保留", 9, "", 1d, 0d, 1d);
        Add(channels, "开关量输出端子状态", "计数值", 9, "", 1d, 0d, 1d);
        Add(channels, "开关量输出端子状态", "AI1输入电压", 10, "V", 0.01d, 0d, 10d);
        Add(channels, "开关量输出端子状态", "AI2输入电压", 11, "V", 0.01d, 0d, 10d);
        Add(channels, "开关量输出端子状态", "HDIA输入频率", 13, "Hz", 1d, 0d, 100000d);

        Add(channels, "老版本通道", "AI3电压V", 12, "V", 0.01d, 0d, 10d);
        Add(channels, "老版本通道", "PULSE输入脉冲频率(Hz)", 13, "Hz", 1d, 0d, 100000d);
        Add(channels, "老版本通道", "PULSE输入脉冲频率(kHz)", 14, "kHz", 0.01d, 0d, 100d);
        Add(channels, "老版本通道", "PID设定值", 15, "", 1d, 0d, 100d);
        Add(channels, "老版本通道", "PID反馈值", 16, "", 1d, 0d, 100d);
        Add(channels, "老版本通道", "编码器计数位置(*1)", 54, "", 1d, 0d, 100000d);
        // Matches the preceding entry except for code 55 and a coefficient of 10000 instead of 1.
        Add(channels, "老版本通道", "编码器计数位置(*10000)", 55, "", 10000d, 0d, 100000d);

        return channels;
    }

    /// <summary>
    /// channelCode is a byte here and widens implicitly to the definition's ushort, so entries
    /// added through this helper stay within 0 to 255.
    /// </summary>
    private static void Add(
        ICollection<LegacyOscilloscopeChannelDefinition> channels,
        string groupName,
        string displayName,
        byte channelCode,
        string unit,
        double unitCoefficient,
        double yMinimum,
        double yMaximum)
    {
        channels.Add(new LegacyOscilloscopeChannelDefinition(
            groupName,
            displayName,
            channelCode,
            unit,
            unitCoefficient,
            yMinimum,
            yMaximum));
    }
}
