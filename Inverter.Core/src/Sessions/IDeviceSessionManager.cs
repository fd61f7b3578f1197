/*
 * Declares a registry of device sessions with at most one current session, plus events for list
 * changes, current-session changes and display-name changes. Sessions are created either with a
 * connection profile and catalog, or offline with an optional profile, identity and snapshot.
 * Afterwards they are addressed by string id.
 */
using Inverter.Core.Connections;
using Inverter.Core.Parameters;

namespace Inverter.Core.Sessions;

public interface IDeviceSessionManager
{
    event EventHandler? SessionsChanged;

    event EventHandler? CurrentSessionChanged;

    event EventHandler<SessionDisplayNameChangedEventArgs>? SessionDisplayNameChanged;

    IReadOnlyList<IDeviceSession> Sessions { get; }

    IDeviceSession? CurrentSession { get; }

    IDeviceSession CreateSession(
        string displayName,
        ConnectionProfile profile,
        IParameterCatalog catalog);

    IDeviceSession CreateOfflineSession(
        string displayName,
        IParameterCatalog catalog,
        OfflineParameterSnapshot? snapshot = null);

    IDeviceSession CreateOfflineSession(
        string displayName,
        ConnectionProfile? profile,
        IParameterCatalog catalog,
        OfflineParameterSnapshot? snapshot = null);

    /// <summary>
    /// The most complete offline overload. The identity type is written fully qualified because
    /// this file imports only the Connections and Parameters namespaces.
    /// </summary>
    IDeviceSession CreateOfflineSession(
        string displayName,
        ConnectionProfile? profile,
        IParameterCatalog catalog,
        Inverter.Core.Devices.DeviceIdentity? deviceIdentity,
        OfflineParameterSnapshot? snapshot = null);

    bool RemoveSession(string sessionId);

    IDeviceSession? GetSession(string sessionId);

    void SetCurrentSession(string sessionId);
}
