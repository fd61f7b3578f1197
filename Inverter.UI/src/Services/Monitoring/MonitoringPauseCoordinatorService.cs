namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// Pauses the status, online-state and alarm monitors around device work such as connecting,
/// writing, downloading or the oscilloscope. Each pause is a handle; the monitors count nested
/// pauses, so they resume when the last handle is disposed.
/// </summary>
public sealed class MonitoringPauseCoordinatorService
{
    private readonly PollingBackgroundService[] _monitors;

    public MonitoringPauseCoordinatorService(
        StatusMonitorBackgroundService statusMonitorService,
        OnlineStateBackgroundService onlineStateMonitorService,
        AlarmMonitorBackgroundService alarmMonitorService)
    {
        _monitors = [statusMonitorService, onlineStateMonitorService, alarmMonitorService];
    }

    /// <summary>
    /// Pauses the monitors and waits until none of them is polling. If the wait is cancelled the
    /// pause is released before the cancellation reaches the caller.
    /// </summary>
    public async Task<IDisposable> PauseAsync(CancellationToken cancellationToken = default)
    {
        var pause = PauseWithoutWaiting();
        try
        {
            await Task.WhenAll(_monitors.Select(monitor => monitor.WaitUntilIdleAsync(cancellationToken))).ConfigureAwait(false);
            return pause;
        }
        catch
        {
            pause.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Pauses the monitors; a poll already running may still finish.
    /// </summary>
    public IDisposable PauseWithoutWaiting()
    {
        foreach (var monitor in _monitors)
        {
            monitor.Pause();
        }

        return new MonitoringPause(this);
    }

    private void Resume()
    {
        foreach (var monitor in _monitors)
        {
            monitor.Resume();
        }
    }

    private sealed class MonitoringPause(MonitoringPauseCoordinatorService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose resumes, however often it is called.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                owner.Resume();
            }
        }
    }
}
