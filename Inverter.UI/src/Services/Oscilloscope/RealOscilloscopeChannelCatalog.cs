/*
 * Describes each channel the oscilloscope can sample, and lists the fixed set used for the
 * standard drive. A definition carries its display group, channel code, scale and Y range, an
 * optional bit slice for packed digital words, and an optional parameter key and register address
 * for polling. Key builds a string identifier from these fields, so two labels that read different
 * bits of one code stay distinct. ServoCurveOscilloscopeCatalog returns Channels for sessions it
 * does not treat as servo, and builds its own definitions from XML for the rest.
 */
namespace Inverter.UI.Services.Oscilloscope;

/// <summary>
/// Once built, an instance does not change: every property is get-only and is set only by the
/// constructor.
/// </summary>
public sealed class RealOscilloscopeChannelDefinition
{
    /// <summary>
    /// Values are stored as passed, with no range checks; the optional bit and parameter arguments
    /// default to 0 or null, which the property docs read as not applicable.
    /// </summary>
    public RealOscilloscopeChannelDefinition(
        string groupName,
        string displayName,
        ushort channelCode,
        string unit,
        double unitCoefficient,
        double yMinimum,
        double yMaximum,
        int bitStart = 0,
        int bitLength = 0,
        string? parameterKey = null,
        ushort parameterAddress = 0)
    {
        GroupName = groupName;
        DisplayName = displayName;
        ChannelCode = channelCode;
        Unit = unit;
        UnitCoefficient = unitCoefficient;
        YMinimum = yMinimum;
        YMaximum = yMaximum;
        BitStart = bitStart;
        BitLength = bitLength;
        ParameterKey = parameterKey;
        ParameterAddress = parameterAddress;
    }

    public string GroupName { get; }
    public string DisplayName { get; }
    public ushort ChannelCode { get; }

    /// <summary>
    /// Stable key based on channel code + bit position + bit length.
    /// For multi-bit digital channels one DI can appear with several labels.
    /// For servo curve (ParameterAddress > 0 and ChannelCode == 0), uses address-based key.
    /// </summary>
    public string Key
    {
        // Codes up to 0xFF are written as three decimal digits and larger ones as four hex digits.
        // For example, 0x0036 with no bits and name N gives 054:00:00:N, and X3 (code 0x0008, bit
        // 2, length 1) gives 008:02:01:X3. DisplayName is part of the key, so renaming a channel
        // changes its key.
        get
        {
            if (ParameterAddress > 0 && ChannelCode == 0)
                return $"ADDR:{ParameterAddress:X4}";
            return ChannelCode <= 0xFF
                ? $"{ChannelCode:D3}:{BitStart:D2}:{BitLength:D2}:{DisplayName}"
                : $"{ChannelCode:X4}:{BitStart:D2}:{BitLength:D2}:{DisplayName}";
        }
    }

    public string Unit { get; }
    public double UnitCoefficient { get; }
    public double YMinimum { get; }
    public double YMaximum { get; }

    /// <summary>First bit index used by multi-bit digital input / output (0 = not applicable).</summary>
    public int BitStart { get; }
    /// <summary>Number of bits for multi-bit digital input / output channels (0 = not applicable).</summary>
    public int BitLength { get; }
    /// <summary>Protocol parameter key (e.g. U0-00) for fallback polling. Null = polling not supported.</summary>
    public string? ParameterKey { get; }
    /// <summary>Modbus register address for direct holding register read (0 = no fallback).</summary>
    public ushort ParameterAddress { get; }
}

public static class RealOscilloscopeChannelCatalog
{
    /// <summary>
    /// Several entries share one channel code where labels read bits of one word: X1 to X7 take
    /// bits 0 to 6 of code 0x0008, and the outputs on 0x0009 use bits 0, 1, 3 and 4. Each parameter
    /// key U0-nn pairs with register 0x7000 plus nn in hex, so U0-17 goes with 0x7011.
    /// </summary>
    public static IReadOnlyList<RealOscilloscopeChannelDefinition> Channels { get; } =
    [
        new("基本运行量", "不采样", 0x0000, string.Empty, 1.0, 0.0, 1.0),
        new("基本运行量", "运行频率Hz", 0x0001, "Hz", 0.01, 0.0, 100.0, 0, 0, "U0-00", 0x7000),
        new("基本运行量", "设定频率Hz", 0x0002, "Hz", 0.01, 0.0, 100.0, 0, 0, "U0-01", 0x7001),
        new("基本运行量", "母线电压V", 0x0003, "V", 0.1, 0.0, 800.0, 0, 0, "U0-02", 0x7002),
        new("基本运行量", "输出电流A", 0x0004, "A", 0.01, 0.0, 100.0, 0, 0, "U0-03", 0x7003),
        new("基本运行量", "输出电压V", 0x0005, "V", 1, 0.0, 500.0, 0, 0, "U0-04", 0x7004),
        new("基本运行量", "输出转矩%", 0x0006, "%", 0.1, -200.0, 200.0, 0, 0, "U0-05", 0x7005),
        new("基本运行量", "输出功率kW", 0x0007, "kW", 0.1, 0.0, 100.0, 0, 0, "U0-06", 0x7006),

        new("数字输入", "X1", 0x0008, string.Empty, 1.0, 0.0, 1.0, 0, 1, "U0-07", 0x7007),
        new("数字输入", "X2", 0x0008, string.Empty, 1.0, 0.0, 1.0, 1, 1, "U0-07", 0x7007),
        new("数字输入", "X3", 0x0008, string.Empty, 1.0, 0.0, 1.0, 2, 1, "U0-07", 0x7007),
        new("数字输入", "X4", 0x0008, string.Empty, 1.0, 0.0, 1.0, 3, 1, "U0-07", 0x7007),
        new("数字输入", "X5", 0x0008, string.Empty, 1.0, 0.0, 1.0, 4, 1, "U0-07", 0x7007),
        new("数字输入", "X6", 0x0008, string.Empty, 1.0, 0.0, 1.0, 5, 1, "U0-07", 0x7007),
        new("数字输入", "X7", 0x0008, string.Empty, 1.0, 0.0, 1.0, 6, 1, "U0-07", 0x7007),

        new("数字输出", "Y1", 0x0009, string.Empty, 1.0, 0.0, 1.0, 0, 1, "U0-08", 0x7008),
        new("数字输出", "Y2", 0x0009, string.Empty, 1.0, 0.0, 1.0, 1, 1, "U0-08", 0x7008),
        new("数字输出", "继电器1", 0x0009, string.Empty, 1.0, 0.0, 1.0, 3, 1, "U0-08", 0x7008),
        new("数字输出", "继电器2", 0x0009, string.Empty, 1.0, 0.0, 1.0, 4, 1, "U0-08", 0x7008),

        new("模拟量与脉冲输入", "AI1电压V/电流mA", 0x000A, "V/mA", 0.01, 0.0, 10.0, 0, 0, "U0-09", 0x7009),
        new("模拟量与脉冲输入", "AI2电压V/电流mA", 0x000B, "V/mA", 0.01, 0.0, 10.0, 0, 0, "U0-10", 0x700A),
        new("模拟量与脉冲输入", "AI3电压V", 0x000C, "V", 0.01, 0.0, 10.0, 0, 0, "U0-11", 0x700B),
        new("模拟量与脉冲输入", "PULSE输入脉冲频率kHz", 0x000D, "kHz", 0.01, 0.0, 100.0, 0, 0, "U0-12", 0x700C),
        new("模拟量与脉冲输入", "PULSE输入脉冲频率Hz", 0x000E, "Hz", 1, 0.0, 100000.0, 0, 0, "U0-13", 0x700D),

        new("控制相关", "PID设定值", 0x000F, string.Empty, 1.0, 0.0, 100.0, 0, 0, "U0-14", 0x700E),
        new("控制相关", "PID反馈值", 0x0010, string.Empty, 1.0, 0.0, 100.0, 0, 0, "U0-15", 0x700F),
        new("控制相关", "反馈速度Hz", 0x0012, "Hz", 0.01, 0.0, 100.0, 0, 0, "U0-17", 0x7011),
        new("控制相关", "实际反馈速度Hz", 0x0013, "Hz", 0.01, 0.0, 100.0, 0, 0, "U0-18", 0x7012),
        new("控制相关", "线速度m/min", 0x0014, "m/min", 1, 0.0, 10000.0, 0, 0, "U0-19", 0x7013),

        new("编码器位置", "编码器多圈位置计数HH", 0x0036, string.Empty, 1.0, 0.0, 65535.0, 0, 0, "U0-53", 0x7035),
        new("编码器位置", "编码器多圈位置计数HL", 0x0037, string.Empty, 1.0, 0.0, 65535.0, 0, 0, "U0-54", 0x7036),
        new("编码器位置", "编码器多圈位置计数LH", 0x0038, string.Empty, 1.0, 0.0, 65535.0, 0, 0, "U0-55", 0x7037),
        new("编码器位置", "编码器多圈位置计数LL", 0x0039, string.Empty, 1.0, 0.0, 65535.0, 0, 0, "U0-56", 0x7038)
    ];
}
