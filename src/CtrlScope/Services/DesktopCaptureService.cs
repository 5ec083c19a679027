/*
 * Copies the desktop host window's contents into a GDI bitmap with PrintWindow and converts that
 * bitmap to a frozen WPF BitmapSource. It returns the image with the window's screen position, its
 * size and the time spent in each stage; any failed step returns null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using CtrlScope.Models;

namespace CtrlScope.Services;

/// <summary>
/// デスクトップ表示領域だけを PrintWindow で取得し、WPF の
/// ImageSource にする。
/// </summary>
public sealed class DesktopCaptureService
{
  public DesktopCapture? Capture(DesktopTarget target)
  {
    if (!NativeMethods.GetWindowRect(target.Host, out var rect))
    {
      return null;
    }

    var width = rect.Right - rect.Left;
    var height = rect.Bottom - rect.Top;
    // A zero or negative size would make the Bitmap constructor throw, so it is treated as a
    // failed capture.
    if (width <= 0 || height <= 0)
    {
      return null;
    }

    var printStarted = Stopwatch.StartNew();
    using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
    using (var graphics = Graphics.FromImage(bitmap))
    {
      var hdc = graphics.GetHdc();
      try
      {
        if (!NativeMethods.PrintWindow(target.Host, hdc, NativeMethods.PW_RENDERFULLCONTENT))
        {
          return null;
        }
      }
      finally
      {
        // Runs even on the early return, because the HDC must be released before the Graphics and
        // the Bitmap are disposed.
        graphics.ReleaseHdc(hdc);
      }
    }
    printStarted.Stop();

    var convertStarted = Stopwatch.StartNew();
    BitmapSource source;
    var hBitmap = bitmap.GetHbitmap();
    try
    {
      source = Imaging.CreateBitmapSourceFromHBitmap(
          hBitmap,
          IntPtr.Zero,
          Int32Rect.Empty,
          BitmapSizeOptions.FromEmptyOptions());
      // Freezing lets the UI thread use an image that was produced on a pool thread.
      source.Freeze();
    }
    finally
    {
      // GetHbitmap creates a new GDI object, and the caller must delete it.
      NativeMethods.DeleteObject(hBitmap);
    }
    convertStarted.Stop();

    return new DesktopCapture(
        source,
        rect.Left,
        rect.Top,
        width,
        height,
        printStarted.ElapsedMilliseconds,
        convertStarted.ElapsedMilliseconds);
  }
}
