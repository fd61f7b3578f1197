/*
 * Holds the state of one oscilloscope channel row. Identity and scaling data are fixed at
 * construction, while cursor readings and visual settings are observable so bindings follow their
 * changes. The axis side is kept as one of four canonical tokens: loose input is normalized into
 * them and they are mapped to English tokens for storage. A frequency decimal-point mode can later
 * rescale the coefficient and the number of decimals shown. Changes to Color and YAxisSide also
 * raise notifications for the computed Brush and UsesRightYAxis.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;
using Inverter.UI.Localization;
using Inverter.UI.Services.ParamConfig;

namespace Inverter.UI.ViewModel.OscillogramConfig;

public sealed partial class OscilloscopeChannelRowViewModel : ObservableObject
{
    /// <summary>
    /// These four constants are the only values NormalizeYAxisSide returns and the values
    /// RestoreVisualState and the switch in FormatYAxisSideForStorage rely on; the text users see
    /// comes from YAxisSideOptions instead.
    /// </summary>
    public const string LeftYAxisSideText = "左1";
    public const string LeftSecondYAxisSideText = "左2";
    public const string RightYAxisSideText = "右1";
    public const string RightSecondYAxisSideText = "右2";

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _deviceName;

    [ObservableProperty]
    private string _currentValue;

    [ObservableProperty]
    private string _x1 = "--";

    [ObservableProperty]
    private string _x2 = "--";

    [ObservableProperty]
    private string _deltaX = "--";

    [ObservableProperty]
    private string _y1;

    [ObservableProperty]
    private string _y2;

    [ObservableProperty]
    private string _deltaY;

    [ObservableProperty]
    private string _minValue;

    [ObservableProperty]
    private string _maxValue;

    [ObservableProperty]
    private string _channelName;

    [ObservableProperty]
    private System.Windows.Media.Color _color;

    [ObservableProperty]
    private bool _isInverted;

    [ObservableProperty]
    private double _verticalOffset;

    /// <summary>
    /// The display names are translated when the list is built, so a language change needs
    /// RefreshLocalizedAxisOptions to rebuild it.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<OscilloscopeYAxisOption> _yAxisSideOptions = CreateYAxisSideOptions();

    [ObservableProperty]
    private string _yAxisSide = LeftYAxisSideText;

    /// <summary>
    /// Translated once when the row is created; RefreshLocalizedAxisOptions does not update it.
    /// </summary>
    [ObservableProperty]
    private string _deviceState = UiLanguageService.Instance.Translate("离线");

    public OscilloscopeChannelRowViewModel(
        string channelKey,
        string rawChannelKey,
        string sessionId,
        string deviceName,
        string channelName,
        ushort channelCode,
        System.Windows.Media.Color color,
        bool isSelected,
        string currentValue,
        string y1,
        string y2,
        string deltaY,
        string minValue,
        string maxValue,
        string unit,
        double yMinimum,
        double yMaximum,
        System.Windows.Media.Color defaultColor,
        double unitCoefficient,
        int bitStart,
        int bitLength,
        string yAxisSide = null,
        string parameterKey = null,
        ushort parameterAddress = 0)
    {
        ChannelKey = channelKey;
        RawChannelKey = rawChannelKey;
        SessionId = sessionId;
        DeviceName = deviceName;
        ChannelName = channelName;
        ChannelCode = channelCode;
        Color = color;
        DefaultColor = defaultColor;
        IsSelected = isSelected;
        CurrentValue = currentValue;
        Y1 = y1;
        Y2 = y2;
        DeltaY = deltaY;
        MinValue = minValue;
        MaxValue = maxValue;
        Unit = unit;
        YMinimum = yMinimum;
        YMaximum = yMaximum;
        UnitCoefficient = unitCoefficient;
        // Derived from the incoming coefficient, for example 0.01 gives 2 places and 0.1 gives 1.
        ValueDecimalPlaces = ResolveFrequencyDecimalPlaces(unitCoefficient);
        BitStart = bitStart;
        BitLength = bitLength;
        ParameterKey = parameterKey;
        ParameterAddress = parameterAddress;
        // Normalized last, so a null or unknown side becomes left 1 rather than an arbitrary
        // string.
        YAxisSide = NormalizeYAxisSide(yAxisSide);
    }

    public string ChannelKey { get; }

    public string RawChannelKey { get; }

    public string SessionId { get; }

    public ushort ChannelCode { get; }

    public string ParameterKey { get; }

    public ushort ParameterAddress { get; }

    public System.Windows.Media.Color DefaultColor { get; }

    /// <summary>
    /// A new brush is built on every read; OnColorChanged raises the notification that makes
    /// bindings read it again.
    /// </summary>
    public System.Windows.Media.Brush Brush => new SolidColorBrush(Color);

    public void RefreshLocalizedAxisOptions()
    {
        // Assigning a new list instance makes the generated setter see a different reference and
        // raise the change, so bound pickers refresh their names.
        YAxisSideOptions = CreateYAxisSideOptions();
    }

    private static IReadOnlyList<OscilloscopeYAxisOption> CreateYAxisSideOptions()
    {
        return
        [
            new OscilloscopeYAxisOption(
                LeftYAxisSideText,
                UiLanguageService.Instance.Translate("Ui.Oscilloscope.Axis.Left1|左1")),
            new OscilloscopeYAxisOption(
                LeftSecondYAxisSideText,
                UiLanguageService.Instance.Translate("Ui.Oscilloscope.Axis.Left2|左2")),
            new OscilloscopeYAxisOption(
                RightYAxisSideText,
                UiLanguageService.Instance.Translate("Ui.Oscilloscope.Axis.Right1|右1")),
            new OscilloscopeYAxisOption(
                RightSecondYAxisSideText,
                UiLanguageService.Instance.Translate("Ui.Oscilloscope.Axis.Right2|右2"))
        ];
    }

    public double YMinimum { get; }

    public double YMaximum { get; }

    /// <summary>
    /// Changed after construction only by ApplyFrequencyDecimalPointMode, which raises the
    /// notification by hand.
    /// </summary>
    public double UnitCoefficient { get; private set; }

    public int ValueDecimalPlaces { get; private set; }

    public int BitStart { get; }

    public int BitLength { get; }

    public bool UsesFrequencyDecimalPoint =>
        FrequencyDecimalPointParameterPolicy.IsAffected(ParameterKey ?? string.Empty, Unit);

    /// <summary>
    /// Rows the policy does not cover, and modes the policy cannot turn into a scale, leave
    /// coefficient and decimals unchanged. Otherwise mode 2 gives 2 decimals and any other accepted
    /// mode gives 1.
    /// </summary>
    public void ApplyFrequencyDecimalPointMode(int? decimalPointMode)
    {
        if (!UsesFrequencyDecimalPoint)
        {
            return;
        }

        var scale = FrequencyDecimalPointParameterPolicy.ResolveDisplayScale(decimalPointMode);
        if (scale is null)
        {
            return;
        }

        UnitCoefficient = scale.Value;
        ValueDecimalPlaces = decimalPointMode == 2 ? 2 : 1;
        // Both properties are plain auto-properties without generated notification, so the change
        // is announced explicitly.
        OnPropertyChanged(nameof(UnitCoefficient));
        OnPropertyChanged(nameof(ValueDecimalPlaces));
    }

    /// <summary>
    /// Uses the current culture. With 2 decimals 12.3456 shows as 12.35, while rows outside the
    /// frequency policy always show one decimal, 12.3.
    /// </summary>
    public string FormatSampleValue(double value)
    {
        return UsesFrequencyDecimalPoint
            ? value.ToString($"F{ValueDecimalPlaces}")
            : value.ToString("F1");
    }

    private static int ResolveFrequencyDecimalPlaces(double unitCoefficient)
    {
        // A tolerance is used because 0.01 has no exact binary form, so an equality test could
        // fail for a value meant as 0.01.
        return Math.Abs(unitCoefficient - 0.01) < 0.0000001
            ? 2
            : 1;
    }

    /// <summary>
    /// Resets only color, inversion, offset and axis; selection, readings and scaling stay as they
    /// are.
    /// </summary>
    public void RestoreVisualState()
    {
        Color = DefaultColor;
        IsInverted = false;
        VerticalOffset = 0;
        YAxisSide = LeftYAxisSideText;
    }

    /// <summary>
    /// True for right 1 and right 2 alike; the comparison ignores case because YAxisSide can also
    /// be set directly, bypassing normalization.
    /// </summary>
    public bool UsesRightYAxis =>
        string.Equals(YAxisSide, RightYAxisSideText, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(YAxisSide, RightSecondYAxisSideText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "Left2" and the left 2 constant map to left 2, and "Right2" and the right 2 constant map to
    /// right 2. "Right", "Right1", "Y2", the right 1 constant and the right-axis label map to right
    /// 1. Everything else, including null, empty and "Left1", falls back to left 1, so "y2" gives
    /// right 1.
    /// </summary>
    public static string NormalizeYAxisSide(string? value)
    {
        if (string.Equals(value, "Left2", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, LeftSecondYAxisSideText, StringComparison.OrdinalIgnoreCase))
        {
            return LeftSecondYAxisSideText;
        }

        if (string.Equals(value, "Right2", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, RightSecondYAxisSideText, StringComparison.OrdinalIgnoreCase))
        {
            return RightSecondYAxisSideText;
        }

        return string.Equals(value, "Right", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Right1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "Y2", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, RightYAxisSideText, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "右轴", StringComparison.OrdinalIgnoreCase)
            ? RightYAxisSideText
            : LeftYAxisSideText;
    }

    /// <summary>
    /// Normalizing first means loose input is accepted, for example null gives "Left1" and the
    /// right 2 constant gives "Right2"; each stored token normalizes back to the same side.
    /// </summary>
    public static string FormatYAxisSideForStorage(string? value) =>
        NormalizeYAxisSide(value) switch
        {
            LeftSecondYAxisSideText => "Left2",
            RightYAxisSideText => "Right1",
            RightSecondYAxisSideText => "Right2",
            _ => "Left1"
        };

    public string Unit { get; }

    public string MatchFlag => "N";

    public string Radix => "10";

    /// <summary>
    /// Translated on every read, so unlike DeviceState it follows the current language.
    /// </summary>
    public string TriggerState => UiLanguageService.Instance.Translate("禁止");

    /// <summary>
    /// Called by the generated Color setter after a change, because Brush is computed from Color.
    /// </summary>
    partial void OnColorChanged(System.Windows.Media.Color value)
    {
        OnPropertyChanged(nameof(Brush));
    }

    /// <summary>
    /// UsesRightYAxis is computed from YAxisSide and has no notification of its own.
    /// </summary>
    partial void OnYAxisSideChanged(string value)
    {
        OnPropertyChanged(nameof(UsesRightYAxis));
    }
}

/// <summary>
/// Value holds one of the canonical side constants; DisplayName holds the translated text shown in
/// the picker.
/// </summary>
public sealed record OscilloscopeYAxisOption(string Value, string DisplayName);
