/*
 * Builds oscilloscope channel rows and drives the measurement cursors for the oscillogram view.
 * Selected catalog channels become rows with a colour, a default Y axis picked by position and a
 * key that joins session id and channel key. After a language change, matching rows are renamed.
 * The X cursors move as sample indices held inside the visible view. The Y cursors are kept as
 * height ratios. Both feed the X1/X2/Y1/Y2 readouts that UpdateCursorChannelValues writes into
 * every row. Any change to a cursor index must be followed by StoreXCursorSeconds, because the
 * readouts use the stored seconds and not the indices.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Threading;
using Inverter.Core.Connections;
using Inverter.Core.Parameters;
using Inverter.Core.Sessions;
using Inverter.Project.Projects;
using Inverter.UI.Base;
using Inverter.UI.Localization;
using Inverter.UI.Services.Oscilloscope;
using Inverter.UI.View.Dialogs;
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
        /// Captures a channel row's position, keys, names and vertical offset so that two captures
        /// can be compared with Matches.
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
                // Order comes from the caller, not from the row, so the same row captured at two
                // list positions gives two different guards.
                return new(
                    order,
                    channel.ChannelKey,
                    channel.RawChannelKey,
                    channel.DeviceName,
                    channel.ChannelName,
                    channel.VerticalOffset);
            }

            public bool Matches(OscilloscopeCurveChannelGuard other)
            {
                // Strings match regardless of case, and offsets count as equal when they differ by
                // less than 0.000001, so 1.0 and 1.0000005 match but 1.0 and 1.00001 do not.
                return Order == other.Order
                    && string.Equals(ChannelKey, other.ChannelKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(RawChannelKey, other.RawChannelKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(DeviceName, other.DeviceName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ChannelName, other.ChannelName, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs(VerticalOffset - other.VerticalOffset) < 0.000001;
            }
        }

        /// <summary>
        /// Names the cursor line a mouse drag is moving; None means no drag is in progress and
        /// MoveDraggingCursor does nothing.
        /// </summary>
        private enum PlotCursorDragTarget
        {
            None,
            Left,
            Right,
            Top,
            Bottom
        }

        private static string T(string keyOrText)
        {
            return UiLanguageService.Instance.Translate(keyOrText);
        }

        /// <summary>
        /// Arguments are applied after translation, so the placeholders must be present in the
        /// translated text.
        /// </summary>
        private static string F(string keyOrText, params object[] args)
        {
            return string.Format(T(keyOrText), args);
        }

        private void StatusTextSafe(string message)
        {
            // The message is kept in _statusMessage even when no view model is attached yet.
            _statusMessage = message;
            if (DataContext is OscillogramConfigViewModel vm)
            {
                vm.StatusMessage = message;
                RefreshOverlayMetrics(vm);
            }
        }

        private void ShowOscilloscopePrompt(string message)
        {
            // The status line is updated before the modal box opens, so the message stays visible
            // after the box is closed.
            StatusTextSafe(message);
            AppMessageBox.ShowInfo(message, T("Ui.Oscilloscope.Title|示波器"), Window.GetWindow(this));
        }

        /// <summary>
        /// Looks a channel's session up by its id; callers fall back to the device name.
        /// </summary>
        private static IDeviceSession? FindSessionForSelection(OscillogramConfigViewModel viewModel, string? sessionId)
        {
            return viewModel.FindSessionById(sessionId);
        }

        /// <summary>
        /// A channel read from a parameter takes that parameter's display name in the current
        /// language; any other channel keeps its catalog name, translated.
        /// </summary>
        private static string LocalizeChannelName(IDeviceSession session, string? parameterKey, string channelName)
        {
            // definition stays null when the key is blank or the catalog has no such parameter,
            // and the catalog name is then translated instead.
            ParameterDefinition? definition = null;
            if (!string.IsNullOrWhiteSpace(parameterKey))
            {
                session.Catalog.TryGetDefinition(parameterKey, out definition);
            }

            return definition is null
                ? T(channelName)
                : ParameterLocalizationService.Instance.GetDisplayName(definition);
        }

        /// <summary>
        /// Renames the rows that match a catalog channel of their device after a language change;
        /// rows with no match keep their names.
        /// </summary>
        private void RefreshLocalizedChannelNames()
        {
            // Without the expected view model there are no rows to rename.
            if (DataContext is not OscillogramConfigViewModel viewModel)
            {
                return;
            }

            foreach (OscilloscopeChannelRowViewModel row in viewModel.Channels)
            {
                // The session id is tried first; the device name is only a fallback when no
                // session has that id.
                IDeviceSession? session = viewModel.FindSessionById(row.SessionId) ?? viewModel.FindSessionByDeviceName(row.DeviceName);
                // The catalog variant depends on whether this is a curve-acquisition view model,
                // and only the first entry whose key matches the raw channel key (ignoring case)
                // is used.
                RealOscilloscopeChannelDefinition? definition = session is null
                    ? null
                    : GetChannelCatalog(session, viewModel is CurveAcquisitionConfigViewModel)
                        .FirstOrDefault(channel => string.Equals(channel.Key, row.RawChannelKey, StringComparison.OrdinalIgnoreCase));
                if (session is not null && definition is not null)
                {
                    row.ChannelName = LocalizeChannelName(session, row.ParameterKey, definition.DisplayName);
                }
            }
        }

        private static OscilloscopeChannelRowViewModel CreateChannelRow(SelectedOscilloscopeChannel selection, int index)
        {
            var device = selection.Device;
            var item = selection.Channel;
            // The same colour is passed in two places in the row. The string arguments are fixed
            // starting texts, and the visible flag is true.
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
        /// Index 0 gives "左1", 1 gives "右1", 2 gives "左2" and 3 gives "右2". Any other index, for
        /// example the fifth channel at index 4, shares "左1" with the first channel.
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

        private static string BuildChannelKey(string sessionId, string channelKey)
        {
            // Session "A" and channel "B" give "A:B", so equal channel keys from different
            // sessions stay distinct.
            return $"{sessionId}:{channelKey}";
        }

        private void MoveCursorWindow(int delta)
        {
            // Both cursors move by the same delta but are clamped separately, so at an edge (0 or
            // 8191) the window narrows.
            _leftCursorIndex = Math.Clamp(_leftCursorIndex + delta, 0, WaveHistoryCapacity - 1);
            _rightCursorIndex = Math.Clamp(_rightCursorIndex + delta, 0, WaveHistoryCapacity - 1);
            // Seconds are stored before the visibility and display refresh, so both of those read
            // the new cursor times.
            StoreXCursorSeconds();
            EnsureIndicesVisible(_leftCursorIndex, _rightCursorIndex);
            RefreshDisplayState();
        }

        private void UpdateCursorChannelValues()
        {
            if (DataContext is not OscillogramConfigViewModel vm)
            {
                return;
            }

            // The readouts use the stored seconds, not the indices, so they are stale unless
            // StoreXCursorSeconds ran after the last index change.
            var x1Seconds = _leftCursorSeconds;
            var x2Seconds = _rightCursorSeconds;
            // The delta is absolute, so a left cursor dragged past the right one still gives a
            // positive width.
            var deltaX = Math.Abs(x2Seconds - x1Seconds);
            LeftTimeText.Text = FormatTimeTick(x1Seconds);
            RightTimeText.Text = FormatTimeTick(x2Seconds);
            TimeDeltaText.Text = deltaX.ToString("F6");

            foreach (var channel in vm.Channels)
            {
                // Each channel's Y values come from its own axis range, so one cursor ratio gives
                // different values for channels on different axes.
                var axisKey = GetYAxisKey(channel);
                var y1 = GetYCursorValueForAxis(_topCursorRatio, axisKey);
                var y2 = GetYCursorValueForAxis(_bottomCursorRatio, axisKey);
                channel.X1 = x1Seconds.ToString("F3");
                channel.X2 = x2Seconds.ToString("F3");
                channel.DeltaX = deltaX.ToString("F3");
                channel.Y1 = y1.ToString("F1");
                channel.Y2 = y2.ToString("F1");
                channel.DeltaY = Math.Abs(y1 - y2).ToString("F1");
            }
        }

        /// <summary>
        /// X drags move a sample index held inside the visible view, and a position that cannot be
        /// mapped to a sample leaves the cursor where it is. Y drags store a height ratio, and the
        /// legacy Y values are then recomputed from the ratios.
        /// </summary>
        private void MoveDraggingCursor(WpfPoint position)
        {
            if (_draggingCursor == PlotCursorDragTarget.None)
            {
                return;
            }

            if (_draggingCursor == PlotCursorDragTarget.Left)
            {
                if (!TryMapCanvasXToSampleIndex(position.X, out var leftIndex))
                {
                    return;
                }

                _leftCursorIndex = ClampCursorIndex(leftIndex, _viewStartIndex, _viewEndIndex);
                StoreXCursorSeconds();
                return;
            }

            if (_draggingCursor == PlotCursorDragTarget.Right)
            {
                if (!TryMapCanvasXToSampleIndex(position.X, out var rightIndex))
                {
                    return;
                }

                _rightCursorIndex = ClampCursorIndex(rightIndex, _viewStartIndex, _viewEndIndex);
                StoreXCursorSeconds();
                return;
            }

            // Only Top and Bottom remain at this point, so the last branch handles Bottom.
            var cursorRatio = MapCanvasYToCursorRatio(position.Y);

            if (_draggingCursor == PlotCursorDragTarget.Top)
            {
                _topCursorRatio = cursorRatio;
                UpdateLegacyYCursorValuesFromRatios();
                return;
            }

            _bottomCursorRatio = cursorRatio;
            UpdateLegacyYCursorValuesFromRatios();
        }

        private static int ClampCursorIndex(int value, int minimum, int maximum)
        {
            // When the range is inverted (maximum below minimum), minimum is returned, because
            // Math.Clamp throws in that case.
            return maximum < minimum ? minimum : Math.Clamp(value, minimum, maximum);
        }

        private double MapCanvasYToValue(double canvasY)
        {
            // Without an axis choice, values are read on the "左1" axis.
            return MapCanvasYToValue(canvasY, false);
        }

        private double MapCanvasYToValue(double canvasY, bool useRightAxis)
        {
            return MapCanvasYToValue(canvasY, useRightAxis ? "右1" : "左1");
        }

        private double MapCanvasYToValue(double canvasY, string axisKey)
        {
            // Height is at least 1, so a canvas smaller than its margins cannot divide by zero.
            // Points above or below the plot give the axis maximum or minimum. Example: plot
            // height 200, a point 50 below the plot top and a range of -10 to 10 give ratio 0.25
            // and a value of 10 - 0.25 × 20 = 5.
            var plotHeight = Math.Max(1, WaveCanvas.ActualHeight - PlotTop - PlotBottom);
            var localY = Math.Clamp(canvasY - PlotTop, 0, plotHeight);
            var ratio = localY / plotHeight;
            var range = GetYAxisRange(axisKey);
            return range.Maximum - (ratio * (range.Maximum - range.Minimum));
        }

        private void SetNearestCursor(int sampleIndex)
        {
            // Ties go to the left cursor: with the cursors at 100 and 200, a click at 150 moves
            // the left one.
            var distanceToLeft = Math.Abs(sampleIndex - _leftCursorIndex);
            var distanceToRight = Math.Abs(sampleIndex - _rightCursorIndex);

            if (distanceToLeft <= distanceToRight)
            {
                _leftCursorIndex = ClampCursorIndex(sampleIndex, _viewStartIndex, _viewEndIndex);
                StoreXCursorSeconds();
                return;
            }

            _rightCursorIndex = ClampCursorIndex(sampleIndex, _viewStartIndex, _viewEndIndex);
            StoreXCursorSeconds();
        }

        private void MoveSelectedChannelRow(int direction)
        {
            // A zero direction, a missing view model or a list of one row leaves the order
            // unchanged.
            if (direction == 0 ||
                DataContext is not OscillogramConfigViewModel viewModel ||
                viewModel.Channels.Count <= 1)
            {
                return;
            }

            var row = GetSingleTargetChannelRow(viewModel);
            if (row == null)
            {
                return;
            }

            var sourceIndex = viewModel.Channels.IndexOf(row);
            if (sourceIndex < 0)
            {
                return;
            }

            // The target is clamped, so moving the first row up or the last row down only
            // reselects it.
            var targetIndex = Math.Clamp(sourceIndex + direction, 0, viewModel.Channels.Count - 1);
            if (targetIndex == sourceIndex)
            {
                SelectChannelRow(row);
                return;
            }

            // After the move, the display and channel snapshot are refreshed, the completed-curve
            // save guard is cleared and the new order is saved, in that order.
            viewModel.Channels.Move(sourceIndex, targetIndex);
            SelectChannelRow(row);
            RefreshDisplayState();
            RefreshChannelSnapshot();
            InvalidateCompletedCurveDataSaveGuard();
            SaveOscilloscopeChannelsSnapshot();
        }

        private OscilloscopeChannelRowViewModel? GetSingleTargetChannelRow(OscillogramConfigViewModel viewModel)
        {
            // Only the grid's current item is used. The result is null when nothing is selected or
            // the item is not a channel row.
            return ChannelGrid.SelectedItem as OscilloscopeChannelRowViewModel;
        }
    }
}
