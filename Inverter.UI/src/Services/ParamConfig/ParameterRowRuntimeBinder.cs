/*
 * Builds parameter row view models from definitions and refreshes them from a device session. Both
 * paths read actual and pending values through ParameterRuntimeValueResolver, the modified time
 * from the shared cache and the modified count from the optional resolver, which falls back to 0
 * when absent. TrySynchronizeExistingRows updates rows in place; CreateRows builds fresh rows,
 * each wired to stage edits through the supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.ViewModel.ParamConfig;

namespace Inverter.UI.Services.ParamConfig;

internal static class ParameterRowRuntimeBinder
{
    /// <summary>
    /// Refreshes existing rows in place only when they line up one-to-one with the definitions by
    /// key. Otherwise it returns false, and the caller is expected to rebuild the rows.
    /// </summary>
    public static bool TrySynchronizeExistingRows(
        IDeviceSession session,
        string? sessionId,
        ParameterModifiedTimeCache modifiedTimeCache,
        IReadOnlyList<ParameterRowViewModel> rows,
        IReadOnlyList<ParameterDefinition> definitions,
        Func<string, int>? modifiedCountResolver = null)
    {
        // The count check must come before the order check, because the order check indexes rows
        // by definition position.
        if (session is null || rows.Count != definitions.Count || !HasSameRowOrder(rows, definitions))
        {
            return false;
        }

        // Rows and definitions are paired by position, which the key check above has already
        // confirmed line up.
        for (var index = 0; index < definitions.Count; index++)
        {
            SynchronizeRow(session, sessionId, modifiedTimeCache, rows[index], definitions[index], modifiedCountResolver);
        }

        return true;
    }

    public static IReadOnlyList<ParameterRowViewModel> CreateRows(
        IDeviceSession session,
        string? sessionId,
        ParameterModifiedTimeCache modifiedTimeCache,
        IReadOnlyList<ParameterDefinition> definitions,
        Action<string, long, DateTime?> stageValue,
        Func<string, int>? modifiedCountResolver = null)
    {
        // ToList materializes the rows once, so the returned list holds fixed instances instead of
        // rerunning CreateRow on every enumeration.
        return definitions
            .Select(definition => CreateRow(session, sessionId, modifiedTimeCache, definition, stageValue, modifiedCountResolver))
            .ToList();
    }

    private static bool HasSameRowOrder(
        IReadOnlyList<ParameterRowViewModel> rows,
        IReadOnlyList<ParameterDefinition> definitions)
    {
        for (var index = 0; index < definitions.Count; index++)
        {
            // Keys compare case-insensitively, so "Freq" and "FREQ" count as the same row;
            // duplicate keys are not rejected, because only position matters.
            if (!string.Equals(rows[index].Key, definitions[index].Key, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static ParameterRowViewModel CreateRow(
        IDeviceSession session,
        string? sessionId,
        ParameterModifiedTimeCache modifiedTimeCache,
        ParameterDefinition definition,
        Action<string, long, DateTime?> stageValue,
        Func<string, int>? modifiedCountResolver)
    {
        var valueState = ParameterRuntimeValueResolver.GetValueState(session, definition.Key);
        // The staging lambda captures definition.Key, so the row passes only value and time. A row
        // is read-only only when the session is offline and its profile kind is not Offline: a
        // disconnected online profile locks editing, while an Offline profile stays editable.
        return new ParameterRowViewModel(
            definition,
            valueState.ActualValue,
            valueState.PendingValue,
            modifiedTimeCache.GetModifiedTime(session, sessionId, definition.Key),
            modifiedCountResolver?.Invoke(definition.Key) ?? 0,
            (value, modifiedTime) => stageValue(definition.Key, value, modifiedTime),
            isReadOnly: !session.IsOnline && session.Profile.Kind != ConnectionKind.Offline);
    }

    private static void SynchronizeRow(
        IDeviceSession session,
        string? sessionId,
        ParameterModifiedTimeCache modifiedTimeCache,
        ParameterRowViewModel row,
        ParameterDefinition definition,
        Func<string, int>? modifiedCountResolver)
    {
        // Unlike CreateRow, this keeps the row's definition, staging callback and read-only flag;
        // only values, modified time and count are refreshed.
        var valueState = ParameterRuntimeValueResolver.GetValueState(session, definition.Key);
        row.SynchronizeRuntimeState(
            valueState.ActualValue,
            valueState.PendingValue,
            modifiedTimeCache.GetModifiedTime(session, sessionId, definition.Key),
            modifiedCountResolver?.Invoke(definition.Key) ?? 0);
    }
}
