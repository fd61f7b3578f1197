/*
 * Modal window that lets the user pick an RGB color, starting from a caller-supplied color and
 * handing it back through SelectedColor once DialogResult is set. Swatch buttons carry their color
 * in Tag, and clicking one makes that color the selection. The RGB and hex text boxes are two
 * editable views of the same selection. UpdateEditor pushes the selection into the preview and
 * into every text box, and the _isUpdating flag keeps those writes from re-entering the
 * TextChanged handlers. Custom swatches start white and are overwritten in place by the add
 * button.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Inverter.UI.View.OscillogramConfig;

public partial class OscilloscopeColorPickerDialog : Window
{
    /// <summary>
    /// True only while UpdateEditor is writing the text boxes. While it is set, their TextChanged
    /// handlers ignore the programmatic edits instead of re-parsing them and recursing.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// The swatch panels are filled before the color is applied. SelectedColor is set directly, so
    /// a user who confirms without changing anything returns currentColor.
    /// </summary>
    public OscilloscopeColorPickerDialog(Color currentColor)
    {
        InitializeComponent();
        BuildBasicColors();
        BuildCustomColors();
        SelectedColor = currentColor;
        UpdateEditor(currentColor);
    }

    public Color SelectedColor { get; private set; }

    private void BuildBasicColors()
    {
        // 基础色保持稳定调色板，不随示波器曲线颜色修改而改变。
        Color[] colors =
        {
            Colors.White, Colors.Black, Colors.LightGray, Color.FromRgb(0x46, 0x52, 0x66), Colors.SteelBlue,
            Colors.OrangeRed, Colors.Orange, Colors.YellowGreen, Colors.Turquoise, Colors.IndianRed,
            Color.FromRgb(0xEE, 0xEE, 0xEE), Color.FromRgb(0xB8, 0xB8, 0xB8), Color.FromRgb(0xD2, 0xD8, 0xE2), Color.FromRgb(0xE0, 0xE8, 0xF4), Color.FromRgb(0xFF, 0xF6, 0xDE),
            Color.FromRgb(0xFF, 0xEC, 0xC7), Color.FromRgb(0xDF, 0xEF, 0xD2), Color.FromRgb(0xD5, 0xF0, 0xED), Color.FromRgb(0xF7, 0xD6, 0xDA), Color.FromRgb(0xF5, 0xB4, 0xBE),
            Color.FromRgb(0xC8, 0xC8, 0xC8), Color.FromRgb(0x8C, 0x8C, 0x8C), Color.FromRgb(0xA0, 0xAA, 0xB9), Color.FromRgb(0xFF, 0xDC, 0xB4), Color.FromRgb(0xFF, 0xCD, 0x82),
            Color.FromRgb(0xC8, 0xE1, 0xB4), Color.FromRgb(0xBE, 0xE6, 0xE1), Color.FromRgb(0xF0, 0xAF, 0xB9), Color.FromRgb(0xD2, 0x50, 0x5A), Color.FromRgb(0xBE, 0x23, 0x2D),
            Color.FromRgb(0xA0, 0xA0, 0xA0), Color.FromRgb(0x5A, 0x5A, 0x5A), Color.FromRgb(0x28, 0x28, 0x28), Color.FromRgb(0x28, 0x50, 0x8C), Color.FromRgb(0xBE, 0x50, 0x00),
            Color.FromRgb(0x8C, 0x5A, 0x00), Color.FromRgb(0x46, 0x82, 0x2D), Color.FromRgb(0x14, 0x78, 0x64), Color.FromRgb(0x8C, 0x00, 0x14), Color.FromRgb(0xFF, 0x00, 0x00),
            Color.FromRgb(0x78, 0x78, 0x78), Color.FromRgb(0x37, 0x37, 0x37), Colors.Black, Color.FromRgb(0x14, 0x32, 0x64), Color.FromRgb(0x78, 0x3C, 0x00),
            Color.FromRgb(0x5A, 0x41, 0x00), Color.FromRgb(0x2D, 0x5A, 0x23), Color.FromRgb(0x14, 0x55, 0x46), Color.FromRgb(0x64, 0x00, 0x0F), Color.FromRgb(0xFF, 0xD2, 0x2F)
        };
        // Each entry becomes its own button, so a color that appears twice in the list gets two
        // swatches.
        foreach (Color color in colors)
        {
            BasicColorPanel.Children.Add(CreateColorButton(color));
        }
    }

    private void BuildCustomColors()
    {
        // Twenty white placeholders are created here. White also serves as the "free slot" marker
        // that AddCustomColorButton_Click searches for.
        for (int index = 0; index < 20; index++)
        {
            CustomColorPanel.Children.Add(CreateColorButton(Colors.White));
        }
    }

    private Button CreateColorButton(Color color)
    {
        // The color is stored in Tag as well as in the brush, because click handling and the
        // custom-slot lookup read Tag, not Background.
        Button button = new()
        {
            Width = 22.0d,
            Height = 22.0d,
            Margin = new Thickness(3.0d),
            Background = new SolidColorBrush(color),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)),
            BorderThickness = new Thickness(1.0d),
            Tag = color
        };

        button.Click += ColorButton_Click;
        return button;
    }

    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Senders that are not buttons, or whose Tag is not a Color, are ignored.
        if (sender is not Button { Tag: Color color })
        {
            return;
        }

        SelectedColor = color;
        UpdateEditor(color);
    }

    private void AddCustomColorButton_Click(object sender, RoutedEventArgs e)
    {
        // Takes the first slot whose Tag is still white. If none is left, it falls back to the
        // first button, so that position is reused. The result is null only when the panel holds
        // no buttons.
        Button? targetButton = CustomColorPanel.Children
            .OfType<Button>()
            .FirstOrDefault(button => button.Tag is Color color && color == Colors.White)
            ?? CustomColorPanel.Children.OfType<Button>().FirstOrDefault();
        if (targetButton is null)
        {
            return;
        }

        // Both Tag and Background are replaced, so a later click on this slot selects the new
        // color.
        targetButton.Tag = SelectedColor;
        targetButton.Background = new SolidColorBrush(SelectedColor);
    }

    private void UpdateEditor(Color color)
    {
        _isUpdating = true;
        PreviewBorder.Background = new SolidColorBrush(color);
        // Invariant culture keeps the decimal text in plain digits that TryReadByte can parse
        // back.
        RedTextBox.Text = color.R.ToString(CultureInfo.InvariantCulture);
        GreenTextBox.Text = color.G.ToString(CultureInfo.InvariantCulture);
        BlueTextBox.Text = color.B.ToString(CultureInfo.InvariantCulture);
        // "X2" writes two uppercase hex digits per channel; for example, R=255, G=128, B=0 becomes
        // "FF8000".
        HexTextBox.Text = color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        _isUpdating = false;
    }

    private void RgbTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdating)
        {
            return;
        }

        // All three boxes must hold a whole decimal number from 0 to 255. While any box is empty
        // or out of range (for example "256"), the selection stays as it was. On success the
        // editor is rewritten, which also refreshes the hex box.
        if (TryReadByte(RedTextBox.Text, out byte red)
            && TryReadByte(GreenTextBox.Text, out byte green)
            && TryReadByte(BlueTextBox.Text, out byte blue))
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

        // 十六进制输入按 RRGGBB 解析；编辑过程中只在格式完整时应用预览。
        string value = HexTextBox.Text.Trim().TrimStart('#');
        // A leading "#" and surrounding spaces are removed first, so "#ff8000" and " FF8000 " both
        // reach six characters.
        if (value.Length != 6)
        {
            return;
        }

        // Each two-character pair is parsed on its own as hex, so "FF8000" gives 255, 128 and 0.
        // Lowercase digits are accepted as well.
        if (byte.TryParse(value.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte red)
            && byte.TryParse(value.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte green)
            && byte.TryParse(value.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte blue))
        {
            SelectedColor = Color.FromRgb(red, green, blue);
            UpdateEditor(SelectedColor);
        }
    }

    /// <summary>
    /// Reports whether text is a whole decimal number from 0 to 255. Callers read value only when
    /// this returns true.
    /// </summary>
    private static bool TryReadByte(string text, out byte value)
    {
        if (byte.TryParse(text, out value))
        {
            return true;
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog, and SelectedColor already holds the latest choice.
    /// </summary>
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
