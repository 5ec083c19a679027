/*
 * Shows a round window filled with an image brush that is cropped from the desktop capture, so the
 * circle shows the desktop beneath it. ApplyAppearance sizes the window and builds the circle and
 * ring geometry. MoveTo centers the window on a screen point using Win32 coordinates and aims the
 * brush viewbox at the matching part of the capture. A message hook answers hit tests so that only
 * points inside the circle reach the window, and left or right presses there are raised as
 * DesktopClickRequested.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CtrlScope.Models;
using CtrlScope.Services;

namespace CtrlScope.Views;

/// <summary>
/// デスクトップの画像を円形に切り抜いて表示するオーバーレイ。
/// </summary>
public partial class OverlayWindow : Window
{
  private const int OffScreenPosition = -10000;

  private bool _isShown;
  private OverlayAppearance _appearance = OverlayAppearance.Default;
  private double _lastDpiScale = 1.0;

  public OverlayWindow()
  {
    InitializeComponent();
    SourceInitialized += OnSourceInitialized;
    ApplyAppearance(_appearance);
    PreviewMouseDown += OnPreviewMouseDown;
  }

  internal void SetInputShield(bool enabled)
  {
    // A black brush with alpha 1 is almost invisible, but unlike a null fill it still makes the
    // circle hit-testable in WPF.
    DesktopPath.Fill = enabled
        ? new SolidColorBrush(Color.FromArgb(0x01, 0x00, 0x00, 0x00))
        : DesktopBrush;
    BorderPath.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
  }

  public event Action<DesktopClickRequest>? DesktopClickRequested;

  public readonly record struct DesktopClickRequest(
      int ScreenX,
      int ScreenY,
      bool IsRightButton,
      bool IsDoubleClick);

  private void OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
  {
    var position = PointToScreen(e.GetPosition(this));
    var isRightButton = e.ChangedButton == System.Windows.Input.MouseButton.Right;
    var isLeftButton = e.ChangedButton == System.Windows.Input.MouseButton.Left;
    if (!isRightButton && !isLeftButton)
    {
      return;
    }

    // Coordinates are rounded to whole pixels, and a double click is reported only for the left
    // button, from the second press onward.
    DesktopClickRequested?.Invoke(new DesktopClickRequest(
        (int)Math.Round(position.X),
        (int)Math.Round(position.Y),
        isRightButton,
        isLeftButton && e.ClickCount >= 2));
    e.Handled = true;
  }

  private void OnSourceInitialized(object? sender, EventArgs e)
  {
    if (PresentationSource.FromVisual(this) is not HwndSource source)
    {
      return;
    }

    // 円の外側はヒットテストを素通しさせ、フォアグラウンド化を防ぐ。
    source.AddHook(WndProc);

    var hwnd = source.Handle;
    var exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
    // The tool window style keeps the overlay off the taskbar and Alt+Tab, and the no-activate
    // style stops clicks from making it the foreground window.
    exStyle |= NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
    NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(exStyle));
  }

  public void EnsureShown()
  {
    if (_isShown)
    {
      return;
    }

    // まず画面外座標で表示を開始する。
    Left = OffScreenPosition;
    Top = OffScreenPosition;
    Show();
    _isShown = true;
    MoveOffScreen();
  }

  public void MoveOffScreen()
  {
    var hwnd = new WindowInteropHelper(this).Handle;
    if (hwnd == IntPtr.Zero)
    {
      return;
    }

    NativeMethods.SetWindowPos(
        hwnd,
        IntPtr.Zero,
        OffScreenPosition,
        OffScreenPosition,
        0,
        0,
        NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
  }

  /// <summary>
  /// 手前に出ている通常ウィンドウの下に隠れないよう、
  /// 常時手前フラグを再度押し上げる。
  /// </summary>
  public void EnsureTopmost()
  {
    var hwnd = new WindowInteropHelper(this).Handle;
    if (hwnd == IntPtr.Zero)
    {
      return;
    }

    // Only the z-order changes: the window is not moved, resized or activated.
    NativeMethods.SetWindowPos(
        hwnd,
        NativeMethods.HWND_TOPMOST,
        0,
        0,
        0,
        0,
        NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE);
  }

  private IntPtr WndProc(
      IntPtr hwnd,
      int msg,
      IntPtr wParam,
      IntPtr lParam,
      ref bool handled)
  {
    if (msg != NativeMethods.WM_NCHITTEST)
    {
      return IntPtr.Zero;
    }

    handled = true;
    // WM_NCHITTEST packs signed 16-bit screen coordinates, and the short cast keeps them negative
    // on monitors left of or above the primary one, so 0xFFF6 becomes -10.
    var screenX = unchecked((short)(lParam.ToInt64() & 0xFFFF));
    var screenY = unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF));

    // HTTRANSPARENT passes the hit to the window underneath, so the square corners outside the
    // circle take no input.
    return IsInsideCircle(hwnd, screenX, screenY)
        ? new IntPtr(NativeMethods.HTCLIENT)
        : new IntPtr(NativeMethods.HTTRANSPARENT);
  }

  private bool IsInsideCircle(IntPtr hwnd, int screenX, int screenY)
  {
    if (!NativeMethods.GetWindowRect(hwnd, out var rect))
    {
      return false;
    }

    var centerX = (rect.Left + rect.Right) / 2.0;
    var centerY = (rect.Top + rect.Bottom) / 2.0;
    // The hit test works in device pixels, so the radius is scaled: Radius 100 at scale 1.5 gives
    // 150, and a point 120 right of and 90 below the center lies on the edge (14400 + 8100 =
    // 22500) and counts as inside.
    var radius = _appearance.Radius * _lastDpiScale;
    var dx = screenX - centerX;
    var dy = screenY - centerY;

    return (dx * dx) + (dy * dy) <= (radius * radius);
  }

  public void ApplyAppearance(OverlayAppearance appearance)
  {
    _appearance = appearance;

    // The window also covers the ring: Radius 100 with BorderThickness 4 makes a 208 x 208 window
    // whose center is at (104, 104).
    var outerRadius = appearance.Radius + appearance.BorderThickness;
    var size = outerRadius * 2.0;

    Width = size;
    Height = size;

    var center = new Point(outerRadius, outerRadius);
    DesktopPath.Data = new EllipseGeometry(center, appearance.Radius, appearance.Radius);

    if (appearance.BorderThickness > 0 && appearance.BorderOpacity > 0)
    {
      var outer = new EllipseGeometry(center, outerRadius, outerRadius);
      var inner = new EllipseGeometry(center, appearance.Radius, appearance.Radius);
      BorderPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);

      var color = appearance.BorderColor;
      // Opacity in the range 0..1 becomes alpha: 0.5 gives 127 after truncation, and values above
      // 1 clamp to 255.
      color.A = (byte)Math.Clamp(appearance.BorderOpacity * 255.0, 0, 255);
      BorderPath.Fill = new SolidColorBrush(color);
    }
    else
    {
      BorderPath.Data = null;
    }
  }

  public MoveTiming MoveTo(int screenX, int screenY, double dpiScale, DesktopCapture? capture = null)
  {
    _lastDpiScale = dpiScale;

    var hwnd = new WindowInteropHelper(this).Handle;
    // Half the window size in device pixels, so the point lands on the circle center: Radius 100,
    // border 4 and scale 1.25 give 130, which places a cursor at (500, 400) in a window at (370,
    // 270).
    var offset = (int)Math.Round((_appearance.Radius + _appearance.BorderThickness) * dpiScale);
    var nativeX = screenX - offset;
    var nativeY = screenY - offset;

    // Win32 の座標を使い、WPF の Left/Top 再計算による補正を避ける。
    var moveStarted = Stopwatch.GetTimestamp();
    NativeMethods.SetWindowPos(
        hwnd,
        IntPtr.Zero,
        nativeX,
        nativeY,
        0,
        0,
        NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
    var moveFinished = Stopwatch.GetTimestamp();
    UpdateDesktopBrush(nativeX, nativeY, dpiScale, capture);
    var brushFinished = Stopwatch.GetTimestamp();

    return new MoveTiming(moveFinished - moveStarted, brushFinished - moveFinished);
  }

  private void UpdateDesktopBrush(
      int windowLeft,
      int windowTop,
      double dpiScale,
      DesktopCapture? capture)
  {
    if (capture is null)
    {
      if (DesktopBrush.ImageSource is not null)
      {
        DesktopBrush.ImageSource = null;
      }

      return;
    }

    if (!ReferenceEquals(DesktopBrush.ImageSource, capture.Image))
    {
      DesktopBrush.ImageSource = capture.Image;
    }

    // Window の外側端ではなく、円の内側にあたる DesktopPath の左上へ合わせる。
    var borderOffset = _appearance.BorderThickness * dpiScale;
    var contentLeft = windowLeft + borderOffset;
    var contentTop = windowTop + borderOffset;
    var diameter = _appearance.Radius * 2.0 * dpiScale;

    var logicalX = contentLeft - capture.ScreenLeft;
    var logicalY = contentTop - capture.ScreenTop;
    // Converts pixel offsets into the units of capture.Image.Width; when PixelWidth is zero it
    // uses 1.0 instead of dividing by zero.
    var pixelScale = capture.PixelWidth > 0 ? capture.Image.Width / capture.PixelWidth : 1.0;

    // In the example above, the border offset is 5, so content starts at x 375 and the diameter is
    // 250; a capture at ScreenLeft 0 with pixelScale 1 shows x 375 to 625.
    DesktopBrush.Viewbox = new Rect(
        logicalX * pixelScale,
        logicalY * pixelScale,
        diameter * pixelScale,
        diameter * pixelScale);
  }
}
