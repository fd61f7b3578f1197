/*
 * Draws a custom progress track whose fill, thumb, badge and badge pointer follow the
 * ProgressValue of the ParameterReadProgressDialogViewModel found in DataContext. The window
 * subscribes to that view model's PropertyChanged and moves the subscription when DataContext
 * changes. It detaches on close. The visuals are recomputed on load, on DataContext change, on a
 * ProgressValue change and when the track host is resized, because each position depends on the
 * track's rendered width.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Inverter.UI.ViewModel.Dialogs;

namespace Inverter.UI.View.Dialogs
{
    public partial class ParameterReadDownloadProgressDialog : Window
    {
        public ParameterReadDownloadProgressDialog()
        {
            InitializeComponent();
            DataContextChanged += ParameterReadDownloadProgressDialog_DataContextChanged;
            // Before the first layout the track's ActualWidth is zero and UpdateProgressVisuals
            // returns early, so the first real placement happens here.
            Loaded += (_, _) => UpdateProgressVisuals();
            // Removing the handler on close means the view model's event no longer holds a
            // delegate that references this window.
            Closed += (_, _) => DetachViewModel(DataContext as ParameterReadProgressDialogViewModel);
        }

        private void ParameterReadDownloadProgressDialog_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is detached before the new one is attached, so at most one view
            // model drives this window.
            DetachViewModel(e.OldValue as ParameterReadProgressDialogViewModel);
            AttachViewModel(e.NewValue as ParameterReadProgressDialogViewModel);
            UpdateProgressVisuals();
        }

        private void AttachViewModel(ParameterReadProgressDialogViewModel? viewModel)
        {
            if (viewModel is not null)
            {
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void DetachViewModel(ParameterReadProgressDialogViewModel? viewModel)
        {
            if (viewModel is not null)
            {
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParameterReadProgressDialogViewModel.ProgressValue))
            {
                UpdateProgressVisuals();
            }
        }

        private void ReadProgressTrackHost_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateProgressVisuals();
        }

        private void UpdateProgressVisuals()
        {
            if (DataContext is not ParameterReadProgressDialogViewModel viewModel)
            {
                return;
            }

            var trackWidth = ReadProgressTrackHost.ActualWidth;
            // With no measured width there is nothing to place, so the previous layout is kept.
            if (trackWidth <= 0)
            {
                return;
            }

            // ProgressValue is read as a percentage; for example, 50 on a 200-wide track gives a
            // fillWidth of 100 and a fill of 99.
            var percentage = Math.Clamp(viewModel.ProgressValue / 100d, 0d, 1d);
            var borderThickness = 1d;
            var fillWidth = trackWidth * percentage;
            // The 1-unit border is taken off the fill, and a fill no wider than the border
            // collapses to zero.
            var contentWidth = fillWidth <= borderThickness
                ? 0d
                : Math.Max(0d, fillWidth - borderThickness);

            ReadProgressFill.Width = contentWidth;

            // Before the thumb has rendered, its ActualWidth is zero, so its declared Width is
            // used instead.
            var thumbWidth = ReadProgressThumb.ActualWidth > 0
                ? ReadProgressThumb.ActualWidth
                : ReadProgressThumb.Width;
            // The thumb is centred on the fill edge and clamped inside the track; for example, a
            // track of 200, a thumb of 12 and 100% give 194, which is clamped to 188.
            var thumbLeft = Math.Clamp(fillWidth - thumbWidth / 2d, 0d, Math.Max(0d, trackWidth - thumbWidth));
            ReadProgressThumb.Margin = new Thickness(thumbLeft, 0, 0, 0);

            var badgeWidth = ReadProgressBadge.ActualWidth > 0
                ? ReadProgressBadge.ActualWidth
                : ReadProgressBadge.MinWidth;
            var badgeLeft = Math.Clamp(fillWidth - badgeWidth / 2d, 0d, Math.Max(0d, trackWidth - badgeWidth));
            Canvas.SetLeft(ReadProgressBadge, badgeLeft);
            Canvas.SetTop(ReadProgressBadge, 0);

            var pointerWidth = ReadProgressBadgePointer.RenderedGeometry.Bounds.Width > 0
                ? ReadProgressBadgePointer.RenderedGeometry.Bounds.Width
                : 8d;
            var pointerLeft = Math.Clamp(fillWidth - pointerWidth / 2d, 0d, Math.Max(0d, trackWidth - pointerWidth));
            Canvas.SetLeft(ReadProgressBadgePointer, pointerLeft);
            // The pointer sits directly under the badge, one unit up, so the two shapes overlap.
            Canvas.SetTop(ReadProgressBadgePointer, Math.Max(0, ReadProgressBadge.ActualHeight - 1));
        }
    }
}
