/*
 * Keeps the latest desktop capture in memory and refreshes it on pool threads. The constructor
 * watches the user and common desktop folders plus display and user-preference system events, then
 * queues a first capture, so Current stays null until that capture finishes. Change events only
 * restart a 500 ms timer, so a burst of events yields one capture after the last one. Only one
 * capture runs at a time, a failed capture keeps the old image, and Dispose detaches every source
 * and clears the image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CtrlScope.Models;
using Microsoft.Win32;

namespace CtrlScope.Services;

/// <summary>
/// デスクトップ画像を、起動直後と必要な変更検知時だけ更新し、
/// ホバー更新では現在のプロセス内キャッシュを再利用する。
/// </summary>
public sealed class DesktopCaptureCache : IDisposable
{
  /// <summary>
  /// Quiet period after the last change event before recapturing; each new event pushes the capture
  /// back by this amount.
  /// </summary>
  private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(500);

  private readonly DesktopCaptureService _service = new();
  private readonly object _gate = new();
  private readonly List<FileSystemWatcher> _watchers = [];
  private readonly DesktopTarget _target;
  private readonly Timer _debounceTimer;
  private DesktopCapture? _current;
  private int _isRefreshing;
  private bool _isDisposed;

  public DesktopCaptureCache(DesktopTarget target)
  {
    _target = target;
    // Created dormant with an infinite due time; only ScheduleDebouncedRefresh arms it, and each
    // arming fires once on a pool thread.
    _debounceTimer = new Timer(_ => Refresh("変更検知"), null, Timeout.Infinite, Timeout.Infinite);

    StartWatching();
    RequestRefresh("起動時");
  }

  public DesktopCapture? Current
  {
    get
    {
      lock (_gate)
      {
        return _current;
      }
    }
  }

  public void RequestRefresh(string reason)
  {
    if (_isDisposed)
    {
      return;
    }

    // Runs the capture on a pool thread so the caller does not wait for PrintWindow and the bitmap
    // conversion.
    ThreadPool.QueueUserWorkItem(_ => Refresh(reason));
  }

  private void Refresh(string reason)
  {
    // A request that arrives while another capture is still running is dropped rather than queued.
    if (_isDisposed || Interlocked.CompareExchange(ref _isRefreshing, 1, 0) != 0)
    {
      return;
    }

    try
    {
      var capture = _service.Capture(_target);
      // On failure _current is left untouched, so readers keep the previous image.
      if (capture is null)
      {
        DiagnosticsLog.Write($"キャッシュ更新に失敗 ({reason})");
        return;
      }

      lock (_gate)
      {
        _current = capture;
      }

      DiagnosticsLog.Write($"キャッシュ更新 ({reason}): {capture}");
    }
    finally
    {
      // Cleared in finally so a capture that throws cannot block every later refresh.
      Interlocked.Exchange(ref _isRefreshing, 0);
    }
  }

  private void StartWatching()
  {
    AddWatcher(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
    AddWatcher(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));

    SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
  }

  private void AddWatcher(string path)
  {
    if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
    {
      return;
    }

    try
    {
      var watcher = new FileSystemWatcher(path)
      {
        NotifyFilter = NotifyFilters.FileName |
                       NotifyFilters.DirectoryName |
                       NotifyFilters.LastWrite,
        IncludeSubdirectories = false,
        EnableRaisingEvents = true,
      };
      watcher.Created += OnDesktopFolderChanged;
      watcher.Deleted += OnDesktopFolderChanged;
      watcher.Renamed += OnDesktopFolderChanged;
      watcher.Changed += OnDesktopFolderChanged;
      _watchers.Add(watcher);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      DiagnosticsLog.Write($"デスクトップフォルダの監視に失敗: {path}");
    }
  }

  private void OnDesktopFolderChanged(object sender, FileSystemEventArgs e)
  {
    ScheduleDebouncedRefresh();
  }

  private void OnDisplaySettingsChanged(object? sender, EventArgs e)
  {
    ScheduleDebouncedRefresh();
  }

  private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
  {
    // Other preference categories are ignored, so unrelated setting changes do not trigger a
    // capture.
    if (e.Category is UserPreferenceCategory.Desktop or UserPreferenceCategory.General)
    {
      ScheduleDebouncedRefresh();
    }
  }

  private void ScheduleDebouncedRefresh()
  {
    if (_isDisposed)
    {
      return;
    }

    // Restarts the one-shot countdown: events at 0, 300 and 600 ms produce a single capture at
    // 1100 ms.
    _debounceTimer.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
  }

  public void Dispose()
  {
    if (_isDisposed)
    {
      return;
    }

    _isDisposed = true;
    // SystemEvents events are static and keep a reference to this instance until the handlers are
    // removed.
    SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

    foreach (var watcher in _watchers)
    {
      watcher.EnableRaisingEvents = false;
      watcher.Dispose();
    }
    _watchers.Clear();
    _debounceTimer.Dispose();

    lock (_gate)
    {
      _current = null;
    }
  }
}
