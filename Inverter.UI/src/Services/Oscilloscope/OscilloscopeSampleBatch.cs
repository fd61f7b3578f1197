/*
 * Records for one sampling batch: a timestamp, per-channel value lists keyed by channel key, and
 * an optional source key.
 */
using System;
using System.Collections.Generic;

namespace Inverter.UI.Services.Oscilloscope;

public sealed record OscilloscopeChannelSamples(
    string ChannelKey,
    IReadOnlyList<double> Values);

public sealed record OscilloscopeSampleBatch(
    DateTime Timestamp,
    IReadOnlyList<OscilloscopeChannelSamples> Channels,
    string SourceKey = null);
