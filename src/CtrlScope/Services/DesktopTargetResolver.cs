/*
 * Finds the desktop icon list view, first under a SHELLDLL_DefView child of Progman and otherwise
 * by scanning the top-level WorkerW windows for one that holds that DefView. The host it returns
 * is the Progman or WorkerW parent.
 */
using System;

namespace CtrlScope.Services;

/// <summary>
/// Windows エクスプローラーの SHELLDLL_DefView 側に居る
/// SysListView32 をデスクトップリストビューとして使う。
/// </summary>
public static class DesktopTargetResolver
{
  public static DesktopTarget? Resolve()
  {
    var progman = NativeMethods.FindWindow("Progman", null);
    var defView = NativeMethods.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);

    if (defView != IntPtr.Zero)
    {
      var listView = NativeMethods.FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
      // A DefView under Progman that has no list view ends the search with null, and the WorkerW
      // windows are not tried.
      return listView == IntPtr.Zero ? null : new DesktopTarget(progman, listView);
    }

    var worker = IntPtr.Zero;

    // Passing the previous WorkerW as the child-after argument walks the top-level windows of that
    // class in turn until FindWindowEx returns zero.
    while ((worker = NativeMethods.FindWindowEx(IntPtr.Zero, worker, "WorkerW", null)) != IntPtr.Zero)
    {
      defView = NativeMethods.FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
      if (defView == IntPtr.Zero)
      {
        continue;
      }

      var listView = NativeMethods.FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
      if (listView != IntPtr.Zero)
      {
        return new DesktopTarget(worker, listView);
      }
    }

    return null;
  }
}
