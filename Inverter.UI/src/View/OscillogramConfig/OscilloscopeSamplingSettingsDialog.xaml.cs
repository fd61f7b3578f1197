/*
 * Modal dialog that edits OscilloscopeSamplingSettings: a mode, a sampling frequency and, for
 * servo-curve acquisition, a sample count. The constructor fills the controls from the passed
 * settings, raising frequency and count to at least 1. RefreshModeState shows or hides the
 * sample-count fields whenever the mode changes. OkButton_Click checks the text, builds a new
 * settings object in SelectedSettings and sets DialogResult. All visible text goes through T and
 * the shared UiLanguageService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Inverter.UI.Localization;
using Inverter.UI.Services.Oscilloscope;

namespace Inverter.UI.View.OscillogramConfig;

public partial class OscilloscopeSamplingSettingsDialog : Window
{
    /// <summary>
    /// When false, the mode list offers only the standard oscilloscope entry.
    /// </summary>
    private readonly bool _supportsServoCurve;
    private readonly string _featureDisplayName;
    /// <summary>
    /// Kept so that standard mode, whose count box is hidden, returns the incoming count unchanged
    /// rather than reading the box.
    /// </summary>
    private readonly int _initialSampleCount;

    public OscilloscopeSamplingSettingsDialog(OscilloscopeSamplingSettings settings, bool supportsServoCurve, string featureDisplayName = "示波器")
    {
        InitializeComponent();
        _supportsServoCurve = supportsServoCurve;
        // A blank name falls back to the default, so the title and the mode check below always
        // have a value.
        _featureDisplayName = string.IsNullOrWhiteSpace(featureDisplayName) ? "示波器" : featureDisplayName;
        _initialSampleCount = Math.Max(1, settings.ServoCurveSampleCount);

        Title = string.Format(T("Ui.Oscilloscope.Settings.FeatureTitleFormat|{0}设定"), T(_featureDisplayName));

        ModeComboBox.ItemsSource = BuildModeItems();
        // The curve-acquisition feature name forces servo mode regardless of the settings.
        // Otherwise servo mode is kept only if it is both supported and already chosen; every
        // other case gets standard mode.
        ModeComboBox.SelectedValue = _featureDisplayName == "曲线采集"
            ? OscilloscopeSamplingMode.ServoCurveAcquisition
            : supportsServoCurve && settings.Mode == OscilloscopeSamplingMode.ServoCurveAcquisition
                ? OscilloscopeSamplingMode.ServoCurveAcquisition
                : OscilloscopeSamplingMode.StandardOscilloscope;
        // For example, a stored frequency of 0 is shown as 1.
        FrequencyTextBox.Text = Math.Max(1, settings.ServoCurveFrequencyHz).ToString(CultureInfo.InvariantCulture);
        SampleCountTextBox.Text = _initialSampleCount.ToString(CultureInfo.InvariantCulture);
        // Applies the field visibility and the hint text for the initial mode.
        RefreshModeState();
    }

    public OscilloscopeSamplingSettings SelectedSettings { get; private set; }

    private void ModeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        RefreshModeState();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // A missing or unexpected selection falls back to standard mode.
        OscilloscopeSamplingMode mode = ModeComboBox.SelectedValue is OscilloscopeSamplingMode selectedMode
            ? selectedMode
            : OscilloscopeSamplingMode.StandardOscilloscope;

        // Non-integers, "0" and negative values are rejected in every mode, before any range
        // check.
        if (!int.TryParse(FrequencyTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int samplingFrequencyHz)
            || samplingFrequencyHz <= 0)
        {
            Dialogs.AppMessageBox.ShowInfo(T("采样频率必须是大于 0 的整数。"), T("Ui.Oscilloscope.Settings.Title|示波器设定"), this);
            return;
        }

        bool planningMode = mode == OscilloscopeSamplingMode.ServoCurveAcquisition;
        // Only standard mode has a frequency range. 600 is refused there but accepted in servo
        // mode, and the bounds are inclusive, so 63 and 500 both pass.
        if (!planningMode
            && (samplingFrequencyHz < StandardMinimumFrequencyHz || samplingFrequencyHz > StandardMaximumFrequencyHz))
        {
            Dialogs.AppMessageBox.ShowInfo(string.Format(T("Ui.Oscilloscope.Settings.FrequencyRange|示波器采样频率范围为 {0}~{1}Hz。"), StandardMinimumFrequencyHz, StandardMaximumFrequencyHz), T("Ui.Oscilloscope.Settings.Title|示波器设定"), this);
            return;
        }

        // Standard mode keeps the initial count, because its box is hidden and is not read.
        int sampleCount = _initialSampleCount;
        if (planningMode)
        {
            if (!int.TryParse(SampleCountTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSampleCount)
                || parsedSampleCount <= 0)
            {
                Dialogs.AppMessageBox.ShowInfo(T("采样点数必须是大于 0 的整数。"), T("Ui.Oscilloscope.Settings.Title|示波器设定"), this);
                return;
            }

            sampleCount = parsedSampleCount;
        }

        // SelectedSettings is assigned only on this successful path, so a cancelled dialog leaves
        // it unset.
        SelectedSettings = new OscilloscopeSamplingSettings(mode, samplingFrequencyHz, sampleCount);
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void RefreshModeState()
    {
        bool planningMode = ModeComboBox.SelectedValue is OscilloscopeSamplingMode.ServoCurveAcquisition;
        // Frequency applies in both modes, so the box is enabled on every refresh.
        FrequencyTextBox.IsEnabled = true;
        SampleCountLabel.Visibility = planningMode ? Visibility.Visible : Visibility.Collapsed;
        SampleCountTextBox.Visibility = planningMode ? Visibility.Visible : Visibility.Collapsed;
        SampleCountTextBox.IsEnabled = planningMode;
        // The hint is localized, and the range constants fill its two placeholders.
        HintTextBlock.Text = planningMode
            ? T("Ui.Oscilloscope.Settings.ServoHint|曲线采集模式会使用采样频率和采样点数控制本次采集长度。")
            : string.Format(T("Ui.Oscilloscope.Settings.StandardHint|示波器采样频率范围为 {0}~{1}Hz；实际采样会自动匹配最接近的 8 个档位：500、250、167、125、100、83、71、63Hz。"), StandardMinimumFrequencyHz, StandardMaximumFrequencyHz);
    }

    private IReadOnlyList<SamplingModeOption> BuildModeItems()
    {
        List<SamplingModeOption> items =
        [
            new(OscilloscopeSamplingMode.StandardOscilloscope, T("Ui.Oscilloscope.Title|示波器"))
        ];

        if (_supportsServoCurve)
        {
            items.Add(new SamplingModeOption(OscilloscopeSamplingMode.ServoCurveAcquisition, T("曲线采集")));
        }

        return items;
    }

    /// <summary>
    /// Inclusive bounds for standard mode, shared by the validation and the hint text.
    /// </summary>
    private const int StandardMinimumFrequencyHz = 63;
    private const int StandardMaximumFrequencyHz = 500;

    /// <summary>
    /// Every label and message passes through here, and the argument goes unchanged to the shared
    /// translation service.
    /// </summary>
    private static string T(string keyOrText)
    {
        return UiLanguageService.Instance.Translate(keyOrText);
    }

    /// <summary>
    /// Pairs a mode with its translated label for the mode combo box.
    /// </summary>
    private sealed record SamplingModeOption(OscilloscopeSamplingMode Mode, string Label);
}
