/*
 * Declares one device session: a connection profile, a device identity, a parameter catalog and a
 * runtime, together with state flags and events that callers can observe. ConnectAsync and
 * RefreshAsync have overloads that add an optional progress reporter or a subset of definitions,
 * and RefreshGroupAsync narrows a refresh by group name. Writes go either through the staged
 * pending values of the runtime or through explicit write requests that return per-parameter
 * results and can report progress.
 */
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Parameters;

namespace Inverter.Core.Sessions;

public interface IDeviceSession
{
    event EventHandler? SessionUpdated;

    event EventHandler<SessionDisplayNameChangedEventArgs>? DisplayNameChanged;

    string SessionId { get; }

    string DisplayName { get; }

    ConnectionProfile Profile { get; }

    /// <summary>
    /// Set through UpdateConfiguredProfile; Profile has no setter on this interface.
    /// </summary>
    ConnectionProfile ConfiguredProfile { get; }

    DeviceIdentity DeviceIdentity { get; }

    DeviceConnectionState ConnectionState { get; }

    bool IsOnline { get; }

    bool HasLoadedActualParameters { get; }

    bool IsActualParameterLoading { get; }

    bool IsCommunicationBusy { get; }

    string? LastConnectionMessage { get; }

    IParameterCatalog Catalog { get; }

    IParameterRuntime Runtime { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task ConnectAsync(IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous, unlike connect and disconnect. The optional message has the same nullable type
    /// as LastConnectionMessage.
    /// </summary>
    void MarkOfflineDueToCommunicationFailure(string? message = null);

    void UpdateConfiguredProfile(ConnectionProfile profile);

    void UpdateDisplayName(string displayName);

    /// <summary>
    /// Takes its own profile argument, so a profile can be checked without first passing it to
    /// UpdateConfiguredProfile; the bool carries the outcome.
    /// </summary>
    Task<bool> ProbeConnectionAsync(ConnectionProfile profile, CancellationToken cancellationToken = default);

    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task RefreshAsync(IProgress<ParameterReadProgressInfo>? progress, CancellationToken cancellationToken = default);

    Task RefreshAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken = default);

    Task RefreshAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        IProgress<ParameterReadProgressInfo>? progress,
        CancellationToken cancellationToken = default);

    Task RefreshParameterRangesAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default);

    Task RefreshGroupAsync(string group, CancellationToken cancellationToken = default);

    Task RefreshGroupAsync(
        string group,
        IProgress<ParameterReadProgressInfo>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the RefreshAsync overloads, this reports its outcome as a bool instead of a plain
    /// Task.
    /// </summary>
    Task<bool> TryRefreshAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default);

    Task WritePendingAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SessionParameterWriteResult>> WriteParametersAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        IProgress<SessionParameterWriteProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Shares the parameters and result type of WriteParametersAsync, so callers can switch between
    /// the two without reshaping requests, progress handling or results.
    /// </summary>
    Task<IReadOnlyList<SessionParameterWriteResult>> ReplaceLocalParametersAsync(
        IReadOnlyCollection<ParameterWriteRequest> requests,
        IProgress<SessionParameterWriteProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
