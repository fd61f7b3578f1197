/*
 * Mirrors the view model's busy state onto the wait cursor and lets a click anywhere on a
 * pending-device row toggle that row. When the DataContext changes, the dialog moves its
 * PropertyChanged handler from the old view model to the new one and applies the new IsBusy at
 * once. After that, only IsBusy changes update the cursor. On close it unhooks the handler and
 * clears the application-wide cursor override, so the wait cursor never outlives the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Inverter.UI.Base;
using Inverter.UI.Models.AddDevice;

namespace Inverter.UI.View.AddDevice;

/// <summary>
/// 新增设备对话框视图。
/// </summary>
public partial class AddDeviceDialog : Window
{
    public AddDeviceDialog()
    {
        InitializeComponent();
        DataContextChanged += AddDeviceDialog_DataContextChanged;
        Closed += AddDeviceDialog_Closed;
    }

    /// <summary>
    /// Null when the DataContext is missing or is not a BaseViewModel, so the Closed handler skips
    /// unsubscribing.
    /// </summary>
    private BaseViewModel? BusyAwareViewModel => DataContext as BaseViewModel;

    private void AddDeviceDialog_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the replaced view model stops its later IsBusy changes from driving this
        // window's cursor.
        if (e.OldValue is BaseViewModel oldViewModel)
        {
            oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        if (e.NewValue is BaseViewModel newViewModel)
        {
            newViewModel.PropertyChanged += ViewModel_PropertyChanged;
            // The cursor is synced at once because no PropertyChanged event fires for a value that
            // was already set.
            ApplyBusyCursor(newViewModel.IsBusy);
            return;
        }

        // A null or non-BaseViewModel context cannot report busy state, so any wait cursor left
        // from a previous view model is cleared.
        ApplyBusyCursor(false);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BaseViewModel.IsBusy) || sender is not BaseViewModel viewModel)
        {
            return;
        }

        // Cursor and Mouse.OverrideCursor belong to the UI thread, so the update goes through
        // Dispatcher.Invoke, which blocks the raising thread until it is applied.
        Dispatcher.Invoke(() => ApplyBusyCursor(viewModel.IsBusy));
    }

    private void ApplyBusyCursor(bool isBusy)
    {
        Cursor = isBusy ? Cursors.Wait : null;
        // Mouse.OverrideCursor applies to the whole application, not just this window, which is
        // why it is reset both here and on Closed.
        Mouse.OverrideCursor = isBusy ? Cursors.Wait : null;
    }

    private void AddDeviceDialog_Closed(object? sender, EventArgs e)
    {
        if (BusyAwareViewModel != null)
        {
            BusyAwareViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        // This is cleared even when no view model is attached, so a dialog closed mid-operation
        // does not leave every window showing the wait cursor.
        Mouse.OverrideCursor = null;
    }

    private void PendingDeviceRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridRow row || row.DataContext is not AddDevicePendingItem item)
        {
            return;
        }

        // CheckBox derives from ButtonBase, so a click on the row's own check box or a button is
        // left to that control; toggling here too would flip the value twice.
        if (IsClickFromInteractiveElement(e.OriginalSource as DependencyObject))
        {
            return;
        }

        item.IsChecked = !item.IsChecked;
    }

    private static bool IsClickFromInteractiveElement(DependencyObject? source)
    {
        while (source != null)
        {
            // The search walks up the visual tree from the clicked element to the root, and any
            // ButtonBase ancestor counts as interactive.
            if (source is System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }
}
