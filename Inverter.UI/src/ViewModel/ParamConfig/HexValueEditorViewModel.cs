/*
 * Edits one parameter's numeric value in three linked forms (decimal text, hex text and 16 bit
 * toggles) and shows the row's actual value as a separate, unedited bit column. Every edit path
 * funnels into ApplyEditedValue. A bit toggle recomputes the value from the bits, and a text edit
 * parses the text and then pushes the value back into the bits. The _isSynchronizing flag stops
 * those writes from re-entering the text and bit handlers. Out-of-range or unparsable input leaves
 * _editedValue at the last valid value and turns CanConfirm off until a valid value arrives.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// 参数列表 16 进制高级编辑弹窗的数据对象。
/// 一次生成原始值和当前值两列 16 位编辑区，十进制与十六进制文本参与实时校验。
/// </summary>
public sealed partial class HexValueEditorViewModel : BaseViewModel
{
    /// <summary>
    /// Fixed width of both bit columns; BuildBits creates indexes 15 down to 0.
    /// </summary>
    private const int BitCount = 16;
    /// <summary>
    /// Fallback limits for rows without numeric limits, giving 0 to 65535, the full unsigned 16-bit
    /// range.
    /// </summary>
    private const long DefaultMinimumValue = 0;
    private const long DefaultMaximumValue = ushort.MaxValue;

    private readonly long _minimumValue;
    private readonly long _maximumValue;
    /// <summary>
    /// True while ApplyEditedValue writes the texts and bits, so their change handlers return early
    /// instead of parsing or recomputing again.
    /// </summary>
    private bool _isSynchronizing;
    /// <summary>
    /// Last value that passed validation; invalid input never overwrites it.
    /// </summary>
    private long _editedValue;

    [ObservableProperty] private string _editedDecimalText = string.Empty;

    [ObservableProperty] private string _editedHexText = string.Empty;

    [ObservableProperty] private string _validationMessage = string.Empty;

    [ObservableProperty] private bool _canConfirm = true;

    /// <summary>
    /// 构造参数 16 进制编辑弹窗。
    /// 按照当前行的实际值生成默认十进制、16 进制和两列 16 位编辑区。
    /// </summary>
    public HexValueEditorViewModel(ParameterRowViewModel rowViewModel)
    {
        // Shows the key alone when the name is blank, otherwise the key and name separated by two
        // spaces.
        ParameterCaption = string.IsNullOrWhiteSpace(rowViewModel.Name)
            ? rowViewModel.Key
            : $"{rowViewModel.Key}  {rowViewModel.Name}";
        DescriptionText = string.IsNullOrWhiteSpace(rowViewModel.Description)
            ? "暂无参数说明。"
            : rowViewModel.Description;
        // Each limit falls back on its own, so a row with only a maximum still gets a minimum of
        // 0.
        _minimumValue = rowViewModel.MinimumNumericValue ?? DefaultMinimumValue;
        _maximumValue = rowViewModel.MaximumNumericValue ?? DefaultMaximumValue;
        InitialDecimalText = FormatDecimal(rowViewModel.ActualNumericValue);
        InitialHexText = FormatHex(rowViewModel.ActualNumericValue);
        DecimalRangeText = $"({_minimumValue}~{_maximumValue})";
        HexRangeText = $"({FormatHex(_minimumValue)}~{FormatHex(_maximumValue)})";

        // Bit editability depends only on the range, so both columns get the same enabled pattern
        // and differ only in which bits are set.
        InitialBits = BuildBits(rowViewModel.ActualNumericValue);
        EditedBits = BuildBits(rowViewModel.CurrentNumericValue);
        foreach (var bit in EditedBits)
        {
            // Only the edited bits are subscribed; changes in the initial column are not observed.
            bit.PropertyChanged += EditedBit_PropertyChanged;
        }

        // synchronizeBits is false because EditedBits was just built from this value. The call
        // still validates it, so an out-of-range current value opens with empty text boxes and
        // confirmation disabled.
        ApplyEditedValue(rowViewModel.CurrentNumericValue, synchronizeBits: false);
    }

    /// <summary>
    /// 弹窗标题的参数说明内容。
    /// 按“参数号+双空格+参数名称”组合，参数名称为空时只显示参数号。
    /// </summary>
    public string ParameterCaption { get; }

    /// <summary>
    /// 独立显示的参数说明。
    /// 参数说明为空时显示默认提示文本。
    /// </summary>
    public string DescriptionText { get; }

    /// <summary>
    /// 原 10 进制数值文本。
    /// 原始区的 10 进制值保持只读，用于保存操作前确认。
    /// </summary>
    public string InitialDecimalText { get; }

    /// <summary>
    /// 原 16 进制数值文本。
    /// 原始区的 16 进制值保持只读，用于保存操作前确认。
    /// </summary>
    public string InitialHexText { get; }

    /// <summary>
    /// 原 16 位状态。
    /// 对应原始值十六进制的每一位，纵坐标为 15~0，横坐标为实际位下标。
    /// </summary>
    public ObservableCollection<HexValueEditorBitItemViewModel> InitialBits { get; }

    /// <summary>
    /// 可修改的 16 位状态。
    /// 每一位的禁用状态来自合理性检查范围，无法在范围内翻转的位为灰色不可选中状态。
    /// </summary>
    public ObservableCollection<HexValueEditorBitItemViewModel> EditedBits { get; }

    /// <summary>
    /// 当前参数 10 进制数值范围提示。
    /// 范围来自参数台账中的合理性检查文本。
    /// </summary>
    public string DecimalRangeText { get; }

    /// <summary>
    /// 当前参数 16 进制数值范围提示。
    /// 范围来自参数台账中的合理性检查文本，并直接转换为当前 16 进制显示格式。
    /// </summary>
    public string HexRangeText { get; }

    /// <summary>
    /// 弹窗确认后返回的数值。
    /// </summary>
    public long EditedValue => _editedValue;

    /// <summary>
    /// 监听单个位变化并同步两种数值文本。
    /// 文本反向修改时也复用同一入口更新位状态，保证两套显示永远一致。
    /// </summary>
    private void EditedBit_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skips changes made by ApplyEditedValue itself and ignores other properties such as
        // IsEnabled or DisplayText.
        if (_isSynchronizing || e.PropertyName != nameof(HexValueEditorBitItemViewModel.IsSet))
        {
            return;
        }

        // The bits already hold the user's change, so only the texts are refreshed; for example,
        // setting bit 4 on 0x3 gives 0x13, which is 19.
        ApplyEditedValue(CalculateEditedBitsValue(), synchronizeBits: false);
    }

    /// <summary>
    /// 按数值生成从高位到低位的 16 位编辑项。
    /// 位值显示为 0/1，范围内无法翻转的位保持灰色禁用。
    /// </summary>
    private ObservableCollection<HexValueEditorBitItemViewModel> BuildBits(long value)
    {
        var bits = new ObservableCollection<HexValueEditorBitItemViewModel>();
        // Added from index 15 down to 0 so the list shows the most significant bit first.
        for (var x = BitCount - 1; x >= 0; x--)
        {
            // Only bits 0 to 15 are read, so higher bits of the value are not shown.
            bits.Add(new HexValueEditorBitItemViewModel(x, ((value >> x) & 1L) == 1L, IsBitEditable(x)));
        }

        return bits;
    }

    /// <summary>
    /// 将 16 位编辑区的置位状态汇总成数值。
    /// </summary>
    private long CalculateEditedBitsValue()
    {
        var value = 0L;
        foreach (var bit in EditedBits)
        {
            if (bit.IsSet)
            {
                // Order does not matter: each set bit ORs in 2^Index, so indexes 8 and 0 give 257.
                value |= 1L << bit.Index;
            }
        }

        return value;
    }

    /// <summary>
    /// 应用经过范围校验的修改值，并同步 10/16 进制文本与位表格。
    /// </summary>
    private void ApplyEditedValue(long value, bool synchronizeBits)
    {
        // On failure nothing is written, so the texts keep what the user entered and the bits keep
        // their current state.
        if (!ValidateValue(value, out var validationMessage))
        {
            SetInvalidState(validationMessage);
            return;
        }

        _editedValue = value;
        // The guard covers both text writes and the bit loop so the generated change handlers do
        // not feed back into this method.
        _isSynchronizing = true;
        EditedDecimalText = FormatDecimal(value);
        EditedHexText = FormatHex(value);
        // Text edits need the bits updated; bit edits pass false because the bits already hold the
        // value.
        if (synchronizeBits)
        {
            foreach (var bit in EditedBits)
            {
                bit.IsSet = ((value >> bit.Index) & 1L) == 1L;
            }
        }

        _isSynchronizing = false;
        ValidationMessage = string.Empty;
        CanConfirm = true;
    }

    /// <summary>
    /// 禁止确认输入合理性检查范围外的数值。
    /// 错误文本实时显示提示，错误期间保持保存按钮灰色不可选中。
    /// </summary>
    private void SetInvalidState(string message)
    {
        ValidationMessage = message;
        CanConfirm = false;
    }

    /// <summary>
    /// 使用当前参数记录中的合理性检查范围校验编辑值。
    /// </summary>
    private bool ValidateValue(long value, out string validationMessage)
    {
        // Bounds are inclusive: with a range of 0 to 100, both 0 and 100 pass and 101 fails.
        if (value < _minimumValue || value > _maximumValue)
        {
            validationMessage = $"请输入范围内的值：{_minimumValue}~{_maximumValue}，即 {FormatHex(_minimumValue)}~{FormatHex(_maximumValue)}。";
            return false;
        }

        validationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// 如果翻转某个二进制位后仍然存在范围内的整数值，则该位允许修改。
    /// 这样可以准确处理上下限之间跨多个数量级或位边界的情况。
    /// </summary>
    private bool IsBitEditable(int bitIndex)
    {
        // A bit is enabled only when some in-range value has it clear and another has it set; for
        // a range of 0 to 100, bits 7 to 15 are disabled because no value up to 100 sets them.
        return RangeContainsBitValue(_minimumValue, _maximumValue, bitIndex, targetBitIsSet: false)
               && RangeContainsBitValue(_minimumValue, _maximumValue, bitIndex, targetBitIsSet: true);
    }

    /// <summary>
    /// 检查给定范围内是否存在某个二进制位取得指定值的整数。
    /// </summary>
    private static bool RangeContainsBitValue(long minimumValue, long maximumValue, int bitIndex, bool targetBitIsSet)
    {
        // Bit b repeats with period 2^(b+1), clear in the lower half of each period and set in the
        // upper half. The code finds the smallest value at or above the minimum with the wanted
        // bit state and checks that it does not exceed the maximum.
        var bitValue = 1L << bitIndex;
        var maskedPeriod = bitValue << 1;
        var candidateInMinimumPeriod = minimumValue;
        // The offset is normalized into 0 to period−1 so negative minimums work, since C#'s %
        // keeps the dividend's sign.
        var offsetWithinPeriod = candidateInMinimumPeriod % maskedPeriod;
        if (offsetWithinPeriod < 0)
        {
            offsetWithinPeriod += maskedPeriod;
        }

        if (targetBitIsSet)
        {
            // To get the bit set, jump to the start of the upper half; for bit 2 and a minimum of
            // 9, the period is 8, the offset is 1 and the candidate is 12.
            if (offsetWithinPeriod < bitValue)
            {
                candidateInMinimumPeriod += bitValue - offsetWithinPeriod;
            }
        }
        else if (offsetWithinPeriod >= bitValue)
        {
            // To get the bit clear, jump to the next period start; for bit 2 and a minimum of 5,
            // the offset is 5 and the candidate is 8, whose bit 2 is clear.
            candidateInMinimumPeriod += maskedPeriod - offsetWithinPeriod;
        }

        return candidateInMinimumPeriod <= maximumValue;
    }

    /// <summary>
    /// 以固定区域文化解析十进制整数文本。
    /// 使用 Invariant 解析避免系统语言差异影响数值保存。
    /// </summary>
    private static bool TryParseDecimal(string value, out long parsedValue)
    {
        // NumberStyles.Integer allows a leading sign, so negative input parses and is then left to
        // range validation.
        return long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedValue);
    }

    /// <summary>
    /// 解析十六进制文本，支持 0x 前缀和纯 16 进制数字。
    /// </summary>
    private static bool TryParseHex(string value, out long parsedValue)
    {
        var trimmed = value.Trim();
        // The prefix is stripped by hand because NumberStyles.HexNumber accepts bare hex digits
        // only.
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[2..];
        }

        return long.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsedValue);
    }

    /// <summary>
    /// 将内部数值格式化为十进制文本。
    /// </summary>
    private static string FormatDecimal(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 将内部数值格式化为当前参数中心使用的 0x 前缀十六进制文本。
    /// </summary>
    private static string FormatHex(long value)
    {
        // Uppercase without padding, so 255 becomes 0xFF rather than 0x00FF.
        return $"0x{value:X}";
    }

    /// <summary>
    /// 十进制文本修改后同步十六进制和位状态。
    /// 文本输入框始终保留用户正在输入的值，仅显示非法值错误。
    /// </summary>
    partial void OnEditedDecimalTextChanged(string value)
    {
        // Set while ApplyEditedValue writes its own text, which must not be parsed back.
        if (_isSynchronizing)
        {
            return;
        }

        if (!TryParseDecimal(value, out var parsedValue))
        {
            SetInvalidState("请输入有效十进制整数。");
            return;
        }

        // Passing true moves the bits to match; typing 5 sets bits 2 and 0 and rewrites the hex
        // text as 0x5.
        ApplyEditedValue(parsedValue, synchronizeBits: true);
    }

    /// <summary>
    /// 十六进制文本修改后同步十进制和位状态。
    /// 文本输入框始终保留用户正在输入的值，仅显示非法值错误。
    /// </summary>
    partial void OnEditedHexTextChanged(string value)
    {
        if (_isSynchronizing)
        {
            return;
        }

        // Unparsable hex, including an empty box or a bare 0x, disables confirmation.
        if (!TryParseHex(value, out var parsedValue))
        {
            SetInvalidState("请输入有效十六进制数值。");
            return;
        }

        ApplyEditedValue(parsedValue, synchronizeBits: true);
    }
}
