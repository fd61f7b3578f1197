/*
 * Keeps parameter values in a per-instance dictionary, so a read returns what an earlier write
 * stored and falls back to each definition's default for keys never written. State only changes
 * between enum values, and reads and writes run whatever the current state is.
 */
using Inverter.Core.Connections;
using Inverter.Core.Parameters;

namespace Inverter.Protocol.Connections;

/// <summary>
/// 任务二使用的内存回环连接。
/// 它只模拟连接和参数读写，不认识任何具体协议。
/// </summary>
public sealed class LoopbackDeviceConnection : IDeviceConnection
{
    /// <summary>
    /// Keys compare case-insensitively, so a value written under "Speed" is returned when "speed"
    /// is read.
    /// </summary>
    private readonly Dictionary<string, long> _values = new(StringComparer.OrdinalIgnoreCase);

    public LoopbackDeviceConnection(ConnectionProfile profile)
    {
        Profile = profile;
    }

    public ConnectionProfile Profile { get; }

    public DeviceConnectionState State { get; private set; } = DeviceConnectionState.Disconnected;

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        State = DeviceConnectionState.Connecting;
        // Connecting is set and at once replaced, so code reading State after the call returns
        // sees Connected.
        State = DeviceConnectionState.Connected;
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        State = DeviceConnectionState.Disconnected;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyCollection<ParameterValue>> ReadAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Results keep the order of the definitions passed in, one value per definition, including
        // duplicates.
        var values = definitions
            .Select(definition => new ParameterValue(
                definition.Key,
                _values.TryGetValue(definition.Key, out var value) ? value : definition.DefaultValue))
            .ToArray();

        return Task.FromResult<IReadOnlyCollection<ParameterValue>>(values);
    }

    public Task WriteAsync(
        IReadOnlyCollection<ParameterWriteRequest> values,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var request in values)
        {
            // Later entries overwrite earlier ones for the same key, both within one request and
            // across calls; values are stored as given, with no range check.
            _values[request.Definition.Key] = request.Value;
        }

        return Task.CompletedTask;
    }
}
