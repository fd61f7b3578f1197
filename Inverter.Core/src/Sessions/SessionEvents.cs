/*
 * Defines the data that sessions hand to listeners. One type carries a display-name change with
 * the session id and the old and new names. The other two carry per-parameter write outcomes and
 * running counts, each with an optional error message.
 */
using System;

namespace Inverter.Core.Sessions {

public sealed class SessionDisplayNameChangedEventArgs : EventArgs
{
    public SessionDisplayNameChangedEventArgs(
        string sessionId,
        string? previousDisplayName,
        string displayName)
    {
        SessionId = sessionId;
        PreviousDisplayName = previousDisplayName;
        DisplayName = displayName;
    }

    public string SessionId { get; }
    public string? PreviousDisplayName { get; }
    public string DisplayName { get; }
}

public sealed record SessionParameterWriteResult(
    string Key,
    long Value,
    bool Success,
    string? ErrorMessage = null);

public sealed record SessionParameterWriteProgress(
    string? Key,
    int CompletedCount,
    int TotalCount,
    bool Success,
    string? ErrorMessage = null);}
