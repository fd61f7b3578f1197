/*
 * Provides the channel-selection, channel-row, cursor-readout, plot-image and status helpers for
 * the curve acquisition view, plus the record shapes for Y axis slots and saved curve files.
 * Channel rows are built from a picked device channel. Each row is keyed by session id and channel
 * key, coloured by its position, and given a default Y axis from that position. Moving the cursor
 * window shifts both X cursor indices, stores their times, brings them into view and redraws. The
 * cursor readout pass then writes the times and per-axis Y values into every row. The plot host
 * can be rendered at monitor DPI and saved as a PNG.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Inverter.Core;
using Inverter.UI.Base;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;
using Inverter.UI.View.OscillogramConfig;
using Inverter.UI.ViewModel.OscillogramConfig;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Point = System.Windows.Point;

namespace Inverter.UI.View.CurveAcquisition
{
    /// <summary>
    /// CurveAcquisitionConfig.xaml 的交互逻辑
    /// </summary>
    public partial class CurveAcquisitionConfig : BaseUserControl
    {
        /// <summary>
        /// One of four Y axis slots: the key stored on a channel row, whether the axis is on the
        /// right, and its position (0 or 1) on that side.
        /// </summary>
        private sealed record YAxisDescriptor(string Key, bool IsRight, int SlotIndex, string DisplayName);
        private sealed record YAxisRange(double Minimum, double Maximum);

        /// <summary>
        /// Two left and two right axes, whose keys are the same strings ResolveDefaultYAxisSide
        /// assigns.
        /// </summary>
        private static readonly YAxisDescriptor[] YAxisDescriptors =
        {
            new("左1", false, 0, "左1"),
            new("左2", false, 1, "左2"),
            new("右1", true, 0, "右1"),
            new("右2", true, 1, "右2")
        };

        /// <summary>
        /// Saved curve file contents: capture metadata plus one entry per channel. A new document
        /// starts at Version 1 with SavedAt set to the local time when it was constructed.
        /// </summary>
        private sealed class OscilloscopeCurveFileDocument
        {
            public int Version { get; set; } = 1;
            public DateTime SavedAt { get; set; } = DateTime.Now;
            public string ProjectFile { get; set; }
            public DateTime? SamplingStartedAt { get; set; }
            public DateTime? SamplingStoppedAt { get; set; }
            public double SampleIntervalMilliseconds { get; set; }
            public int SampleCount { get; set; }
            public List<OscilloscopeCurveFileChannel> Channels { get; set; } = new();
        }

        private sealed partial class OscilloscopeCurveFileChannel
        {
            public int Order { get; set; }
            public string SessionId { get; set; }
            public ushort ChannelCode { get; set; }
            public double YMinimum { get; set; }
            public int BitStart { get; set; }
            public int BitLength { get; set; }
            public bool IsInverted { get; set; }
        }

        #region Private Methods

        /// <summary>
        /// Picks the rows an action applies to in this order: the multi-selection, then the single
        /// current item, then every channel if fallbackToAll is set, otherwise an empty list.
        /// Without a bound OscillogramConfigViewModel it returns an empty array whatever the flag.
        /// </summary>
        private IReadOnlyList<OscilloscopeChannelRowViewModel> GetTargetChannels(bool fallbackToAll = false)
        {
            if (DataContext is not OscillogramConfigViewModel vm)
            {
                return Array.Empty<OscilloscopeChannelRowViewModel>();
            }

            var multiSelected = ChannelGrid.SelectedItems
                .Cast<OscilloscopeChannelRowViewModel>()
                .ToList();
            if (multiSelected.Count > 0)
            {
                return multiSelected;
            }

            if (ChannelGrid.SelectedItem is OscilloscopeChannelRowViewModel selected)
            {
                return new[] { selected };
            }

            // ToList takes a snapshot, so the returned list does not follow later additions or
            // removals in vm.Channels.
            return fallbackToAll
                ? vm.Channels.ToList()
                : new List<OscilloscopeChannelRowViewModel>();
        }

        /// <summary>
        /// Builds an unsampled definition for one slot whose key is unique per slot, e.g. slot 2
        /// gives "pad-2". The other arguments are zeroes, an empty string and ones.
        /// </summary>
        private static OscilloscopeChannelDefinition CreateNoSampleChannelDefinition(int slotIndex)
        {
            return new OscilloscopeChannelDefinition(
                $"pad-{slotIndex}",
                "不采样",
                0,
                string.Empty,
                0d,
                1d,
                1d,
                0,
                0);
        }

        /// <summary>
        /// Turns a picked device channel into a grid row. The row key joins session and channel so
        /// the same channel on two devices stays distinct. The colour picked for index is passed in
        /// both colour positions. The text fields start as "0.0" or "--" until the next cursor
        /// update fills them.
        /// </summary>
        private static OscilloscopeChannelRowViewModel CreateChannelRow(SelectedOscilloscopeChannel selection, int index)
        {
            var device = selection.Device;
            var item = selection.Channel;
            var color = PickNextChannelColor(index);
            var row = new OscilloscopeChannelRowViewModel(
                BuildChannelKey(device.SessionId, item.Key),
                item.Key,
                device.SessionId,
                device.DeviceName,
                item.DisplayName,
                item.ChannelCode,
                color,
                true,
                "0.0",
                "--",
                "--",
                "--",
                "0.0",
                "0.0",
                item.Unit,
                item.YMinimum,
                item.YMaximum,
                color,
                item.UnitCoefficient,
                item.BitStart,
                item.BitLength,
                null,
                item.ParameterKey,
                item.ParameterAddress)
            {
                YAxisSide = ResolveDefaultYAxisSide(index)
            };
            return row;
        }

        /// <summary>
        /// Alternates the first four channels between sides: 0 to left 1, 1 to right 1, 2 to left
        /// 2, 3 to right 2. Index 4 and above, and any negative index, fall back to left 1.
        /// </summary>
        private static string ResolveDefaultYAxisSide(int index)
        {
            return index switch
            {
                0 => "左1",
                1 => "右1",
                2 => "左2",
                3 => "右2",
                _ => "左1"
            };
        }

        /// <summary>
        /// E.g. session "S1" with channel "Iq" gives "S1:Iq".
        /// </summary>
        private static string BuildChannelKey(string sessionId, string channelKey)
        {
            return $"{sessionId}:{channelKey}";
        }

        /// <summary>
        /// Shifts both X cursors by the same delta, which keeps their gap unless clamping to
        /// 0..WaveHistoryCapacity-1 stops one of them. With capacity 1000, cursors at 990 and 995
        /// and delta +10 both end at 999. The cursor seconds are stored before scrolling and
        /// redrawing.
        /// </summary>
        private void MoveCursorWindow(int delta)
        {
            _leftCursorIndex = Math.Clamp(_leftCursorIndex + delta, 0, WaveHistoryCapacity - 1);
            _rightCursorIndex = Math.Clamp(_rightCursorIndex + delta, 0, WaveHistoryCapacity - 1);
            StoreXCursorSeconds();
            EnsureIndicesVisible(_leftCursorIndex, _rightCursorIndex);
            RefreshDisplayState();
        }

        /// <summary>
        /// X values are shared by all rows. Y values are computed for each row from the top and
        /// bottom cursor ratios against that row's own axis, so rows on different axes read
        /// different values at the same cursor height.
        /// </summary>
        private void UpdateCursorChannelValues()
        {
            if (DataContext is not OscillogramConfigViewModel vm)
            {
                return;
            }

            var x1Seconds = _leftCursorSeconds;
            var x2Seconds = _rightCursorSeconds;
            // The absolute value keeps the span non-negative when the cursors cross. E.g. 0.25 s
            // and 0.1 s show 0.150000 in the header and 0.150 in the rows.
            var deltaX = Math.Abs(x2Seconds - x1Seconds);
            LeftTimeText.Text = FormatTimeTick(x1Seconds);
            RightTimeText.Text = FormatTimeTick(x2Seconds);
            TimeDeltaText.Text = deltaX.ToString("F6");

            foreach (var channel in vm.Channels)
            {
                var axisKey = GetYAxisKey(channel);
                var y1 = GetYCursorValueForAxis(_topCursorRatio, axisKey);
                var y2 = GetYCursorValueForAxis(_bottomCursorRatio, axisKey);
                channel.X1 = x1Seconds.ToString("F3");
                channel.X2 = x2Seconds.ToString("F3");
                channel.DeltaX = deltaX.ToString("F3");
                channel.Y1 = y1.ToString("F1");
                channel.Y2 = y2.ToString("F1");
                // The difference uses the unrounded values, so it can differ in the last digit
                // from subtracting the displayed Y1 and Y2.
                channel.DeltaY = Math.Abs(y1 - y2).ToString("F1");
            }
        }

        /// <summary>
        /// Forces a layout pass so ActualWidth and ActualHeight are current, then converts them to
        /// device pixels. E.g. 800×400 at 150% scaling gives 1200×600. Math.Max keeps each side at
        /// least one pixel when the host has no size.
        /// </summary>
        private RenderTargetBitmap RenderPlotBitmap()
        {
            PlotHost.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(PlotHost);
            var pixelWidth = Math.Max(1, (int)Math.Ceiling(PlotHost.ActualWidth * dpi.DpiScaleX));
            var pixelHeight = Math.Max(1, (int)Math.Ceiling(PlotHost.ActualHeight * dpi.DpiScaleY));
            // Passing the real DPI keeps the rendered image at its on-screen size instead of
            // treating the pixels as 96 DPI.
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(PlotHost);
            return bitmap;
        }

        /// <summary>
        /// Writes a single-frame PNG of the plot. File.Create replaces any existing file, and the
        /// stream is disposed after the encoder saves.
        /// </summary>
        private void SavePlotToPng(string filePath)
        {
            var bitmap = RenderPlotBitmap();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(filePath);
            encoder.Save(stream);
        }

        private static void ShowReservedMessage(string message)
        {
            AppMessageBox.ShowInfo(message, "曲线采集");
        }

        /// <summary>
        /// Records the text as the status before showing it in a box owned by the window that
        /// contains this control.
        /// </summary>
        private void ShowOscilloscopePrompt(string message)
        {
            StatusTextSafe(message);
            AppMessageBox.ShowInfo(message, "曲线采集", Window.GetWindow(this));
        }

        /// <summary>
        /// The field is updated even with no view model bound. When one is bound it also receives
        /// the message and its overlay metrics are refreshed.
        /// </summary>
        private void StatusTextSafe(string message)
        {
            _statusMessage = message;
            if (DataContext is OscillogramConfigViewModel vm)
            {
                vm.StatusMessage = message;
                RefreshOverlayMetrics(vm);
            }
        }
        #endregion Private Methods
    }
}
