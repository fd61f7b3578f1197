using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Inverter.UI.View.Dialogs;

namespace Inverter.UI.Services.Dialogs;

/// <summary>
/// Screenshot of a screen region: the whole virtual screen is captured first, the user picks a
/// region on it in <see cref="ScreenRegionCaptureWindow"/>, and the picked image goes to the
/// clipboard. Windows only (GDI).
/// </summary>
internal static class ScreenRegionCaptureService
{
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;

    /// <summary>
    /// Returns true when a region was picked and copied, false when the user cancelled.
    /// </summary>
    public static bool CaptureToClipboard(Window? owner)
    {
        // The screen is captured before the overlay opens, so the overlay is not in the shot.
        var screenBitmap = CaptureVirtualScreen();
        var window = new ScreenRegionCaptureWindow(screenBitmap)
        {
            Owner = owner
        };
        if (window.ShowDialog() != true || window.SelectedBitmap is null)
        {
            return false;
        }

        Clipboard.SetImage(window.SelectedBitmap);
        return true;
    }

    /// <summary>
    /// Copies every monitor, in device pixels, into one frozen bitmap; the capture window scales
    /// between these pixels and its DIPs.
    /// </summary>
    private static BitmapSource CaptureVirtualScreen()
    {
        var left = GetSystemMetrics(SmXVirtualScreen);
        var top = GetSystemMetrics(SmYVirtualScreen);
        var width = Math.Max(1, GetSystemMetrics(SmCxVirtualScreen));
        var height = Math.Max(1, GetSystemMetrics(SmCyVirtualScreen));
        var screenDc = GetDC(IntPtr.Zero);
        var memoryDc = CreateCompatibleDC(screenDc);
        var bitmap = CreateCompatibleBitmap(screenDc, width, height);
        var previous = SelectObject(memoryDc, bitmap);
        try
        {
            BitBlt(memoryDc, 0, 0, width, height, screenDc, left, top, SrcCopy | CaptureBlt);
            SelectObject(memoryDc, previous);
            var source = Imaging.CreateBitmapSourceFromHBitmap(
                bitmap,
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr windowHandle);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr windowHandle, IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr deviceContext);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleBitmap(IntPtr deviceContext, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr deviceContext, IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(
        IntPtr destination,
        int x,
        int y,
        int width,
        int height,
        IntPtr source,
        int sourceX,
        int sourceY,
        int rasterOperation);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr deviceContext);
}
