/*
 * Drives two parts of a top bar: a scrolling current-alarm text and three press-and-hold jog
 * buttons. Size and text changes invalidate the viewport and queue a dispatcher update, which
 * resizes the viewport to the text within its min and max width and, when the text still does not
 * fit, starts a back-and-forth scroll. Each jog button captures the mouse on press and runs a
 * start command, then releases capture and runs a stop command on release. A lost capture while
 * the left button is up also sends the stop command.
 */
using Inverter.UI.Base;
using Inverter.UI.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Inverter.UI.View;

public partial class TopMenu : BaseUserControl
{
    public TopMenu()
    {
        InitializeComponent();
    }

    private void CurrentAlarmTextViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ScheduleCurrentAlarmMarqueeUpdate();
    }

    /// <summary>
    /// Raised when the binding pushes new alarm text, so the width and scrolling are recomputed for
    /// it.
    /// </summary>
    private void CurrentAlarmText_TargetUpdated(object sender, DataTransferEventArgs e)
    {
        ScheduleCurrentAlarmMarqueeUpdate();
    }

    /// <summary>
    /// Invalidates layout, then runs the update later on the dispatcher at Render priority rather
    /// than inside the triggering event.
    /// </summary>
    private void ScheduleCurrentAlarmMarqueeUpdate()
    {
        CurrentAlarmTextViewport.InvalidateMeasure();
        CurrentAlarmTextViewport.InvalidateArrange();
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(UpdateCurrentAlarmMarquee));
    }

    private void UpdateCurrentAlarmMarquee()
    {
        // Passing null removes the running animation so X can be reset to 0 before measuring.
        CurrentAlarmTextTranslateTransform.BeginAnimation(
            System.Windows.Media.TranslateTransform.XProperty,
            null);
        CurrentAlarmTextTranslateTransform.X = 0;

        // An infinite size lets the text report its full unwrapped width.
        CurrentAlarmText.Measure(new Size(
            double.PositiveInfinity,
            double.PositiveInfinity));

        var borderChromeWidth = CurrentAlarmTextViewport.Padding.Left +
                                CurrentAlarmTextViewport.Padding.Right +
                                CurrentAlarmTextViewport.BorderThickness.Left +
                                CurrentAlarmTextViewport.BorderThickness.Right;
        // Example: text 300 wide, padding 4+4 and border 1+1 give chrome 10; with MinWidth 100 and
        // MaxWidth 200 the width is clamped to 200.
        CurrentAlarmTextViewport.Width = Math.Clamp(
            CurrentAlarmText.DesiredSize.Width + borderChromeWidth,
            CurrentAlarmTextViewport.MinWidth,
            CurrentAlarmTextViewport.MaxWidth);

        // Continuing the example, the text gets 200 - 10 = 190.
        var availableWidth = CurrentAlarmTextViewport.Width -
                             CurrentAlarmTextViewport.Padding.Left -
                             CurrentAlarmTextViewport.Padding.Right -
                             CurrentAlarmTextViewport.BorderThickness.Left -
                             CurrentAlarmTextViewport.BorderThickness.Right;
        var textWidth = CurrentAlarmText.DesiredSize.Width;
        // No scrolling when there is no room or the text fits within a 1-unit tolerance.
        if (availableWidth <= 0 || textWidth <= availableWidth + 1)
        {
            return;
        }

        // Continuing the example, 300 - 190 + 12 = 122 units of travel, and 122 / 35 is about 3.5
        // s, so the 4 s floor applies; the speed is about 35 units per second.
        var scrollDistance = textWidth - availableWidth + 12;
        var durationSeconds = Math.Max(4, scrollDistance / 35);
        // After an initial 1 s delay it slides left by scrollDistance, reverses back to 0, and
        // repeats forever.
        var animation = new DoubleAnimation
        {
            From = 0,
            To = -scrollDistance,
            BeginTime = TimeSpan.FromSeconds(1),
            Duration = TimeSpan.FromSeconds(durationSeconds),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };

        // SnapshotAndReplace replaces any animation still running on X.
        CurrentAlarmTextTranslateTransform.BeginAnimation(
            System.Windows.Media.TranslateTransform.XProperty,
            animation,
            HandoffBehavior.SnapshotAndReplace);
    }

    private void JogStopButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button button)
        {
            // Capturing routes the release to this button even if the cursor has left it.
            button.CaptureMouse();
        }

        if (DataContext is TopMenuViewModel viewModel)
        {
            // The command is started without awaiting, so the handler returns at once.
            viewModel.TopJogStopPressCommand.ExecuteAsync(null);
        }
    }

    private void JogStopButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is released before the stop command runs.
        ReleaseJogButtonMouseCapture(sender);
        if (DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopJogStopReleaseCommand.ExecuteAsync(null);
        }
    }

    private void JogStopButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Also raised when ReleaseMouseCapture runs; the stop command is sent only when the left
        // button is no longer held.
        if (Mouse.LeftButton != MouseButtonState.Pressed &&
            DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopJogStopReleaseCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Same press pattern as the stop button, with the forward start command.
    /// </summary>
    private void ForwardJogButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button button)
        {
            button.CaptureMouse();
        }

        if (DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopForwardJogStartCommand.ExecuteAsync(null);
        }
    }

    private void ForwardJogButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseJogButtonMouseCapture(sender);
        if (DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopForwardJogStopCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Sends forward stop when capture is lost while the button is up.
    /// </summary>
    private void ForwardJogButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed &&
            DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopForwardJogStopCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Same press pattern, with the reverse start command.
    /// </summary>
    private void ReverseJogButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button button)
        {
            button.CaptureMouse();
        }

        if (DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopReverseJogStartCommand.ExecuteAsync(null);
        }
    }

    private void ReverseJogButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseJogButtonMouseCapture(sender);
        if (DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopReverseJogStopCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Sends reverse stop when capture is lost while the button is up.
    /// </summary>
    private void ReverseJogButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed &&
            DataContext is TopMenuViewModel viewModel)
        {
            viewModel.TopReverseJogStopCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Releases only when this button holds the capture.
    /// </summary>
    private static void ReleaseJogButtonMouseCapture(object sender)
    {
        if (sender is Button button && button.IsMouseCaptured)
        {
            button.ReleaseMouseCapture();
        }
    }
}
