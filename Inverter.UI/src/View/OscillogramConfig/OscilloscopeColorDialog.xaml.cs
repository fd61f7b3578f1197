/*
 * A modal colour picker for channel colours. It fills a grid of 50 fixed basic swatches and 20
 * white custom slots. Clicking a swatch, typing valid decimal RGB values or typing a six-digit hex
 * code sets SelectedColor, and UpdateEditor then rewrites the preview and all text boxes from that
 * colour. A shared _isUpdating flag stops those rewrites from firing the text handlers again. OK
 * and Cancel only set DialogResult, and the caller reads SelectedColor afterwards.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Inverter.UI.View.OscillogramConfig
{
    /// <summary>
    /// Professional custom-colour dialog used by the oscilloscope channel list.
    /// </summary>
    public partial class OscilloscopeColorDialog : Window
    {
        /// <summary>
        /// Is true while UpdateEditor writes the text boxes, so the TextChanged handlers ignore
        /// those writes instead of parsing half-updated values and recursing.
        /// </summary>
        private bool _isUpdating;

        public OscilloscopeColorDialog(Color currentColor)
        {
            InitializeComponent();
            BuildBasicColors();
            BuildCustomColors();
            // The starting colour is both the result and the editor content until the user picks
            // something else.
            SelectedColor = currentColor;
            UpdateEditor(currentColor);
        }

        /// <summary>
        /// Keeps the last pick even when the dialog is cancelled, so it is meaningful only after a
        /// true DialogResult.
        /// </summary>
        public Color SelectedColor { get; private set; }

        private void BuildBasicColors()
        {
            // The swatches are added to BasicColorPanel in this order, and the panel's layout
            // decides how they wrap into rows.
            Color[] colors =
            [
                Colors.White,
                Colors.Black,
                Colors.LightGray,
                Color.FromRgb(70, 82, 102),
                Colors.SteelBlue,
                Colors.OrangeRed,
                Colors.Orange,
                Colors.YellowGreen,
                Colors.Turquoise,
                Colors.IndianRed,
                Color.FromRgb(238, 238, 238),
                Color.FromRgb(184, 184, 184),
                Color.FromRgb(210, 216, 226),
                Color.FromRgb(224, 232, 244),
                Color.FromRgb(255, 246, 222),
                Color.FromRgb(255, 236, 199),
                Color.FromRgb(223, 239, 210),
                Color.FromRgb(213, 240, 237),
                Color.FromRgb(247, 214, 218),
                Color.FromRgb(245, 180, 190),
                Color.FromRgb(200, 200, 200),
                Color.FromRgb(140, 140, 140),
                Color.FromRgb(160, 170, 185),
                Color.FromRgb(255, 220, 180),
                Color.FromRgb(255, 205, 130),
                Color.FromRgb(200, 225, 180),
                Color.FromRgb(190, 230, 225),
                Color.FromRgb(240, 175, 185),
                Color.FromRgb(210, 80, 90),
                Color.FromRgb(190, 35, 45),
                Color.FromRgb(160, 160, 160),
                Color.FromRgb(90, 90, 90),
                Color.FromRgb(40, 40, 40),
                Color.FromRgb(40, 80, 140),
                Color.FromRgb(190, 80, 0),
                Color.FromRgb(140, 90, 0),
                Color.FromRgb(70, 130, 45),
                Color.FromRgb(20, 120, 100),
                Color.FromRgb(140, 0, 20),
                Color.FromRgb(255, 0, 0),
                Color.FromRgb(120, 120, 120),
                Color.FromRgb(55, 55, 55),
                Color.FromRgb(0, 0, 0),
                Color.FromRgb(20, 50, 100),
                Color.FromRgb(120, 60, 0),
                Color.FromRgb(90, 65, 0),
                Color.FromRgb(45, 90, 35),
                Color.FromRgb(20, 85, 70),
                Color.FromRgb(100, 0, 15),
                Color.FromRgb(255, 210, 47)
            ];

            foreach (Color color in colors)
            {
                BasicColorPanel.Children.Add(CreateColorButton(color));
            }
        }

        private void BuildCustomColors()
        {
            // The 20 slots all start white, and clicking one selects white like any other swatch.
            for (var index = 0; index < 20; index++)
            {
                CustomColorPanel.Children.Add(CreateColorButton(Colors.White));
            }
        }

        private Button CreateColorButton(Color color)
        {
            // Tag carries the colour for the click handler; the brush is only for display.
            var button = new Button
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(3),
                Background = new SolidColorBrush(color),
                BorderBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                Tag = color
            };

            button.Click += ColorButton_Click;
            return button;
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            // Senders without a Color tag are ignored.
            if (sender is Button { Tag: Color color })
            {
                SelectedColor = color;
                UpdateEditor(color);
            }
        }

        private void UpdateEditor(Color color)
        {
            // Each Text assignment below raises TextChanged, so the flag must be set first and
            // cleared only after the last box.
            _isUpdating = true;
            PreviewBorder.Background = new SolidColorBrush(color);
            RedTextBox.Text = color.R.ToString(CultureInfo.InvariantCulture);
            GreenTextBox.Text = color.G.ToString(CultureInfo.InvariantCulture);
            BlueTextBox.Text = color.B.ToString(CultureInfo.InvariantCulture);
            // Each channel is two uppercase hex digits with no '#': (255, 0, 16) gives "FF0010".
            HexTextBox.Text = color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            _isUpdating = false;
        }

        private void RgbTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            // All three boxes must hold a value from 0 to 255. While one is empty or too large
            // (for example "256"), nothing changes. A successful parse rewrites the boxes in
            // normal form, so "007" becomes "7".
            if (TryReadByte(RedTextBox.Text, out var red)
                && TryReadByte(GreenTextBox.Text, out var green)
                && TryReadByte(BlueTextBox.Text, out var blue))
            {
                SelectedColor = Color.FromRgb(red, green, blue);
                UpdateEditor(SelectedColor);
            }
        }

        private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            // Surrounding spaces and a leading '#' are allowed. Only exactly six characters are
            // parsed, so a three-digit form such as "F00" is ignored.
            var text = HexTextBox.Text.Trim().TrimStart('#');
            if (text.Length != 6)
            {
                return;
            }

            // Upper- and lower-case hex digits are both accepted.
            if (byte.TryParse(text[..2], NumberStyles.HexNumber, null, out var red)
                && byte.TryParse(text.Substring(2, 2), NumberStyles.HexNumber, null, out var green)
                && byte.TryParse(text.Substring(4, 2), NumberStyles.HexNumber, null, out var blue))
            {
                SelectedColor = Color.FromRgb(red, green, blue);
                UpdateEditor(SelectedColor);
            }
        }

        private static bool TryReadByte(string text, out byte value)
        {
            if (byte.TryParse(text, out value))
            {
                return true;
            }

            // The failure path sets the out value to 0 explicitly.
            value = 0;
            return false;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog, and that call returns
            // this value.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
