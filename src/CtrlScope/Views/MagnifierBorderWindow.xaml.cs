/*
 * A click-through, non-activating window that draws the ring around the magnifier lens.
 * EnsureShown shows it once, off-screen, so it gets a native handle. After that, MoveTo and
 * MoveOffScreen place it in physical pixels with SetWindowPos. The _shown and _closed flags stop
 * MoveOffScreen from acting on a window that was never shown or is already closed.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CtrlScope.Models;
using CtrlScope.Services;

namespace CtrlScope.Views;

public partial class MagnifierBorderWindow : Window
{
    private const int OffScreenPosition = -10000;
    private bool _shown;
    private bool _closed;

    public MagnifierBorderWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _closed = true;
        // Extended styles are added once the native handle exists: tool window, no-activate and
        // transparent. The hook answers WM_NCHITTEST with HTTRANSPARENT so hit testing falls
        // through to the windows below.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var exStyle = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE).ToInt64()
                | NativeMethods.WS_EX_TOOLWINDOW
                | NativeMethods.WS_EX_NOACTIVATE
                | NativeMethods.WS_EX_TRANSPARENT;
            NativeMethods.SetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE, new nint(exStyle));
            HwndSource.FromHwnd(handle)?.AddHook((nint _, int message, nint _, nint _, ref bool handled) =>
            {
                if (message != NativeMethods.WM_NCHITTEST) return nint.Zero;
                handled = true;
                return new nint(NativeMethods.HTTRANSPARENT);
            });
        };
    }

    public nint Handle => new WindowInteropHelper(this).Handle;

    public void EnsureShown()
    {
        if (_shown) return;
        Left = OffScreenPosition;
        Top = OffScreenPosition;
        Show();
        _shown = true;
        MoveOffScreen();
    }

    public void ApplyAppearance(OverlayAppearance appearance)
    {
        // The window is sized to the outer circle; for example, Radius 50 and BorderThickness 4
        // give a 108 by 108 window whose ring lies between radii 54 and 50.
        var outerRadius = appearance.Radius + appearance.BorderThickness;
        Width = outerRadius * 2;
        Height = outerRadius * 2;

        if (appearance.BorderThickness <= 0 || appearance.BorderOpacity <= 0)
        {
            BorderPath.Data = null;
            return;
        }

        var center = new Point(outerRadius, outerRadius);
        BorderPath.Data = new CombinedGeometry(
            GeometryCombineMode.Exclude,
            new EllipseGeometry(center, outerRadius, outerRadius),
            new EllipseGeometry(center, appearance.Radius, appearance.Radius));

        var borderColor = appearance.BorderColor;
        // An opacity of 0.5 gives 127.5, which the byte cast truncates to 127; the clamp caps
        // values above 1 at 255.
        borderColor.A = (byte)Math.Clamp(appearance.BorderOpacity * 255, 0, 255);
        BorderPath.Fill = new SolidColorBrush(borderColor);
    }

    public void MoveTo(int x, int y, double dpiScale, OverlayAppearance appearance)
    {
        // SetWindowPos works in physical pixels, so the outer radius is scaled by the monitor DPI:
        // at scale 1.5, radius 54 becomes 81, and the window's top-left sits 81 pixels up and left
        // of the point.
        var radius = (int)Math.Round((appearance.Radius + appearance.BorderThickness) * dpiScale);
        NativeMethods.SetWindowPos(Handle, nint.Zero, x - radius, y - radius, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER);
    }

    public void EnsureTopmost()
    {
        NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    public void MoveOffScreen()
    {
        if (!_shown || _closed) return;
        NativeMethods.SetWindowPos(Handle, nint.Zero, OffScreenPosition, OffScreenPosition, 0, 0,
            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER);
    }

    public void CloseIfOpen()
    {
        if (!_closed) Close();
    }
}
