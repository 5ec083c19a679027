using System.Runtime.InteropServices;
using CtrlScope.Views;

namespace CtrlScope.Services;

/// <summary>
/// In the window-peeling mode, hands a click in the lens to the window seen beneath the peeled
/// ones, in the same message forms as DesktopInputForwarder.
/// </summary>
internal sealed class WindowInputForwarder
{
    private const uint CWP_SKIPINVISIBLE = 0x0001;

    /// <summary>
    /// The window brought to the foreground since the last Reset, so later clicks on it do not
    /// activate it again.
    /// </summary>
    private nint _activatedWindow;

    public void Reset() => _activatedWindow = nint.Zero;

    public bool Forward(nint window, OverlayWindow.DesktopClickRequest request)
    {
        var target = FindDeepestChild(window, request.ScreenX, request.ScreenY);
        var point = new NativeMethods.POINT { X = request.ScreenX, Y = request.ScreenY };
        if (!NativeMethods.ScreenToClient(target, ref point)) return false;
        // Packed as DesktopInputForwarder packs it: X in the low word, Y in the high word.
        nint lParam = ((point.Y & 0xFFFF) << 16) | (point.X & 0xFFFF);

        // Activated first so that what the click opens shows in front.
        if (_activatedWindow != window)
        {
            NativeMethods.SetForegroundWindow(window);
            _activatedWindow = window;
        }

        // Posted, not sent, so a busy window never blocks the overlay's UI thread.
        if (request.IsRightButton)
        {
            return NativeMethods.PostMessage(target, NativeMethods.WM_RBUTTONDOWN, NativeMethods.MK_RBUTTON, lParam)
                && NativeMethods.PostMessage(target, NativeMethods.WM_RBUTTONUP, nint.Zero, lParam);
        }
        var down = request.IsDoubleClick ? NativeMethods.WM_LBUTTONDBLCLK : NativeMethods.WM_LBUTTONDOWN;
        return NativeMethods.PostMessage(target, down, NativeMethods.MK_LBUTTON, lParam)
            && NativeMethods.PostMessage(target, NativeMethods.WM_LBUTTONUP, nint.Zero, lParam);
    }

    /// <summary>
    /// Walks down from the top-level window to the deepest visible child under the screen point.
    /// </summary>
    private static nint FindDeepestChild(nint window, int screenX, int screenY)
    {
        var current = window;
        while (true)
        {
            var point = new NativeMethods.POINT { X = screenX, Y = screenY };
            if (!NativeMethods.ScreenToClient(current, ref point)) return current;
            // The parent itself comes back when no child holds the point, and zero when the point
            // is outside it.
            var child = ChildWindowFromPointEx(current, point, CWP_SKIPINVISIBLE);
            if (child == nint.Zero || child == current) return current;
            current = child;
        }
    }

    [DllImport("user32.dll")]
    private static extern nint ChildWindowFromPointEx(nint parent, NativeMethods.POINT point, uint flags);
}
