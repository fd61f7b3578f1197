/*
 * Holds one editable inverter-parameter row and keeps three views of its value in step: the raw
 * stored number, the text shown in the editor and the option picked from a list. Text typed into
 * CurrentValue or an option picked in SelectedOption is parsed by the rule that fits the key:
 * fixed-length decimal digits, binary digits, digit-only hex, scaled decimal, or a plain raw
 * value. Each value that passes the range checks goes through ApplyParsedValue, which hands it to
 * the stage callback and updates the dirty and modified-time state. ApplyDecimalPointUnitMode and
 * ApplyDynamicRange change the scale and bounds later, and SynchronizeRuntimeState refreshes the
 * row from outside state without staging anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Inverter.Core.Parameters;
using Inverter.UI.Base;

namespace Inverter.UI.ViewModel.ParamConfig;

/// <summary>
/// 参数列表中的单个行视图模型。
/// 它负责把参数定义、默认值与当前编辑值连接起来。
/// </summary>
public sealed partial class ParameterRowViewModel : BaseViewModel
{
    /// <summary>
    /// Last value read from the device, and the reference for dirty checks; SynchronizeRuntimeState
    /// replaces it.
    /// </summary>
    private long _actualNumericValue;
    /// <summary>
    /// Default after the decimal-point policy is applied, compared against the current value by
    /// IsDifferentFromDefault.
    /// </summary>
    private long _defaultNumericValue;
    /// <summary>
    /// Default exactly as the definition gives it, kept so ApplyDecimalPointUnitMode can recompute
    /// from the source each time the mode changes.
    /// </summary>
    private readonly long _sourceDefaultNumericValue;
    private readonly string _sourceUnit;
    /// <summary>
    /// Raw bound texts from ApplyDynamicRange; FormatRangeText rewrites the parenthesised number
    /// inside them when the display scale changes.
    /// </summary>
    private string _rangeMinimumText = string.Empty;
    private string _rangeMaximumText = string.Empty;
    /// <summary>
    /// Factor from the raw integer to the displayed number, for example 0.01 shows raw 5000 as
    /// 50.00; it stays null until ApplyDecimalPointUnitMode finds the key affected.
    /// </summary>
    private decimal? _displayScale;
    private int _displayDecimalPlaces;
    /// <summary>
    /// Callback that receives each accepted raw value and the modified time, or null when the time
    /// is not kept; ApplyParsedValue is the only caller.
    /// </summary>
    private readonly Action<long, DateTime?> _stageValue;
    private readonly bool _isHex;
    private readonly bool _showModifiedTimeWhilePending;
    /// <summary>
    /// Effective bounds used by every range check, clamp and error message; null means no limit on
    /// that side.
    /// </summary>
    private long? _minimumNumericValue;
    private long? _maximumNumericValue;
    /// <summary>
    /// Last accepted raw value; CurrentValue may differ from it while the user is mid-typing, and
    /// RestoreCommittedValue goes back to it.
    /// </summary>
    private long _committedNumericValue;
    /// <summary>
    /// Definition bounds, the input to the decimal-point policy when a side is not dynamic.
    /// </summary>
    private readonly long? _sourceMinimumNumericValue;
    private readonly long? _sourceMaximumNumericValue;
    /// <summary>
    /// Bounds last supplied by ApplyDynamicRange; for a side flagged as dynamic they win over the
    /// policy result in ApplyDecimalPointUnitMode.
    /// </summary>
    private long? _rangeMinimumNumericValue;
    private long? _rangeMaximumNumericValue;
    private bool _minimumRangeIsDynamic;
    private bool _maximumRangeIsDynamic;
    /// <summary>
    /// Guard flags set around programmatic writes of SelectedOption and CurrentValue, so the change
    /// handlers do not treat those writes as user edits and stage them again.
    /// </summary>
    private bool _isSyncingOptionSelection;
    private bool _isUpdatingCurrentValueText;
    /// <summary>
    /// At most one digit rule is expected per key; when more than one is set, parsing and
    /// formatting take the decimal rule first, then binary, then hex.
    /// </summary>
    private readonly DecimalDigitInputRule? _decimalDigitInputRule;
    private readonly int? _binaryDigitLength;
    private readonly HexDigitInputRule? _hexDigitInputRule;
    /// <summary>
    /// Keys whose value is typed as a fixed number of 0/1 characters, matched case-insensitively.
    /// The text is stored as the decimal integer it reads as, so "00101" with length 5 becomes 101.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> BinaryDigitParameterLengths =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["A1-05"] = 5,
            ["A1-06"] = 5,
            ["A1-21"] = 5,
            ["A1-10"] = 3,
            ["P2-16"] = 5,
            ["P3-11"] = 5,
            ["P7-39"] = 2,
            ["P7-45"] = 5,
            ["P7-46"] = 5,
            ["P7-47"] = 5,
            ["P8-05"] = 2
        };
    /// <summary>
    /// Keys whose value is typed as a fixed number of digit characters read as hexadecimal, each
    /// digit limited to the rule's range; with Length 3 and digits 1 to 5, "125" is stored as 0x125
    /// = 293.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HexDigitInputRule> HexDigitParameterRules =
        new Dictionary<string, HexDigitInputRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["P2-54"] = new HexDigitInputRule(Length: 3, MinimumDigit: 1, MaximumDigit: 5),
            ["P2-55"] = new HexDigitInputRule(Length: 3, MinimumDigit: 0, MaximumDigit: 1)
        };

    /// <summary>
    /// Shortcut constructor with a modified count of 0 and the row not forced read-only.
    /// </summary>
    public ParameterRowViewModel(
        ParameterDefinition definition,
        long actualValue,
        long? pendingValue,
        DateTime? modifiedTime,
        Action<long, DateTime?> stageValue,
        bool showModifiedTimeWhilePending = true)
        : this(definition, actualValue, pendingValue, modifiedTime, 0, stageValue, showModifiedTimeWhilePending)
    {
    }

    public ParameterRowViewModel(
        ParameterDefinition definition,
        long actualValue,
        long? pendingValue,
        DateTime? modifiedTime,
        int modifiedCount,
        Action<long, DateTime?> stageValue,
        bool showModifiedTimeWhilePending = true,
        bool isReadOnly = false)
    {
        // The digit rules must be resolved before Options and before any FormatDisplayNumber call,
        // since both depend on which input mode the key uses.
        Key = definition.Key;
        DecimalDigitInputRule.TryCreate(definition.Options, out _decimalDigitInputRule);
        _binaryDigitLength = ResolveBinaryDigitLength(Key);
        _hexDigitInputRule = ResolveHexDigitInputRule(Key);
        Name = Localization.ParameterLocalizationService.Instance.GetDisplayName(definition);
        _sourceUnit = definition.Unit;
        _unit = Localization.ParameterLocalizationService.Instance.GetUnit(definition);
        Description = Localization.ParameterLocalizationService.Instance.GetDescription(definition);
        // _displayScale is still null here, so these texts are raw formatting until
        // ApplyDecimalPointUnitMode runs.
        _defaultNumericValue = definition.DefaultValue;
        _sourceDefaultNumericValue = definition.DefaultValue;
        _sourceMinimumNumericValue = definition.MinimumValue;
        _sourceMaximumNumericValue = definition.MaximumValue;
        _rangeMinimumNumericValue = definition.MinimumValue;
        _rangeMaximumNumericValue = definition.MaximumValue;
        _isHex = definition.IsHex;
        DefaultValueText = FormatDisplayNumber(definition.DefaultValue);
        MinimumValueText = definition.MinimumValue.HasValue ? FormatDisplayNumber(definition.MinimumValue.Value) : string.Empty;
        MaximumValueText = definition.MaximumValue.HasValue ? FormatDisplayNumber(definition.MaximumValue.Value) : string.Empty;
        ReadWriteModeText = Localization.UiLanguageService.Instance.Translate(BuildReadWriteModeText(definition.Access, definition.ChangeState));
        AccessIconSource = BuildAccessIconSource(definition.Access, definition.ChangeState);
        // A row is editable only if the caller does not force read-only and the definition is not
        // read-only.
        CanEdit = !isReadOnly && definition.Access != ParameterAccess.ReadOnly;
        // Direct-digit parameters get no options, which makes UseTextEditor true so they are
        // always edited as text.
        Options = IsDirectDigitInputParameter
            ? Array.Empty<ParameterOption>()
            : Localization.ParameterLocalizationService.Instance.LocalizeOptions(definition);
        _actualNumericValue = actualValue;
        _minimumNumericValue = definition.MinimumValue;
        _maximumNumericValue = definition.MaximumValue;
        _stageValue = stageValue;
        _showModifiedTimeWhilePending = showModifiedTimeWhilePending;
        ActualValue = FormatDisplayNumber(actualValue);
        // A pending value takes precedence over the actual one as the committed value; the row is
        // dirty only when the pending value exists and differs.
        _committedNumericValue = pendingValue ?? actualValue;
        // Backing fields are set directly instead of through the generated properties, so
        // OnCurrentValueChanged and OnSelectedOptionChanged do not fire and nothing is staged
        // during construction.
        _currentValue = FormatDisplayNumber(_committedNumericValue);
        _isDirty = pendingValue.HasValue && pendingValue.Value != actualValue;
        _modifiedTimeText = FormatModifiedTime(modifiedTime);
        ModifiedCount = modifiedCount;
        ModifiedRecordText = ModifiedTimeText;
        _selectedOption = FindOption(_committedNumericValue);
    }

    /// <summary>
    /// 将参数行按动态值域重新约束显示范围与当前值。
    /// </summary>
    public void ApplyDynamicRange(
        long? minimumValue,
        string minimumText,
        bool minimumIsDynamic,
        long? maximumValue,
        string maximumText,
        bool maximumIsDynamic,
        bool clampCurrentValue)
    {
        // The raw values and texts are kept so a later ApplyDecimalPointUnitMode can reformat them
        // and can prefer dynamic sides over the policy bounds.
        _rangeMinimumNumericValue = minimumValue;
        _rangeMaximumNumericValue = maximumValue;
        _rangeMinimumText = minimumText;
        _rangeMaximumText = maximumText;
        _minimumRangeIsDynamic = minimumIsDynamic;
        _maximumRangeIsDynamic = maximumIsDynamic;

        // The new bounds become the effective ones at once, replacing any bounds set earlier by
        // the decimal-point policy.
        _minimumNumericValue = minimumValue;
        _maximumNumericValue = maximumValue;
        MinimumValueText = FormatRangeText(minimumValue, minimumText);
        MaximumValueText = FormatRangeText(maximumValue, maximumText);
        OnPropertyChanged(nameof(MinimumNumericValue));
        OnPropertyChanged(nameof(MaximumNumericValue));

        // Without clamping, the committed value is kept and only its error state is re-evaluated
        // against the new bounds.
        if (!clampCurrentValue)
        {
            RefreshRangeErrorState();
            return;
        }

        // Clamping pulls an out-of-range committed value to the nearest bound and stages it
        // through ApplyParsedValue; with bounds 0 to 100, a committed 150 becomes 100 and is
        // staged.
        var clampedValue = ClampValue(_committedNumericValue);
        if (clampedValue != _committedNumericValue)
        {
            ApplyParsedValue(clampedValue, DateTime.Now);
            return;
        }

        // The value was already inside the new bounds, so an error left over from older bounds is
        // cleared.
        if (HasInputError && IsWithinRange(_committedNumericValue))
        {
            HasInputError = false;
            InputError = string.Empty;
        }
    }

    public string Key { get; }

    public string Name { get; }

    [ObservableProperty]
    private string _unit = string.Empty;

    [ObservableProperty]
    private string _minimumValueText = string.Empty;

    [ObservableProperty]
    private string _maximumValueText = string.Empty;

    [ObservableProperty]
    private string _actualValue = string.Empty;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Text bound to the editor; every change runs OnCurrentValueChanged, which parses and stages
    /// user edits.
    /// </summary>
    [ObservableProperty]
    private string _currentValue = string.Empty;

    /// <summary>
    /// True when the committed value differs from the actual device value.
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private bool _hasInputError;

    [ObservableProperty]
    private string _inputError = string.Empty;

    [ObservableProperty]
    private string _modifiedTimeText = string.Empty;

    [ObservableProperty]
    private int _modifiedCount;

    public string? Description { get; }

    public string DefaultValueText { get; private set; }

    public string ReadWriteModeText { get; }

    public string AccessIconSource { get; }

    /// <summary>
    /// Selected entry of Options; a user change runs OnSelectedOptionChanged, which stages the
    /// option's value.
    /// </summary>
    [ObservableProperty]
    private ParameterOption? _selectedOption;

    public IReadOnlyList<ParameterOption> Options { get; }

    public bool HasOptions => Options.Count > 0;

    /// <summary>
    /// Digit-only hex parameters are edited as digit strings, so they are not treated as hex values
    /// even when the definition marks them hex.
    /// </summary>
    public bool IsHexValue => _isHex && !IsHexDigitInputParameter;

    public bool UseTextEditor => !HasOptions;

    /// <summary>
    /// Shows the option's text when the value matches an option, and otherwise shows the raw editor
    /// text.
    /// </summary>
    public string CurrentValueDisplayText => SelectedOption?.DisplayText ?? CurrentValue;

    public string DefaultValueDisplayText => FindOption(_defaultNumericValue)?.DisplayText ?? DefaultValueText;

    public string? Comment => Description;

    /// <summary>
    /// Text that cannot be parsed also counts as different from the default.
    /// </summary>
    public bool IsDifferentFromDefault => !TryParseCurrentValue(CurrentValue, out var currentValue) || currentValue != _defaultNumericValue;

    public bool CanEdit { get; }

    public long ActualNumericValue => _actualNumericValue;

    /// <summary>
    /// 当前行对应的数值结果值，不依赖提交状态和时间信息。
    /// </summary>
    public long CurrentNumericValue => TryParseCurrentValue(CurrentValue, out var parsedValue)
        ? parsedValue
        : _actualNumericValue;

    public long? MinimumNumericValue => _minimumNumericValue;

    public long? MaximumNumericValue => _maximumNumericValue;

    public bool IsReadOnly => !CanEdit;

    /// <summary>
    /// Used as a keystroke filter: read-only rows, option-list rows and hex-value rows reject all
    /// text, and the rest accept any prefix that could still become valid.
    /// </summary>
    public bool CanAcceptEditorText(string? proposedText)
    {
        if (IsReadOnly || !UseTextEditor || IsHexValue)
        {
            return false;
        }

        return IsEditorTextPotentiallyValid(proposedText);
    }

    /// <summary>
    /// Run when editing ends: empty, unparsable, out-of-range or digit-rule-breaking text is
    /// replaced by the committed value, which also clears the error.
    /// </summary>
    public void FinalizeEditorText()
    {
        if (IsReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(CurrentValue) ||
            !TryParseCurrentValue(CurrentValue, out var parsedValue) ||
            !IsWithinRange(parsedValue) ||
            !IsDirectDigitValueValid(parsedValue))
        {
            RestoreCommittedValue();
        }
    }

    /// <summary>
    /// Stages the actual value again, which makes the row clean and drops its modified time.
    /// </summary>
    public void DiscardPendingEdit()
    {
        if (IsReadOnly)
        {
            return;
        }

        ApplyParsedValue(_actualNumericValue, DateTime.Now);
    }

    /// <summary>
    /// Refreshes the row from outside state without calling the stage callback. A pending value
    /// different from the actual one makes the row dirty, and in that case the modified time is
    /// dropped, so only a clean row shows a time.
    /// </summary>
    public void SynchronizeRuntimeState(long actualValue, long? pendingValue, DateTime? modifiedTime, int modifiedCount = 0)
    {
        _actualNumericValue = actualValue;
        ActualValue = FormatDisplayNumber(actualValue);

        var editableValue = pendingValue ?? actualValue;
        var isDirty = pendingValue.HasValue && pendingValue.Value != actualValue;
        var effectiveModifiedTime = isDirty ? null : modifiedTime;

        // Errors are cleared unconditionally because the committed value now comes from outside,
        // not from user text.
        HasInputError = false;
        InputError = string.Empty;
        _committedNumericValue = editableValue;
        IsDirty = isDirty;
        ModifiedTimeText = FormatModifiedTime(effectiveModifiedTime);
        ModifiedCount = modifiedCount;
        // Puts the record column back into time mode, replacing a count that may have been shown.
        ApplyModifiedRecordMode(false);

        var formattedValue = FormatDisplayNumber(editableValue);
        if (!string.Equals(CurrentValue, formattedValue, StringComparison.Ordinal))
        {
            // The guard keeps OnCurrentValueChanged from parsing and staging this programmatic
            // text.
            _isUpdatingCurrentValueText = true;
            CurrentValue = formattedValue;
            _isUpdatingCurrentValueText = false;
        }

        OnPropertyChanged(nameof(IsDifferentFromDefault));
        OnPropertyChanged(nameof(CurrentValueDisplayText));

        if (HasOptions)
        {
            SyncSelectedOption(editableValue);
        }
    }

    /// <summary>
    /// 参数列表“修改记录”列显示的当前内容。
    /// 正常显示时间，调试选项打开时显示该参数本次打开页面后的修改次数。
    /// </summary>
    public string ModifiedRecordText { get; private set; } = string.Empty;

    /// <summary>
    /// 用户点击时展示的本次修改原始值。
    /// 字母参数沿用参数字典文本；监控参数会在页面拿到相同寄存器的原始类型值后补全。
    /// </summary>
    public string ModificationOldValueText { get; private set; } = string.Empty;

    /// <summary>
    /// Chooses between the modified count and the modified-time text for the record column, and
    /// raises a change only when the text actually differs.
    /// </summary>
    public void ApplyModifiedRecordMode(bool showModifiedCount)
    {
        var recordText = showModifiedCount
            ? ModifiedCount.ToString(CultureInfo.InvariantCulture)
            : ModifiedTimeText;
        if (string.Equals(ModifiedRecordText, recordText, StringComparison.Ordinal))
        {
            return;
        }

        ModifiedRecordText = recordText;
        OnPropertyChanged(nameof(ModifiedRecordText));
    }

    /// <summary>
    /// Sets the record column text directly, replacing what ApplyModifiedRecordMode chose, and
    /// notifies only on a change.
    /// </summary>
    public void ApplyModifiedRecordText(string? text)
    {
        if (string.Equals(ModifiedRecordText, text, StringComparison.Ordinal))
        {
            return;
        }

        ModifiedRecordText = text!;
        OnPropertyChanged(nameof(ModifiedRecordText));
    }

    public void ApplyModificationOldValueText(string? text)
    {
        if (string.Equals(ModificationOldValueText, text, StringComparison.Ordinal))
        {
            return;
        }

        ModificationOldValueText = text!;
        OnPropertyChanged(nameof(ModificationOldValueText));
    }

    /// <summary>
    /// 仅更新本次打开参数页后的修改次数，不影响当前编辑值和参数对象状态。
    /// </summary>
    public void SynchronizeModifiedCount(int modifiedCount)
    {
        if (ModifiedCount == modifiedCount)
        {
            return;
        }

        ModifiedCount = modifiedCount;
    }

    /// <summary>
    /// The format is fixed and culture-invariant, so the text does not depend on the user's locale;
    /// a null time gives an empty string.
    /// </summary>
    private static string FormatModifiedTime(DateTime? modifiedTime)
    {
        return modifiedTime.HasValue
            ? modifiedTime.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Single path for accepting a value. It rejects out-of-range values with an error and leaves
    /// all state unchanged; otherwise it stages the value, then updates the committed value, dirty
    /// flag, time text, editor text and selected option in that order.
    /// </summary>
    private void ApplyParsedValue(long parsedValue, DateTime modifiedTime)
    {
        if (_minimumNumericValue.HasValue && parsedValue < _minimumNumericValue.Value)
        {
            HasInputError = true;
            InputError = $"当前值不能小于最小值 {FormatDisplayNumber(_minimumNumericValue.Value)}";
            return;
        }

        if (_maximumNumericValue.HasValue && parsedValue > _maximumNumericValue.Value)
        {
            HasInputError = true;
            InputError = $"当前值不能大于最大值 {FormatDisplayNumber(_maximumNumericValue.Value)}";
            return;
        }

        HasInputError = false;
        InputError = string.Empty;
        var isDirty = parsedValue != _actualNumericValue;
        // The time is passed on only for a dirty value and only when the row is set to show times
        // while pending; going back to the actual value always clears it.
        var effectiveModifiedTime = isDirty && _showModifiedTimeWhilePending ? (DateTime?)modifiedTime : null;

        // Staging happens before local state changes, so the callback sees the value before any
        // notifications from this row.
        _stageValue(parsedValue, effectiveModifiedTime);
        _committedNumericValue = parsedValue;
        IsDirty = isDirty;
        ModifiedTimeText = FormatModifiedTime(effectiveModifiedTime);
        ApplyModifiedRecordMode(false);
        var formattedValue = FormatDisplayNumber(parsedValue);
        // The text is rewritten only when the formatting differs, for example typed "050" becomes
        // "50" and is written back under the guard.
        if (!string.Equals(CurrentValue, formattedValue, StringComparison.Ordinal))
        {
            _isUpdatingCurrentValueText = true;
            CurrentValue = formattedValue;
            _isUpdatingCurrentValueText = false;
            OnPropertyChanged(nameof(IsDifferentFromDefault));
            OnPropertyChanged(nameof(CurrentValueDisplayText));
        }

        if (HasOptions)
        {
            SyncSelectedOption(parsedValue);
        }
    }

    /// <summary>
    /// Puts the editor text back to the committed value and clears errors without staging anything.
    /// </summary>
    private void RestoreCommittedValue()
    {
        HasInputError = false;
        InputError = string.Empty;
        var formattedValue = FormatDisplayNumber(_committedNumericValue);
        if (string.Equals(CurrentValue, formattedValue, StringComparison.Ordinal))
        {
            return;
        }

        _isUpdatingCurrentValueText = true;
        CurrentValue = formattedValue;
        _isUpdatingCurrentValueText = false;
        OnPropertyChanged(nameof(IsDifferentFromDefault));
        OnPropertyChanged(nameof(CurrentValueDisplayText));
    }

    /// <summary>
    /// Sets or clears the error for the committed value against the current bounds, without
    /// changing the value.
    /// </summary>
    private void RefreshRangeErrorState()
    {
        if (IsWithinRange(_committedNumericValue))
        {
            HasInputError = false;
            InputError = string.Empty;
            return;
        }

        HasInputError = true;
        InputError = BuildRangeErrorMessage(_committedNumericValue);
    }

    /// <summary>
    /// The minimum is checked first, so if bounds ever cross, the minimum is returned.
    /// </summary>
    private long ClampValue(long value)
    {
        if (_minimumNumericValue.HasValue && value < _minimumNumericValue.Value)
        {
            return _minimumNumericValue.Value;
        }

        if (_maximumNumericValue.HasValue && value > _maximumNumericValue.Value)
        {
            return _maximumNumericValue.Value;
        }

        return value;
    }

    /// <summary>
    /// The order of checks matches FormatDisplayNumber, so a value formatted for display parses
    /// back to the same raw number.
    /// </summary>
    private bool TryParseCurrentValue(string? value, out long parsedValue)
    {
        if (_decimalDigitInputRule is not null)
        {
            return _decimalDigitInputRule.TryParse(value, out parsedValue);
        }

        if (IsBinaryDigitParameter)
        {
            return TryParseBinaryDigitText(value, out parsedValue);
        }

        if (IsHexDigitInputParameter)
        {
            return TryParseHexDigitText(value, out parsedValue);
        }

        // Scaling applies only to non-hex values; hex values always parse as raw.
        if (_displayScale.HasValue && !_isHex)
        {
            return TryParseScaledDisplayValue(value, out parsedValue);
        }

        return ParameterValueTextHelper.TryParseRawValue(value, _isHex, out parsedValue);
    }

    /// <summary>
    /// Accepts text that is a possible prefix of a valid value, so the editor can hold states such
    /// as an empty box or a lone minus sign while the user types.
    /// </summary>
    private bool IsEditorTextPotentiallyValid(string? value)
    {
        // 单个 TextBox 同时兼容允许与不允许负数的参数：
        // 空串和单个负号只是阶段性输入，不能在输入瞬间被格式化或丢弃。
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        // Whitespace anywhere is rejected, even though the scaled parser would trim it.
        if (value.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (IsDirectDigitInputParameter)
        {
            return IsDirectDigitTextPotentiallyValid(value);
        }

        // Unscaled values must be whole numbers and also need a prefix range check; scaled values
        // only have their format and decimal places checked.
        if (!_displayScale.HasValue)
        {
            return IsPotentialDecimalText(value);
        }

        return IsPotentialScaledDecimalText(value);
    }

    /// <summary>
    /// Recomputes scale, decimal places, unit, bounds and default for the given decimal-point mode,
    /// and reformats every text if any of them changed. Bounds supplied as dynamic by
    /// ApplyDynamicRange are kept; the other sides come from the policy based on the source values.
    /// </summary>
    public void ApplyDecimalPointUnitMode(int? decimalPointMode)
    {
        var displayScale = ResolveDisplayScale(decimalPointMode);
        var displayDecimalPlaces = ResolveDisplayDecimalPlaces(displayScale);
        var displayUnit = Localization.ParameterLocalizationService.Instance.GetUnit(null, ResolveDisplayUnit(decimalPointMode));
        var minimumValue = _minimumRangeIsDynamic
            ? _rangeMinimumNumericValue
            : Services.ParamConfig.FrequencyDecimalPointParameterPolicy.ResolveMinimumValue(
                Key,
                _sourceUnit,
                decimalPointMode,
                _sourceMinimumNumericValue);
        var defaultValue = Services.ParamConfig.FrequencyDecimalPointParameterPolicy.ResolveDefaultValue(
            Key,
            _sourceUnit,
            decimalPointMode,
            _sourceDefaultNumericValue);
        var maximumValue = _maximumRangeIsDynamic
            ? _rangeMaximumNumericValue
            : Services.ParamConfig.FrequencyDecimalPointParameterPolicy.ResolveMaximumValue(
                Key,
                _sourceUnit,
                decimalPointMode,
                _sourceMaximumNumericValue);

        // Skipping unchanged states avoids rewriting CurrentValue and raising property
        // notifications when the mode is reapplied.
        if (_displayScale == displayScale &&
            _displayDecimalPlaces == displayDecimalPlaces &&
            string.Equals(Unit, displayUnit, StringComparison.Ordinal) &&
            _minimumNumericValue == minimumValue &&
            _defaultNumericValue == defaultValue &&
            _maximumNumericValue == maximumValue)
        {
            return;
        }

        _displayScale = displayScale;
        _displayDecimalPlaces = displayDecimalPlaces;
        _minimumNumericValue = minimumValue;
        _defaultNumericValue = defaultValue;
        _maximumNumericValue = maximumValue;
        Unit = displayUnit;
        RefreshFormattedTexts();
    }

    /// <summary>
    /// Reformats every number from its raw value with the current scale, so the raw values stay
    /// fixed and only their text changes.
    /// </summary>
    private void RefreshFormattedTexts()
    {
        ActualValue = FormatDisplayNumber(_actualNumericValue);
        DefaultValueText = FormatDisplayNumber(_defaultNumericValue);
        MinimumValueText = FormatRangeText(_minimumNumericValue, _rangeMinimumText);
        MaximumValueText = FormatRangeText(_maximumNumericValue, _rangeMaximumText);
        OnPropertyChanged(nameof(DefaultValueText));
        OnPropertyChanged(nameof(DefaultValueDisplayText));
        OnPropertyChanged(nameof(MinimumValueText));
        OnPropertyChanged(nameof(MaximumValueText));

        // The editor text is rebuilt from the committed raw value, which drops any partial text
        // being typed.
        var formattedValue = FormatDisplayNumber(_committedNumericValue);
        if (!string.Equals(CurrentValue, formattedValue, StringComparison.Ordinal))
        {
            _isUpdatingCurrentValueText = true;
            CurrentValue = formattedValue;
            _isUpdatingCurrentValueText = false;
        }

        OnPropertyChanged(nameof(IsDifferentFromDefault));
        OnPropertyChanged(nameof(CurrentValueDisplayText));
    }

    private bool IsBinaryDigitParameter => _binaryDigitLength.HasValue;

    private bool IsDecimalDigitInputParameter => _decimalDigitInputRule is not null;

    private bool IsHexDigitInputParameter => _hexDigitInputRule is not null;

    /// <summary>
    /// True when the key uses any fixed-digit rule; such rows have no options and use their own
    /// parsing, formatting and error messages.
    /// </summary>
    private bool IsDirectDigitInputParameter
    {
        get
        {
            return IsDecimalDigitInputParameter || IsBinaryDigitParameter || IsHexDigitInputParameter;
        }
    }

    private static int? ResolveBinaryDigitLength(string key)
    {
        return BinaryDigitParameterLengths.TryGetValue(key, out var length)
            ? length
            : null;
    }

    private static HexDigitInputRule? ResolveHexDigitInputRule(string key)
    {
        return HexDigitParameterRules.TryGetValue(key, out var rule)
            ? rule
            : null;
    }

    /// <summary>
    /// The text must have exactly the configured length of 0/1 characters before it is read as a
    /// decimal integer, so "101" with length 5 is still incomplete and fails.
    /// </summary>
    private bool TryParseBinaryDigitText(string? value, out long parsedValue)
    {
        parsedValue = 0;
        if (!IsBinaryDigitTextComplete(value))
        {
            return false;
        }

        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedValue);
    }

    private bool IsBinaryDigitTextComplete(string? value)
    {
        return _binaryDigitLength.HasValue &&
               value is not null &&
               value.Length == _binaryDigitLength.Value &&
               value.All(character => character is '0' or '1');
    }

    /// <summary>
    /// Any shorter-or-equal run of 0/1 characters is a possible prefix; an empty string is allowed
    /// as a typing state.
    /// </summary>
    private bool IsBinaryDigitTextPotentiallyValid(string? value)
    {
        if (!_binaryDigitLength.HasValue)
        {
            return false;
        }

        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        return value.Length <= _binaryDigitLength.Value &&
               value.All(character => character is '0' or '1');
    }

    /// <summary>
    /// The complete digit text is read as hexadecimal, so "125" gives 293, not 125.
    /// </summary>
    private bool TryParseHexDigitText(string? value, out long parsedValue)
    {
        parsedValue = 0;
        if (!IsHexDigitTextComplete(value))
        {
            return false;
        }

        return long.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsedValue);
    }

    private bool IsHexDigitTextComplete(string? value)
    {
        return _hexDigitInputRule is not null &&
               value is not null &&
               value.Length == _hexDigitInputRule.Length &&
               value.All(character => IsAllowedHexDigit(character, _hexDigitInputRule));
    }

    private bool IsHexDigitTextPotentiallyValid(string? value)
    {
        if (_hexDigitInputRule is null)
        {
            return false;
        }

        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        return value.Length <= _hexDigitInputRule.Length &&
               value.All(character => IsAllowedHexDigit(character, _hexDigitInputRule));
    }

    private bool IsDirectDigitTextPotentiallyValid(string? value)
    {
        if (_decimalDigitInputRule is not null)
        {
            return _decimalDigitInputRule.IsPotentialText(value);
        }

        return IsBinaryDigitParameter
            ? IsBinaryDigitTextPotentiallyValid(value)
            : IsHexDigitTextPotentiallyValid(value);
    }

    /// <summary>
    /// Checks a raw value against the binary rule by reading its decimal digits: 101 passes with
    /// length 5, while 102 or 123456 fail. Keys without the rule always pass.
    /// </summary>
    private bool IsBinaryDigitValueValid(long value)
    {
        if (!_binaryDigitLength.HasValue)
        {
            return true;
        }

        var text = value.ToString(CultureInfo.InvariantCulture);
        return text.Length <= _binaryDigitLength.Value &&
               text.All(character => character is '0' or '1');
    }

    /// <summary>
    /// Rebuilds the hex digit string and checks each digit against the rule; with Length 3 and
    /// digits 1 to 5, the value 0x15 pads to "015" and fails on the leading 0. Negative values and
    /// too many digits fail.
    /// </summary>
    private bool IsHexDigitValueValid(long value)
    {
        if (_hexDigitInputRule is null)
        {
            return true;
        }

        var text = value.ToString("X", CultureInfo.InvariantCulture);
        if (value < 0 || text.Length > _hexDigitInputRule.Length)
        {
            return false;
        }

        text = text.PadLeft(_hexDigitInputRule.Length, '0');
        return text.All(character => IsAllowedHexDigit(character, _hexDigitInputRule));
    }

    /// <summary>
    /// A value passes only if it satisfies every digit rule present; keys with no rule always pass.
    /// </summary>
    private bool IsDirectDigitValueValid(long value)
    {
        return (_decimalDigitInputRule?.IsValidValue(value) ?? true) &&
               IsBinaryDigitValueValid(value) &&
               IsHexDigitValueValid(value);
    }

    /// <summary>
    /// Pads a valid binary value back to full length, for example 101 becomes "00101" with length
    /// 5; values that are not valid binary text are shown as their plain decimal digits.
    /// </summary>
    private string FormatBinaryDigitValue(long value)
    {
        if (!_binaryDigitLength.HasValue)
        {
            return FormatNumber(value, _isHex);
        }

        var text = value.ToString(CultureInfo.InvariantCulture);
        return value >= 0 && text.Length <= _binaryDigitLength.Value && text.All(character => character is '0' or '1')
            ? text.PadLeft(_binaryDigitLength.Value, '0')
            : text;
    }

    /// <summary>
    /// Formats as uppercase hex padded to the rule length, so 0x15 shows as "015" with Length 3;
    /// longer or negative values are left unpadded.
    /// </summary>
    private string FormatHexDigitValue(long value)
    {
        if (_hexDigitInputRule is null)
        {
            return FormatNumber(value, _isHex);
        }

        var text = value.ToString("X", CultureInfo.InvariantCulture);
        return value >= 0 && text.Length <= _hexDigitInputRule.Length
            ? text.PadLeft(_hexDigitInputRule.Length, '0')
            : text;
    }

    /// <summary>
    /// Builds the message from whichever digit rule the key has, with the length and the allowed
    /// digits.
    /// </summary>
    private string BuildDirectDigitErrorMessage()
    {
        if (_decimalDigitInputRule is not null)
        {
            return $"当前值必须为 {_decimalDigitInputRule.Length} 位，且每一位必须符合参数定义";
        }

        if (_hexDigitInputRule is not null)
        {
            return $"当前值必须为 {_hexDigitInputRule.Length} 位，且每一位只能输入 {_hexDigitInputRule.MinimumDigit} 至 {_hexDigitInputRule.MaximumDigit}";
        }

        var length = _binaryDigitLength ?? 0;
        return length > 0
            ? $"当前值必须为 {length} 位，且每一位只能输入 0 或 1"
            : "当前值每一位只能输入 0 或 1";
    }

    /// <summary>
    /// Only the characters 0 to 9 are accepted, never A to F, and each must fall within the rule's
    /// digit range.
    /// </summary>
    private static bool IsAllowedHexDigit(char character, HexDigitInputRule rule)
    {
        return character is >= '0' and <= '9' &&
               character - '0' >= rule.MinimumDigit &&
               character - '0' <= rule.MaximumDigit;
    }

    /// <summary>
    /// Accepts an optional leading minus (only when negatives are allowed) followed by digits, then
    /// asks whether more digits could still reach the range.
    /// </summary>
    private bool IsPotentialDecimalText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        // 允许合法参数处于 "-" 这个输入中间态。
        if (value == "-")
        {
            return AllowsNegativeValues();
        }

        var startIndex = value.StartsWith("-", StringComparison.Ordinal) ? 1 : 0;
        if (startIndex == 1 && !AllowsNegativeValues())
        {
            return false;
        }

        // A minus sign alone only reaches here when negatives are not allowed, and is already
        // rejected above; this covers any other empty remainder.
        if (startIndex >= value.Length)
        {
            return false;
        }

        for (var index = startIndex; index < value.Length; index++)
        {
            if (!char.IsDigit(value[index]))
            {
                return false;
            }
        }

        return CanPotentiallyFitRange(value);
    }

    /// <summary>
    /// Accepts an optional sign, digits and at most one decimal point; a trailing point is allowed
    /// as a typing state, and otherwise the fraction may not have more digits than the display
    /// allows.
    /// </summary>
    private bool IsPotentialScaledDecimalText(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }

        // 带符号参数在“刚输入负号”时仍然位于合法候选路径上。
        if (value == "-")
        {
            return AllowsNegativeValues();
        }

        var startIndex = value.StartsWith("-", StringComparison.Ordinal) ? 1 : 0;
        if (startIndex == 1 && !AllowsNegativeValues())
        {
            return false;
        }

        var decimalPointCount = 0;

        for (var index = startIndex; index < value.Length; index++)
        {
            var current = value[index];
            if (current == '.')
            {
                decimalPointCount++;
                if (decimalPointCount > 1)
                {
                    return false;
                }

                continue;
            }

            if (!char.IsDigit(current))
            {
                return false;
            }
        }

        if (value.EndsWith(".", StringComparison.Ordinal))
        {
            return true;
        }

        return HasAllowedDisplayDecimalPlaces(value);
    }

    /// <summary>
    /// 判断当前输入前缀继续追加数字后，是否仍有可能回到参数允许的范围内。
    /// 这样既能拦截明显越界输入，也不会把合法的中间态误判成非法。
    /// </summary>
    private bool CanPotentiallyFitRange(string value)
    {
        // For hex text no prefix reasoning is done: the text must already parse and be inside the
        // range.
        if (_isHex)
        {
            return TryParseCurrentValue(value, out var parsedValue) && IsWithinRange(parsedValue);
        }

        var parsedMin = new BigInteger(_minimumNumericValue ?? long.MinValue);
        var parsedMax = new BigInteger(_maximumNumericValue ?? long.MaxValue);

        if (value == "-")
        {
            return parsedMin < 0;
        }

        var isNegative = value.StartsWith("-", StringComparison.Ordinal);
        var digitsText = isNegative ? value[1..] : value;
        if (string.IsNullOrEmpty(digitsText))
        {
            return true;
        }

        if (!BigInteger.TryParse(digitsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var digitsValue))
        {
            return false;
        }

        // 以 0 开头的多位输入按其整数值直接判断是否落在范围内。
        if (digitsText.Length > 1 && digitsText[0] == '0')
        {
            return BigInteger.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var paddedValue) &&
                   paddedValue >= parsedMin &&
                   paddedValue <= parsedMax;
        }

        // For a positive prefix, each further digit gives the range prefix×10^k to
        // prefix×10^k+10^k−1. With bounds 10 to 250: "3" fails alone but 30 to 39 fits; "26" fails
        // alone and 260 already exceeds 250.
        if (!isNegative)
        {
            if (IntersectsRange(digitsValue, digitsValue, parsedMin, parsedMax))
            {
                return true;
            }

            // Appending digits to 0 only leads into the leading-zero case above, so a zero prefix
            // that is out of range cannot recover.
            if (digitsValue.IsZero)
            {
                return false;
            }

            var continuationMultiplier = BigInteger.One;
            while (true)
            {
                continuationMultiplier *= 10;
                var continuationMinimum = digitsValue * continuationMultiplier;
                if (continuationMinimum > parsedMax)
                {
                    return false;
                }

                var continuationMaximum = continuationMinimum + continuationMultiplier - 1;
                if (IntersectsRange(continuationMinimum, continuationMaximum, parsedMin, parsedMax))
                {
                    return true;
                }
            }
        }

        // For a negative prefix the ranges mirror: with bounds −500 to −100, "-2" gives −29 to −20
        // (outside), then −299 to −200, which fits; the loop stops once the nearest value falls
        // below the minimum.
        if (IntersectsRange(-digitsValue, -digitsValue, parsedMin, parsedMax))
        {
            return true;
        }

        if (digitsValue.IsZero)
        {
            return false;
        }

        var continuationDivisor = BigInteger.One;
        while (true)
        {
            continuationDivisor *= 10;
            var continuationMaximum = -(digitsValue * continuationDivisor);
            if (continuationMaximum < parsedMin)
            {
                return false;
            }

            var continuationMinimum = -(digitsValue * continuationDivisor + continuationDivisor - 1);
            if (IntersectsRange(continuationMinimum, continuationMaximum, parsedMin, parsedMax))
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Null bounds impose no limit on that side.
    /// </summary>
    private bool IsWithinRange(long value)
    {
        if (_minimumNumericValue.HasValue && value < _minimumNumericValue.Value)
        {
            return false;
        }

        if (_maximumNumericValue.HasValue && value > _maximumNumericValue.Value)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Negatives are allowed when there is no minimum or the minimum is below zero.
    /// </summary>
    private bool AllowsNegativeValues()
    {
        return !_minimumNumericValue.HasValue || _minimumNumericValue.Value < 0;
    }

    /// <summary>
    /// The last message only shows when the value is already inside the bounds, for example a value
    /// that fails a digit rule.
    /// </summary>
    private string BuildRangeErrorMessage(long parsedValue)
    {
        if (_minimumNumericValue.HasValue && parsedValue < _minimumNumericValue.Value)
        {
            return $"当前值不能小于最小值 {FormatDisplayNumber(_minimumNumericValue.Value)}";
        }

        if (_maximumNumericValue.HasValue && parsedValue > _maximumNumericValue.Value)
        {
            return $"当前值不能大于最大值 {FormatDisplayNumber(_maximumNumericValue.Value)}";
        }

        return "当前值超出允许范围";
    }

    /// <summary>
    /// Counts the digits after the first point: "12.345" has 3 and fails when two decimal places
    /// are shown; text without a point always passes.
    /// </summary>
    private bool HasAllowedDisplayDecimalPlaces(string value)
    {
        var decimalSeparatorIndex = value.IndexOf('.');
        if (decimalSeparatorIndex < 0)
        {
            return true;
        }

        var decimalDigitsCount = value.Length - decimalSeparatorIndex - 1;
        return decimalDigitsCount <= _displayDecimalPlaces;
    }

    /// <summary>
    /// Parses the displayed decimal and divides by the scale to get the raw integer: with scale
    /// 0.01, "50.5" gives 5050. A value that does not divide to a whole raw number, or that falls
    /// outside long, is rejected.
    /// </summary>
    private bool TryParseScaledDisplayValue(string? value, out long parsedValue)
    {
        parsedValue = 0;
        if (!_displayScale.HasValue || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!HasAllowedDisplayDecimalPlaces(value.Trim()))
        {
            return false;
        }

        // Invariant culture is tried first so "50.5" works everywhere, with the user's culture as
        // a fallback.
        if (!decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var decimalValue) &&
            !decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimalValue))
        {
            return false;
        }

        var scaledValue = decimalValue / _displayScale.Value;
        if (scaledValue != decimal.Truncate(scaledValue))
        {
            return false;
        }

        if (scaledValue < long.MinValue || scaledValue > long.MaxValue)
        {
            return false;
        }

        parsedValue = (long)scaledValue;

        return true;
    }

    /// <summary>
    /// Order of precedence: decimal digit rule, binary, digit-only hex, then raw formatting for
    /// unscaled or hex values, and finally the scaled decimal form.
    /// </summary>
    private string FormatDisplayNumber(long value)
    {
        if (_decimalDigitInputRule is not null)
        {
            return _decimalDigitInputRule.Format(value);
        }

        if (IsBinaryDigitParameter)
        {
            return FormatBinaryDigitValue(value);
        }

        if (IsHexDigitInputParameter)
        {
            return FormatHexDigitValue(value);
        }

        if (!_displayScale.HasValue || _isHex)
        {
            return FormatNumber(value, _isHex);
        }

        // Multiplies the raw value by the scale and prints a fixed number of decimals, so raw 5000
        // with scale 0.01 and two places gives "50.00".
        return (value * _displayScale.Value).ToString($"F{_displayDecimalPlaces}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With no number, the raw text is shown as is. With a number and text that contains a bracket,
    /// each bracketed part is replaced by the formatted number, so "X(1000)" becomes "X(10.00)" at
    /// scale 0.01; otherwise only the formatted number is shown.
    /// </summary>
    private string FormatRangeText(long? rawValue, string rawText)
    {
        if (!rawValue.HasValue)
        {
            return rawText;
        }

        if (string.IsNullOrWhiteSpace(rawText) || !rawText.Contains('('))
        {
            return FormatDisplayNumber(rawValue.Value);
        }

        return Regex.Replace(rawText, @"\([^)]*\)", $"({FormatDisplayNumber(rawValue.Value)})", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Keys outside the policy never get a scale; for affected keys, the policy's scale for the
    /// mode is used, or else a scale read from the leading digits of the source unit.
    /// </summary>
    private decimal? ResolveDisplayScale(int? decimalPointMode)
    {
        if (!Services.ParamConfig.FrequencyDecimalPointParameterPolicy.IsAffected(Key, _sourceUnit))
        {
            return null;
        }

        var policyScale = Services.ParamConfig.FrequencyDecimalPointParameterPolicy.ResolveDisplayScale(decimalPointMode);
        return policyScale.HasValue ? (decimal)policyScale.Value : ResolveScaleFromUnit(_sourceUnit);
    }

    /// <summary>
    /// Only affected keys change unit: mode 1 gives "0.1Hz", mode 2 gives "0.01Hz", and any other
    /// mode keeps the source unit.
    /// </summary>
    private string ResolveDisplayUnit(int? decimalPointMode)
    {
        if (!Services.ParamConfig.FrequencyDecimalPointParameterPolicy.IsAffected(Key, _sourceUnit))
        {
            return _sourceUnit;
        }

        return decimalPointMode switch
        {
            1 => "0.1Hz",
            2 => "0.01Hz",
            _ => _sourceUnit
        };
    }

    /// <summary>
    /// Decimal constant patterns compare by value, so 0.01m matches however it was computed; any
    /// other scale, or null, shows no decimals.
    /// </summary>
    private static int ResolveDisplayDecimalPlaces(decimal? displayScale)
    {
        return displayScale switch
        {
            0.001m => 3,
            0.01m => 2,
            0.1m => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Reads the scale from the start of the unit text; a unit such as "0.01Hz" gives 0.01, and a
    /// unit without one of these prefixes gives null.
    /// </summary>
    private static decimal? ResolveScaleFromUnit(string unit)
    {
        if (unit.StartsWith("0.001", StringComparison.OrdinalIgnoreCase))
        {
            return 0.001m;
        }

        if (unit.StartsWith("0.01", StringComparison.OrdinalIgnoreCase))
        {
            return 0.01m;
        }

        if (unit.StartsWith("0.1", StringComparison.OrdinalIgnoreCase))
        {
            return 0.1m;
        }

        return null;
    }

    /// <summary>
    /// Two closed ranges overlap when each one starts no later than the other ends.
    /// </summary>
    private static bool IntersectsRange(
        BigInteger candidateMinimum,
        BigInteger candidateMaximum,
        BigInteger allowedMinimum,
        BigInteger allowedMaximum)
    {
        return candidateMaximum >= allowedMinimum && candidateMinimum <= allowedMaximum;
    }

    private static string FormatNumber(long value, bool isHex)
    {
        return ParameterValueTextHelper.FormatRawValue(value, isHex);
    }

    /// <summary>
    /// Returns the untranslated text, which the constructor passes to the UI language service; a
    /// read-only definition ignores its change state, and any state not listed gets the same text
    /// as Run.
    /// </summary>
    private static string BuildReadWriteModeText(ParameterAccess access, ParameterChangeState changeState)
    {
        if (access == ParameterAccess.ReadOnly)
        {
            return "只读";
        }

        return changeState switch
        {
            ParameterChangeState.Stop => "停机后可改，立即生效",
            ParameterChangeState.Run => "运行中可改，立即生效",
            ParameterChangeState.PowerCycle => "运行中可改，重新上电生效",
            ParameterChangeState.PowerCycleLocked => "停机后可改，重新上电生效",
            _ => "运行中可改，立即生效"
        };
    }

    /// <summary>
    /// Returns a pack-style resource path for the access icon; the Stop and PowerCycleLocked states
    /// share one icon, and Run, PowerCycle and unknown states share another.
    /// </summary>
    private static string BuildAccessIconSource(ParameterAccess access, ParameterChangeState changeState)
    {
        if (access == ParameterAccess.ReadOnly)
        {
            return "/Inverter.UI;component/Image/ReadOnly.png";
        }

        return changeState switch
        {
            ParameterChangeState.Stop => "/Inverter.UI;component/Image/NotWritableDuringOperation.png",
            ParameterChangeState.Run => "/Inverter.UI;component/Image/ReadAndWrite.png",
            ParameterChangeState.PowerCycle => "/Inverter.UI;component/Image/ReadAndWrite.png",
            ParameterChangeState.PowerCycleLocked => "/Inverter.UI;component/Image/NotWritableDuringOperation.png",
            _ => "/Inverter.UI;component/Image/ReadAndWrite.png"
        };
    }

    /// <summary>
    /// Returns the first option with this value, or null, so duplicate option values always resolve
    /// to the earlier one.
    /// </summary>
    private ParameterOption? FindOption(long value)
    {
        return Options.FirstOrDefault(option => option.Value == value);
    }

    /// <summary>
    /// The guard stops OnSelectedOptionChanged from staging the value again while the selection
    /// follows a value that was already accepted.
    /// </summary>
    private void SyncSelectedOption(long value)
    {
        _isSyncingOptionSelection = true;
        SelectedOption = FindOption(value);
        _isSyncingOptionSelection = false;
    }

    /// <summary>
    /// Display notifications always fire, but parsing runs only for user edits on editable rows.
    /// Empty text clears errors and waits; text that cannot be parsed yet is allowed while it is
    /// still a valid prefix; parsed values must pass the digit rules and the range before being
    /// staged.
    /// </summary>
    partial void OnCurrentValueChanged(string? value)
    {
        OnPropertyChanged(nameof(IsDifferentFromDefault));
        OnPropertyChanged(nameof(CurrentValueDisplayText));

        // 只有用户在文本框中直接修改 CurrentValue 时，才需要触发解析和写回逻辑。
        if (_isSyncingOptionSelection || _isUpdatingCurrentValueText || IsReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            HasInputError = false;
            InputError = string.Empty;
            return;
        }

        // Incomplete digit-rule text such as "10" for a five-digit binary key is only an error
        // once it can no longer become valid.
        if (!TryParseCurrentValue(value, out var parsedValue))
        {
            if (IsDirectDigitInputParameter)
            {
                HasInputError = !IsDirectDigitTextPotentiallyValid(value);
                InputError = HasInputError ? BuildDirectDigitErrorMessage() : string.Empty;
                return;
            }

            if (IsEditorTextPotentiallyValid(value))
            {
                // 可能是负号、小数点或范围中间态输入：保留文本，等待后续字符补全。
                HasInputError = false;
                InputError = string.Empty;
                return;
            }

            HasInputError = true;
            InputError = "请输入整数";
            return;
        }

        if (!IsDirectDigitValueValid(parsedValue))
        {
            HasInputError = true;
            InputError = BuildDirectDigitErrorMessage();
            return;
        }

        // A parsed value out of range, such as 3 with a minimum of 10, stays without error while
        // more digits could bring it into range; it is neither staged nor flagged.
        if (!IsWithinRange(parsedValue))
        {
            // 范围类参数仍允许阶段性输入，只有候选格式无法回到合法范围时才立即报错。
            if (CanPotentiallyFitRange(value))
            {
                HasInputError = false;
                InputError = string.Empty;
                return;
            }

            HasInputError = true;
            InputError = BuildRangeErrorMessage(parsedValue);
            return;
        }

        ApplyParsedValue(parsedValue, DateTime.Now);
    }

    /// <summary>
    /// A null selection is ignored, so clearing the selection never stages a value.
    /// </summary>
    partial void OnSelectedOptionChanged(ParameterOption? value)
    {
        OnPropertyChanged(nameof(CurrentValueDisplayText));

        if (_isSyncingOptionSelection || value is null || IsReadOnly)
        {
            return;
        }

        ApplyParsedValue(value.Value, DateTime.Now);
    }

    /// <summary>
    /// Digit-only hex rule: exact character count and the inclusive range each digit must fall in.
    /// </summary>
    private sealed record HexDigitInputRule(int Length, int MinimumDigit, int MaximumDigit);
}
