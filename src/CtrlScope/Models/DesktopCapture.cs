/*
 * Holds one captured desktop bitmap with its screen origin, pixel size and the time spent
 * capturing and converting it.
 */
using System.Windows.Media.Imaging;

namespace CtrlScope.Models;

public sealed record DesktopCapture(
    BitmapSource Image,
    int ScreenLeft,
    int ScreenTop,
    int PixelWidth,
    int PixelHeight,
    long PrintWindowMs,
    long ConvertMs)
{
    public long TotalMs => PrintWindowMs + ConvertMs;

    /// <summary>
    /// Bounds are half-open: ScreenLeft plus PixelWidth is already outside.
    /// </summary>
    public bool ContainsScreenPoint(int screenX, int screenY) =>
        screenX >= ScreenLeft && screenX < ScreenLeft + PixelWidth
        && screenY >= ScreenTop && screenY < ScreenTop + PixelHeight;

    /// <summary>
    /// Assumes four bytes per pixel, so 1920x1080 gives about 7.9.
    /// </summary>
    public double ApproximateMegabytes => PixelWidth * (double)PixelHeight * 4d / 1048576d;

    public override string ToString() =>
        $"{PixelWidth}x{PixelHeight} @({ScreenLeft},{ScreenTop}) " +
        $"print={PrintWindowMs}ms convert={ConvertMs}ms total={TotalMs}ms " +
        $"approx={ApproximateMegabytes:F1}MB";
}
