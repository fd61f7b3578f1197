/*
 * Shows a captured screen bitmap across the whole virtual screen and lets the user drag out a
 * rectangle over it. Outside the rectangle the screen is shaded, a label shows the selection's
 * size in bitmap pixels, and an action panel offers confirm or cancel. Mouse handlers and the key
 * handler change the start and end points and the selecting and fixed flags, and all drawing goes
 * through UpdateSelection. On confirm, the rectangle's device-independent coordinates are scaled
 * to pixels and cropped into SelectedBitmap. Escape, a right click, the cancel button and a
 * too-small drag set DialogResult to false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Inverter.UI.Services.Dialogs;

namespace Inverter.UI.View.Dialogs
{
    public partial class ScreenRegionCaptureWindow : Window
    {
        private readonly BitmapSource _screenBitmap;
        /// <summary>
        /// An optional starting rectangle that is shown as an already fixed selection once the
        /// window loads.
        /// </summary>
        private readonly Rect? _defaultSelectionBounds;
        /// <summary>
        /// Bitmap pixels per device-independent unit of the virtual screen; for example, a bitmap
        /// 3840 pixels wide over a virtual screen 1920 wide gives 2.
        /// </summary>
        private readonly double _scaleX;
        private readonly double _scaleY;

        /// <summary>
        /// True only between a left press and its release, while the canvas holds mouse capture.
        /// </summary>
        private bool _isSelecting;
        private Point _selectionStart;
        private Point _selectionEnd;
        /// <summary>
        /// Set once a selection is finished or preset, which enables Enter to confirm it.
        /// </summary>
        private bool _isSelectionFixed;

        public ScreenRegionCaptureWindow(BitmapSource screenBitmap, Rect? defaultSelectionBounds = null)
        {
            InitializeComponent();
            WindowScreenAdaptation.SetIsAdaptationDisabled(this, true);

            _screenBitmap = screenBitmap;
            _defaultSelectionBounds = defaultSelectionBounds;
            ScreenImage.Source = _screenBitmap;
            // Math.Max(1, ...) keeps the divisor from being zero.
            _scaleX = _screenBitmap.PixelWidth / Math.Max(1, SystemParameters.VirtualScreenWidth);
            _scaleY = _screenBitmap.PixelHeight / Math.Max(1, SystemParameters.VirtualScreenHeight);
        }

        public CroppedBitmap? SelectedBitmap { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window covers the entire virtual screen, so canvas points map to bitmap pixels
            // by the scale factors alone, with no offset.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            FullShade.Width = Width;
            FullShade.Height = Height;
            OverlayCanvas.Width = Width;
            OverlayCanvas.Height = Height;
            // The hint is centred horizontally but kept at least 16 from the left edge.
            Canvas.SetLeft(HintPanel, Math.Max(16, (Width - HintPanel.ActualWidth) / 2));
            Canvas.SetTop(HintPanel, 24);
            ApplyDefaultSelectionIfNeeded();
            Activate();
        }

        /// <summary>
        /// The preset rectangle is clipped to the window, and it is ignored if either side is under
        /// 8. Otherwise it is shown as finished, with the action panel and without a drag.
        /// </summary>
        private void ApplyDefaultSelectionIfNeeded()
        {
            if (!_defaultSelectionBounds.HasValue)
            {
                return;
            }

            var bounds = ClampSelectionBounds(_defaultSelectionBounds.Value);
            if (bounds.Width < 8 || bounds.Height < 8)
            {
                return;
            }

            _selectionStart = new Point(bounds.Left, bounds.Top);
            _selectionEnd = new Point(bounds.Right, bounds.Bottom);
            _isSelectionFixed = true;
            Cursor = Cursors.Arrow;
            HintPanel.Visibility = Visibility.Collapsed;
            UpdateSelection(_selectionEnd);
            ShowActionPanel(bounds);
        }

        private void OverlayCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A new press drops any earlier fixed selection and result and starts a fresh drag
            // from this point.
            _isSelectionFixed = false;
            SelectedBitmap = null;
            _isSelecting = true;
            _selectionStart = e.GetPosition(OverlayCanvas);
            _selectionEnd = _selectionStart;
            // Capturing the mouse keeps move and release events arriving even if the pointer
            // leaves the canvas.
            OverlayCanvas.CaptureMouse();
            Cursor = Cursors.Cross;
            HintPanel.Visibility = Visibility.Collapsed;
            ActionPanel.Visibility = Visibility.Collapsed;
            UpdateSelection(_selectionStart);
            e.Handled = true;
        }

        private void OverlayCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isSelecting)
            {
                return;
            }

            _selectionEnd = e.GetPosition(OverlayCanvas);
            UpdateSelection(_selectionEnd);
        }

        private void OverlayCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isSelecting)
            {
                return;
            }

            _isSelecting = false;
            OverlayCanvas.ReleaseMouseCapture();
            _selectionEnd = e.GetPosition(OverlayCanvas);
            // A release with less than 8 by 8, such as a plain click, closes the dialog as
            // cancelled instead of leaving an empty selection.
            if (!HasValidSelection(_selectionEnd))
            {
                DialogResult = false;
            }
            else
            {
                _isSelectionFixed = true;
                Cursor = Cursors.Arrow;
                UpdateSelection(_selectionEnd);
                ShowActionPanel(GetSelectionBounds(_selectionEnd));
            }

            e.Handled = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CancelCapture();
                e.Handled = true;
                return;
            }

            // Enter does nothing while dragging or before any selection exists.
            if (_isSelectionFixed && e.Key == Key.Enter)
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmSelection();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelCapture();
        }

        /// <summary>
        /// The preview event catches a right click anywhere in the window, including over the
        /// panels, and cancels.
        /// </summary>
        private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            CancelCapture();
            e.Handled = true;
        }

        private void CancelCapture()
        {
            if (_isSelecting)
            {
                _isSelecting = false;
                OverlayCanvas.ReleaseMouseCapture();
            }

            DialogResult = false;
        }

        private void ConfirmSelection()
        {
            // If cropping fails because the selection is too small or falls outside the bitmap,
            // the dialog still closes, with false.
            DialogResult = TryCreateSelectedBitmap(_selectionEnd);
        }

        private bool HasValidSelection(Point currentPoint)
        {
            var bounds = GetSelectionBounds(currentPoint);
            return bounds.Width >= 8 && bounds.Height >= 8;
        }

        /// <summary>
        /// UpdateLayout is called so that ActualWidth and ActualHeight are measured before the
        /// panel is positioned. The panel is right-aligned to the selection and kept at least 8
        /// from the edges. It goes below the selection, or above it if it would run off the bottom.
        /// </summary>
        private void ShowActionPanel(Rect selection)
        {
            ActionPanel.Visibility = Visibility.Visible;
            ActionPanel.UpdateLayout();

            var left = Math.Min(
                Math.Max(8, selection.Right - ActionPanel.ActualWidth),
                Math.Max(8, Width - ActionPanel.ActualWidth - 8));
            var top = selection.Bottom + 8;
            if (top + ActionPanel.ActualHeight > Height - 8)
            {
                top = selection.Top - ActionPanel.ActualHeight - 8;
            }

            Canvas.SetLeft(ActionPanel, left);
            Canvas.SetTop(ActionPanel, Math.Min(Math.Max(8, top), Math.Max(8, Height - ActionPanel.ActualHeight - 8)));
        }

        private void UpdateSelection(Point currentPoint)
        {
            var bounds = GetSelectionBounds(currentPoint);
            // A selection thinner than 1 unit is treated as none, and the whole screen is shaded.
            if (bounds.Width < 1 || bounds.Height < 1)
            {
                SelectionRectangle.Visibility = Visibility.Collapsed;
                SizePanel.Visibility = Visibility.Collapsed;
                ShowFullShade();
                return;
            }

            FullShade.Visibility = Visibility.Collapsed;
            UpdateRectangle(SelectionRectangle, bounds);
            SelectionRectangle.Visibility = Visibility.Visible;
            UpdateShades(bounds);
            UpdateSizePanel(bounds);
        }

        private Rect GetSelectionBounds(Point currentPoint)
        {
            // Building a Rect from two points normalises drags in any direction before clipping.
            return ClampSelectionBounds(new Rect(_selectionStart, currentPoint));
        }

        private bool TryCreateSelectedBitmap(Point currentPoint)
        {
            var bounds = GetSelectionBounds(currentPoint);
            if (bounds.Width < 8 || bounds.Height < 8)
            {
                return false;
            }

            // Window units become bitmap pixels; for example, a left of 100 at scale 1.5 gives x =
            // 150.
            var x = (int)Math.Round(bounds.Left * _scaleX);
            var y = (int)Math.Round(bounds.Top * _scaleY);
            var width = (int)Math.Round(bounds.Width * _scaleX);
            var height = (int)Math.Round(bounds.Height * _scaleY);

            // The origin is kept inside the bitmap and the size is shrunk so the crop never
            // extends past its right or bottom edge.
            x = Math.Clamp(x, 0, Math.Max(0, _screenBitmap.PixelWidth - 1));
            y = Math.Clamp(y, 0, Math.Max(0, _screenBitmap.PixelHeight - 1));
            width = Math.Min(width, _screenBitmap.PixelWidth - x);
            height = Math.Min(height, _screenBitmap.PixelHeight - y);
            if (width < 1 || height < 1)
            {
                return false;
            }

            SelectedBitmap = new CroppedBitmap(_screenBitmap, new Int32Rect(x, y, width, height));
            // Freezing makes the cropped bitmap immutable, so it can be read from other threads
            // after the window closes.
            SelectedBitmap.Freeze();
            return true;
        }

        private Rect ClampSelectionBounds(Rect bounds)
        {
            // Orders the corners and clips them to the window. A rectangle lying wholly outside
            // ends up with zero width or height.
            var left = Math.Max(0, Math.Min(bounds.Left, bounds.Right));
            var top = Math.Max(0, Math.Min(bounds.Top, bounds.Bottom));
            var right = Math.Min(Width, Math.Max(bounds.Left, bounds.Right));
            var bottom = Math.Min(Height, Math.Max(bounds.Top, bounds.Bottom));
            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        /// <summary>
        /// The top and bottom bands span the full width, while the left and right bands cover only
        /// the selection's height, so the four bands tile the area around the selection without
        /// overlap.
        /// </summary>
        private void UpdateShades(Rect selection)
        {
            UpdateRectangle(TopShade, new Rect(0, 0, Width, selection.Top));
            UpdateRectangle(BottomShade, new Rect(0, selection.Bottom, Width, Math.Max(0, Height - selection.Bottom)));
            UpdateRectangle(LeftShade, new Rect(0, selection.Top, selection.Left, selection.Height));
            UpdateRectangle(RightShade, new Rect(selection.Right, selection.Top, Math.Max(0, Width - selection.Right), selection.Height));
            TopShade.Visibility = Visibility.Visible;
            BottomShade.Visibility = Visibility.Visible;
            LeftShade.Visibility = Visibility.Visible;
            RightShade.Visibility = Visibility.Visible;
        }

        private void ShowFullShade()
        {
            FullShade.Visibility = Visibility.Visible;
            TopShade.Visibility = Visibility.Collapsed;
            BottomShade.Visibility = Visibility.Collapsed;
            LeftShade.Visibility = Visibility.Collapsed;
            RightShade.Visibility = Visibility.Collapsed;
        }

        private void UpdateSizePanel(Rect selection)
        {
            // The label shows the size the crop will have in bitmap pixels, not in window units.
            SizeText.Text = $"{(int)Math.Round(selection.Width * _scaleX)} × {(int)Math.Round(selection.Height * _scaleY)}";
            SizePanel.Visibility = Visibility.Visible;
            SizePanel.UpdateLayout();

            // The label is left-aligned to the selection and placed above it. If that would come
            // within 8 of the top, it goes below instead.
            var left = Math.Min(Math.Max(8, selection.Left), Math.Max(8, Width - SizePanel.ActualWidth - 8));
            var top = selection.Top - SizePanel.ActualHeight - 6;
            if (top < 8)
            {
                top = selection.Bottom + 6;
            }

            Canvas.SetLeft(SizePanel, left);
            Canvas.SetTop(SizePanel, Math.Min(top, Math.Max(8, Height - SizePanel.ActualHeight - 8)));
        }

        /// <summary>
        /// Sizes are floored at zero, since a negative Width or Height is not allowed on a shape.
        /// </summary>
        private static void UpdateRectangle(System.Windows.Shapes.Rectangle rectangle, Rect bounds)
        {
            rectangle.Width = Math.Max(0, bounds.Width);
            rectangle.Height = Math.Max(0, bounds.Height);
            Canvas.SetLeft(rectangle, bounds.Left);
            Canvas.SetTop(rectangle, bounds.Top);
        }
    }
}
