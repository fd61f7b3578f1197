using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Threading;
using Inverter.Core.Connections;
using Inverter.Core.Sessions;
using Inverter.Project.Projects;
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.ViewModel.OscillogramConfig;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;

namespace Inverter.UI.View.OscillogramConfig
{
    /// <summary>
    /// OscillogramConfig.xaml 的交互逻辑
    /// </summary>
    public partial class OscillogramConfig : BaseUserControl
    {
        /// <summary>
        /// Snapshot of one plotted channel, compared with a later snapshot to tell whether the
        /// curve setup changed. Value equality from the record is not used for this; Matches
        /// applies its own rules.
        /// </summary>
        private sealed record OscilloscopeCurveChannelGuard(
            int Order,
            string ChannelKey,
            string RawChannelKey,
            string DeviceName,
            string ChannelName,
            double VerticalOffset)
        {
            public static OscilloscopeCurveChannelGuard FromChannel(OscilloscopeChannelRowViewModel channel, int order)
            {
                return new(
                    order,
                    channel.ChannelKey,
                    channel.RawChannelKey,
                    channel.DeviceName,
                    channel.ChannelName,
                    channel.VerticalOffset);
            }

            /// <summary>
            /// Text fields compare case-insensitively, so a key differing only in letter case
            /// counts as unchanged. Offsets within 0.000001 are treated as equal, so a round-trip
            /// of 1.5 to 1.5000000001 is not a change.
            /// </summary>
            public bool Matches(OscilloscopeCurveChannelGuard other)
            {
                // Order is compared exactly, so the same channels in a new order count as a
                // change.
                return Order == other.Order
                    && string.Equals(ChannelKey, other.ChannelKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(RawChannelKey, other.RawChannelKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(DeviceName, other.DeviceName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ChannelName, other.ChannelName, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(VerticalOffset - other.VerticalOffset) < 0.000001;
            }
        }

        /// <summary>
        /// Which plot cursor a drag is moving; None means no cursor drag is in progress.
        /// </summary>
        private enum PlotCursorDragTarget
        {
            None,
            Left,
            Right,
            Top,
            Bottom
        }
    }
}
