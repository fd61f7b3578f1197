/*
 * Shows a hover popup with the full text of a TextBlock whose content does not fit its width.
 * Entering a trimmed block copies its text into the popup and starts a 450 ms open timer. Leaving
 * the block starts a 120 ms close timer, which is cancelled if the pointer reaches the popup
 * border, so the user can move into the popup without it closing. The two timers and the popup
 * text are shared by every text block that is wired to these handlers.
 */
using Inverter.UI.Base;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows;
using System.Globalization;
using System;
using System.Windows.Controls;

namespace Inverter.UI.View.FaultRecord
{
    public partial class FaultRecordView : BaseUserControl
    {
        private readonly DispatcherTimer _longTextOpenTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        private readonly DispatcherTimer _longTextCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };

        public FaultRecordView()
        {
            InitializeComponent();
            _longTextOpenTimer.Tick += (_, _) =>
            {
                // Each timer stops itself on its tick, so it fires once per Start.
                _longTextOpenTimer.Stop();
                TryOpenLongTextPopup();
            };
            _longTextCloseTimer.Tick += (_, _) =>
            {
                _longTextCloseTimer.Stop();
                LongTextDetailPopup.IsOpen = false;
            };
        }

        private void LongTextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is not TextBlock textBlock)
            {
                return;
            }

            // Cancelling both timers first means a close or open still pending from the previous
            // block cannot fire after the pointer moves to this one.
            _longTextCloseTimer.Stop();
            _longTextOpenTimer.Stop();

            string text = textBlock.Text;
            // Re-entering the block whose text is already shown leaves the popup open without
            // restarting anything.
            if (LongTextDetailPopup.IsOpen && LongTextDetailText.Text == text)
            {
                return;
            }

            if (LongTextDetailPopup.IsOpen)
            {
                LongTextDetailPopup.IsOpen = false;
            }

            // Blank text or text that fits shows no popup; any popup that was open has already
            // been closed above.
            if (string.IsNullOrWhiteSpace(text) || !IsTextTrimmed(textBlock))
            {
                return;
            }

            LongTextDetailText.Text = text;
            _longTextOpenTimer.Start();
        }

        private void LongTextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            // If the pointer leaves before 450 ms pass, the popup never opens.
            _longTextOpenTimer.Stop();
            if (LongTextDetailPopup.IsOpen)
            {
                _longTextCloseTimer.Start();
            }
        }

        private void LongTextDetailBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            _longTextCloseTimer.Stop();
        }

        private void LongTextDetailBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the popup starts the close timer; entering a text block or the border again
            // within 120 ms stops it.
            _longTextCloseTimer.Start();
        }

        private void TryOpenLongTextPopup()
        {
            if (string.IsNullOrWhiteSpace(LongTextDetailText.Text))
            {
                return;
            }

            LongTextDetailPopup.IsOpen = true;
        }

        /// <summary>
        /// Measures the text as one unwrapped line using the block's font and DPI, then compares
        /// that with the width inside the padding minus one pixel of slack. For example,
        /// ActualWidth 100 with padding 4 on each side leaves 91, so a text measured at 95 counts
        /// as trimmed. A block not yet laid out (ActualWidth 0) counts as not trimmed.
        /// </summary>
        private static bool IsTextTrimmed(TextBlock textBlock)
        {
            if (string.IsNullOrWhiteSpace(textBlock.Text) || textBlock.ActualWidth <= 0)
            {
                return false;
            }

            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;
            var formattedText = new FormattedText(
                textBlock.Text,
                CultureInfo.CurrentUICulture,
                textBlock.FlowDirection,
                new Typeface(
                    textBlock.FontFamily,
                    textBlock.FontStyle,
                    textBlock.FontWeight,
                    textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                pixelsPerDip);

            double availableWidth = Math.Max(
                0,
                textBlock.ActualWidth - textBlock.Padding.Left - textBlock.Padding.Right - 1);
            return formattedText.WidthIncludingTrailingWhitespace > availableWidth;
        }
    }
}
