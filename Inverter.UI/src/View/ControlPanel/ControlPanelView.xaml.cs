/*
 * Turns WPF input events on the VFD control panel into view model calls. The communication
 * parameter text box uses a begin/commit cycle: focus starts an edit, and Enter or losing focus
 * commits it. The combo box marks a picker edit while its drop-down is open and commits on each
 * selection change. Each jog button captures the mouse on press and sends its stop or release
 * command on mouse-up. It also sends that command when capture is lost while the left button is no
 * longer held. The jog commands are started without awaiting, so the handlers return at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Inverter.UI.Base;
using Inverter.UI.ViewModel.ControlPanel;


namespace Inverter.UI.View.ControlPanel;

/// <summary>
/// VFD控制面板视图，桥接WPF输入事件与控制面板视图模型。
/// </summary>
public partial class ControlPanelView : BaseUserControl
{
    /// <summary>
    /// 初始化控制面板视图。
    /// </summary>
    public ControlPanelView()
    {
        InitializeComponent();
    }

    private void CommunicationParameterValueTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.BeginCommunicationParameterEdit();
        }
    }

    private async void CommunicationParameterValueTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ControlPanelViewModel viewModel)
        {
            return;
        }

        // Marking Enter handled keeps it from reaching further bubbling KeyDown handlers.
        e.Handled = true;
        if (await viewModel.CommitCommunicationParameterEditAsync())
        {
            // Focus is cleared only after a successful commit, so a rejected value stays in the
            // focused box. Clearing focus raises LostKeyboardFocus, which calls the commit again.
            Keyboard.ClearFocus();
        }
    }

    private async void CommunicationParameterValueTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            // Leaving the box by Tab or mouse also commits, so an edit is never left open just
            // because Enter was not pressed.
            await viewModel.CommitCommunicationParameterEditAsync();
        }
    }

    private void CommunicationParameterValueComboBox_DropDownOpened(object? sender, EventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.BeginCommunicationParameterPickerEdit();
        }
    }

    private void CommunicationParameterValueComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.EndCommunicationParameterPickerEdit();
        }
    }

    private async void CommunicationParameterValueComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            // Each selection change commits, including any made while the drop-down is open
            // between the begin and end picker calls.
            await viewModel.CommitCommunicationParameterSelectionAsync();
        }
    }

    private void JogStopButton_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is Button button)
        {
            // Capturing the mouse makes the release reach this button even if the pointer has
            // moved off it, so the press always gets a matching release.
            button.CaptureMouse();
        }

        if (DataContext is ControlPanelViewModel viewModel)
        {
            // The returned task is discarded, so the handler does not wait for the press to finish
            // before mouse-up can send the release.
            viewModel.JogStopPressCommand.ExecuteAsync(null);
        }
    }

    private void JogStopButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is released before the release command is sent, so the button stops receiving
        // input as soon as the press ends.
        ReleaseJogButtonMouseCapture(sender);
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.JogStopReleaseCommand.ExecuteAsync(null);
        }
    }

    private void JogStopButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can also be lost without a mouse-up reaching the button. The release is sent
        // only if the left button is no longer pressed, so losing capture during a held press does
        // not end the jog.
        if (Mouse.LeftButton != MouseButtonState.Pressed && DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.JogStopReleaseCommand.ExecuteAsync(null);
        }
    }

    private void ForwardJogButton_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is Button button)
        {
            button.CaptureMouse();
        }

        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.ForwardJogStartCommand.ExecuteAsync(null);
        }
    }

    private void ForwardJogButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseJogButtonMouseCapture(sender);
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.ForwardJogStopCommand.ExecuteAsync(null);
        }
    }

    private void ForwardJogButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed && DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.ForwardJogStopCommand.ExecuteAsync(null);
        }
    }

    private void ReverseJogButton_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is Button button)
        {
            button.CaptureMouse();
        }

        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.ReverseJogStartCommand.ExecuteAsync(null);
        }
    }

    private void ReverseJogButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseJogButtonMouseCapture(sender);
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.ReverseJogStopCommand.ExecuteAsync(null);
        }
    }

    private void ReverseJogButton_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (Mouse.LeftButton != MouseButtonState.Pressed && DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.ReverseJogStopCommand.ExecuteAsync(null);
        }
    }

    private void ReadWriteAddressTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            // The typed address text is normalized only when the box loses focus, not on each
            // keystroke.
            viewModel.NormalizeReadWriteAddressTextCommand.Execute(null);
        }
    }

    private void ReadWriteLengthTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (DataContext is ControlPanelViewModel viewModel)
        {
            viewModel.NormalizeReadWriteLengthTextCommand.Execute(null);
        }
    }

    private static void ReleaseJogButtonMouseCapture(object sender)
    {
        // Checking IsMouseCaptured lets this run safely when capture was already lost.
        if (sender is Button button && button.IsMouseCaptured)
        {
            button.ReleaseMouseCapture();
        }
    }
}
