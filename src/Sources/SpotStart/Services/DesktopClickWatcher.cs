/*
 * Raises Clicked with screen coordinates when the user clicks empty desktop space with the left
 * mouse button, either on a single click or on a double click depending on Mode. A low-level mouse
 * hook runs on its own STA thread with a message loop. On that thread it filters the raw down,
 * move and up messages: the button must be pressed and released on the shell's desktop windows,
 * with no modifier key held, without dragging, and within a second. Each candidate click is then
 * checked on the thread pool, one at a time, with UI Automation. The thread pool step rejects
 * clicks on desktop icons, applies the double-click rule, and raises the event on that pool
 * thread. Dispose ends the message loop, and the hook is removed when the loop exits.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace SpotStart;

internal sealed class DesktopClickWatcher : IDisposable
{
    /// <summary>
    /// Kept in a field so the delegate handed to native code is not collected while the hook is
    /// installed.
    /// </summary>
    private readonly NativeMethods.HookProc _callback;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    /// <summary>
    /// Drag thresholds come from system metrics, each with a floor of 4 pixels.
    /// </summary>
    private readonly int _dragX = Math.Max(4, NativeMethods.GetSystemMetrics(68));
    private readonly int _dragY = Math.Max(4, NativeMethods.GetSystemMetrics(69));
    private nint _hook;
    private uint _threadId;
    private Exception? _error;
    /// <summary>
    /// Press-tracking state is read and written only by the hook callback on the listener thread.
    /// </summary>
    private bool _pressed, _dragged;
    /// <summary>
    /// _lastClick and _lastClickTime are used only by InspectClick, which the _busy flag keeps to
    /// one run at a time.
    /// </summary>
    private NativeMethods.POINT _down, _lastClick;
    private long _downTime, _lastClickTime;
    /// <summary>
    /// _busy is 1 while an inspection is pending. _mode backs Mode as an int so it can be read and
    /// written with Volatile across threads.
    /// </summary>
    private int _busy, _mode;
    private volatile bool _disposed;

    public ClickMode Mode { get => (ClickMode)Volatile.Read(ref _mode); set => Volatile.Write(ref _mode, (int)value); }
    public event Action<int, int>? Clicked;

    /// <summary>
    /// Blocks for up to 5 seconds until Run has tried to install the hook, then throws if
    /// installation timed out or failed.
    /// </summary>
    public DesktopClickWatcher()
    {
        _callback = MouseHook;
        _thread = new Thread(Run) { IsBackground = true, Name = "SpotStart mouse listener" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        if (!_ready.Wait(TimeSpan.FromSeconds(5)))
            throw new TimeoutException("The desktop mouse listener did not start.");
        // Run sets _error before it signals _ready, so the error is visible here once the wait
        // succeeds.
        if (_error != null)
            throw new InvalidOperationException("Could not listen for desktop clicks.", _error);
    }

    private void Run()
    {
        // Recorded so Dispose can post WM_QUIT to this thread.
        _threadId = NativeMethods.GetCurrentThreadId();
        _hook = NativeMethods.SetWindowsHookEx(
            NativeMethods.WH_MOUSE_LL,
            _callback,
            NativeMethods.GetModuleHandle(null),
            0);
        // The last Win32 error is captured immediately, before any other call can overwrite it.
        if (_hook == IntPtr.Zero)
            _error = new Win32Exception(Marshal.GetLastWin32Error());
        _ready.Set();
        if (_hook == IntPtr.Zero) return;
        try
        {
            // Low-level hook callbacks are delivered through this thread's message loop.
            // GetMessage returns 0 for WM_QUIT and −1 on error, and either value ends the loop.
            while (NativeMethods.GetMessage(out NativeMethods.MSG message, IntPtr.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(ref message);
                NativeMethods.DispatchMessage(ref message);
            }
        }
        finally { NativeMethods.UnhookWindowsHookEx(_hook); }
    }

    /// <summary>
    /// Always passes the message on through CallNextHookEx, so other applications still receive
    /// every click. Failures inside the callback are swallowed.
    /// </summary>
    private nint MouseHook(int code, nint message, nint data)
    {
        try
        {
            if (code >= 0 && !_disposed && Mode != ClickMode.KeyboardOnly)
            {
                int notification = message.ToInt32();
                // Once _dragged becomes true after any move, it stays true until the next press.
                if (notification is NativeMethods.WM_LBUTTONDOWN or NativeMethods.WM_MOUSEMOVE or NativeMethods.WM_LBUTTONUP)
                {
                    NativeMethods.MSLLHOOKSTRUCT mouse = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(data);
                    if (notification == NativeMethods.WM_LBUTTONDOWN)
                    {
                        // A press counts only if no modifier is held and the pointer is over the
                        // desktop. Every press resets the drag flag and records the start point
                        // and time.
                        _pressed = !HasModifier() && IsDesktopSurface(mouse.Point);
                        _down = mouse.Point;
                        _downTime = Environment.TickCount64;
                        _dragged = false;
                    }
                    else if (_pressed && notification == NativeMethods.WM_MOUSEMOVE)
                        _dragged |= Math.Abs(mouse.Point.X - _down.X) >= _dragX || Math.Abs(mouse.Point.Y - _down.Y) >= _dragY;
                    else if (notification == NativeMethods.WM_LBUTTONUP)
                    {
                        // Example: with drag thresholds of 4, a release 3 pixels right of the
                        // press point, 400 ms later, with no drag, is clean. A release 5 pixels
                        // away, or 1000 ms or more later, is not.
                        bool clean = _pressed && !_dragged && !HasModifier() &&
                            Environment.TickCount64 - _downTime < 1000 &&
                            Math.Abs(mouse.Point.X - _down.X) < _dragX &&
                            Math.Abs(mouse.Point.Y - _down.Y) < _dragY;
                        _pressed = false;
                        // If an inspection is still running, this click is dropped rather than
                        // queued.
                        if (clean && IsDesktopSurface(mouse.Point) && Interlocked.CompareExchange(ref _busy, 1, 0) == 0)
                        {
                            NativeMethods.POINT down = _down, point = mouse.Point;
                            long when = Environment.TickCount64;
                            // The slower UI Automation checks run off the hook thread, which must
                            // return quickly. The values are copied into locals so that later
                            // presses cannot change them.
                            _ = Task.Run(() => InspectClick(down, point, when));
                        }
                    }
                }
            }
        }
        catch { }
        return NativeMethods.CallNextHookEx(_hook, code, message, data);
    }

    private void InspectClick(NativeMethods.POINT down, NativeMethods.POINT point, long when)
    {
        try
        {
            // The click is discarded if either endpoint is on a desktop icon, or if the inspection
            // starts more than 650 ms after the release.
            if (_disposed || !IsEmptyDesktop(down) || !IsEmptyDesktop(point) || Environment.TickCount64 - when > 650)
                return;
            bool matched = Mode == ClickMode.SingleClick;
            if (Mode == ClickMode.DoubleClick)
            {
                // A click completes a double click when the previous recorded click was within the
                // system double-click time and within a system distance of this click on each
                // axis.
                matched = _lastClickTime != 0 &&
                    when - _lastClickTime <= NativeMethods.GetDoubleClickTime() &&
                    Math.Abs(point.X - _lastClick.X) <= NativeMethods.GetSystemMetrics(36) &&
                    Math.Abs(point.Y - _lastClick.Y) <= NativeMethods.GetSystemMetrics(37);
                // A match resets the time to 0, so a third quick click starts a new pair rather
                // than completing a second one.
                _lastClickTime = matched ? 0 : when;
                _lastClick = point;
            }
            // Clicked is raised on this thread-pool thread, not on the UI thread.
            if (matched && !_disposed) Clicked?.Invoke(point.X, point.Y);
        }
        catch { }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>
    /// A negative GetAsyncKeyState value means the key is currently held down.
    /// </summary>
    private static bool HasModifier() =>
        NativeMethods.GetAsyncKeyState(NativeMethods.VK_SHIFT) < 0 ||
        NativeMethods.GetAsyncKeyState(NativeMethods.VK_CONTROL) < 0 ||
        NativeMethods.GetAsyncKeyState(NativeMethods.VK_MENU) < 0 ||
        NativeMethods.GetAsyncKeyState(NativeMethods.VK_LWIN) < 0 ||
        NativeMethods.GetAsyncKeyState(NativeMethods.VK_RWIN) < 0;

    /// <summary>
    /// The window under the point must have a desktop class, and its root window must be Progman or
    /// WorkerW. That root must also belong to the same process as the shell window, and the check
    /// fails if no shell process is found.
    /// </summary>
    internal static bool IsDesktopSurface(NativeMethods.POINT point)
    {
        nint raw = NativeMethods.WindowFromPoint(point);
        string windowClass = NativeMethods.ClassName(raw);
        if (windowClass is not "SysListView32" and not "SHELLDLL_DefView" and not "Progman" and not "WorkerW")
            return false;
        nint root = NativeMethods.GetAncestor(raw, NativeMethods.GA_ROOT);
        string rootClass = NativeMethods.ClassName(root);
        if (rootClass is not "Progman" and not "WorkerW") return false;
        NativeMethods.GetWindowThreadProcessId(root, out uint rootProcess);
        NativeMethods.GetWindowThreadProcessId(NativeMethods.GetShellWindow(), out uint shellProcess);
        return shellProcess != 0 && rootProcess == shellProcess;
    }

    internal static bool IsEmptyDesktop(NativeMethods.POINT point)
    {
        if (!IsDesktopSurface(point)) return false;
        string className = NativeMethods.ClassName(NativeMethods.WindowFromPoint(point));
        // The background and view-host windows have no icons, so a hit on them is always empty
        // space.
        if (className is "Progman" or "WorkerW" or "SHELLDLL_DefView")
            return true;
        // Over the list view, the point is empty only when UI Automation finds the list itself,
        // not an element inside the list.
        var element = AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y));
        return element != null
            && element.Current.ControlType == ControlType.List
            && element.Current.ClassName == "SysListView32";
    }
    /// <summary>
    /// Sets the flag first so that no new click is reported, then asks the listener thread to leave
    /// its loop.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        // If the thread never recorded its id, nothing is posted, and the join below waits its
        // full timeout.
        if (_threadId != 0)
            NativeMethods.PostThreadMessage(_threadId, NativeMethods.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
        // The wait for the listener thread is capped at 1.5 seconds.
        _thread.Join(1500);
        // Keeps the callback delegate reachable until the listener has had its chance to unhook.
        GC.KeepAlive(_callback);
    }
}
