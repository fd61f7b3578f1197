/*
 * A modal dialog for editing the servo curve sampling frequency and sample count. It is prefilled
 * from the given settings. OK validates both fields and, only when both are valid, stores new
 * settings in servo curve acquisition mode and closes with a true result.
 */
using System;
using System.Globalization;
using System.Windows;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;

namespace Inverter.UI.View.CurveAcquisition;

public partial class CurveAcquisitionSamplingSettingsDialog : Window
{
    public CurveAcquisitionSamplingSettingsDialog(OscilloscopeSamplingSettings settings)
    {
        InitializeComponent();
        // Math.Max shows a stored value of zero or less as 1, so the fields never start with a
        // value that OK would reject.
        FrequencyTextBox.Text = Math.Max(1, settings.ServoCurveFrequencyHz).ToString(CultureInfo.InvariantCulture);
        SampleCountTextBox.Text = Math.Max(1, settings.ServoCurveSampleCount).ToString(CultureInfo.InvariantCulture);
    }

    public OscilloscopeSamplingSettings? SelectedSettings { get; private set; }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Input is trimmed and parsed with the invariant culture. Text such as "2.5", "-3" or "0"
        // is rejected. Returning without setting DialogResult keeps the dialog open for
        // correction.
        if (!int.TryParse(FrequencyTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frequency)
            || frequency <= 0)
        {
            AppMessageBox.ShowInfo("采样频率必须是大于 0 的整数。", "曲线采集设置", this);
            return;
        }

        if (!int.TryParse(SampleCountTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sampleCount)
            || sampleCount <= 0)
        {
            AppMessageBox.ShowInfo("采样点数必须是大于 0 的整数。", "曲线采集设置", this);
            return;
        }

        // This is the only assignment, so SelectedSettings stays null after Cancel or a closed
        // window.
        SelectedSettings = new OscilloscopeSamplingSettings(
            OscilloscopeSamplingMode.ServoCurveAcquisition,
            frequency,
            sampleCount);
        // Setting DialogResult on a window shown with ShowDialog closes it and returns true to the
        // caller.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
