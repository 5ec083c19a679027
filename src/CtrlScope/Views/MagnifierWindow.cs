/*
 * Builds a round on-screen magnifier from the Windows Magnification API. It uses a topmost layered
 * popup host, a Magnifier child control inside it, and a MagnifierBorderWindow ring. Initialize
 * must run first: it creates the windows, sets the zoom and sets the filter list that keeps the
 * app's own windows out of the image. MoveTo sizes the host to the DPI-scaled diameter, picks the
 * source square around the point and moves the host and ring together. SetExcludedWindows swaps in
 * a fresh control when the hidden-window list changes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using CtrlScope.Models;
using CtrlScope.Services;
using static CtrlScope.Services.NativeMethods;

namespace CtrlScope.Views;

public sealed class MagnifierWindow : IDisposable
{
    private const int OffScreenPosition = -10000;

    private readonly MagnifierBorderWindow _border = new();
    private nint _host;
    private nint _control;
    private bool _magInitialized;
    /// <summary>
    /// Current physical-pixel size of the host; 0 makes the next MoveTo resize it.
    /// </summary>
    private int _diameter;
    private double _zoom = 2.0;
    private OverlayAppearance _appearance = OverlayAppearance.Default;
    /// <summary>
    /// Last extra list given to SetExcludedWindows, compared so that an unchanged list does not
    /// rebuild the control.
    /// </summary>
    private nint[] _excludedWindows = [];
    private bool _disposed;

    /// <summary>
    /// 最前面に置かない状態で使う、デスクトップ相当を覆う自アプリのウィンドウ。
    /// 拡大鏡の除外一覧は起動時に固定されるため、このウィンドウを必ず含める必要がある。
    /// </summary>
    private nint _desktopOverlayHandle;

    /// <summary>
    /// 拡大鏡の構築で生成した自アプリのウィンドウ。新規ウィンドウを追加したときは、
    /// この一覧と拡大鏡の除外一覧（SetExcludedWindows）の両方へ含める必要がある。
    /// </summary>
    internal nint[] AppWindows => [_host, _control, _desktopOverlayHandle, _border.Handle];

    public bool IsAvailable => _host != nint.Zero && _control != nint.Zero;

    public void Initialize(nint desktopOverlayHandle)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(MagnifierWindow));
        // A second call after success does nothing; any failure below calls Dispose, so a failed
        // instance throws ObjectDisposedException if initialized again.
        if (IsAvailable) return;

        _desktopOverlayHandle = desktopOverlayHandle;

        try
        {
            if (!MagnifierNativeMethods.MagInitialize())
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Magnification API を初期化できませんでした。");
            }

            _magInitialized = true;
            _border.ApplyAppearance(_appearance);
            // The ring is shown before the host is created so its handle exists when the filter
            // list is built further down.
            _border.EnsureShown();

            _host = MagnifierNativeMethods.CreateWindowEx(
                0x08000000 | 0x80000 | 0x80 | 0x20 | 0x08, // NOACTIVATE | LAYERED | TOOLWINDOW | TRANSPARENT | TOPMOST
                "Static",
                "CtrlScope Magnifier",
                unchecked((int)0x90000000), // POPUP | VISIBLE
                OffScreenPosition,
                OffScreenPosition,
                2,
                2,
                nint.Zero,
                nint.Zero,
                nint.Zero,
                nint.Zero);

            if (_host == nint.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "拡大鏡ウィンドウを作成できませんでした。");
            }

            if (!MagnifierNativeMethods.SetLayeredWindowAttributes(_host, 0, 255, 0x02))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "拡大鏡ウィンドウを表示できませんでした。");
            }

            _control = MagnifierNativeMethods.CreateWindowEx(
                0,
                "Magnifier",
                "CtrlScope Magnifier Control",
                0x40000000 | 0x10000000, // CHILD | VISIBLE
                0,
                0,
                2,
                2,
                _host,
                nint.Zero,
                nint.Zero,
                nint.Zero);

            if (_control == nint.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "拡大鏡コントロールを作成できませんでした。");
            }

            if (!SetZoom(_zoom))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "拡大率を設定できませんでした。");
            }

            nint[] hiddenWindows = [_host, desktopOverlayHandle, _border.Handle];
            if (!MagnifierNativeMethods.MagSetWindowFilterList(_control, 0, hiddenWindows.Length, hiddenWindows))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "拡大対象から自分のウィンドウを除外できませんでした。");
            }

            MoveOffScreen();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public void ApplyAppearance(OverlayAppearance appearance)
    {
        _appearance = appearance;
        if (!_disposed) _border.ApplyAppearance(appearance);
        // Resetting _diameter makes the next MoveTo resize the host for the new radius.
        _diameter = 0;
    }

    public bool SetZoom(double zoom)
    {
        // The zoom is stored even without a control, so Initialize and controls rebuilt later pick
        // it up; that case returns true.
        _zoom = zoom;
        if (_control == nint.Zero) return true;
        var transform = new MagnifierNativeMethods.MAGTRANSFORM
        {
            Values = [
                (float)zoom, 0, 0,
                0, (float)zoom, 0,
                0, 0, 1
            ]
        };
        return MagnifierNativeMethods.MagSetWindowTransform(_control, ref transform);
    }

    /// <summary>
    /// Rather than changing the current control, a new one is built with the wanted filter list. It
    /// replaces the old one only after both its transform and its filter succeed; on failure the
    /// new control is destroyed and the old one stays.
    /// </summary>
    internal bool SetExcludedWindows(nint[] windows)
    {
        if (!IsAvailable) return false;
        if (_excludedWindows.SequenceEqual(windows)) return true;

        // Max keeps the new control at least 2 by 2 pixels before any resize has happened.
        var diameter = Math.Max(2, _diameter);
        var control = MagnifierNativeMethods.CreateWindowEx(
            0,
            "Magnifier",
            "CtrlScope Preview",
            0x40000000 | 0x10000000,
            0,
            0,
            diameter,
            diameter,
            _host,
            nint.Zero,
            nint.Zero,
            nint.Zero);
        if (control == nint.Zero) return false;

        var hiddenWindows = new List<nint> { _host, _desktopOverlayHandle, _border.Handle };
        hiddenWindows.AddRange(windows);
        nint[] hiddenWindowArray = [.. hiddenWindows];

        var transform = new MagnifierNativeMethods.MAGTRANSFORM
        {
            Values = [
                (float)_zoom, 0, 0,
                0, (float)_zoom, 0,
                0, 0, 1
            ]
        };
        if (!MagnifierNativeMethods.MagSetWindowTransform(control, ref transform)
            || !MagnifierNativeMethods.MagSetWindowFilterList(control, 0, hiddenWindowArray.Length, hiddenWindowArray))
        {
            MagnifierNativeMethods.DestroyWindow(control);
            return false;
        }

        MagnifierNativeMethods.DestroyWindow(_control);
        _control = control;
        _excludedWindows = [.. windows];
        return true;
    }

    public void EnsureTopmost()
    {
        if (!IsAvailable) return;
        SetWindowPos(_host, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        _border.EnsureTopmost();
    }

    internal bool MoveTo(POINT point)
    {
        if (!IsAvailable) return false;

        var monitor = MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST);
        if (monitor == nint.Zero) return false;

        // dpiX / 96 gives the scale, so 144 dpi gives 1.5; if the query fails, the scale is 1.
        var dpiScale = GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX / 96d : 1;
        // For example, Radius 50 at scale 1.5 gives a 150-pixel lens.
        var diameter = Math.Max(1, (int)Math.Round(_appearance.Radius * 2 * dpiScale));
        if (diameter != _diameter && !Resize(diameter)) return false;

        var monitorInfo = new MagnifierNativeMethods.MONITORINFO
        {
            cbSize = Marshal.SizeOf<MagnifierNativeMethods.MONITORINFO>()
        };
        if (!MagnifierNativeMethods.GetMonitorInfo(monitor, ref monitorInfo)) return false;

        // The source square is the lens size divided by zoom and capped at the monitor size: a
        // 150-pixel lens at zoom 2 reads 75 by 75. The clamps below keep that square on the
        // monitor, so near an edge the view is no longer centred on the point.
        var sourceWidth = Math.Min((int)Math.Round(diameter / _zoom), monitorInfo.rcMonitor.Right - monitorInfo.rcMonitor.Left);
        var sourceHeight = Math.Min(sourceWidth, monitorInfo.rcMonitor.Bottom - monitorInfo.rcMonitor.Top);
        sourceWidth = Math.Max(1, sourceWidth);
        sourceHeight = Math.Max(1, sourceHeight);
        var sourceLeft = Math.Clamp(point.X - (sourceWidth / 2), monitorInfo.rcMonitor.Left, monitorInfo.rcMonitor.Right - sourceWidth);
        var sourceTop = Math.Clamp(point.Y - (sourceHeight / 2), monitorInfo.rcMonitor.Top, monitorInfo.rcMonitor.Bottom - sourceHeight);
        var source = new RECT
        {
            Left = sourceLeft,
            Top = sourceTop,
            Right = sourceLeft + sourceWidth,
            Bottom = sourceTop + sourceHeight
        };
        // At zoom 1 the source is the lens-sized square centred on the point, without the monitor
        // clamp.
        if (_zoom == 1) source = new RECT
        {
            Left = point.X - (diameter / 2),
            Top = point.Y - (diameter / 2),
            Right = point.X - (diameter / 2) + diameter,
            Bottom = point.Y - (diameter / 2) + diameter
        };
        if (!MagnifierNativeMethods.MagSetWindowSource(_control, source)) return false;

        // The host is centred on the point using the physical diameter; the ring centres itself
        // with its own DPI-scaled outer radius.
        var radius = diameter / 2;
        if (!SetWindowPos(_host, nint.Zero, point.X - radius, point.Y - radius, 0, 0,
                SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOSIZE)) return false;
        _border.MoveTo(point.X, point.Y, dpiScale, _appearance);
        // Invalidating the control makes it repaint from the new source.
        return MagnifierNativeMethods.InvalidateRect(_control, nint.Zero, true);
    }

    /// <summary>
    /// Resizes the host and control, then clips the host to an ellipse so the lens is round.
    /// _diameter is updated only after every step succeeds, so a failed resize is retried on the
    /// next MoveTo.
    /// </summary>
    private bool Resize(int diameter)
    {
        if (!SetWindowPos(_host, nint.Zero, 0, 0, diameter, diameter,
                SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOMOVE)) return false;
        if (!SetWindowPos(_control, nint.Zero, 0, 0, diameter, diameter,
                SWP_NOZORDER | SWP_NOACTIVATE)) return false;

        var region = MagnifierNativeMethods.CreateEllipticRgn(0, 0, diameter, diameter);
        if (region == nint.Zero) return false;
        // On success the window owns the region; it is deleted here only when SetWindowRgn fails.
        if (MagnifierNativeMethods.SetWindowRgn(_host, region, true) == 0)
        {
            DeleteObject(region);
            return false;
        }

        _diameter = diameter;
        return true;
    }

    public void MoveOffScreen()
    {
        if (_host != nint.Zero)
        {
            SetWindowPos(_host, nint.Zero, OffScreenPosition, OffScreenPosition, 0, 0,
                SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOSIZE);
        }
        _border.MoveOffScreen();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        MoveOffScreen();
        if (_host != nint.Zero)
        {
            MagnifierNativeMethods.DestroyWindow(_host);
            _host = nint.Zero;
        }
        // The control is a child of the host, so destroying the host destroys it as well; only the
        // handle is cleared here.
        _control = nint.Zero;
        // MagUninitialize runs only when MagInitialize had succeeded.
        if (_magInitialized)
        {
            MagnifierNativeMethods.MagUninitialize();
            _magInitialized = false;
        }
        _border.CloseIfOpen();
    }
}
