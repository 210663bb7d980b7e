/*
 * Runs the app from the notification area. A 25 ms timer polls the left mouse button, the cursor
 * and the modifier keys. When the button is held and the pointer has moved more than 8 pixels with
 * Shift alone, the wheel window is shown, centred on the cursor and sized for that monitor's DPI.
 * It hides shortly after release. A drop on the wheel raises Dropped: the chosen format or tool
 * becomes a job run on the thread pool, and its results come back to the dispatcher as a balloon
 * or message box. Start wires all of this up; the tray is rebuilt whenever its language or
 * visibility changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBoxOptions = System.Windows.MessageBoxOptions;

namespace Talmemex;

sealed class Controller
{
    readonly Application app;
    WinForms.NotifyIcon? tray;

    // Polling the mouse button works even when an app has drag-and-drop
    // exclusively, which is when overlay techniques fail.
    const int VK_LBUTTON = 0x01;
    const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
    /// <summary>
    /// wasDown is the button state at the previous tick, for edge detection. moving latches once
    /// the pointer passes the drag threshold. shown mirrors whether the wheel is up.
    /// </summary>
    bool wasDown, moving, shown;
    POINT downAt;
    /// <summary>
    /// Time of the last button release; it starts the hide grace period in Poll.
    /// </summary>
    DateTime upAt;
    /// <summary>
    /// First output of the last successful job, selected in Explorer when the balloon is clicked.
    /// </summary>
    string? lastOutput;

    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(POINT pt, uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint mon, int type, out uint dpiX, out uint dpiY);

    readonly WheelWindow wheel = new();
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(25) };

    public Controller(Application app) => this.app = app;

    // Opening Orange again while it's already running shows the icon instead
    // of starting a second copy.
    public void ShowIconAgain()
    {
        // With the icon already visible, a second launch just shows the help.
        if (!Settings.Current.HideIcon) { ShowHelp(); return; }
        Settings.Current.HideIcon = false;
        Settings.Current.Save();
        BuildTray();
    }

    public void Start()
    {
        // When OfferInstall returns true, this copy stops at once.
        if (Installer.OfferInstall()) { app.Shutdown(); return; }

        // Every launch is a fresh chance to put back a broken Start Menu
        // entry, regardless of which copy the user opened.
        if (Installer.IsInstalled) { try { Installer.Shortcut(Path.Combine(Installer.InstallDir, "Talmemex.exe")); } catch { } }

        Ticker.Prepare();
        wheel.Dropped += OnDropped;
        // The wheel is parked off-screen while its window is created.
        wheel.Left = -10000; wheel.Top = -10000;
        wheel.Show(); wheel.Hide();  // realise the window so the first drag is instant
        BuildTray();

        timer.Tick += (_, _) => Poll();
        timer.Start();

        if (!Settings.Current.Welcomed)
        {
            Settings.Current.Welcomed = true;
            Settings.Current.Save();
            ShowHelp();
        }

        // Update callbacks are marshalled onto the UI thread, and Quit is passed in so the update
        // check can end the app.
        Updater.Check(false,
            a => app.Dispatcher.Invoke(a),
            Quit);
    }

    void Quit()
    {
        if (tray != null) tray.Visible = false;
        app.Shutdown();
    }

    void BuildTray()
    {
        // Disposing the old icon first keeps a rebuild, such as after a language change, from
        // leaving a second icon behind.
        tray?.Dispose();

        var menu = new WinForms.ContextMenuStrip();
        menu.RightToLeft = S.Arabic ? WinForms.RightToLeft.Yes : WinForms.RightToLeft.No;

        menu.Items.Add(new WinForms.ToolStripMenuItem(S.T("Drag a file, then hold Shift"))
        { Enabled = false });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add(S.T("How to Use"), null, (_, _) => ShowHelp());

        var startup = new WinForms.ToolStripMenuItem(S.T("Start with Windows")) { Checked = Settings.StartWithWindows };
        // The checkmark is re-read from the setting after toggling, so it shows the stored value
        // rather than the intended one.
        startup.Click += (_, _) => { Settings.StartWithWindows = !Settings.StartWithWindows; startup.Checked = Settings.StartWithWindows; };
        menu.Items.Add(startup);

        var tick = new WinForms.ToolStripMenuItem(S.T("Tick Sound")) { Checked = Settings.Current.TickSound };
        tick.Click += (_, _) => { Settings.Current.TickSound = !Settings.Current.TickSound; Settings.Current.Save(); tick.Checked = Settings.Current.TickSound; };
        menu.Items.Add(tick);

        var language = new WinForms.ToolStripMenuItem(S.T("Language"));
        (string name, string code)[] langs = [(S.T("System Default"), "system"), ("العربية", "ar"), ("English", "en")];
        foreach (var l in langs)
        {
            var item = new WinForms.ToolStripMenuItem(l.name) { Checked = Settings.Current.Language == l.code };
            // A language change rebuilds the whole tray, so every label is translated again
            // through S.T.
            item.Click += (_, _) => { Settings.Current.Language = l.code; Settings.Current.Save(); BuildTray(); };
            language.DropDownItems.Add(item);
        }
        menu.Items.Add(language);

        menu.Items.Add(S.T("Hide Icon"), null, (_, _) =>
        { Dialogs.Message("Hide Icon", "Open Orange again from the Start menu to bring the icon back. The wheel keeps working.", false); Settings.Current.HideIcon = true; Settings.Current.Save(); if (tray != null) tray.Visible = false; });

        menu.Items.Add(new WinForms.ToolStripSeparator());
        if (Updater.IsConfigured)
            menu.Items.Add(S.T("Check for Updates…"), null, (_, _) => Updater.Check(true,
                c => app.Dispatcher.Invoke(c), Quit));
        menu.Items.Add(S.T("Open-Source Licenses"), null,
            (_, _) => Open(Path.Combine(AppContext.BaseDirectory, "Licenses")));
        menu.Items.Add(S.T("Quit"), null, (_, _) => Quit());

        // Visibility follows HideIcon, so a rebuild does not bring back an icon the user hid.
        tray = new WinForms.NotifyIcon { Icon = AppIcon(), Text = S.T("Orange"), Visible = !Settings.Current.HideIcon, ContextMenuStrip = menu };
        tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) ShowHelp(); };
        tray.BalloonTipClicked += (_, _) => { if (lastOutput != null) Reveal(lastOutput); };
    }

    static Drawing.Icon AppIcon()
    {
        var stream = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/icon.ico"))?.Stream;
        // If the embedded icon resource is missing, the generic application icon is used.
        return stream != null ? new Drawing.Icon(stream) : Drawing.SystemIcons.Application;
    }

    // ---------------------------------------------------------------- help
    void ShowHelp()
    {
        System.Windows.MessageBox.Show(
            S.T("1. Drag one or more files in File Explorer.\n2. While dragging, hold Shift and a wheel appears around the pointer.\n3. Drop the file on what you want. The result is saved right next to the original.\n\nEverything happens on your PC. No file is ever uploaded."),
            S.T("How to use Orange"),
            MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK,
            S.Arabic ? MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading : MessageBoxOptions.None);
    }

    // --------------------------------------------------------------- helpers
    void Notify(string title, string text, bool error = false)
        => tray?.ShowBalloonTip(4000, title, text, error ? WinForms.ToolTipIcon.Error : WinForms.ToolTipIcon.Info);

    static void Open(string path)
    { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }

    static void Reveal(string path)
    {
        // Select the specific output rather than just opening its folder.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { }
    }

    // ------------------------------------------------------------ detection
    void Poll()
    {
        // The high bit of GetAsyncKeyState means the key is down right now.
        bool down = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
        GetCursorPos(out POINT at);

        // A new press records where it started and clears the drag flag.
        if (down && !wasDown) { downAt = at; moving = false; }
        // The Manhattan distance must exceed 8 pixels. For example, 5 right plus 4 down gives 9,
        // which counts as a drag; a plain click never does.
        if (down && !moving && (Math.Abs(at.X - downAt.X) + Math.Abs(at.Y - downAt.Y)) > 8) moving = true;

        bool shift = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
        // Ctrl or Alt held with Shift suppresses the wheel, so only Shift by itself triggers it.
        bool other = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0 || (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;

        // The shown check keeps the wheel from being re-shown and repositioned on every tick
        // during a drag.
        if (down && moving && shift && !other && !shown)
            ShowWheel(at);

        if (!down && wasDown)
            upAt = DateTime.Now;

        // The wheel stays up for 180 ms after release, so a drop that lands on it has time to be
        // handled before it hides.
        if (!down && shown && ((DateTime.Now - upAt).TotalMilliseconds > 180))
            HideWheel();

        wasDown = down;
    }

    void ShowWheel(POINT at)
    {
        shown = true;
        wheel.ConfigureEmpty();
        wheel.Show();
        nint h = new WindowInteropHelper(wheel).Handle;

        uint dpi = 96;
        // Flag 2 picks the nearest monitor and type 0 asks for effective DPI. If the call does not
        // return 0, the DPI stays at 96.
        if (GetDpiForMonitor(MonitorFromPoint(at, 2), 0, out uint x, out uint _) == 0) dpi = x;
        // At 144 DPI, for example, 480 × 144 / 96 gives a 720-pixel wheel.
        int size = (int)(480.0 * dpi / 96);

        // Centre the wheel under the cursor.
        SetWindowPos(h, HWND_TOPMOST, at.X - size / 2, at.Y - size / 2, size, size, SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    void HideWheel()
    {
        shown = false;
        wheel.Hide();
    }

    // -------------------------------------------------------------- convert
    void OnDropped(Pick pick, string[] files)
    {
        HideWheel();
        var kind = wheel.Kind;

        // An index outside the wheel's lists leaves ext or tool null, and the method returns below
        // without doing anything.
        string? ext = pick is FormatPick f && f.Index < wheel.Targets.Length ? wheel.Targets[f.Index] : null;
        Tool? tool = pick is ToolPick t && t.Index < wheel.Tools.Length ? wheel.Tools[t.Index] : null;

        Func<List<string>>? work = null;
        var errors = new List<string>();

        if (ext != null)
        {
            // Compress: several files become one new archive, rather than each of
            // them getting their own.
            if (kind == Kind.Other && files.Length > 1)
                work = () => [Archives.Make(files, ext)];
            else
                work = () =>
                {
                    var outs = new List<string>();
                    foreach (var src in files)
                    {
                        try { outs.Add(Converter.Run(src, kind, ext)); }
                        catch (Exception e) { lock (errors) errors.Add(Path.GetFileName(src) + ": " + e.Message); }
                    }
                    return outs;
                };
        }
        else if (tool != null)
        {
            // Prepare may return null; that also ends the method at the check below.
            work = ToolRunner.Prepare(tool.Value, files, kind);
        }
        if (work == null) return;

        Notify(S.T("Working…"), files.Length == 1 ? Path.GetFileName(files[0]) : S.F("{0} files", files.Length));

        // The work runs off the UI thread, so the polling timer keeps ticking during long
        // conversions.
        Task.Run(() =>
        {
            var outs = new List<string>();
            // A failure in one file must not take the rest, or the whole list.
            try { outs = work(); }
            catch (Exception e) { lock (errors) errors.Add(e.Message); }

            // The tray balloon and the dialog must be driven from the dispatcher thread.
            app.Dispatcher.Invoke(() =>
            {
                if (outs.Count > 0)
                {
                    lastOutput = outs[0];
                    Notify(S.T("Done"),
                        outs.Count == 1 ? S.T("Saved next to the original.") : S.F("Saved {0} files next to the originals.", outs.Count));
                }
                if (errors.Count > 0)
                    Dialogs.Message("Something went wrong", string.Join("\n", errors.Take(5)), false);
            });
        });
    }

    /// <summary>
    /// -1 is the Win32 sentinel that places the window above all non-topmost windows.
    /// </summary>
    static readonly IntPtr HWND_TOPMOST = new(-1);
    const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

    /// <summary>
    /// The two int fields match the layout of the Win32 POINT passed to user32.
    /// </summary>
    public struct POINT { public int X; public int Y; }
}
