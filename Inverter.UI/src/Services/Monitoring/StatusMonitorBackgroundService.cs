using Inverter.Core.Sessions;

namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// Polls the status parameters of the one attached session while it is online, so that the status
/// page's rows update from the session. The status pages share this one monitor.
/// </summary>
public sealed class StatusMonitorBackgroundService : PollingBackgroundService
{
    /// <summary>
    /// The cadence at which SelfLearningViewModel polls the drive's status (MonitorInterval).
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(800);

    private readonly OnlineStateBackgroundService _onlineStateMonitorService;
    private IDeviceSession? _session;

    public StatusMonitorBackgroundService(OnlineStateBackgroundService onlineStateMonitorService)
        : base(PollInterval)
    {
        _onlineStateMonitorService = onlineStateMonitorService;
    }

    /// <summary>
    /// Polls the given session from now on; null stops polling.
    /// </summary>
    public void AttachSession(IDeviceSession? session)
    {
        _session = session;
        if (session is null)
        {
            StopLoop();
            return;
        }

        StartLoop();
    }

    public void Stop()
    {
        AttachSession(null);
    }

    protected override async Task PollAsync(CancellationToken cancellationToken)
    {
        var session = _session;
        if (session is null || !session.IsOnline)
        {
            return;
        }

        var definitions = StatusParameterDefinitionResolver.GetDefinitions(session.Catalog);
        try
        {
            // TryRefreshAsync reads through the connection's incremental or optimized status
            // monitor read where it offers one, applies the values and raises SessionUpdated. It
            // skips the round instead of waiting when the channel is taken.
            await session.TryRefreshAsync(definitions, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Whether a failed read means the drive is gone is the online-state monitor's call, so
            // it probes the session now.
            await _onlineStateMonitorService.ProbeAsync(session, cancellationToken).ConfigureAwait(false);
        }
    }
}
