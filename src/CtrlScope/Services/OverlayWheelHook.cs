/*
 * Runs a low-level mouse hook on its own message-loop thread and turns wheel movement into whole
 * notch counts raised through WheelSteps. Start, Stop and Dispose post thread messages and wait up
 * to three seconds for the thread to act, so the hook is only ever installed and removed on the
 * thread that pumps messages for it. While active, wheel messages are consumed rather than passed
 * on.
 */
using System.Runtime.InteropServices;
using System.Threading;
using static CtrlScope.Services.MagnifierNativeMethods;

namespace CtrlScope.Services;

public sealed class OverlayWheelHook : IDisposable
{
    private const uint StartMessage = NativeMethods.WM_APP + 1;
    private const uint StopMessage = NativeMethods.WM_APP + 2;
    private const uint ExitMessage = NativeMethods.WM_APP + 3;
    private readonly Thread _thread;
    /// <summary>
    /// Held in a field so the delegate passed to SetWindowsHookEx stays reachable while the hook is
    /// installed.
    /// </summary>
    private readonly LowLevelMouseProc _callback;
    private readonly ManualResetEventSlim _ready = new();
    private readonly ManualResetEventSlim _commandDone = new();
    private uint _threadId;
    private nint _hook;
    private int _wheelRemainder;
    private volatile bool _active;
    private bool _disposed;
    public event Action<int>? WheelSteps;

    public OverlayWheelHook()
    {
        _callback = HookCallback;
        _thread = new Thread(Run) { IsBackground = true, Name = "CtrlScope overlay wheel" };
        _thread.Start();
        // Blocks until the thread has created its message queue, so the first PostThreadMessage
        // has a valid thread id and queue.
        if (!_ready.Wait(TimeSpan.FromSeconds(3))) throw new InvalidOperationException("マウスホイール監視スレッドを開始できませんでした。");
    }

    public bool Start()
    {
        if (_disposed) return false;
        _commandDone.Reset();
        if (!PostThreadMessage(_threadId, StartMessage, nint.Zero, nint.Zero)) return false;
        bool ok = _commandDone.Wait(TimeSpan.FromSeconds(3)) && _hook != nint.Zero;
        // Success needs both the thread's acknowledgement and an installed hook.
        _active = ok;
        return ok;
    }

    public void Stop()
    {
        // Cleared first so the callback passes wheel messages through at once, even before the
        // unhook completes.
        _active = false;
        if (_disposed || _hook == nint.Zero) return;
        _commandDone.Reset();
        if (PostThreadMessage(_threadId, StopMessage, nint.Zero, nint.Zero)) _commandDone.Wait(TimeSpan.FromSeconds(3));
    }

    private void Run()
    {
        _threadId = GetCurrentThreadId();
        // PeekMessage forces the thread's message queue to exist before _ready is set.
        PeekMessage(out _, nint.Zero, 0, 0, 0);
        _ready.Set();
        while (GetMessage(out var msg, nint.Zero, 0, 0) > 0)
        {
            if (msg.message == StartMessage)
            {
                if (_hook == nint.Zero)
                {
                    _wheelRemainder = 0;
                    _hook = SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _callback, nint.Zero, 0);
                    if (_hook == nint.Zero) DiagnosticsLog.Write($"拡大鏡ホイールフック登録失敗: {Marshal.GetLastWin32Error()}");
                }
                _commandDone.Set();
            }
            else if (msg.message == StopMessage)
            {
                Unhook();
                _commandDone.Set();
            }
            else if (msg.message == ExitMessage) break;
        }
        Unhook();
    }

    private nint HookCallback(int code, nint wParam, nint lParam)
    {
        if (code < 0 || !_active || wParam.ToInt32() != NativeMethods.WM_MOUSEWHEEL) return CallNextHookEx(_hook, code, wParam, lParam);
        var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        // The high word of mouseData is the signed wheel delta, and partial deltas accumulate: two
        // 60s make one notch of 120, while -200 gives -1 with -80 carried, since C# division
        // truncates toward zero.
        _wheelRemainder += unchecked((short)(info.mouseData >> 16));
        int steps = _wheelRemainder / NativeMethods.WHEEL_DELTA;
        _wheelRemainder %= NativeMethods.WHEEL_DELTA;
        if (steps != 0)
        {
            try { WheelSteps?.Invoke(steps); } catch { }
        }
        // A nonzero return swallows the wheel message so the window under the cursor does not
        // scroll.
        return new nint(1);
    }

    private void Unhook()
    {
        if (_hook == nint.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = nint.Zero;
        _wheelRemainder = 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        Stop();
        _disposed = true;
        PostThreadMessage(_threadId, ExitMessage, nint.Zero, nint.Zero);
        // The wait handles are disposed only if the thread has exited, so a thread that is still
        // running never signals a disposed event.
        if (_thread.Join(TimeSpan.FromSeconds(3)))
        {
            _commandDone.Dispose();
            _ready.Dispose();
        }
    }
}
