/*
 * Adds an on-hover tooltip to any TextBlock inside an ItemsControl whose text is visibly trimmed.
 * Enable registers class-wide MouseEnter and MouseLeave handlers for every TextBlock; on enter,
 * cheap checks skip blank text, styles with their own MouseEnter setter and existing tooltips
 * before the text is measured. A private attached flag marks generated tooltips so that leave
 * clears only those, leaving tooltips set elsewhere untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Inverter.UI.Behaviors;

public static class DataGridTextOverflowToolTipBehavior
{
    private static readonly DependencyProperty IsGeneratedToolTipProperty =
        DependencyProperty.RegisterAttached(
            "IsGeneratedToolTip",
            typeof(bool),
            typeof(DataGridTextOverflowToolTipBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// Class handlers cannot be removed, so this flag stops repeated Enable calls from adding
    /// duplicates.
    /// </summary>
    private static bool _isEnabled;

    public static void Enable()
    {
        if (_isEnabled)
        {
            return;
        }

        _isEnabled = true;
        // Passing true makes the handler run even after another handler marks the event handled.
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            UIElement.MouseEnterEvent,
            new MouseEventHandler(TextBlock_MouseEnter),
            true);
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            UIElement.MouseLeaveEvent,
            new MouseEventHandler(TextBlock_MouseLeave),
            true);
    }

    private static void TextBlock_MouseEnter(object? sender, MouseEventArgs e)
    {
        // The text measurement in IsTextTrimmed is the costliest check, so it runs last.
        if (sender is not TextBlock textBlock ||
            !IsInListContainer(textBlock) ||
            string.IsNullOrWhiteSpace(textBlock.Text) ||
            HasCustomMouseEnterHandler(textBlock.Style) ||
            textBlock.ToolTip is not null ||
            textBlock.ReadLocalValue(ToolTipService.ToolTipProperty) != DependencyProperty.UnsetValue ||
            !IsTextTrimmed(textBlock))
        {
            return;
        }

        TextBlock tooltipContent = new()
        {
            MaxWidth = 600,
            Text = textBlock.Text,
            TextWrapping = TextWrapping.Wrap
        };

        textBlock.SetValue(IsGeneratedToolTipProperty, true);
        // SetCurrentValue changes the effective value without replacing bindings or style values.
        textBlock.SetCurrentValue(ToolTipService.ToolTipProperty, tooltipContent);
        // Shows after 250 ms, 50 ms between tips, and stays up to 60 s.
        ToolTipService.SetInitialShowDelay(textBlock, 250);
        ToolTipService.SetBetweenShowDelay(textBlock, 50);
        ToolTipService.SetShowDuration(textBlock, 60000);
    }

    private static bool IsInListContainer(TextBlock textBlock)
    {
        // Any ItemsControl ancestor qualifies, such as DataGrid, ListBox or ListView.
        return FindAncestor<ItemsControl>(textBlock) is not null;
    }

    private static void TextBlock_MouseLeave(object? sender, MouseEventArgs e)
    {
        if (sender is not TextBlock textBlock || !(bool)textBlock.GetValue(IsGeneratedToolTipProperty))
        {
            return;
        }

        textBlock.ClearValue(ToolTipService.ToolTipProperty);
        textBlock.ClearValue(ToolTipService.InitialShowDelayProperty);
        textBlock.ClearValue(ToolTipService.BetweenShowDelayProperty);
        textBlock.ClearValue(ToolTipService.ShowDurationProperty);
        textBlock.ClearValue(IsGeneratedToolTipProperty);
    }

    private static bool IsTextTrimmed(TextBlock textBlock)
    {
        // Only trimming modes count; with None this reports false even when text overflows.
        if (textBlock.TextTrimming == TextTrimming.None)
        {
            return false;
        }

        double availableWidth = textBlock.ActualWidth -
                                textBlock.Padding.Left -
                                textBlock.Padding.Right;
        double availableHeight = textBlock.ActualHeight -
                                 textBlock.Padding.Top -
                                 textBlock.Padding.Bottom;
        // A block not yet laid out has zero ActualWidth, so it counts as untrimmed.
        if (availableWidth <= 0 || availableHeight <= 0)
        {
            return false;
        }

        // Uses the block's font, flow direction and DPI so the measured size matches what it
        // renders.
        FormattedText formattedText = new(
            textBlock.Text,
            System.Globalization.CultureInfo.CurrentUICulture,
            textBlock.FlowDirection,
            new Typeface(
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch),
            textBlock.FontSize,
            textBlock.Foreground,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);

        if (textBlock.TextWrapping == TextWrapping.NoWrap)
        {
            // The 0.5 tolerance absorbs sub-pixel rounding: 100.3 against 100 available is not
            // trimmed, 100.6 is.
            return formattedText.WidthIncludingTrailingWhitespace > availableWidth + 0.5;
        }

        // Wrapped text is wrapped at the available width, floored at 1, and its height compared
        // instead.
        formattedText.MaxTextWidth = Math.Max(1, availableWidth);
        return formattedText.Height > availableHeight + 0.5;
    }

    private static bool HasCustomMouseEnterHandler(Style? style)
    {
        // Walks the BasedOn chain, so a MouseEnter EventSetter in any ancestor style counts.
        Style? currentStyle = style;
        while (currentStyle is not null)
        {
            foreach (SetterBase setter in currentStyle.Setters)
            {
                if (setter is EventSetter eventSetter &&
                    eventSetter.Event == UIElement.MouseEnterEvent)
                {
                    return true;
                }
            }

            currentStyle = currentStyle.BasedOn;
        }

        return false;
    }

    private static T? FindAncestor<T>(DependencyObject source)
        where T : DependencyObject
    {
        // Starts with the source itself; returns null once the root is passed without a match.
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
