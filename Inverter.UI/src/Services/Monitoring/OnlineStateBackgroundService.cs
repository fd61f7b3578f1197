using Inverter.Core.Connections;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.Monitoring;

/// <summary>
/// Checks that each online drive still answers. Every round probes the sessions the manager holds
/// at that moment, so sessions are followed as they come and go. A session that is busy
/// communicating is left alone, since that traffic already shows whether it answers.
/// </summary>
public sealed class OnlineStateBackgroundService : PollingBackgroundService, IDisposable
{
    /// <summary>
    /// The interval at which SelfLearningViewModel checks that the drive reads again
    /// (MonitoringResumeCheckInterval); the probe's own timeout sits in each connection. It is
    /// shorter than the 800 ms the other monitors rest between reads, so a round always meets a
    /// free channel even while their reads of a silent drive keep it busy.
    /// </summary>
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(500);

    private IDeviceSessionManager? _sessionManager;

    public OnlineStateBackgroundService()
        : base(ProbeInterval)
    {
    }

    public void AttachSessionManager(IDeviceSessionManager sessionManager)
    {
        ArgumentNullException.ThrowIfNull(sessionManager);
        _sessionManager = sessionManager;
        StartLoop();
    }

    public void Dispose()
    {
        StopLoop();
    }

    protected override async Task PollAsync(CancellationToken cancellationToken)
    {
        foreach (var session in _sessionManager?.Sessions.ToArray() ?? [])
        {
            if (session.IsOnline && !session.IsCommunicationBusy)
            {
                await ProbeAsync(session, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Probes one session through its exclusive access, so the probe never interleaves with other
    /// traffic, and marks it offline when the probe fails. A connection without a probe passes.
    /// </summary>
    internal async Task ProbeAsync(IDeviceSession session, CancellationToken cancellationToken)
    {
        if (session is not IExclusiveDeviceSessionAccess exclusiveSession)
        {
            return;
        }

        try
        {
            await exclusiveSession.RunCurrentConnectionAsync(
                (connection, token) => connection is IOnlineStateProbeConnection probeConnection
                    ? probeConnection.ProbeOnlineAsync(token)
                    : Task.CompletedTask,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A session that went offline while the probe waited for the channel has nothing left
            // to mark.
            if (session.IsOnline)
            {
                session.MarkOfflineDueToCommunicationFailure(exception.Message);
            }
        }
    }
}
