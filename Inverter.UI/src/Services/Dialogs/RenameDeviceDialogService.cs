using Inverter.UI.View.RenameDevice;
using Inverter.UI.ViewModel.RenameDevice;

namespace Inverter.UI.Services.Dialogs;

internal static class RenameDeviceDialogService
{
    /// <summary>
    /// Returns the new name the user confirmed, or null on cancel. The view model has already
    /// checked the name against its rules and the existing names before it accepts.
    /// </summary>
    public static string? ShowDialog(string currentDisplayName, IReadOnlyCollection<string> existingNames)
    {
        RenameDeviceDialogViewModel viewModel = new(currentDisplayName, existingNames);
        RenameDeviceDialog dialog = new()
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current?.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };

        void OnCloseRequested(object? sender, bool accepted)
        {
            dialog.DialogResult = accepted;
            dialog.Close();
        }

        // Unsubscribed in the finally block so the view model does not keep a closed dialog alive.
        viewModel.CloseRequested += OnCloseRequested;
        try
        {
            return dialog.ShowDialog() == true
                ? viewModel.NewDisplayName
                : null;
        }
        finally
        {
            viewModel.CloseRequested -= OnCloseRequested;
        }
    }
}
