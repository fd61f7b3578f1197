/*
 * Modal dialog that asks for an oscilloscope time-window length in seconds, within a range
 * supplied by the caller. The constructor clamps the initial value into that range, shows it and
 * the range hint in current-culture format, and selects the text once loaded. OK parses and
 * range-checks the entry, reports a problem in an info box and keeps the dialog open; on success
 * it stores the value in SelectedTimeWindowSeconds and closes with true. Cancel closes with false
 * and leaves the property at the clamped initial value.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Inverter.UI.View.OscillogramConfig
{
    public partial class OscilloscopeTimeAxisDialog : Window
    {
        private readonly double _minimumSeconds;
        private readonly double _maximumSeconds;

        public OscilloscopeTimeAxisDialog(
            double initialSeconds,
            double minimumSeconds,
            double maximumSeconds)
        {
            InitializeComponent();
            _minimumSeconds = minimumSeconds;
            _maximumSeconds = maximumSeconds;
            // Math.Clamp throws ArgumentException when minimum exceeds maximum; for example, an
            // initial value of 0.5 with a range of 1–60 shows 1.
            SelectedTimeWindowSeconds = Math.Clamp(
                initialSeconds,
                minimumSeconds,
                maximumSeconds);
            // The format "0.###" keeps up to three decimals and drops trailing zeros: 2.5 shows as
            // "2.5", 10 as "10" and 0.12345 as "0.123".
            TimeWindowTextBox.Text = SelectedTimeWindowSeconds.ToString(
                "0.###",
                CultureInfo.CurrentCulture);
            RangeHintTextBlock.Text = string.Format(
                T("Ui.Oscilloscope.TimeAxis.RangeHintFormat|可设置范围：{0}–{1} s，默认 10 s"),
                minimumSeconds.ToString("0.###", CultureInfo.CurrentCulture),
                maximumSeconds.ToString("0.###", CultureInfo.CurrentCulture));
            Loaded += (_, _) =>
            {
                TimeWindowTextBox.Focus();
                TimeWindowTextBox.SelectAll();
            };
        }

        public double SelectedTimeWindowSeconds { get; private set; }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParseSeconds(TimeWindowTextBox.Text, out double seconds))
            {
                Inverter.UI.View.Dialogs.AppMessageBox.ShowInfo(
                    T("请输入有效的时间范围。"),
                    T("时间轴"),
                    this);
                TimeWindowTextBox.Focus();
                TimeWindowTextBox.SelectAll();
                return;
            }

            // Both bounds are inclusive. The entry is checked here because the stored value is the
            // parsed entry, not the clamped initial value.
            if (seconds < _minimumSeconds || seconds > _maximumSeconds)
            {
                Inverter.UI.View.Dialogs.AppMessageBox.ShowInfo(
                    string.Format(
                        T("Ui.Oscilloscope.TimeAxis.OutOfRange|时间范围必须在 {0}–{1} s 之间。"),
                        _minimumSeconds.ToString("0.###", CultureInfo.CurrentCulture),
                        _maximumSeconds.ToString("0.###", CultureInfo.CurrentCulture)),
                    T("时间轴"),
                    this);
                TimeWindowTextBox.Focus();
                TimeWindowTextBox.SelectAll();
                return;
            }

            SelectedTimeWindowSeconds = seconds;
            DialogResult = true;
        }

        /// <summary>
        /// The current culture is tried first, then the invariant culture. Float does not allow
        /// group separators, so on a comma-decimal culture "2.5" fails the first parse and the
        /// invariant parse reads it as 2.5.
        /// </summary>
        private static bool TryParseSeconds(string text, out double seconds)
            => double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out seconds) ||
               double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out seconds);

        private void CancelButton_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;

        /// <summary>
        /// Short helper that passes a key or literal through the UI language service.
        /// </summary>
        private static string T(string keyOrText)
            => Inverter.UI.Localization.UiLanguageService.Instance.Translate(keyOrText);
    }
}
