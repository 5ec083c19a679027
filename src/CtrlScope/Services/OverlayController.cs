/*
 * Shows one of three cursor-following displays while hotkeys are held, and routes clicks made on
 * them. A 15 ms DispatcherTimer polls key state in OnTick. The magnifier key takes priority;
 * otherwise the trigger key drives either peeling mode, when WindowPeelingEnabled is set, or the
 * cached desktop capture. Once the desktop capture is shown, OnCompositionTargetRendering follows
 * the cursor on each rendered frame and gathers timing statistics until the trigger is released.
 * Wheel notches arrive on the hook thread and are marshalled to the dispatcher, where a session
 * counter guards them. Any magnifier failure goes through DisableMagnifier, which records a reason
 * that nothing in this class clears.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CtrlScope.Models;
using CtrlScope.Views;

namespace CtrlScope.Services;

public sealed class OverlayController : IDisposable
{
    private readonly OverlayWindow _overlay;
    private readonly DispatcherTimer _timer;
    private readonly MagnifierWindow _magnifier = new();
    private readonly Func<TriggerKey, bool> _isKeyDown;
    private readonly Func<DesktopTarget?> _resolveDesktop;
    private readonly bool _enableWheelHook;
    private OverlayWheelHook? _wheelHook;
    private readonly WindowInputForwarder _windowInput = new();
    private readonly WindowPeelSession _peeling = new();
    /// <summary>
    /// Monitor handle from the last DPI lookup; UpdateDpiScale queries DPI again only when the
    /// cursor's monitor differs from this one.
    /// </summary>
    private nint _lastMonitor = nint.Zero;
    private double _dpiScale = 1.0;
    /// <summary>
    /// True while the desktop capture display is up; from then on OnTick leaves it alone and the
    /// Rendering handler follows the cursor.
    /// </summary>
    private bool _isVisible;
    private bool _isMagnifierVisible;
    private bool _isPeelingVisible;
    /// <summary>
    /// Incremented by StopWheel. OnWheelSteps captures it when a notch arrives and drops the work
    /// if it changed before the dispatcher ran it, so late notches never reach a stopped display.
    /// </summary>
    private int _wheelSession;
    private DesktopTarget? _desktopTarget;
    private DesktopCaptureCache? _captureCache;
    private DesktopInputForwarder? _inputForwarder;
    /// <summary>
    /// Follow statistics for one visible period, zeroed by ResetFollowStatistics and reported by
    /// LogFollowStatistics; the tick values are Stopwatch ticks, not TimeSpan ticks.
    /// </summary>
    private int _frameCount;
    private long _setWindowPosTicks;
    private long _brushTicks;
    private long _maxFrameTicks;
    private long _previousTickTimestamp;
    private long _maxTickGapTicks;
    private readonly Stopwatch _visibleWatch = new();
    public TriggerKey TriggerKey { get; set; } = TriggerKey.RightControl;
    public OverlayAppearance Appearance { get; private set; } = OverlayAppearance.Default;
    public TriggerKey MagnifierTriggerKey { get; set; } = TriggerKey.F8;
    public double MagnifierZoom { get; private set; } = 2.0;
    public bool WindowPeelingEnabled { get; private set; }
    public string? MagnifierFailureReason { get; private set; }
    public event Action<double>? MagnifierZoomChanged;
    public event Action<string>? MagnifierUnavailable;
    /// <summary>
    /// True before Start runs and whenever resolution fails; in both cases desktop capture and
    /// desktop click forwarding are off.
    /// </summary>
    public bool IsDesktopUnavailable => _desktopTarget is null;

    public OverlayController(OverlayWindow overlay) : this(overlay, IsTriggerKeyDown) { }

    /// <summary>
    /// Lets the caller replace key polling and desktop resolution and skip the global wheel hook;
    /// the public constructor uses GetAsyncKeyState and DesktopTargetResolver.Resolve.
    /// </summary>
    internal OverlayController(OverlayWindow overlay, Func<TriggerKey, bool> isKeyDown, Func<DesktopTarget?>? resolveDesktop = null,
        bool enableWheelHook = true)
    {
        _isKeyDown = isKeyDown;
        _resolveDesktop = resolveDesktop ?? DesktopTargetResolver.Resolve;
        _enableWheelHook = enableWheelHook;
        _overlay = overlay;
        _overlay.ApplyAppearance(Appearance);
        // Send priority runs ticks ahead of other queued dispatcher work; the 15 ms interval
        // bounds how late a key press is noticed.
        _timer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(15) };
        _timer.Tick += OnTick;
    }

    public void Start()
    {
        // Resolved once per Start; the Host and ListView handles feed both the capture cache and
        // the input forwarder.
        _desktopTarget = _resolveDesktop();
        _overlay.DesktopClickRequested += OnDesktopClickRequested;
        if (_desktopTarget == null)
        {
            DiagnosticsLog.Write("デスクトップのウィンドウ構造を解決できませんでした。キャプチャは無効です。");
        }
        else
        {
            DiagnosticsLog.Write($"デスクトップ検出: host=0x{_desktopTarget.Host.ToInt64():X} list=0x{_desktopTarget.ListView.ToInt64():X}");
            _captureCache = new DesktopCaptureCache(_desktopTarget);
            _inputForwarder = new DesktopInputForwarder(_desktopTarget);
        }
        var sw = Stopwatch.StartNew();
        // The overlay is shown before its handle is read below, so the magnifier is initialised
        // against an existing window.
        _overlay.EnsureShown();
        sw.Stop();
        DiagnosticsLog.Write($"オーバーレイ初期化: {sw.ElapsedMilliseconds}ms");
        // A failure here only disables the magnifier and peeling; the timer still starts, so
        // desktop capture keeps working.
        try
        {
            _magnifier.Initialize(new System.Windows.Interop.WindowInteropHelper(_overlay).Handle);
            if (!_magnifier.SetZoom(MagnifierZoom))
            {
                throw new InvalidOperationException("保存した拡大率を適用できませんでした。");
            }
            if (_enableWheelHook)
            {
                _wheelHook = new OverlayWheelHook();
                _wheelHook.WheelSteps += OnWheelSteps;
            }
            DiagnosticsLog.Write("拡大鏡初期化完了");
        }
        catch (Exception ex)
        {
            DisableMagnifier("拡大鏡の初期化に失敗しました: " + ex.Message);
        }
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        // Covers Stop running while the desktop display is up; removing a handler that is not
        // attached does nothing.
        System.Windows.Media.CompositionTarget.Rendering -= OnCompositionTargetRendering;
        _isVisible = false;
        _overlay.MoveOffScreen();
        _overlay.SetInputShield(false);
        _isMagnifierVisible = false;
        _isPeelingVisible = false;
        _peeling.Reset();
        _windowInput.Reset();
        StopWheel();
        _magnifier.MoveOffScreen();
    }

    public void Dispose()
    {
        Stop();
        _overlay.DesktopClickRequested -= OnDesktopClickRequested;
        _wheelHook?.Dispose();
        _wheelHook = null;
        _magnifier.Dispose();
        _captureCache?.Dispose();
        _captureCache = null;
    }

    /// <summary>
    /// In peeling mode a click goes to the topmost non-excluded window under the cursor, unless
    /// that window is the desktop host, which falls through to desktop forwarding below. Peeling
    /// clicks are ignored unless the trigger key is held without the magnifier key.
    /// </summary>
    internal void OnDesktopClickRequested(OverlayWindow.DesktopClickRequest request)
    {
        if (_isPeelingVisible)
        {
            if (!_isKeyDown(TriggerKey) || _isKeyDown(MagnifierTriggerKey)) return;
            var point = new NativeMethods.POINT { X = request.ScreenX, Y = request.ScreenY };
            // If closed windows were pruned, the exclusion list on screen is stale, so this click
            // only refreshes the magnifier and is not delivered.
            if (_peeling.PruneClosedWindows())
            {
                if (!_magnifier.SetExcludedWindows(_peeling.ExcludedWindows))
                {
                    DisableMagnifier("背後表示を更新できませんでした。");
                }
                return;
            }
            var window = _peeling.FindVisibleWindowAt(point, _magnifier.AppWindows);
            if (window == nint.Zero) return;
            if (_desktopTarget == null || window != _desktopTarget.Host)
            {
                // Shell windows receive no forwarded click.
                if (!WindowPeelSession.IsShellWindow(window))
                {
                    bool forwarded = _windowInput.Forward(window, request);
                    DiagnosticsLog.Write($"背後クリック転送: hwnd=0x{window.ToInt64():X} 送信={forwarded}");
                }
                return;
            }
        }
        // Outside peeling, or when the peeled window is the desktop host, the click is replayed
        // onto the desktop; without a resolved desktop it is dropped.
        if (_inputForwarder == null) return;
        if (request.IsRightButton)
        {
            bool reached = _inputForwarder.ForwardRightClick(request.ScreenX, request.ScreenY);
            DiagnosticsLog.Write($"入力転送: 右クリック ({request.ScreenX},{request.ScreenY}) デスクトップ前面化={reached}");
        }
        else if (request.IsDoubleClick)
        {
            bool reached = _inputForwarder.ForwardLeftDoubleClick(request.ScreenX, request.ScreenY);
            DiagnosticsLog.Write($"入力転送: ダブルクリック ({request.ScreenX},{request.ScreenY}) デスクトップ前面化={reached}");
        }
        else
        {
            _inputForwarder.ForwardLeftClick(request.ScreenX, request.ScreenY);
            DiagnosticsLog.Write($"入力転送: クリック ({request.ScreenX},{request.ScreenY})");
        }
    }

    public void ApplyAppearance(OverlayAppearance appearance)
    {
        Appearance = appearance;
        _overlay.ApplyAppearance(appearance);
        _magnifier.ApplyAppearance(appearance);
    }

    public void SetMagnifierZoom(double zoom)
    {
        if (!double.IsFinite(zoom)) return;
        // Snaps to quarter steps within 1.5 to 4.0. For example, 2.6 gives round(10.4)=10, so 2.5,
        // and 5.0 clamps to 4.0. Math.Round uses banker's rounding, so 2.625 gives round(10.5)=10,
        // again 2.5.
        double next = Math.Clamp(Math.Round(zoom * 4) / 4, 1.5, 4.0);
        if (next == MagnifierZoom) return;
        MagnifierZoom = next;
        // Peeling holds the magnifier at 1.0, so while it is up the new value is only stored;
        // OnTick applies it when the magnifier next opens.
        if (!_isPeelingVisible && !_magnifier.SetZoom(next))
        {
            DisableMagnifier("拡大鏡の倍率を変更できませんでした。");
            return;
        }
        MagnifierZoomChanged?.Invoke(next);
    }

    /// <summary>
    /// Called on the hook thread; all controller state is touched only inside the dispatcher
    /// callback.
    /// </summary>
    internal void OnWheelSteps(int steps)
    {
        int session = Volatile.Read(ref _wheelSession);
        _overlay.Dispatcher.BeginInvoke(() =>
        {
            if (session != _wheelSession || MagnifierFailureReason != null) return;
            if (_isMagnifierVisible && _isKeyDown(MagnifierTriggerKey))
            {
                // Each notch changes zoom by a quarter, matching the snapping in SetMagnifierZoom;
                // two notches up from 2.0 give 2.5.
                SetMagnifierZoom(MagnifierZoom + steps * 0.25);
                return;
            }
            if (!_isPeelingVisible || !_isKeyDown(TriggerKey) || _isKeyDown(MagnifierTriggerKey) ||
                !NativeMethods.GetCursorPos(out var point)) return;
            bool changed = _peeling.PruneClosedWindows();
            _windowInput.Reset();
            // Positive steps peel the window under the cursor and negative ones restore the most
            // recently peeled window. The loop stops at the first step that changes nothing, so
            // three restores with one peeled window make one change.
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                bool step = steps > 0 ? _peeling.RemoveAt(point, _magnifier.AppWindows) : _peeling.RestoreLast();
                changed |= step;
                if (!step) break;
            }
            // The magnifier is refreshed once after all steps, and only if something changed,
            // pruning included.
            if (changed && (!_magnifier.SetExcludedWindows(_peeling.ExcludedWindows) || !_magnifier.MoveTo(point)))
            {
                DisableMagnifier("背後のウィンドウを表示できませんでした。");
                return;
            }
            if (changed) DiagnosticsLog.Write($"背後表示: {_peeling.Count} 枚を除外");
        });
    }
    public void SetWindowPeelingEnabled(bool enabled)
    {
        // Any display that is up is torn down before the mode flips, so neither mode inherits the
        // other's state.
        if (WindowPeelingEnabled == enabled) return;
        if (_isVisible) StopDesktopDisplay(refreshCache: false);
        if (_isPeelingVisible) StopPeeling();
        WindowPeelingEnabled = enabled;
    }

    private void StopWheel()
    {
        _wheelHook?.Stop();
        // Invalidates wheel work already queued to the dispatcher.
        Interlocked.Increment(ref _wheelSession);
    }

    private void StopPeeling()
    {
        _windowInput.Reset();
        _isPeelingVisible = false;
        StopWheel();
        _magnifier.MoveOffScreen();
        _overlay.MoveOffScreen();
        // Only peeling turns the input shield on; this method and Stop turn it off.
        _overlay.SetInputShield(false);
        _peeling.Reset();
    }

    private void UpdatePeeling()
    {
        // Peeling lasts only while the trigger key is held; releasing it tears peeling down.
        if (!_isKeyDown(TriggerKey))
        {
            if (_isPeelingVisible) StopPeeling();
            return;
        }
        if (MagnifierFailureReason != null || !_magnifier.IsAvailable || !NativeMethods.GetCursorPos(out var point)) return;
        if (!_isPeelingVisible)
        {
            _peeling.Reset();
            // Peeling starts at zoom 1.0 with no exclusions, so the magnifier first shows the
            // screen as it is; wheel notches peel windows afterwards.
            if (!_magnifier.SetZoom(1.0) || !_magnifier.SetExcludedWindows(Array.Empty<nint>()) || !_magnifier.MoveTo(point))
            {
                DisableMagnifier("背後表示を開始できませんでした。");
                return;
            }
            _magnifier.EnsureTopmost();
            // With the hook enabled, a failed start disables the magnifier; with the hook
            // disabled, peeling runs without wheel input.
            if (_enableWheelHook && _wheelHook?.Start() != true)
            {
                DisableMagnifier("背後表示のホイール入力を監視できませんでした。");
                return;
            }
            _isPeelingVisible = true;
            _overlay.SetInputShield(true);
            UpdateDpiScale(point);
            _overlay.MoveTo(point.X, point.Y, _dpiScale);
            _overlay.EnsureTopmost();
            return;
        }
        // Later ticks refresh exclusions only when a peeled window has closed, then move the
        // magnifier and the overlay to the cursor.
        if ((_peeling.PruneClosedWindows() && !_magnifier.SetExcludedWindows(_peeling.ExcludedWindows)) || !_magnifier.MoveTo(point))
        {
            DisableMagnifier("背後表示を更新できませんでした。");
            return;
        }
        UpdateDpiScale(point);
        _overlay.MoveTo(point.X, point.Y, _dpiScale);
    }

    /// <summary>
    /// OnTick, UpdatePeeling and OnWheelSteps refuse to act once the reason is set, and nothing in
    /// this class clears it, so the magnifier, peeling and wheel zoom stay off afterwards.
    /// </summary>
    private void DisableMagnifier(string reason)
    {
        if (_isPeelingVisible) StopPeeling();
        _isMagnifierVisible = false;
        _isPeelingVisible = false;
        _peeling.Reset();
        StopWheel();
        _magnifier.MoveOffScreen();
        MagnifierFailureReason = reason;
        DiagnosticsLog.Write(reason);
        MagnifierUnavailable?.Invoke(reason);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // While the magnifier key is held, nothing below runs, so the magnifier overrides the
        // other displays.
        if (MagnifierFailureReason == null && _magnifier.IsAvailable && _isKeyDown(MagnifierTriggerKey))
        {
            if (!NativeMethods.GetCursorPos(out var markerPoint)) return;
            if (!_isMagnifierVisible)
            {
                // Stop the other displays before switching to magnification.
                if (_isVisible) StopDesktopDisplay(refreshCache: false);
                if (_isPeelingVisible) StopPeeling();
                if (!_magnifier.SetZoom(MagnifierZoom) || !_magnifier.SetExcludedWindows(Array.Empty<nint>()) || !_magnifier.MoveTo(markerPoint))
                {
                    DisableMagnifier("拡大鏡の画面内容を更新できませんでした。");
                    return;
                }
                _magnifier.EnsureTopmost();
                if (_enableWheelHook && _wheelHook?.Start() != true)
                {
                    DisableMagnifier("拡大鏡のホイール入力を監視できませんでした。");
                    return;
                }
                _isMagnifierVisible = true;
                DiagnosticsLog.Write($"拡大鏡表示: {MagnifierZoom:F2}倍");
                return;
            }
            // After the first tick, the magnifier only follows the cursor.
            if (!_magnifier.MoveTo(markerPoint)) DisableMagnifier("拡大鏡の画面内容を更新できませんでした。");
            return;
        }
        // The magnifier key has been released: hide the magnifier and stop wheel handling, then
        // fall through to the other displays in the same tick.
        if (_isMagnifierVisible)
        {
            _isMagnifierVisible = false;
            StopWheel();
            _magnifier.MoveOffScreen();
            DiagnosticsLog.Write("拡大鏡非表示");
        }
        if (WindowPeelingEnabled)
        {
            UpdatePeeling();
            return;
        }
        // Once the desktop display is up, OnCompositionTargetRendering follows the cursor and
        // decides when to hide it.
        if (_isVisible) return;

        // Shows the display only when a capture is cached, the trigger is held and the cursor lies
        // inside the captured area.
        if (_desktopTarget == null || _captureCache?.Current is not { } capture) return;
        if (!_isKeyDown(TriggerKey)) return;
        if (!NativeMethods.GetCursorPos(out var pt)) return;
        if (!capture.ContainsScreenPoint(pt.X, pt.Y)) return;

        _isVisible = true;
        _overlay.EnsureTopmost();
        var sw = Stopwatch.StartNew();
        UpdateDpiScale(pt);
        _overlay.MoveTo(pt.X, pt.Y, _dpiScale, capture);
        sw.Stop();
        // Also subscribes the Rendering handler, which starts per-frame following.
        ResetFollowStatistics();
        DiagnosticsLog.Write($"表示: キャッシュ使用 {capture.PixelWidth}x{capture.PixelHeight} ({sw.ElapsedMilliseconds}ms)");
    }

    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        if (!_isVisible) return;
        // Switching to the magnifier hides the display without refreshing the cache; releasing the
        // trigger requests a refresh for the next use.
        if (MagnifierFailureReason == null && _isKeyDown(MagnifierTriggerKey))
        {
            StopDesktopDisplay(refreshCache: false);
            return;
        }
        if (!_isKeyDown(TriggerKey)) { StopDesktopDisplay(refreshCache: true); return; }
        if (!NativeMethods.GetCursorPos(out var pt)) return;
        var capture = _captureCache?.Current;
        // Outside the capture the overlay is parked off-screen but stays logically visible, so it
        // reappears when the cursor returns while the trigger is held.
        if (capture != null && !capture.ContainsScreenPoint(pt.X, pt.Y))
        {
            _overlay.MoveOffScreen();
            return;
        }

        var tickNow = Stopwatch.GetTimestamp();
        // Tracks the largest gap between consecutive rendered frames; the first frame has no
        // predecessor and is skipped.
        if (_previousTickTimestamp != 0) _maxTickGapTicks = Math.Max(_maxTickGapTicks, tickNow - _previousTickTimestamp);
        _previousTickTimestamp = tickNow;

        UpdateDpiScale(pt);
        var timing = _overlay.MoveTo(pt.X, pt.Y, _dpiScale, capture);
        _frameCount++;
        _setWindowPosTicks += timing.SetWindowPosTicks;
        _brushTicks += timing.BrushTicks;
        _maxFrameTicks = Math.Max(_maxFrameTicks, Stopwatch.GetTimestamp() - tickNow);
    }

    private void StopDesktopDisplay(bool refreshCache)
    {
        _overlay.MoveOffScreen();
        _isVisible = false;
        // Also unsubscribes the Rendering handler, which ends per-frame following.
        LogFollowStatistics();
        if (refreshCache) _captureCache?.RequestRefresh("トリガー解放後");
    }

    private void ResetFollowStatistics()
    {
        _frameCount = 0;
        _setWindowPosTicks = 0;
        _brushTicks = 0;
        _maxFrameTicks = 0;
        _maxTickGapTicks = 0;
        _previousTickTimestamp = 0;
        _visibleWatch.Restart();
        System.Windows.Media.CompositionTarget.Rendering += OnCompositionTargetRendering;
    }

    private void LogFollowStatistics()
    {
        _visibleWatch.Stop();
        System.Windows.Media.CompositionTarget.Rendering -= OnCompositionTargetRendering;
        // Keeps the averages below from dividing by zero.
        if (_frameCount == 0) return;
        // e.g. 120 frames over 2000ms gives 60.0fps.
        double milliseconds = _visibleWatch.Elapsed.TotalMilliseconds;
        double fps = milliseconds > 0 ? _frameCount * 1000.0 / milliseconds : 0;
        DiagnosticsLog.Write(
            $"追従（描画同期）: {_frameCount}フレーム / {milliseconds:F0}ms = {fps:F1}fps, " +
            $"SetWindowPos平均={TicksToMs(_setWindowPosTicks / _frameCount):F2}ms, " +
            $"ブラシ更新平均={TicksToMs(_brushTicks / _frameCount):F2}ms, " +
            $"最遅フレーム={TicksToMs(_maxFrameTicks):F2}ms, " +
            $"最大フレーム間隔={TicksToMs(_maxTickGapTicks):F2}ms");
    }

    private static double TicksToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    private void UpdateDpiScale(NativeMethods.POINT pt)
    {
        // Recompute the scale only when the cursor moves to another monitor.
        var monitor = NativeMethods.MonitorFromPoint(pt, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (monitor == _lastMonitor) return;
        _lastMonitor = monitor;
        // 96 DPI is scale 1.0, so 144 DPI gives 1.5. A failed query falls back to 1.0 and is not
        // retried until the cursor moves to another monitor.
        _dpiScale = NativeMethods.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 ? dpiX / 96.0 : 1.0;
    }

    /// <summary>
    /// Any key not listed falls back to the RightControl code, and the key counts as down while the
    /// high bit of GetAsyncKeyState's result is set.
    /// </summary>
    private static bool IsTriggerKeyDown(TriggerKey key)
    {
        int vk = key switch
        {
            TriggerKey.RightControl => 0xA3,
            TriggerKey.EitherControl => 0x11,
            TriggerKey.Shift => 0x10,
            TriggerKey.LeftShift => 0xA0,
            TriggerKey.RightShift => 0xA1,
            TriggerKey.Alt => 0x12,
            TriggerKey.F6 => 0x75,
            TriggerKey.F7 => 0x76,
            TriggerKey.F8 => 0x77,
            TriggerKey.F9 => 0x78,
            _ => 0xA3
        };
        return (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;
    }
}
