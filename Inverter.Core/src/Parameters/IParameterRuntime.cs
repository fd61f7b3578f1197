/*
 * Declares a runtime that keeps actual device values and staged pending values per key. Its
 * members initialize it from a catalog, apply actual values, and stage, discard, list and commit
 * pending values. It also queries either set, or dirtiness, per key.
 */
namespace Inverter.Core.Parameters;

public interface IParameterRuntime
{
    IReadOnlyCollection<ParameterValue> ActualValues { get; }

    IReadOnlyCollection<ParameterValue> PendingValues { get; }

    void Initialize(IParameterCatalog catalog);

    void ApplyActualValues(IEnumerable<ParameterValue> values);

    void StageValue(string key, long value);

    void DiscardPending();

    void DiscardPending(IEnumerable<string> keys);

    IReadOnlyCollection<ParameterValue> GetPendingWrites();

    void CommitPending();

    bool TryGetActualValue(string key, out long value);

    bool TryGetPendingValue(string key, out long value);

    bool IsDirty(string key);
}
