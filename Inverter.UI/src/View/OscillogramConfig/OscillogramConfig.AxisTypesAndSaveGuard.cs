/*
 * Defines the nested data shapes used by the oscillogram configuration view: a fixed table of four
 * Y axes, a document and channel layout for saved curve data, and a guard that decides whether
 * captured data may still be saved. The guard holds the channel snapshot from when sampling
 * completed. Before a save, it compares that snapshot with the current channels and refuses on any
 * difference, returning a user-facing reason.
 */
using AvalonDock.Layout;
using Inverter.Core;
using Inverter.Protocol;
using Inverter.UI.Base;
using Microsoft.Win32;
using Shapes = System.Windows.Shapes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Inverter.UI.View.OscillogramConfig;

/// <summary>
/// OscillogramConfig.xaml 的交互逻辑
/// </summary>
public partial class OscillogramConfig : BaseUserControl
{
    private sealed record YAxisRange(double Minimum, double Maximum);

    /// <summary>
    /// SlotIndex counts within one side only, so IsRight and SlotIndex together are needed to
    /// identify an axis.
    /// </summary>
    private sealed record YAxisDescriptor(string Key, bool IsRight, int SlotIndex, string DisplayName);

    /// <summary>
    /// Two axes per side, with slots restarting at 0 on each side; for example, the fourth entry is
    /// IsRight true with slot 1.
    /// </summary>
    private static readonly YAxisDescriptor[] YAxisDescriptors =
    [
        new("左1", false, 0, "左1"),
        new("左2", false, 1, "左2"),
        new("右1", true, 0, "右1"),
        new("右2", true, 1, "右2")
    ];

    /// <summary>
    /// Version starts at 1, and SavedAt takes the time the instance is constructed unless it is
    /// overwritten.
    /// </summary>
    private sealed class OscilloscopeCurveFileDocument
    {
        public int Version { get; set; } = 1;

        public string? ProjectFile { get; set; }

        public DateTime? SamplingStartedAt { get; set; }

        public DateTime? SamplingStoppedAt { get; set; }

        public DateTime SavedAt { get; set; } = DateTime.Now;

        public double SampleIntervalMilliseconds { get; set; }

        public int SampleCount { get; set; }

        public List<OscilloscopeCurveFileChannel> Channels { get; set; } = [];
    }

    /// <summary>
    /// The defaults give a unit Y range from 0 to 1, a coefficient of 1, a selected channel and a
    /// left-side axis, which is stored as text rather than a flag.
    /// </summary>
    private sealed class OscilloscopeCurveFileChannel
    {
        public int Order { get; set; }

        public string DeviceName { get; set; } = string.Empty;

        public string ChannelKey { get; set; } = string.Empty;

        public string RawChannelKey { get; set; } = string.Empty;

        public string SessionId { get; set; }

        public ushort ChannelCode { get; set; }

        public string ChannelName { get; set; } = string.Empty;

        public string Unit { get; set; } = string.Empty;

        public double UnitCoefficient { get; set; } = 1d;

        public double YMinimum { get; set; }

        public double YMaximum { get; set; } = 1d;

        public string Color { get; set; } = string.Empty;

        public bool IsSelected { get; set; } = true;

        public string YAxisSide { get; set; } = "Left";

        public int BitStart { get; set; }

        public int BitLength { get; set; }

        public bool IsInverted { get; set; }

        public double VerticalOffset { get; set; }

        public List<double> Samples { get; set; } = [];
    }

    /// <summary>
    /// The channel list is the snapshot taken at completion; StartedAt may be null.
    /// </summary>
    private sealed record OscilloscopeCurveDataSaveGuard(
        DateTime CompletedAt,
        DateTime? StartedAt,
        IReadOnlyList<OscilloscopeCurveChannelGuard> Channels)
    {
        /// <summary>
        /// The count check runs first so that indexing currentChannels inside the loop stays within
        /// range; reason stays empty only on success.
        /// </summary>
        public bool Matches(IReadOnlyList<OscilloscopeCurveChannelGuard> currentChannels, out string reason)
        {
            reason = string.Empty;
            if (currentChannels.Count != Channels.Count)
            {
                reason = "采集完成后通道个数已变化，本次曲线数据不允许保存。";
                return false;
            }

            // Pairs are compared by position, so the first mismatching pair ends the check.
            for (var i = 0; i < Channels.Count; i++)
            {
                var original = Channels[i];
                var current = currentChannels[i];
                if (!original.Matches(current))
                {
                    reason = "采集完成后通道已删除、顺序变化或执行过信号上移/下移，本次曲线数据不允许保存。";
                    return false;
                }
            }

            return true;
        }
    }
}
