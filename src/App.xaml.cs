/*
 * Runs a single-instance launcher. On startup it reads its flags and takes a named mutex. If
 * another copy already holds the mutex, it posts an open message to that copy's hidden message
 * window and quits. Otherwise it loads settings, creates the launcher window, and sets up a hidden
 * message window that receives both the global hotkey and that open message. It also starts a
 * desktop click watcher, except in preview mode, and adds a tray icon. OnExit disposes these and
 * releases the mutex only if this process took ownership of it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using SpotStart.Native;

namespace SpotStart;

public partial class App : Application
{
    // One stable mutex prevents duplicate processes; every launch focuses the existing command window.
    private Mutex? _mutex;
    private bool _ownsMutex;
    private DesktopClickWatcher? _watcher;
    private HwndSource? _messages;
    private System.Windows.Forms.NotifyIcon? _tray;
    private System.Drawing.Icon? _trayIcon;
    private bool _hotkeyRegistered;
    private const int OpenMessage = 0x802A;   // tells the running copy to show the launcher
    private const int WmHotKey = 0x0312;
    private const string CommandWindowTitle = "SpotStart.CommandWindow.v1";
    internal bool IsExiting { get; private set; }
    internal bool PreviewMode { get; private set; }
    internal bool InspectMode { get; private set; }
    internal LauncherWindow? Launcher { get; private set; }
    internal LauncherSettings Settings { get; private set; } = new();
    internal SettingsStore Store { get; private set; } = new(null);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Preview mode uses its own mutex name and window title, so a preview copy can run next to
        // the normal one.
        PreviewMode = e.Args.Contains("--preview");
        InspectMode = e.Args.Contains("--inspect");
        var dataArg = Array.IndexOf(e.Args, "--data-dir");
        // The directory is the argument after --data-dir, resolved to a full path, so "--data-dir
        // ./d" becomes an absolute path under the current directory; a trailing --data-dir with
        // nothing after it gives null.
        Store = new SettingsStore(dataArg >= 0 && dataArg + 1 < e.Args.Length ? Path.GetFullPath(e.Args[dataArg + 1]) : null);
        if (e.Args.Contains("--self-test"))
        {
            // Self-tests run before the mutex is taken, so they work while another copy is
            // running, and the test result becomes the exit code.
            var code = await SelfTests.RunAsync(Store.DirectoryPath); Shutdown(code); return;
        }
        _mutex = new Mutex(true, PreviewMode ? "Local\\SpotStart.Preview.v1" : "Local\\SpotStart.Launcher.v1", out _ownsMutex);
        if (!_ownsMutex)
        {
            // This title must match the one given to the message window below, or the running copy
            // is never found; if no window is found, this copy still exits quietly.
            var existing = NativeMethods.FindWindow(null, PreviewMode ? CommandWindowTitle + ".Preview" : CommandWindowTitle);
            if (existing != IntPtr.Zero) NativeMethods.PostMessage(existing, OpenMessage, IntPtr.Zero, IntPtr.Zero);
            Shutdown(); return;
        }
        DispatcherUnhandledException += (_, args) =>
        { Store.Log(args.Exception.ToString()); MessageBox.Show("SpotStart ran into a problem and will close.\n\n" + args.Exception.Message, "SpotStart", MessageBoxButton.OK, MessageBoxImage.Error); args.Handled = true; Shutdown(1); };
        Settings = Store.Load();
        Launcher = new LauncherWindow(this);
        MainWindow = Launcher;
        // The style value is WS_POPUP, which needs unchecked because it exceeds int.MaxValue; the
        // window is zero-sized and exists only to receive messages.
        _messages = new HwndSource(new HwndSourceParameters(PreviewMode ? CommandWindowTitle + ".Preview" : CommandWindowTitle) { Width = 0, Height = 0, WindowStyle = unchecked((int)0x80000000) });
        _messages.AddHook(MessageHook);
        // MOD_NOREPEAT | MOD_CONTROL | MOD_ALT, VK_SPACE
        _hotkeyRegistered = NativeMethods.RegisterHotKey(_messages.Handle, 1, 0x4000u | 0x0002u | 0x0001u, 0x20u);
        // A failed hotkey registration does not stop startup; the message is reported once the
        // tray exists.
        var status = _hotkeyRegistered ? null : "Ctrl + Alt + Space is in use by another app. Desktop clicks and the tray still work.";
        try
        {
            if (!PreviewMode)
            {
                _watcher = new DesktopClickWatcher { Mode = Settings.ClickMode };
                // The watcher raises Clicked off the UI thread, so the handler is marshalled
                // through the dispatcher.
                _watcher.Clicked += (x, y) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Clicks within 300 ms of the launcher being hidden are ignored; hidden at
                    // tick 1000 and clicked at 1250 does nothing.
                    if (IsExiting || Launcher is null || Launcher.IsEditingMenu || Environment.TickCount64 - Launcher.LastHidden < 300) return;
                    if (Launcher.IsVisible) Launcher.Dismiss(); else Launcher.ShowAt(x, y);
                }));
            }
        }
        catch (Exception ex)
        { Store.Log(ex.ToString()); status = "Desktop clicks are unavailable. Open SpotStart from the tray or press Ctrl + Alt + Space."; }
        CreateTray();
        // With --background the app starts in the tray only.
        if (!e.Args.Contains("--background")) Launcher.ShowAtCursor();
        if (status is not null) { Launcher.ShowStatus(status); _tray?.ShowBalloonTip(6000, "SpotStart", status, System.Windows.Forms.ToolTipIcon.Warning); }
        await Launcher.RefreshAppsAsync();
    }

    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

    private IntPtr MessageHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotKey || message == OpenMessage)
        {
            if (Launcher is not null)
            {
                // The hotkey toggles the launcher, while the open message from a second launch
                // always shows it.
                if (message == WmHotKey && Launcher.IsVisible) Launcher.Dismiss();
                else Launcher.ShowAtCursor();
            }
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void CreateTray()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.FromArgb(21, 29, 43));
            using var ink = new SolidBrush(Color.FromArgb(179, 239, 207));
            g.FillRectangle(ink, 6, 6, 8, 8); g.FillRectangle(ink, 18, 6, 8, 8); g.FillRectangle(ink, 6, 18, 8, 8); g.FillRectangle(ink, 18, 18, 8, 8);
        }
        // GetHicon creates an unmanaged handle that Icon.FromHandle does not own, so a clone is
        // kept and the original handle is destroyed to avoid leaking it.
        var handle = bitmap.GetHicon();
        using (var icon = System.Drawing.Icon.FromHandle(handle)) _trayIcon = (System.Drawing.Icon)icon.Clone();
        DestroyIcon(handle);

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open SpotStart", null, (_, _) => Launcher?.ShowAtCursor());
        menu.Items.Add("Settings", null, (_, _) => Launcher?.OpenSettings());
        menu.Items.Add("Refresh apps", null, async (_, _) => { if (Launcher is not null) await Launcher.RefreshAppsAsync(); });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit SpotStart", null, (_, _) => Shutdown());
        _tray = new System.Windows.Forms.NotifyIcon { Icon = _trayIcon, Text = "SpotStart · Ctrl + Alt + Space", ContextMenuStrip = menu, Visible = true };
        _tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) Launcher?.ShowAtCursor(); };
    }

    /// <summary>
    /// Applies a changed click mode live; does nothing in preview mode or if the watcher failed to
    /// start.
    /// </summary>
    internal void ApplyClickMode() { if (_watcher is not null) _watcher.Mode = Settings.ClickMode; }
    internal bool SaveSettings()
    {
        // Failures are logged and shown as status rather than thrown, and the return value tells
        // the caller whether the save worked.
        try { Store.Save(Settings); return true; }
        catch (Exception ex) { Launcher?.ShowStatus("Couldn't save preferences: " + ex.Message); Store.Log(ex.ToString()); return false; }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Set first so that click callbacks still queued on the dispatcher return early during
        // teardown.
        IsExiting = true;
        _watcher?.Dispose();
        if (_messages is not null) { if (_hotkeyRegistered) NativeMethods.UnregisterHotKey(_messages.Handle, 1); _messages.Dispose(); }
        if (_tray is not null) { _tray.Visible = false; _tray.ContextMenuStrip?.Dispose(); _tray.Dispose(); }
        _trayIcon?.Dispose();
        // ReleaseMutex throws when called by a non-owner, hence the guard; Dispose is a separate
        // statement and runs either way.
        if (_ownsMutex) _mutex?.ReleaseMutex(); _mutex?.Dispose();
        base.OnExit(e);
    }
}
