/*
 * Captures a snapshot of the oscilloscope channel list when an acquisition completes and checks,
 * before saving curve data, that the current channel list still matches it position by position.
 * The outer guard keeps the completion time, an optional start time and one channel guard per row.
 * Its Matches method compares the channel counts first and then each pair of channels in turn,
 * stopping at the first mismatch and reporting why. Each channel guard is built from a row view
 * model and records its order, keys, names and vertical offset. The file also declares the cursor
 * drag targets and a mutable per-channel shape whose properties all have non-null defaults.
 */
using System;
using System.Collections.Generic;
using Inverter.UI.Base;
using Inverter.UI.ViewModel.OscillogramConfig;

namespace Inverter.UI.View.CurveAcquisition;

public partial class CurveAcquisitionConfig : BaseUserControl
{
    private sealed record OscilloscopeCurveDataSaveGuard(
        DateTime CompletedAt,
        DateTime? StartedAt,
        IReadOnlyList<OscilloscopeCurveChannelGuard> Channels)
    {
        /// <summary>
        /// On success reason stays empty. The count is checked first so that the indexed loop below
        /// cannot run past the end of currentChannels. For example, a 3-channel snapshot against 2
        /// current channels fails here with the count message.
        /// </summary>
        public bool Matches(IReadOnlyList<OscilloscopeCurveChannelGuard> currentChannels, out string reason)
        {
            reason = string.Empty;
            if (currentChannels.Count != Channels.Count)
            {
                reason = "采集完成后通道个数已变化，本次曲线数据不允许保存。";
                return false;
            }

            // Comparison is by index, so swapping two channels fails even when the set of channels
            // is unchanged. The first differing position returns at once with a single combined
            // message.
            for (var index = 0; index < Channels.Count; index++)
            {
                var expected = Channels[index];
                var current = currentChannels[index];
                if (!expected.Matches(current))
                {
                    reason = "采集完成后通道已删除、顺序变化或执行过信号上移/下移，本次曲线数据不允许保存。";
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Holds an immutable per-row snapshot. Its explicit constructor and Deconstruct give it the
    /// shape of a positional record.
    /// </summary>
    private sealed record OscilloscopeCurveChannelGuard
    {
        public OscilloscopeCurveChannelGuard(
            int Order,
            string ChannelKey,
            string RawChannelKey,
            string DeviceName,
            string ChannelName,
            double VerticalOffset)
        {
            this.Order = Order;
            this.ChannelKey = ChannelKey;
            this.RawChannelKey = RawChannelKey;
            this.DeviceName = DeviceName;
            this.ChannelName = ChannelName;
            this.VerticalOffset = VerticalOffset;
        }

        public int Order { get; init; }

        public string ChannelKey { get; init; }

        public string RawChannelKey { get; init; }

        public string DeviceName { get; init; }

        public string ChannelName { get; init; }

        public double VerticalOffset { get; init; }

        /// <summary>
        /// The order comes from the caller and is not read from the row, so the caller decides
        /// whether it means list position.
        /// </summary>
        public static OscilloscopeCurveChannelGuard FromChannel(
            OscilloscopeChannelRowViewModel channel,
            int order)
        {
            return new OscilloscopeCurveChannelGuard(
                order,
                channel.ChannelKey,
                channel.RawChannelKey,
                channel.DeviceName,
                channel.ChannelName,
                channel.VerticalOffset);
        }

        /// <summary>
        /// Unlike record equality, strings match here ignoring case, and offsets match within an
        /// absolute tolerance of 1e-6. For example, 0.5 against 0.5000005 differs by 5e-7 and
        /// matches, while 0.5 against 0.501 does not.
        /// </summary>
        public bool Matches(OscilloscopeCurveChannelGuard other)
        {
            return Order == other.Order
                && string.Equals(ChannelKey, other.ChannelKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(RawChannelKey, other.RawChannelKey, StringComparison.OrdinalIgnoreCase)
                && string.Equals(DeviceName, other.DeviceName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ChannelName, other.ChannelName, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(VerticalOffset - other.VerticalOffset) < 0.000001d;
        }

        public void Deconstruct(
            out int Order,
            out string ChannelKey,
            out string RawChannelKey,
            out string DeviceName,
            out string ChannelName,
            out double VerticalOffset)
        {
            Order = this.Order;
            ChannelKey = this.ChannelKey;
            RawChannelKey = this.RawChannelKey;
            DeviceName = this.DeviceName;
            ChannelName = this.ChannelName;
            VerticalOffset = this.VerticalOffset;
        }
    }

    /// <summary>
    /// None is the enum's default value of 0, so a field of this type starts as None.
    /// </summary>
    private enum PlotCursorDragTarget
    {
        None,
        Left,
        Right,
        Top,
        Bottom
    }

    private sealed partial class OscilloscopeCurveFileChannel
    {
        /// <summary>
        /// Every string starts non-null. The coefficient and Y maximum start at 1.0, the channel
        /// starts selected, and the Y axis side starts as "Left".
        /// </summary>
        public string DeviceName { get; set; } = string.Empty;
        public string ChannelKey { get; set; } = string.Empty;
        public string RawChannelKey { get; set; } = string.Empty;
        public string ChannelName { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public double UnitCoefficient { get; set; } = 1.0;
        public double YMaximum { get; set; } = 1.0;
        public string Color { get; set; } = string.Empty;
        public bool IsSelected { get; set; } = true;
        public string YAxisSide { get; set; } = "Left";
        public double VerticalOffset { get; set; } = 0.0;
        public List<double> Samples { get; set; } = new();
    }
}
