/*
 * Win32 and shell declarations for a low-level mouse hook and its message loop, hotkeys, window
 * lookup by point, ancestor and class, key state, double-click timing and shell item thumbnails.
 * The structs use sequential layout so their fields match the native memory order. ClassName is
 * the one helper with logic: it wraps the private GetClassName with a 256-character buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SpotStart.Native;

internal static class NativeMethods
{
    /// <summary>
    /// Low-level mouse hook id for SetWindowsHookEx; its callback gets the mouse message as the
    /// message argument and a pointer to an MSLLHOOKSTRUCT as data.
    /// </summary>
    internal const int WH_MOUSE_LL = 14;
    /// <summary>
    /// Posted to a thread with PostThreadMessage, it makes GetMessage return 0, so the loop ends.
    /// </summary>
    internal const uint WM_QUIT = 0x0012;
    internal const int WM_MOUSEMOVE = 0x0200;
    internal const int WM_LBUTTONDOWN = 0x0201;
    internal const int WM_LBUTTONUP = 0x0202;
    internal const int VK_SHIFT = 0x10;
    internal const int VK_CONTROL = 0x11;
    internal const int VK_MENU = 0x12;
    internal const int VK_LWIN = 0x5B;
    internal const int VK_RWIN = 0x5C;
    internal const uint GA_ROOT = 2;

    /// <summary>
    /// The delegate passed to SetWindowsHookEx must stay referenced until UnhookWindowsHookEx, or
    /// the garbage collector can free it while native code still calls it.
    /// </summary>
    internal delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SIZE
    {
        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSLLHOOKSTRUCT
    {
        public POINT Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG
    {
        public nint Window;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public POINT Point;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing; on success, bitmap is an HBITMAP
        /// that the caller owns and frees with DeleteObject.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, uint flags, out nint bitmap);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint FindWindow(string? className, string? windowName);

    [DllImport("user32.dll")]
    internal static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    internal static extern bool PostThreadMessage(uint threadId, uint message, nuint wParam, nint lParam);

    [DllImport("user32.dll")]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint SetWindowsHookEx(int hookId, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    internal static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    /// <summary>
    /// Returns -1 on error, 0 for WM_QUIT and nonzero otherwise, so a loop should continue only
    /// while the result is above 0.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int GetMessage(out MSG message, nint window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    internal static extern bool TranslateMessage(ref MSG message);

    [DllImport("user32.dll")]
    internal static extern nint DispatchMessage(ref MSG message);

    [DllImport("user32.dll")]
    internal static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    internal static extern uint GetDoubleClickTime();

    /// <summary>
    /// The sign bit of the result is set while the key is down, so a negative value means pressed.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    internal static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    internal static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    internal static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder className, int maxCount);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandle(string? moduleName);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT, such as one for a path that doesn't parse, into
    /// an exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    internal static extern void SHCreateItemFromParsingName(string path, nint bindContext, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    [DllImport("gdi32.dll")]
    internal static extern bool DeleteObject(nint handle);

    internal static string ClassName(nint window)
    {
        // GetClassName returns the number of characters copied and 0 on failure, which becomes an
        // empty string.
        var name = new StringBuilder(256);
        return GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : "";
    }
}
