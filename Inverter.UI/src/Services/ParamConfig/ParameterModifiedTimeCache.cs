/*
 * Keeps the last modified time for each parameter of each session in one in-memory dictionary. Its
 * keys are "sessionKey:parameterKey" and are compared case-insensitively. The session part is the
 * explicit sessionId when it is not blank, otherwise the session's own SessionId. GetModifiedKeys
 * reports only parameters the runtime still marks dirty, and ClearSession removes all of a
 * session's entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Inverter.Core.Sessions;

namespace Inverter.UI.Services.ParamConfig;

internal sealed class ParameterModifiedTimeCache
{
    private readonly Dictionary<string, DateTime> _modifiedTimes = new(StringComparer.OrdinalIgnoreCase);

    public DateTime? GetModifiedTime(IDeviceSession session, string? sessionId, string parameterKey)
    {
        var storageKey = BuildStorageKey(session, sessionId, parameterKey);
        return _modifiedTimes.TryGetValue(storageKey, out var modifiedTime)
            ? modifiedTime
            : null;
    }

    public void UpdateModifiedTime(
        IDeviceSession session,
        string? sessionId,
        string parameterKey,
        DateTime? modifiedTime)
    {
        // A null time is ignored, so an existing timestamp is never cleared by this method.
        if (session is null || modifiedTime is null)
        {
            return;
        }

        var storageKey = BuildStorageKey(session, sessionId, parameterKey);
        _modifiedTimes[storageKey] = modifiedTime.Value;
    }

    public IReadOnlyCollection<string> GetModifiedKeys(IDeviceSession session, string? sessionId)
    {
        var sessionKey = ResolveSessionKey(session, sessionId);
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return Array.Empty<string>();
        }

        var prefix = sessionKey + ":";
        // The prefix is stripped, so "abc:P1-02" gives "P1-02". Entries that are no longer dirty
        // are left out of the result but stay stored.
        return _modifiedTimes
            .Keys
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(key => key[prefix.Length..])
            .Where(key => session?.Runtime.IsDirty(key) ?? false)
            .ToArray();
    }

    public void ClearSession(IDeviceSession session, string? sessionId)
    {
        var sessionKey = ResolveSessionKey(session, sessionId);
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return;
        }

        // ToList takes a copy first, because removing from the dictionary while enumerating its
        // Keys would throw.
        foreach (var key in _modifiedTimes.Keys.Where(key => key.StartsWith(sessionKey + ":", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _modifiedTimes.Remove(key);
        }
    }

    private static string BuildStorageKey(IDeviceSession session, string? sessionId, string parameterKey)
    {
        // The "global" fallback exists only here. GetModifiedKeys and ClearSession return early on
        // a blank session key, so global entries are never listed or cleared by them.
        var sessionKey = ResolveSessionKey(session, sessionId) ?? "global";
        return sessionKey + ":" + parameterKey;
    }

    private static string? ResolveSessionKey(IDeviceSession? session, string? sessionId)
    {
        return string.IsNullOrWhiteSpace(sessionId)
            ? session?.SessionId
            : sessionId;
    }
}
