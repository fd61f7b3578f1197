/*
 * Keeps the open device sessions and the current one, gives each new session a 32-hex-digit Guid
 * id, and relays changes through three events. Every creation path ends in AddSession, which
 * stores the session, subscribes to its display-name changes and raises SessionsChanged.
 * RemoveSession drops that subscription. The current session changes only through
 * SetCurrentSession or by removing it, and adding a session never selects it.
 */
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Parameters;

namespace Inverter.Project.Sessions;

public sealed class DeviceSessionManager : IDeviceSessionManager
{
    private readonly IDeviceConnectionFactory _connectionFactory;
    private readonly IInverterModelCatalog _modelCatalog;
    private readonly List<IDeviceSession> _sessions = [];

    public DeviceSessionManager(IDeviceConnectionFactory connectionFactory, IInverterModelCatalog modelCatalog)
    {
        _connectionFactory = connectionFactory;
        _modelCatalog = modelCatalog;
    }

    public event EventHandler? SessionsChanged;
    public event EventHandler? CurrentSessionChanged;
    public event EventHandler<SessionDisplayNameChangedEventArgs>? SessionDisplayNameChanged;

    public IReadOnlyList<IDeviceSession> Sessions => _sessions;
    public IDeviceSession? CurrentSession { get; private set; }

    /// <summary>
    /// The with-expression copies the profile with Name replaced by displayName, and that one copy
    /// serves as both the active and the configured profile.
    /// </summary>
    public IDeviceSession CreateSession(string displayName, ConnectionProfile profile, IParameterCatalog catalog)
    {
        var profileNamedAfterDevice = profile with { Name = displayName };
        var deviceIdentity = _modelCatalog.ResolveFromCatalogId(catalog.CatalogId);
        var session = new DeviceSession(
            Guid.NewGuid().ToString("N"),
            displayName,
            profileNamedAfterDevice,
            profileNamedAfterDevice,
            deviceIdentity,
            catalog,
            new ParameterRuntime(),
            _modelCatalog,
            _connectionFactory);
        AddSession(session);

        return session;
    }

    /// <summary>
    /// The offline overloads chain. This one builds an offline profile, the next resolves the
    /// device identity from the catalog id, and the last builds the session.
    /// </summary>
    public IDeviceSession CreateOfflineSession(string displayName, IParameterCatalog catalog, OfflineParameterSnapshot? snapshot = null)
    {
        var profile = ConnectionProfile.CreateOffline(displayName, "offline");
        return CreateOfflineSession(displayName, profile, catalog, snapshot);
    }

    public IDeviceSession CreateOfflineSession(string displayName, ConnectionProfile profile, IParameterCatalog catalog, OfflineParameterSnapshot? snapshot = null)
    {
        var deviceIdentity = _modelCatalog.ResolveFromCatalogId(catalog.CatalogId);
        return CreateOfflineSession(displayName, profile, catalog, deviceIdentity, snapshot);
    }

    public IDeviceSession CreateOfflineSession(string displayName, ConnectionProfile profile, IParameterCatalog catalog, DeviceIdentity deviceIdentity, OfflineParameterSnapshot? snapshot = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(deviceIdentity);
        // Only the active profile is forced to Offline. The configured copy keeps the caller's
        // Kind, so an offline session still holds the connection kind it was configured with.
        var offlineProfile = profile with { Name = displayName, Kind = ConnectionKind.Offline };
        var configuredProfile = profile with { Name = displayName };
        var session = new DeviceSession(
            Guid.NewGuid().ToString("N"),
            displayName,
            offlineProfile,
            configuredProfile,
            deviceIdentity,
            catalog,
            new ParameterRuntime(),
            _modelCatalog,
            _connectionFactory);
        AddSession(session);
        // A null or empty snapshot makes this false, so values are applied only when present. This
        // runs after AddSession, so SessionsChanged listeners see the session before its values
        // arrive.
        if (snapshot?.Values.Count > 0)
        {
            session.Runtime.ApplyActualValues(snapshot.Values);
        }

        return session;
    }

    public bool RemoveSession(string sessionId)
    {
        var session = GetSession(sessionId);
        if (session is null)
        {
            return false;
        }

        // Unsubscribing stops a removed session from still raising SessionDisplayNameChanged
        // through this manager.
        session.DisplayNameChanged -= Session_DisplayNameChanged;
        _sessions.Remove(session);
        // CurrentSessionChanged fires before SessionsChanged, and CurrentSession becomes null
        // rather than moving to another session.
        if (CurrentSession?.SessionId == sessionId)
        {
            CurrentSession = null;
            CurrentSessionChanged?.Invoke(this, EventArgs.Empty);
        }

        SessionsChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public IDeviceSession? GetSession(string sessionId)
    {
        return _sessions.FirstOrDefault(session => session.SessionId == sessionId);
    }

    public void SetCurrentSession(string sessionId)
    {
        var session = GetSession(sessionId);
        // Unknown ids are ignored silently, and reselecting the current session raises no event.
        if (session is null || CurrentSession?.SessionId == sessionId)
        {
            return;
        }

        CurrentSession = session;
        CurrentSessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AddSession(IDeviceSession session)
    {
        _sessions.Add(session);
        session.DisplayNameChanged += Session_DisplayNameChanged;
        SessionsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Re-raises the event with this manager as sender and passes the session's args through
    /// unchanged.
    /// </summary>
    private void Session_DisplayNameChanged(object? sender, SessionDisplayNameChangedEventArgs e)
    {
        SessionDisplayNameChanged?.Invoke(this, e);
    }
}
