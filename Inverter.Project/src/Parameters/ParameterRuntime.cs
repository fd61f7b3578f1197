/*
 * Tracks two sets of parameter values: actual values, seeded from catalog defaults and then
 * overwritten by successful reported values or commits, and pending values waiting to be written.
 * StageValue records a pending entry only when it differs from the current actual value, and
 * ApplyActualValues drops a pending entry once a reported value matches it. Every member locks one
 * shared object, and snapshots come back as new arrays rather than live collections.
 */
using Inverter.Core.Parameters;

namespace Inverter.Project.Parameters;

public sealed class ParameterRuntime : IParameterRuntime
{
    private readonly object _syncRoot = new();
    private readonly Dictionary<string, long> _actualValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _pendingValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys whose actual value came from ApplyActualValues or CommitPending rather than a catalog
    /// default; ActualValues lists only these keys.
    /// </summary>
    private readonly HashSet<string> _confirmedActualKeys = new(StringComparer.OrdinalIgnoreCase);
    private IParameterCatalog? _catalog;

    public IReadOnlyCollection<ParameterValue> ActualValues
    {
        get
        {
            lock (_syncRoot)
            {
                return _confirmedActualKeys
                    .Where(_actualValues.ContainsKey)
                    .Select(key => new ParameterValue(key, _actualValues[key]))
                    .ToArray();
            }
        }
    }

    public IReadOnlyCollection<ParameterValue> PendingValues
    {
        get
        {
            lock (_syncRoot)
            {
                return _pendingValues
                    .Select(entry => new ParameterValue(entry.Key, entry.Value))
                    .ToArray();
            }
        }
    }

    public void Initialize(IParameterCatalog catalog)
    {
        lock (_syncRoot)
        {
            _catalog = catalog;
            // Confirmations are cleared too, so after a new catalog every key holds only its
            // default and none is reported as confirmed.
            _actualValues.Clear();
            _pendingValues.Clear();
            _confirmedActualKeys.Clear();

            foreach (var definition in catalog.AllDefinitions)
            {
                _actualValues[definition.Key] = definition.DefaultValue;
            }
        }
    }

    public void ApplyActualValues(IEnumerable<ParameterValue> values)
    {
        lock (_syncRoot)
        {
            foreach (var value in values)
            {
                // A failed entry leaves both the actual and the pending value unchanged, so a
                // staged write for that key stays pending.
                if (!value.IsSuccess)
                {
                    continue;
                }

                _actualValues[value.Key] = value.Value;
                _confirmedActualKeys.Add(value.Key);
                // The pending entry is removed only on an exact match: with 50 pending and 40
                // reported, 50 stays pending.
                if (_pendingValues.TryGetValue(value.Key, out var pendingValue) && pendingValue == value.Value)
                {
                    _pendingValues.Remove(value.Key);
                }
            }
        }
    }

    public void StageValue(string key, long value)
    {
        lock (_syncRoot)
        {
            // For an unknown key, the catalog default, or 0 when there is no catalog or
            // definition, becomes the actual value that the staged value is compared with.
            if (!_actualValues.TryGetValue(key, out var actualValue))
            {
                actualValue = _catalog is not null && _catalog.TryGetDefinition(key, out var definition)
                    ? definition.DefaultValue
                    : 0;
                _actualValues[key] = actualValue;
            }

            // Staging the actual value again cancels the edit: with actual 10, staging 20 and then
            // 10 leaves nothing pending.
            if (actualValue == value)
            {
                _pendingValues.Remove(key);
                return;
            }

            _pendingValues[key] = value;
        }
    }

    public void DiscardPending()
    {
        lock (_syncRoot)
        {
            _pendingValues.Clear();
        }
    }

    public void DiscardPending(IEnumerable<string> keys)
    {
        lock (_syncRoot)
        {
            foreach (var key in keys)
            {
                _pendingValues.Remove(key);
            }
        }
    }

    public IReadOnlyCollection<ParameterValue> GetPendingWrites()
    {
        lock (_syncRoot)
        {
            return _pendingValues
                .Select(entry => new ParameterValue(entry.Key, entry.Value))
                .ToArray();
        }
    }

    public void CommitPending()
    {
        lock (_syncRoot)
        {
            // Each pending value becomes actual and confirmed without any reported value being
            // checked.
            foreach (var entry in _pendingValues)
            {
                _actualValues[entry.Key] = entry.Value;
                _confirmedActualKeys.Add(entry.Key);
            }

            _pendingValues.Clear();
        }
    }

    /// <summary>
    /// Unlike ActualValues, this also returns unconfirmed defaults.
    /// </summary>
    public bool TryGetActualValue(string key, out long value)
    {
        lock (_syncRoot)
        {
            return _actualValues.TryGetValue(key, out value);
        }
    }

    public bool TryGetPendingValue(string key, out long value)
    {
        lock (_syncRoot)
        {
            return _pendingValues.TryGetValue(key, out value);
        }
    }

    public bool IsDirty(string key)
    {
        lock (_syncRoot)
        {
            return _pendingValues.ContainsKey(key);
        }
    }
}
