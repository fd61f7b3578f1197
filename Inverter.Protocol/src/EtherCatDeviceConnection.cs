/*
 * Accepts only profiles that are EtherCAT in both medium and protocol, and answers connect, read
 * and write with NotSupportedException while still tracking State. The constructor enforces the
 * profile pairing itself, so it also rejects mismatched profiles when called outside the factory.
 * A connect attempt leaves State Faulted, and a disconnect resets it to Disconnected.
 */
using Inverter.Core.Connections;
using Inverter.Core.Parameters;

namespace Inverter.Protocol.Connections;

public sealed class EtherCatDeviceConnection : IDeviceConnection
{
    public EtherCatDeviceConnection(ConnectionProfile profile)
    {
        if (profile.Kind != ConnectionKind.EtherCat || profile.Protocol != DeviceProtocolKind.EtherCat)
        {
            throw new ArgumentException("EtherCAT 连接实现只能用于 EtherCAT 配置。", nameof(profile));
        }

        Profile = profile;
    }

    public ConnectionProfile Profile { get; }

    public DeviceConnectionState State { get; private set; } = DeviceConnectionState.Disconnected;

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked first, so a cancelled token throws OperationCanceledException
        // and leaves State untouched.
        cancellationToken.ThrowIfCancellationRequested();
        State = DeviceConnectionState.Faulted;
        throw new NotSupportedException("当前版本还没有接入 EtherCAT 主站实现，现阶段仅保留架构入口。");
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Works in any state and needs no prior connect, so it also clears a Faulted state left by
        // ConnectAsync.
        State = DeviceConnectionState.Disconnected;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyCollection<ParameterValue>> ReadAsync(IReadOnlyCollection<ParameterDefinition> definitions, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new NotSupportedException("当前版本还没有接入 EtherCAT 参数读取实现。");
    }

    public Task WriteAsync(IReadOnlyCollection<ParameterWriteRequest> values, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new NotSupportedException("当前版本还没有接入 EtherCAT 参数写入实现。");
    }
}
