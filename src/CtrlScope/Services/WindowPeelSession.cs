/*
 * Tracks windows peeled away at screen points, so later lookups reach what lies beneath them.
 * RemoveAt finds the first eligible window under the point with FindVisibleWindowAt and records
 * its handle with process and thread ids; recorded windows are skipped in that search, so each
 * further call reaches a lower window. Callers read ExcludedWindows, undo with RestoreLast or
 * Reset, and use PruneClosedWindows to drop entries whose handle no longer matches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CtrlScope.Services;

internal sealed class WindowPeelSession
{
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TRANSPARENT = 0x20;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Kept in peel order, so the last entry is the most recent removal.
    /// </summary>
    private readonly List<WindowIdentity> _removed = new();

    public int Count => _removed.Count;
    /// <summary>
    /// Builds a new array on each read.
    /// </summary>
    public nint[] ExcludedWindows => [.. _removed.Select(w => w.Handle)];

    public void Reset() => _removed.Clear();

    public bool RestoreLast()
    {
        if (_removed.Count is 0)
            return false;
        _removed.RemoveAt(_removed.Count - 1);
        return true;
    }

    /// <summary>
    /// True when at least one entry was dropped.
    /// </summary>
    public bool PruneClosedWindows() => _removed.RemoveAll(w => !w.IsCurrent) > 0;

    public bool RemoveAt(NativeMethods.POINT point, IReadOnlyCollection<nint> appWindows)
    {
        var handle = FindVisibleWindowAt(point, appWindows);
        // Desktop and taskbar windows are never recorded.
        if (handle == nint.Zero || IsShellWindow(handle))
            return false;
        // A zero thread id means the handle names no window, so nothing is added.
        var threadId = GetWindowThreadProcessId(handle, out var processId);
        if (threadId is 0)
            return false;
        _removed.Add(new(handle, processId, threadId));
        return true;
    }

    internal nint FindVisibleWindowAt(NativeMethods.POINT point, IReadOnlyCollection<nint> appWindows)
    {
        if (NativeMethods.MonitorFromPoint(point, 0) == nint.Zero)
            return nint.Zero;
        // The walk below starts at the window found by hit-testing the point, not at the top of
        // the list.
        var original = FindOriginalWindowAt(point, appWindows);
        if (original == nint.Zero)
            return nint.Zero;

        var seenOriginal = false;
        var seen = new HashSet<nint>();
        // The seen set ends the walk on a repeated handle and caps it at 4096 windows.
        for (var hwnd = GetTopWindow(nint.Zero); hwnd != nint.Zero && seen.Count < 4096 && seen.Add(hwnd); hwnd = GetWindow(hwnd, 2))
        {
            // Windows met before the hit-test result are skipped.
            seenOriginal |= hwnd == original;
            // Skips app windows, peeled windows, hidden or minimized ones, windows without a
            // thread, windows DWM reports as cloaked, and those whose rectangle, or extended frame
            // bounds when DWM answers, miss the point.
            if (!seenOriginal
                || appWindows.Contains(hwnd)
                || _removed.Any(w => w.Handle == hwnd)
                || !IsWindowVisible(hwnd)
                || IsIconic(hwnd)
                || GetWindowThreadProcessId(hwnd, out _) is 0
                || DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) is 0 && cloaked is not 0
                || !NativeMethods.GetWindowRect(hwnd, out var window)
                || !Contains(window, point)
                || DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out NativeMethods.RECT frame, Marshal.SizeOf<NativeMethods.RECT>()) is 0 && !Contains(frame, point))
                continue;
            // An empty region serves as the buffer GetWindowRgn copies the window's shape into.
            var region = CreateRectRgn(0, 0, 0, 0);
            if (region == nint.Zero)
                continue;
            try
            {
                var regionType = GetWindowRgn(hwnd, region);
                // Type 1 skips the window; higher types require the point inside the region,
                // converted to window-relative coordinates.
                if (regionType is 1 || regionType > 1 && !PtInRegion(region, point.X - window.Left, point.Y - window.Top))
                    continue;
            }
            finally
            {
                // Runs on every path, including the continue above.
                NativeMethods.DeleteObject(region);
            }
            return hwnd;
        }
        return nint.Zero;
    }

    internal static bool IsShellWindow(nint hwnd)
    {
        var name = new StringBuilder(256);
        GetClassName(hwnd, name, name.Capacity);
        var className = name.ToString();
        return className is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    private static bool Contains(NativeMethods.RECT rect, NativeMethods.POINT point) =>
        point.X >= rect.Left && point.X < rect.Right && point.Y >= rect.Top && point.Y < rect.Bottom;

    /// <summary>
    /// Adds the transparent extended style to each app window lacking it, hit-tests, and passes the
    /// result through GetAncestor; finally restores only the styles it changed, even if a call
    /// throws.
    /// </summary>
    private static nint FindOriginalWindowAt(NativeMethods.POINT point, IReadOnlyCollection<nint> appWindows)
    {
        var changedWindows = new List<(nint Handle, nint Original)>();
        try
        {
            foreach (var appWindow in appWindows)
            {
                if (appWindow == nint.Zero)
                    continue;
                var original = NativeMethods.GetWindowLongPtr(appWindow, GWL_EXSTYLE);
                // Already transparent windows are not recorded, so they are not reset afterwards.
                if ((original.ToInt64() & WS_EX_TRANSPARENT) is not 0)
                    continue;
                changedWindows.Add((appWindow, original));
                NativeMethods.SetWindowLongPtr(appWindow, GWL_EXSTYLE, new(original.ToInt64() | WS_EX_TRANSPARENT));
            }
            return GetAncestor(WindowFromPoint(point), 2);
        }
        finally
        {
            foreach (var change in changedWindows)
                NativeMethods.SetWindowLongPtr(change.Handle, GWL_EXSTYLE, change.Original);
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetTopWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(NativeMethods.POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder name, int count);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeMethods.RECT value, int size);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("user32.dll")]
    private static extern int GetWindowRgn(nint hwnd, nint region);

    [DllImport("gdi32.dll")]
    private static extern bool PtInRegion(nint region, int x, int y);

    private readonly record struct WindowIdentity(nint Handle, uint ProcessId, uint ThreadId)
    {
        /// <summary>
        /// Guards against handle reuse: an entry is current only while its handle still maps to the
        /// recorded thread and process.
        /// </summary>
        public bool IsCurrent => GetWindowThreadProcessId(Handle, out var processId) == ThreadId && processId == ProcessId;
    }
}
