/*
 * Binds an editor for one device parameter placed on the diagram. The constructor looks up the
 * parameter definition in the session catalog, derives a scale, label, unit and range text from
 * it, and loads the current value. Text edits, option picks and the step commands all go through
 * StageValue, which clamps and stages the raw value in the session runtime and then rewrites the
 * shown text. Values are shown as the raw integer times a scale read from the unit prefix, and the
 * _isSyncing flag keeps the code's own display updates from being taken as user edits.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Localization;

namespace Inverter.UI.ViewModel.ControlBlockDiagram;

public sealed partial class FlowParameterDiagramItem : FlowDiagramItem
{
    private readonly IDeviceSession? _session;
    private readonly ParameterDefinition? _definition;
    private readonly decimal? _scale;
    private readonly int _decimalPlaces;
    /// <summary>
    /// True while this code writes CurrentValueText or SelectedOption itself; the change handlers
    /// return early then, so a display refresh does not parse and stage the value a second time.
    /// </summary>
    private bool _isSyncing;

    [ObservableProperty]
    private string _currentValueText = string.Empty;

    [ObservableProperty]
    private ParameterOption? _selectedOption;

    [ObservableProperty]
    private bool _isDirty;

    public FlowParameterDiagramItem(
        double x,
        double y,
        double width,
        string key,
        string label,
        IDeviceSession? session,
        bool readOnlyOverride)
        : base(x, y)
    {
        Width = width;
        Key = key;
        _session = session;
        _definition = session is not null && session.Catalog.TryGetDefinition(key, out var definition)
            ? definition
            : null;
        // For a unit such as "0.01A" this gives scale 0.01, two decimal places and UnitText "A"; a
        // unit without one of the three prefixes gives no scale and zero places.
        _scale = ResolveScaleFromUnit(_definition?.Unit ?? string.Empty);
        _decimalPlaces = ResolveDecimalPlaces(_scale);
        Label = BuildLabel(label, key, _definition);
        UnitText = StripScalePrefix(_definition?.Unit ?? string.Empty);
        RangeText = BuildRangeText(_definition, UnitText, _scale, _decimalPlaces);
        Options = _definition?.Options?.Count > 0 ? _definition.Options : [];
        // With no session or no matching definition the item is forced read-only, so the stepping
        // and text handlers do not run without a definition.
        IsReadOnly = readOnlyOverride || _definition is null || _definition.Access == ParameterAccess.ReadOnly;
        CanEdit = !IsReadOnly;
        HasOptions = Options.Count > 0;
        // Parameters with options are edited by choosing an option and all others through text;
        // stepping and text parsing are skipped when options exist.
        UseTextEditor = !HasOptions;
        RefreshFromRuntime();
    }

    public double Width { get; }

    public string Key { get; }

    public string Label { get; }

    public string UnitText { get; }

    public string RangeText { get; }

    public IReadOnlyList<ParameterOption> Options { get; }

    public bool HasOptions { get; }

    public bool UseTextEditor { get; }

    public bool CanEdit { get; }

    public bool IsReadOnly { get; }

    [RelayCommand]
    private void Increment()
    {
        StepValue(1);
    }

    [RelayCommand]
    private void Decrement()
    {
        StepValue(-1);
    }

    private void StepValue(int direction)
    {
        if (IsReadOnly || HasOptions || _definition is null)
        {
            return;
        }

        // One step is one raw unit, starting from the pending value if there is one; at scale 0.1
        // a raw 125 shown as "12.5" steps up to 126, shown as "12.6".
        var nextValue = GetRuntimeValue() + direction;
        StageValue(nextValue);
    }

    public void RefreshFromRuntime()
    {
        var value = GetRuntimeValue();
        _isSyncing = true;
        CurrentValueText = FormatValue(value);
        // SelectedOption becomes null when no option matches the value.
        SelectedOption = Options.FirstOrDefault(option => option.Value == value);
        IsDirty = _session?.Runtime.IsDirty(Key) == true;
        _isSyncing = false;
    }

    private long GetRuntimeValue()
    {
        // A staged pending value takes precedence over the actual value, and the definition
        // default, or else 0, covers a parameter that has neither.
        if (_session?.Runtime.TryGetPendingValue(Key, out var pendingValue) == true)
        {
            return pendingValue;
        }

        if (_session?.Runtime.TryGetActualValue(Key, out var actualValue) == true)
        {
            return actualValue;
        }

        return _definition?.DefaultValue ?? 0L;
    }

    private void StageValue(long value)
    {
        // Clamping happens before staging, so an out-of-range entry is stored and shown as the
        // nearest bound instead of being rejected.
        var clampedValue = Clamp(value);
        _session?.Runtime.StageValue(Key, clampedValue);
        IsDirty = _session?.Runtime.IsDirty(Key) == true;
        _isSyncing = true;
        CurrentValueText = FormatValue(clampedValue);
        SelectedOption = Options.FirstOrDefault(option => option.Value == clampedValue);
        _isSyncing = false;
    }

    private long Clamp(long value)
    {
        // A missing minimum or maximum leaves that side open.
        if (_definition != null && _definition.MinimumValue.HasValue && value < _definition.MinimumValue.Value)
        {
            return _definition.MinimumValue.Value;
        }

        if (_definition != null && _definition.MaximumValue.HasValue && value > _definition.MaximumValue.Value)
        {
            return _definition.MaximumValue.Value;
        }

        return value;
    }

    private string FormatValue(long value)
    {
        if (_definition is null)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // 选项型参数优先按寄存器值找本地控制选项，再回退到普通数值换算。
        var option = _definition.Options?.FirstOrDefault(candidate => candidate.Value == value);
        if (option != null)
        {
            return option.DisplayText;
        }

        if (_scale.HasValue)
        {
            // Raw 1234 at scale 0.01 formats as "12.34", always in invariant culture, so the
            // decimal point is a dot.
            return (value * _scale.Value).ToString($"F{_decimalPlaces}", System.Globalization.CultureInfo.InvariantCulture);
        }

        return ParameterValueTextHelper.FormatRawValue(_definition, value);
    }

    private bool TryParseDisplayValue(string text, out long value)
    {
        value = 0L;
        if (_definition is null || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmedText = text.Trim();
        if (_scale.HasValue)
        {
            if (!decimal.TryParse(trimmedText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var displayValue))
            {
                return false;
            }

            // The input is divided by the scale and rounded away from zero: "12.345" at scale 0.01
            // becomes 1234.5 and then raw 1235.
            value = (long)Math.Round(displayValue / _scale.Value, MidpointRounding.AwayFromZero);
            return true;
        }

        return ParameterLocalizationService.Instance.TryParseDisplayValue(_definition, trimmedText, out value);
    }

    private static string BuildLabel(string label, string key, ParameterDefinition? definition)
    {
        // If the label is blank or just repeats the key (ignoring case), the definition's display
        // name is used, or else the key; the key is then appended in full-width parentheses.
        var title = !string.IsNullOrWhiteSpace(label) &&
                    !string.Equals(label, key, StringComparison.OrdinalIgnoreCase)
            ? label
            : definition?.DisplayName ?? key;
        return $"{title}（{key}）";
    }

    private static string BuildRangeText(ParameterDefinition? definition, string unitText, decimal? scale, int decimalPlaces)
    {
        if (definition is null)
        {
            return string.Empty;
        }

        var minimumText = definition.MinimumValue.HasValue
            ? FormatRangeValue(definition.MinimumValue.Value, scale, decimalPlaces)
            : string.Empty;
        var maximumText = definition.MaximumValue.HasValue
            ? FormatRangeValue(definition.MaximumValue.Value, scale, decimalPlaces)
            : string.Empty;
        // Either bound may be empty: only a maximum of 5000 at scale 0.01 with unit "A" gives
        // "(～50.00A)"; with neither bound the range text is empty.
        return string.IsNullOrWhiteSpace(minimumText) && string.IsNullOrWhiteSpace(maximumText)
            ? string.Empty
            : $"({minimumText}～{maximumText}{unitText})";
    }

    private static string FormatRangeValue(long value, decimal? scale, int decimalPlaces)
    {
        if (!scale.HasValue)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return (value * scale.Value).ToString($"F{decimalPlaces}", System.Globalization.CultureInfo.InvariantCulture);
    }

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

    private static int ResolveDecimalPlaces(decimal? scale)
    {
        if (scale == 0.001m)
        {
            return 3;
        }

        if (scale == 0.01m)
        {
            return 2;
        }

        if (scale == 0.1m)
        {
            return 1;
        }

        return 0;
    }

    private static string StripScalePrefix(string unit)
    {
        if (unit.StartsWith("0.001", StringComparison.OrdinalIgnoreCase))
        {
            // The slice drops exactly the prefix length, so "0.1rpm" becomes "rpm".
            return unit[5..];
        }

        if (unit.StartsWith("0.01", StringComparison.OrdinalIgnoreCase))
        {
            return unit[4..];
        }

        if (unit.StartsWith("0.1", StringComparison.OrdinalIgnoreCase))
        {
            return unit[3..];
        }

        return unit;
    }

    partial void OnCurrentValueTextChanged(string value)
    {
        if (_isSyncing || IsReadOnly || HasOptions || _definition is null)
        {
            return;
        }

        // Text that does not parse stays on screen and nothing is staged, so the runtime keeps its
        // previous value.
        if (TryParseDisplayValue(value, out var parsedValue))
        {
            StageValue(parsedValue);
        }
    }

    partial void OnSelectedOptionChanged(ParameterOption? value)
    {
        // Selecting an option stages its value directly; a null selection, as after a refresh with
        // no matching option, is ignored.
        if (_isSyncing || IsReadOnly || value is null)
        {
            return;
        }

        StageValue(value.Value);
    }
}
