/*
 * Runs an asynchronous parameter read behind a modal progress dialog and rethrows any failure
 * after the dialog has closed. ShowAsync picks the window type by style and starts the work from
 * the dialog's Loaded event after one render pass. Progress reports are routed into the view
 * model, and the dialog closes once the work ends and any minimum display time has passed.
 * ShowFactoryResetRefreshAsync builds on this: it waits two seconds, then refreshes the session
 * under a 90-second timeout.
 */
using Inverter.Core.Sessions;
using Inverter.UI.View.Dialogs;
using Inverter.UI.ViewModel.Dialogs;
using System.Linq;

namespace Inverter.UI.Services.Dialogs;

internal static class ParameterReadProgressDialogService
{
    /// <summary>
    /// The restart delay is the pause before refreshing after a factory reset; the refresh timeout
    /// below bounds the refresh itself.
    /// </summary>
    private static readonly TimeSpan FactoryResetRestartDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FactoryResetRefreshTimeout = TimeSpan.FromSeconds(90);

    public static async Task ShowFactoryResetRefreshAsync(IDeviceSession session, string title)
    {
        ArgumentNullException.ThrowIfNull(session);
        await Task.Delay(FactoryResetRestartDelay);
        using CancellationTokenSource timeoutCancellation = new(FactoryResetRefreshTimeout);
        try
        {
            // The token source cancels itself after FactoryResetRefreshTimeout, so a refresh that
            // stalls ends as an OperationCanceledException.
            await ShowAsync(
                title,
                progress => session.RefreshAsync(progress, timeoutCancellation.Token),
                ParameterReadProgressDialogStyle.DownloadProgress);
        }
        catch (OperationCanceledException) when (timeoutCancellation.IsCancellationRequested)
        {
            // The filter turns only this timeout's cancellation into TimeoutException; a
            // cancellation from any other source propagates unchanged.
            throw new TimeoutException("恢复出厂后重新读取参数超时，请等待驱动器重新启动后再刷新当前组。");
        }
    }

    /// <summary>
    /// Although it returns a Task, the method blocks in ShowDialog and returns an already completed
    /// task, so the work is finished before the caller awaits.
    /// </summary>
    public static Task ShowAsync(
        string title,
        Func<IProgress<ParameterReadProgressInfo>, Task> action,
        ParameterReadProgressDialogStyle style = ParameterReadProgressDialogStyle.DownloadProgress,
        int minimumVisibleMilliseconds = 0)
    {
        ArgumentNullException.ThrowIfNull(action);
        ParameterReadProgressDialogViewModel viewModel = new(title, style);
        // The active visible window is preferred as owner so the dialog opens over another dialog
        // that has focus, with the main window as the fallback.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<System.Windows.Window>()
            .FirstOrDefault(window => window.IsActive && window.IsVisible)
            ?? System.Windows.Application.Current?.MainWindow;
        System.Windows.Window dialog = style == ParameterReadProgressDialogStyle.Initialization
            ? new ParameterReadProgressDialog()
            : new ParameterReadDownloadProgressDialog();
        dialog.DataContext = viewModel;
        dialog.Owner = owner;
        // A missing, hidden or minimized owner gives no useful position to centre on, so the
        // dialog is centred on the screen.
        dialog.WindowStartupLocation = owner?.IsVisible == true && owner.WindowState != System.Windows.WindowState.Minimized
            ? System.Windows.WindowStartupLocation.CenterOwner
            : System.Windows.WindowStartupLocation.CenterScreen;

        // Progress<T> captures the current synchronization context here, so reports raised by the
        // work reach UpdateProgress on the UI thread.
        Progress<ParameterReadProgressInfo> progress = new(viewModel.UpdateProgress);
        Exception? backgroundException = null;
        // Guards against Loaded firing more than once, which would start the work a second time.
        bool started = false;
        dialog.Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            DateTimeOffset visibleSince = DateTimeOffset.UtcNow;
            // Awaiting an empty callback at Render priority lets the window paint before the work
            // begins.
            await dialog.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
            try
            {
                await action(progress);
            }
            catch (Exception exception)
            {
                // The exception is stored instead of thrown, because an exception escaping this
                // async void handler would not reach the caller of ShowAsync.
                backgroundException = exception;
            }
            finally
            {
                // Example: with minimumVisibleMilliseconds 500 and work that took 120 ms,
                // remaining is 380 and the dialog stays up 380 ms longer; with the default of 0,
                // remaining is never positive.
                int remaining = minimumVisibleMilliseconds - (int)(DateTimeOffset.UtcNow - visibleSince).TotalMilliseconds;
                if (remaining > 0)
                    await Task.Delay(remaining);
                // Close is skipped when the window is no longer visible, for example after the
                // user has already closed it.
                if (dialog.IsVisible)
                    dialog.Close();
            }
        };
        dialog.ShowDialog();
        // This runs after ShowDialog returns, so the stored exception is rethrown on the caller's
        // thread; the throw statement resets its stack trace.
        if (backgroundException is not null)
        {
            throw backgroundException;
        }
        return Task.CompletedTask;
    }
}
