/*
 * A modal window plays a media file so the user can pick times by listening: a trim range, a
 * snapshot moment, or a list of ranges to bleep. Each static entry point builds the window in one
 * mode, shows it with ShowDialog, then reads the public result fields, trusting them only when
 * Done is set. A 100 ms timer copies the playback position into the slider, and slider changes
 * seek the media back. Timer, slider and buttons all redraw through the shared Refresh. If the
 * media fails to open, the window closes with failed set, and the entry point asks for typed times
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Talmemex;

/// <summary>
/// Lets someone find the part they want by listening instead of typing
/// numbers: play the file, press a button when the word starts and another
/// when it ends.
/// </summary>
internal sealed class PlayerWindow : Window
{
    /// <summary>
    /// Manual load and unload behaviour means only code calls Play, Pause, Stop and Close.
    /// ScrubbingEnabled shows the frame at a new position while paused.
    /// </summary>
    private readonly MediaElement media = new()
    {
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Manual,
        ScrubbingEnabled = true,
        Stretch = System.Windows.Media.Stretch.Uniform,
    };
    /// <summary>
    /// Maximum stays unset until MediaOpened. IsMoveToPointEnabled makes a click on the track jump
    /// straight to that point.
    /// </summary>
    private readonly Slider seek = new() { Minimum = 0, IsMoveToPointEnabled = true,
        Margin = new(0, 0, 0, 6) };
    /// The position counts left to right whatever the language, so it keeps
    /// its own direction or reads backwards.
    private readonly TextBlock clock = new() { Foreground = System.Windows.Media.Brushes.White,
        FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        Margin = new(10, 0, 10, 0), FlowDirection = FlowDirection.LeftToRight };
    private readonly TextBlock status = new() { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 198, 192)),
        FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        Margin = new(10, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Started on Loaded and stopped on Closed, so it only ticks while the window is open.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly PlayerMode mode;
    private readonly string file;
    /// <summary>
    /// dragging stops the timer from moving the thumb while the user holds it. playing mirrors the
    /// play button's toggle. failed tells the entry points to fall back to typed input.
    /// </summary>
    private bool dragging, playing, failed;
    /// <summary>
    /// Stays 0 until MediaOpened fills it in.
    /// </summary>
    private double duration;

    // Results, read back by the caller through Done.
    public double TrimStart = 0, TrimEnd = -1, SnapshotAt = -1;
    /// <summary>
    /// Filled in marking order, and every entry has End greater than Start.
    /// </summary>
    public readonly List<(double Start, double End)> Ranges = new();
    /// <summary>
    /// Set by Mark Start and consumed or dropped by the next Mark End.
    /// </summary>
    private double? pendingStart;
    /// <summary>
    /// Only the confirm buttons set this. Cancel or closing the window leaves it false, so the
    /// entry point returns null.
    /// </summary>
    public bool Done;

    private PlayerWindow(string path, PlayerMode mode, bool video)
    {
        this.file = path;
        this.mode = mode;
        Title = S.F(mode switch
        {
            PlayerMode.Trim => "Trim — {0}",
            PlayerMode.Snapshot => "Snapshot — {0}",
            _ => "Bleep — {0}",
        }, Path.GetFileName(path));
        Width = 820; Height = video ? 600 : 230;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(26, 26, 28));
        FlowDirection = S.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        media.Source = new Uri(Path.GetFullPath(path));
        media.MediaOpened += (_, _) =>
        {
            // NaturalDuration can lack a TimeSpan, so the length is measured from the file
            // instead.
            duration = media.NaturalDuration.HasTimeSpan
                ? media.NaturalDuration.TimeSpan.TotalSeconds : Media.Duration(file);
            // The floor of 0.1 keeps the slider range non-empty when the length reads as 0.
            seek.Maximum = Math.Max(0.1, duration);
            // TrimEnd starts at -1, so the first open sets the end to the full length.
            if (TrimEnd < 0) TrimEnd = duration;
            // Stop on the first frame instead of playing through.
            media.Pause(); Refresh();
        };
        media.MediaFailed += (_, _) =>
        {
            // A file the built-in player cannot decode, like .mov with an
            // unusual codec or .opus, falls back to typed numbers instead of
            // failing silently.
            failed = true; Close();
        };
        // Clearing playing makes the next press of the play button start playback rather than
        // pause it.
        media.MediaEnded += (_, _) => { playing = false; media.Pause(); };

        seek.AddHandler(Thumb.DragStartedEvent, new RoutedEventHandler((_, _) => dragging = true));
        seek.AddHandler(Thumb.DragCompletedEvent, new RoutedEventHandler((_, _) =>
        {
            // Seeks once when the drag is released, not on every value change during the drag.
            dragging = false; media.Position = TimeSpan.FromSeconds(seek.Value);
        }));
        seek.ValueChanged += (_, e) =>
        {
            // The timer writes the current position into the slider, so the difference is tiny and
            // no seek happens. For example, the timer sets 12.0 while the position is 12.02. A
            // click at 40 s while playing at 12 s differs by more than 0.3 and seeks.
            if (!dragging && Math.Abs(e.NewValue - media.Position.TotalSeconds) > 0.3)
                media.Position = TimeSpan.FromSeconds(e.NewValue);
            Refresh();
        };
        timer.Tick += (_, _) =>
        {
            if (!dragging) seek.Value = media.Position.TotalSeconds;
            Refresh();
        };

        var stack = new StackPanel { Margin = new(16, 8, 16, 12) };
        // The slider keeps left-to-right order so time grows rightward even when the window is
        // laid out right to left.
        seek.FlowDirection = FlowDirection.LeftToRight;
        stack.Children.Add(seek);

        var bar = new DockPanel { LastChildFill = true };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(left, Dock.Left); DockPanel.SetDock(right, Dock.Right);

        var play = Btn("▶", () =>
        {
            // Toggles from the flag, not from the media's real state.
            if (playing) media.Pause(); else media.Play();
            playing = !playing;
        });
        play.FlowDirection = FlowDirection.LeftToRight;
        left.Children.Add(play);
        left.Children.Add(clock);

        switch (mode)
        {
            case PlayerMode.Trim:
                left.Children.Add(Btn("Set Start", () =>
                { TrimStart = Now; if (TrimEnd <= TrimStart) TrimEnd = duration; Refresh(); }));
                left.Children.Add(Btn("Set End", () =>
                { TrimEnd = Now; if (TrimStart >= TrimEnd) TrimStart = 0; Refresh(); }));
                right.Children.Add(Btn("Cancel", Close));
                right.Children.Add(Btn("Trim", () =>
                { if (TrimEnd > TrimStart) { Done = true; Close(); } }, primary: true));
                break;
            case PlayerMode.Snapshot:
                right.Children.Add(Btn("Cancel", Close));
                right.Children.Add(Btn("Save This Frame", () =>
                { SnapshotAt = Now; Done = true; Close(); }, primary: true));
                break;
            case PlayerMode.Bleep:
                left.Children.Add(Btn("Mark Start", () => { pendingStart = Now; Refresh(); }));
                left.Children.Add(Btn("Mark End", () =>
                {
                    // With no pending start, or an end at or before it, nothing is added, but the
                    // pending start is still cleared.
                    if (pendingStart is { } s && Now > s)
                        Ranges.Add((s, Now));
                    pendingStart = null; Refresh();
                }));
                left.Children.Add(Btn("Clear", () => { Ranges.Clear(); pendingStart = null; Refresh(); }));
                right.Children.Add(Btn("Cancel", Close));
                right.Children.Add(Btn("Apply", () =>
                { if (Ranges.Count > 0) { Done = true; Close(); } }, primary: true));
                break;
        }

        bar.Children.Add(left);
        bar.Children.Add(right);
        // Added last so that, with LastChildFill, the status takes the space between the docked
        // button groups.
        bar.Children.Add(status);
        stack.Children.Add(bar);

        var outer = new DockPanel();
        DockPanel.SetDock(stack, Dock.Bottom);
        outer.Children.Add(stack);
        // For audio, the element stays in the tree but is hidden inside a zero-height border.
        outer.Children.Add(video ? media : new Border { Child = media, Height = 0 });
        Content = outer;

        // Play followed by Pause makes the manual-mode element open the source and show its first
        // frame.
        Loaded += (_, _) => { Activate(); media.Play(); media.Pause(); timer.Start(); };
        // Stops the timer and releases the media once the window is gone.
        Closed += (_, _) => { timer.Stop(); media.Stop(); media.Close(); };
    }

    /// <summary>
    /// Read at the moment a button is pressed, so marks follow the live playback position.
    /// </summary>
    private double Now => media.Position.TotalSeconds;

    /// <summary>
    /// Shows minutes and tenths of seconds, e.g. 75.25 becomes "1:15.3" and 59.97 "1:00.0".
    /// </summary>
    private static string Clock(double t) => $"{(int)(Math.Round(t, 1, MidpointRounding.AwayFromZero) / 60)}:{Math.Round(t, 1, MidpointRounding.AwayFromZero) % 60:00.0}";

    /// <summary>
    /// Redraws the clock and a status line that depends on the mode.
    /// </summary>
    private void Refresh()
    {
        clock.Text = Clock(Now) + " / " + Clock(duration);
        // For bleeps, finished ranges come first, then an open one ending in an ellipsis. For
        // example, (5, 7) with a pending 70 shows "0:05.0–0:07.0,  1:10.0–…".
        status.Text = mode switch
        {
            PlayerMode.Trim => S.F("From {0} to {1}",
                Clock(TrimStart), Clock(TrimEnd < 0 ? duration : TrimEnd)),
            PlayerMode.Snapshot => S.T("Pause on the frame you want, then save it."),
            _ => Ranges.Count == 0 && pendingStart is null
                ? S.T("Play, then mark where each word starts and ends.")
                : S.F("Bleeps: {0}",
                    string.Join(S.T(",  "),
                        Ranges.Select(r => Clock(r.Start) + "–" + Clock(r.End))
                            .Concat(pendingStart is { } s ? new[] { Clock(s) + "–…" } : System.Array.Empty<string>()))),
        };
    }

    /// <summary>
    /// Passes the text through S.T before display. primary selects the accent fill with white text.
    /// </summary>
    internal static Button Btn(string text, Action click, bool primary = false)
    {
        var b = new Button { Content = S.T(text), MinWidth = 44, Height = 32,
            Margin = new(0, 0, 6, 0), Padding = new(12, 0, 12, 0),
            Background = primary ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF2, 0x6B, 0x0F)) : System.Windows.Media.Brushes.WhiteSmoke,
            Foreground = primary ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black,
            BorderThickness = new(0) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Decides the window height and whether a picture area is shown.
    /// </summary>
    private static bool IsVideo(string path) => Catalog.KindOf(path) == Kind.Video;

    // ----------------------------------------------------------- entry points

    public static (double Start, double End)? AskTrim(string path)
    {
        var window = new PlayerWindow(path, PlayerMode.Trim, IsVideo(path));
        window.ShowDialog();
        // The fallback asks for Start and End, prefilled with 0:00 and the file's length, and
        // accepts them only when End is after Start.
        if (window.failed)
        {
            var values = Dialogs.Times(
                S.F("Trim — {0}", Path.GetFileName(path)),
                new[] { "Start", "End" },
                new[] { "0:00", Dialogs.FormatTime(Media.Duration(path)) });
            return values is { } v && v[1] > v[0] ? (v[0], v[1]) : null;
        }
        return window.Done ? (window.TrimStart, window.TrimEnd) : null;
    }

    public static double? AskSnapshot(string path)
    {
        // Snapshot always opens with a picture area, regardless of file kind.
        var window = new PlayerWindow(path, PlayerMode.Snapshot, true);
        window.ShowDialog();
        if (window.failed)
            return Dialogs.Times(S.F("Snapshot — {0}", Path.GetFileName(path)),
                new[] { "Time" }, new[] { "0:00" })?[0];
        return window.Done ? window.SnapshotAt : null;
    }

    public static List<(double Start, double End)>? AskBleep(string path)
    {
        var window = new PlayerWindow(path, PlayerMode.Bleep, IsVideo(path));
        window.ShowDialog();
        if (window.failed)
        {
            // Cannot show a picture the player refused — typed ranges are
            // the fallback.
            var text = Dialogs.Text(S.F("Bleep — {0}", Path.GetFileName(path)),
                "Times to bleep, like 0:05-0:07, 1:10-1:12", "0:01-0:02");
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Splits on both the Latin and the Arabic comma, then each piece on '-'. Pieces
            // without exactly two parts, or whose end is not after the start, are dropped. In
            // "0:05-0:07, 1:10", the second piece is dropped.
            var parsed = text.Split(new[] { ',', '،' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(r => r.Split('-')).Where(p => p.Length == 2)
                .Select(p => (Dialogs.ParseTime(p[0]), Dialogs.ParseTime(p[1])))
                .Where(r => r.Item2 > r.Item1).ToList();
            return parsed.Count > 0 ? parsed : null;
        }
        // Returns a new list built from Ranges rather than the window's own list.
        return window.Done ? window.Ranges.Select(r => (r.Start, r.End)).ToList() : null;
    }
}
