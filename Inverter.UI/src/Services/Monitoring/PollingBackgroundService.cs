namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// The loop the background monitors share: once started it runs one poll per interval on the
/// thread pool, skips polls while paused, and never lets a failed poll end the loop. Pauses nest,
/// so each Pause needs its own Resume.
/// </summary>
public abstract class PollingBackgroundService
{
    private readonly object _syncRoot = new();
    private readonly TimeSpan _interval;
    private CancellationTokenSource? _loopCancellation;
    private Task _activePoll = Task.CompletedTask;
    private int _pauseCount;

    protected PollingBackgroundService(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>
    /// No poll starts after this returns; one already running finishes, see WaitUntilIdleAsync.
    /// </summary>
    public void Pause()
    {
        lock (_syncRoot)
        {
            _pauseCount++;
        }
    }

    public void Resume()
    {
        lock (_syncRoot)
        {
            if (_pauseCount > 0)
            {
                _pauseCount--;
            }
        }
    }

    /// <summary>
    /// Completes when the poll running now, if any, has finished.
    /// </summary>
    public Task WaitUntilIdleAsync(CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            return _activePoll.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// One round of device work. The token is cancelled when the loop stops.
    /// </summary>
    protected abstract Task PollAsync(CancellationToken cancellationToken);

    protected void StartLoop()
    {
        lock (_syncRoot)
        {
            if (_loopCancellation is not null)
            {
                return;
            }

            _loopCancellation = new CancellationTokenSource();
            _ = RunLoopAsync(_loopCancellation.Token);
        }
    }

    protected void StopLoop()
    {
        lock (_syncRoot)
        {
            // The source is only cancelled, not disposed: a poll may still be registering on its
            // token.
            _loopCancellation?.Cancel();
            _loopCancellation = null;
        }
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            Task poll;
            lock (_syncRoot)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                if (_pauseCount > 0)
                {
                    continue;
                }

                // The poll is set as active under the same lock that Pause takes, so a Pause
                // followed by WaitUntilIdleAsync always sees the poll it has to wait for.
                poll = _activePoll = Task.Run(async () =>
                {
                    try
                    {
                        await PollAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        // A failed round is retried on the next tick.
                    }
                });
            }

            await poll.ConfigureAwait(false);
        }
    }
}
