/*
 * Feeds the oscilloscope by polling device parameters through an `IDeviceSession`. `StartAsync`
 * resolves each configured channel to a `ParameterDefinition` and stores it under the channel's
 * session-qualified key. Each `ReadAsync` refreshes those definitions while the session is online,
 * converts the raw values, caches them, and returns one sample per configured channel before
 * waiting out the sample interval. `ReadAsync` has nothing to poll until `StartAsync` has run, and
 * `StopAsync` does no work.
 */
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.UI.Services;
using Inverter.UI.Services.ParamConfig;

namespace Inverter.UI.Services.Oscilloscope;

public sealed class SessionBusVoltageSampleSource : IOscilloscopeSampleSource, IOscilloscopeStatusProvider
{
    private readonly IDeviceSession _session;
    private OscilloscopeSampleConfiguration? _configuration;
    /// <summary>
    /// Channel key to resolved definition, filled only by `StartAsync`. Channels that cannot be
    /// resolved are absent from it and are never polled.
    /// </summary>
    private readonly Dictionary<string, ParameterDefinition> _channelDefinitions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last converted value per channel key. It is kept across offline reads, so the trace holds
    /// its last level instead of dropping.
    /// </summary>
    private readonly Dictionary<string, double> _lastValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Value returned for channel code 3 while that channel has no cached value. It is updated
    /// whenever a definition whose display name matches a bus-voltage label is read, and
    /// `StartAsync` does not reset it.
    /// </summary>
    private double _lastBusVoltage = 324d;
    /// <summary>
    /// Third lookup step in `FindDefinitionForChannel`. Each key is the `U0-` parameter numbered
    /// one below the code, so 18 maps to `U0-17`. Code 17 and codes 21 to 53 have no entry and skip
    /// this step.
    /// </summary>
    private static readonly IReadOnlyDictionary<ushort, string> MonitorParameterKeysByChannelCode =
        new Dictionary<ushort, string>
        {
            [1] = "U0-00",
            [2] = "U0-01",
            [3] = "U0-02",
            [4] = "U0-03",
            [5] = "U0-04",
            [6] = "U0-05",
            [7] = "U0-06",
            [8] = "U0-07",
            [9] = "U0-08",
            [10] = "U0-09",
            [11] = "U0-10",
            [12] = "U0-11",
            [13] = "U0-12",
            [14] = "U0-13",
            [15] = "U0-14",
            [16] = "U0-15",
            [18] = "U0-17",
            [19] = "U0-18",
            [20] = "U0-19",
            [54] = "U0-53",
            [55] = "U0-54",
            [56] = "U0-55",
            [57] = "U0-56"
        };

    public SessionBusVoltageSampleSource(IDeviceSession session)
    {
        _session = session;
    }

    public string SourceName => "在线参数轮询采样源";

    /// <summary>取最近一次会话状态文本，用于图表状态栏。</summary>
    public string? LastStatusMessage { get; private set; }

    /// <summary>
    /// Clearing both dictionaries keeps values from a previous configuration out of the new one. If
    /// two channels build the same key, the later channel's definition wins.
    /// </summary>
    public Task StartAsync(OscilloscopeSampleConfiguration configuration, CancellationToken cancellationToken = default)
    {
        _configuration = configuration;
        _channelDefinitions.Clear();
        _lastValues.Clear();
        foreach (var channel in configuration.Channels.Where(HasPollingBinding))
        {
            var definition = FindDefinitionForChannel(_session.Catalog.Definitions, channel);
            if (definition is not null)
            {
                _channelDefinitions[BuildSampleChannelKey(channel)] = definition;
            }
        }

        return Task.CompletedTask;
    }

    public async ValueTask<OscilloscopeSampleBatch?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // When offline or with nothing resolved, no refresh happens and the batch is built from
        // cached values only.
        if (_channelDefinitions.Count > 0 && _session.IsOnline)
        {
            // Several channels can resolve to the same definition, for example different bit
            // fields of one word. Grouping by key refreshes each parameter once per read.
            var pollingDefinitions = _channelDefinitions.Values
                .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            await _session.RefreshAsync(pollingDefinitions, cancellationToken);
            LastStatusMessage = _session.LastConnectionMessage;
            foreach (var pair in _channelDefinitions)
            {
                // A parameter with no actual value leaves that channel's previous cached value
                // untouched.
                if (_session.Runtime.TryGetActualValue(pair.Value.Key, out var rawValue))
                {
                    // The channel is looked up again to apply its bit field and unit settings.
                    // Without a match, only the definition's unit scaling is used.
                    var channel = _configuration?.Channels.FirstOrDefault(item =>
                        string.Equals(BuildSampleChannelKey(item), pair.Key, StringComparison.OrdinalIgnoreCase));
                    var value = channel is null
                        ? ConvertParameterValue(pair.Value, rawValue)
                        : ConvertParameterValue(pair.Value, rawValue, channel);
                    _lastValues[pair.Key] = value;
                    if (IsBusVoltageDefinition(pair.Value))
                    {
                        _lastBusVoltage = value;
                    }
                }
            }
        }

        // Every configured channel appears in the batch, including channels that were never
        // resolved. Those fall back to `GetChannelValue`.
        var channels = (_configuration?.Channels ?? Enumerable.Empty<OscilloscopeChannelDefinition>())
            .Select(channel =>
            {
                var value = GetChannelValue(channel);
                return new OscilloscopeChannelSamples(BuildSampleChannelKey(channel), [value]);
            })
            .ToArray();

        // The delay comes after the read, so it paces the caller's read loop. If cancelled,
        // `Task.Delay` throws instead of returning a batch.
        if (_configuration?.SampleIntervalMilliseconds > 0)
        {
            await Task.Delay((int)Math.Max(1, _configuration.SampleIntervalMilliseconds), cancellationToken);
        }

        // The timestamp is taken after the delay, not at the moment of polling.
        return new OscilloscopeSampleBatch(DateTime.Now, channels, null);
    }

    private static string BuildSampleChannelKey(OscilloscopeChannelDefinition channel)
    {
        // A `SessionId` of "A" with key "Ch1" gives "A:Ch1". A blank `SessionId` gives "Ch1".
        return string.IsNullOrWhiteSpace(channel.SessionId) ? channel.Key : $"{channel.SessionId}:{channel.Key}";
    }

    private double GetChannelValue(OscilloscopeChannelDefinition channel)
    {
        var key = BuildSampleChannelKey(channel);
        if (_lastValues.TryGetValue(key, out var value))
        {
            return value;
        }

        // Uncached channels read 0, except channel code 3, which reads the last bus voltage.
        return channel.ChannelCode == 3 ? _lastBusVoltage : 0d;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tries, in order: the parameter key, the address, the monitor table, the exact trimmed name,
    /// then a name contained in either direction. For example, "Bus" matches "Bus voltage". If
    /// nothing matches but an address is set, a synthetic definition is built. Null is returned
    /// only when there is no address.
    /// </summary>
    private static ParameterDefinition? FindDefinitionForChannel(
        IEnumerable<ParameterDefinition> definitions,
        OscilloscopeChannelDefinition channel)
    {
        // Materialised because the list is scanned up to six times.
        var definitionList = definitions.ToList();
        var channelName = channel.DisplayName.Trim();
        if (!string.IsNullOrWhiteSpace(channel.ParameterKey))
        {
            var byKey = definitionList.FirstOrDefault(definition =>
                string.Equals(definition.Key, channel.ParameterKey, StringComparison.OrdinalIgnoreCase));
            if (byKey is not null)
            {
                return byKey;
            }
        }

        if (channel.ParameterAddress > 0)
        {
            var byAddress = definitionList.FirstOrDefault(definition => definition.Address == channel.ParameterAddress);
            if (byAddress is not null)
            {
                return byAddress;
            }
        }

        if (MonitorParameterKeysByChannelCode.TryGetValue(channel.ChannelCode, out var monitorParameterKey))
        {
            var byMonitorParameter = definitionList.FirstOrDefault(definition =>
                string.Equals(definition.Key, monitorParameterKey, StringComparison.OrdinalIgnoreCase));
            if (byMonitorParameter is not null)
            {
                return byMonitorParameter;
            }
        }

        // A blank name skips matching, since every string contains the empty string.
        var byName = string.IsNullOrWhiteSpace(channelName) ? null : (definitionList.FirstOrDefault(definition =>
                         string.Equals(definition.DisplayName.Trim(), channelName, StringComparison.OrdinalIgnoreCase)) ??
                     definitionList.FirstOrDefault(definition =>
                         !string.IsNullOrWhiteSpace(definition.DisplayName) &&
                         (definition.DisplayName.Contains(channelName, StringComparison.OrdinalIgnoreCase) ||
                         channelName.Contains(definition.DisplayName, StringComparison.OrdinalIgnoreCase))));
        if (byName is not null)
        {
            return byName;
        }

        if (channel.ParameterAddress > 0)
        {
            // Address 0x1234 with no key gives key "ADDR-0x1234": a read-only one-word parameter
            // using the channel's name and unit.
            return new ParameterDefinition(
                string.IsNullOrWhiteSpace(channel.ParameterKey) ? $"ADDR-0x{channel.ParameterAddress:X4}" : channel.ParameterKey,
                channel.DisplayName,
                "ADDR",
                channel.ParameterAddress,
                WordLength: 1,
                DefaultValue: 0,
                Access: ParameterAccess.ReadOnly,
                ChangeState: ParameterChangeState.Run,
                Unit: channel.Unit,
                "",
                false,
                null,
                null,
                null,
                true);
        }

        return null;
    }

    /// <summary>
    /// A channel with no code, no positive address and no key is never resolved, so it always falls
    /// back in `GetChannelValue`.
    /// </summary>
    private static bool HasPollingBinding(OscilloscopeChannelDefinition channel)
    {
        return channel.ChannelCode != 0 ||
               channel.ParameterAddress > 0 ||
               !string.IsNullOrWhiteSpace(channel.ParameterKey);
    }

    /// <summary>
    /// Prefers an exact bus-voltage display name, then `U0-02`, then `U0-05` (each only when its
    /// name contains the label), then any name containing one of three labels.
    /// </summary>
    private static ParameterDefinition? FindBusVoltageDefinition(IEnumerable<ParameterDefinition> definitions)
    {
        return definitions.FirstOrDefault(definition =>
                   string.Equals(definition.DisplayName.Trim(), "母线电压", StringComparison.OrdinalIgnoreCase)) ??
               definitions.FirstOrDefault(definition =>
                   string.Equals(definition.Key, "U0-02", StringComparison.OrdinalIgnoreCase) &&
                   definition.DisplayName.Contains("母线电压", StringComparison.OrdinalIgnoreCase)) ??
               definitions.FirstOrDefault(definition =>
                   string.Equals(definition.Key, "U0-05", StringComparison.OrdinalIgnoreCase) &&
                   definition.DisplayName.Contains("母线电压", StringComparison.OrdinalIgnoreCase)) ??
               definitions.FirstOrDefault(definition =>
                   definition.DisplayName.Contains("母线电压", StringComparison.OrdinalIgnoreCase) ||
                   definition.DisplayName.Contains("Bus voltage", StringComparison.OrdinalIgnoreCase) ||
                   definition.DisplayName.Contains("DC Link", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Bit fields take precedence over all scaling. `BitStart` 4 and `BitLength` 3 give mask 7, so
    /// raw 0xB5 becomes 0xB5 &gt;&gt; 4 = 11, and 11 &amp; 7 = 3. Parameters covered by the
    /// frequency decimal-point policy use the channel's `UnitCoefficient` instead of the unit
    /// prefix.
    /// </summary>
    private static double ConvertParameterValue(
        ParameterDefinition definition,
        long rawValue,
        OscilloscopeChannelDefinition channel)
    {
        if (channel.BitLength > 0)
        {
            var mask = (1L << channel.BitLength) - 1;
            return (rawValue >> channel.BitStart) & mask;
        }

        var parameterKey = string.IsNullOrWhiteSpace(channel.ParameterKey) ? definition.Key : channel.ParameterKey;
        if (FrequencyDecimalPointParameterPolicy.IsAffected(parameterKey, channel.Unit))
        {
            return rawValue * channel.UnitCoefficient;
        }

        return ConvertParameterValue(definition, rawValue);
    }

    /// <summary>
    /// Scales by a decimal prefix on the unit, so "0.1V" with raw 2205 gives 220.5. A blank unit
    /// with a raw value above 1000 is also divided by ten, so 3240 becomes 324 while 1000 stays
    /// 1000.
    /// </summary>
    private static double ConvertParameterValue(ParameterDefinition definition, long rawValue)
    {
        var unit = definition.Unit.Trim().ToLowerInvariant();
        var value = (double)rawValue;
        if (unit.StartsWith("0.001"))
        {
            return value * 0.001;
        }

        if (unit.StartsWith("0.01"))
        {
            return value * 0.01;
        }

        if (unit.StartsWith("0.1"))
        {
            return value * 0.1;
        }

        if (string.IsNullOrWhiteSpace(unit) && value > 1000)
        {
            return value * 0.1;
        }

        return value;
    }

    /// <summary>
    /// Any definition whose display name contains one of these three labels updates
    /// `_lastBusVoltage` when read.
    /// </summary>
    private static bool IsBusVoltageDefinition(ParameterDefinition definition)
    {
        return definition.DisplayName.Contains("母线电压", StringComparison.OrdinalIgnoreCase) ||
               definition.DisplayName.Contains("Bus voltage", StringComparison.OrdinalIgnoreCase) ||
               definition.DisplayName.Contains("DC Link", StringComparison.OrdinalIgnoreCase);
    }
}
