/*
 * A borderless, topmost, never-activated round window that acts as a drop target: dragged files
 * are classified through Catalog, with conversion targets shown on the inner ring and tools on the
 * outer ring. Configure or ConfigureEmpty set the target list, tool list and caption, then Redraw
 * rebuilds the whole canvas from them. During a drag, PickAt turns the pointer position into a
 * FormatPick or ToolPick, and SetHover redraws only when that pick changes. A drop raises Dropped
 * with the pick and the paths. Hit-testing and drawing share one rule: slice i is centred at 90 −
 * i·step degrees.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Talmemex;

sealed class WheelWindow : Window
{
    public const double Size = 480;
    /// <summary>
    /// Drawn radii. Hit-testing uses wider bands: inner from 60 to 143.5, outer from 143.5 to 258,
    /// so the 7-pixel gap between rings splits at its middle.
    /// </summary>
    const double CenterR = 54, R1In = 62, R1Out = 140, R2In = 147, R2Out = 218, BackR = 228;
    static readonly Color OrangeLight = Color.FromRgb(255, 184, 77);
    static readonly Color OrangeMid   = Color.FromRgb(255, 140, 26);
    static readonly Color OrangeDeep  = Color.FromRgb(237, 92, 13);

    readonly Canvas canvas;
    string[] targets;
    Tool[] tools;
    string caption;
    /// <summary>
    /// The pick under the pointer, or null; Redraw fills only the slice it names.
    /// </summary>
    Pick hovered;

    /// <summary>
    /// Receives the pick and the dropped paths, which are read from the drop and may differ from
    /// the files passed to Configure.
    /// </summary>
    public event System.Action<Pick, string[]> Dropped;
    public string[] Targets => targets;
    public Tool[] Tools => tools;
    public Kind Kind { get; private set; }

    // Reconfigure the same window in place for the given files.
    public void Configure(string[] files)
    {
        // Files of more than one kind fall back to Kind.Other, so a mixed drop gets that kind's
        // targets and tools.
        var kinds = files.Select(Catalog.KindOf).Distinct().ToArray();
        var kind = kinds.Length == 1 ? kinds[0] : Kind.Other;
        Kind = kind;
        // A target is hidden only when every file already has that format. For a.jpeg and b.jpg
        // the target "jpg" disappears, but for a.jpg and b.png it stays.
        targets = [.. Catalog.Targets(kind).Where(t => !files.All(f => Same(System.IO.Path.GetExtension(f).TrimStart('.'), t)))];
        tools = Catalog.Tools(kind, files.Length);
        // Expects at least one path; the drag handler calls it only with a non-empty list.
        caption = files.Length > 1 ? S.F("{0} files", files.Length)
            : Directory.Exists(files[0]) ? S.T("Folder")
            : FormatSize(new FileInfo(files[0]).Length);
        // Cleared so an index from the previous lists is never drawn hot.
        hovered = null;
        Redraw();
    }

    // Whether an extension already is the target format, with common aliases folded.
    static bool Same(string ext, string t) =>
        (ext.ToLowerInvariant() switch { "jpeg" or "jpe" => "jpg", "tif" => "tiff", "aif" => "aiff", "htm" => "html", var x => x }) == t;

    // An empty wheel; dragging files over it configures it.
    public void ConfigureEmpty()
    {
        // Both lists being empty is the state OnDrag checks before configuring from a drag.
        targets = []; tools = [];
        caption = "";
        hovered = null;
        Redraw();
    }

    /// <summary>
    /// Binary units: 1,572,864 bytes gives "1.5 MB", and 500 bytes gives "0.5 KB".
    /// </summary>
    static string FormatSize(long b) => b >= 1 << 20
        ? b >= 1 << 30 ? $"{b / 1_073_741_824.0:0.##} GB" : $"{b / 1_048_576.0:0.#} MB"
        : $"{b / 1024.0:0.#} KB";

    public WheelWindow()
    {
        Title = Branding.ProductName;
        Width = Size; Height = Size;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // Centred by hand, since CenterScreen would override Top. Positioning is best effort;
        // failing to read the work area leaves the window where Windows puts it.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Horizontally centred, with the top offset by Appearance.TargetTop. On a 1920-wide work
        // area starting at 0, Left is 720.
        try { var area = SystemParameters.WorkArea; Left = area.Left + (area.Width - Size) / 2; Top = area.Top + Appearance.TargetTop; } catch { }

        canvas = new Canvas { Width = Size, Height = Size, Background = Brushes.Transparent };
        Content = canvas;

        AllowDrop = true;
        // Enter and over share one handler so the highlight follows the pointer; leaving clears
        // it.
        DragEnter += OnDrag;
        DragOver += OnDrag;
        DragLeave += (_, _) => SetHover(null);
        Drop += OnDrop;
        MouseWheel += (_, e) => Appearance.NudgePreview(e.Delta);

        // Never activated, and kept out of the window switcher.
        SourceInitialized += (_, _) =>
        {
            // The handle exists only from SourceInitialized. The new bits are OR-ed onto the
            // current extended style so that the bits already set stay in place.
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };
    }

    const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80;

    [DllImport("user32.dll")] static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint h, int i, int v);

    // Which slice an angle falls in, counted clockwise from the top.
    // Slice 0 is centred at 12 o'clock on both rings.
    static int SliceAt(double angle, int n)
    {
        // Angle is mathematical, counterclockwise from 3 o'clock; 90 − angle makes it clockwise
        // from 12, and the half step centres slice 0 at the top. With n = 4, 12 o'clock (90°)
        // gives 45 → slice 0, 3 o'clock (0°) gives 135 → slice 1, and 9 o'clock (180°) gives −45 →
        // 315 → slice 3. The final % n keeps the result below n.
        double step = 360.0 / n;
        double from = (90 - angle + step / 2) % 360;
        if (from < 0) from += 360;
        return (int)(from / step) % n;
    }

    Pick PickAt(Point p)
    {
        // The y axis is flipped because screen y grows downward, so Atan2 yields the same angle
        // convention At uses.
        double dx = p.X - Size / 2, dy = Size / 2 - p.Y;
        double r = Math.Sqrt(dx * dx + dy * dy);
        double angle = Math.Atan2(dy, dx) * 180 / Math.PI;
        if (r > CenterR + 6 && r <= R1Out + 3.5 && targets.Length > 0)
            return new FormatPick(SliceAt(angle, targets.Length));
        if (r > R1Out + 3.5 && r < R2Out + 40 && tools.Length > 0)
            return new ToolPick(SliceAt(angle, tools.Length));
        return null;
    }

    // An empty wheel takes on whatever files are dragged over it.
    void OnDrag(object sender, DragEventArgs e)
    {
        if (targets.Length == 0 && tools.Length == 0 &&
            e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) Configure(f);
        // Drags without file data get no pick, so their effect is None and they are refused.
        var pick = e.Data.GetDataPresent(DataFormats.FileDrop) ? PickAt(e.GetPosition(canvas)) : null;
        SetHover(pick);
        e.Effects = pick is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        // The drop point is hit-tested afresh rather than reusing hovered.
        var pick = PickAt(e.GetPosition(canvas));
        if (pick is not null && e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            // The handler list is captured now, so the deferred call uses the subscribers present
            // at drop time.
            var cb = Dropped;
            // Handled after the drop event has returned.
            Dispatcher.BeginInvoke(new System.Action(() => cb?.Invoke(pick, files)));
        }
        e.Handled = true;
    }

    void SetHover(Pick p)
    {
        // The static Equals treats two nulls as equal. The tick only happens when moving onto a
        // slice; leaving the wheel only redraws.
        if (Equals(p, hovered)) return;
        hovered = p;
        if (p is not null) Ticker.Tick();
        Redraw();
    }

    static Point At(double angleDeg, double r)
    {
        double a = angleDeg * Math.PI / 180;
        // Mathematical angle to canvas point, with y flipped. For example, At(90, 101) is (240,
        // 139), straight above the centre.
        return new Point(Size / 2 + Math.Cos(a) * r, Size / 2 - Math.Sin(a) * r);
    }

    static Geometry Ring(double c, double span, double rIn, double rOut, double gap)
    {
        // The gap is trimmed from both sides in degrees. For 8 tools at the top: step 45, mid 90,
        // giving s = 68.4 and e = 111.6. Only a single slice spans over 180°, so only then is the
        // large arc chosen, and the gap keeps its ends from meeting.
        double s = c - span / 2 + gap, e = c + span / 2 - gap;
        bool big = e - s > 180;
        var g = new PathGeometry();
        var f = new PathFigure { StartPoint = At(s, rOut), IsClosed = true };
        f.Segments.Add(new ArcSegment(At(e, rOut), new Size(rOut, rOut), 0, big, SweepDirection.Counterclockwise, true));
        f.Segments.Add(new LineSegment(At(e, rIn), true));
        f.Segments.Add(new ArcSegment(At(s, rIn), new Size(rIn, rIn), 0, big, SweepDirection.Clockwise, true));
        g.Figures.Add(f);
        return g;
    }

    static Brush Hot(double c)
    {
        // The gradient runs along the slice's direction from the centre: deep orange on the side
        // facing the centre, light orange at the outer edge. For c = 90 it runs from (0.5, 1) to
        // (0.5, 0).
        double a = c * Math.PI / 180;
        var stops = new GradientStopCollection
        {
            new(OrangeDeep, 0), new(OrangeMid, 0.5), new(OrangeLight, 1),
        };
        return new LinearGradientBrush(stops,
            new Point(0.5 - Math.Cos(a) / 2, 0.5 + Math.Sin(a) / 2),
            new Point(0.5 + Math.Cos(a) / 2, 0.5 - Math.Sin(a) / 2));
    }

    /// <summary>
    /// baseAlpha 0.05 gives alpha 12 and 0.09 gives alpha 22, after truncating 12.75 and 22.95.
    /// </summary>
    void AddSlice(Geometry g, bool hot, double c, double baseAlpha)
    {
        var p = new System.Windows.Shapes.Path
        {
            Data = g,
            Fill = hot ? Hot(c) : new SolidColorBrush(Color.FromArgb(
                (byte)(255 * baseAlpha), 255, 255, 255)),
            Stroke = new SolidColorBrush(Color.FromArgb(hot ? (byte)90 : (byte)31,
                255, 255, 255)),
            StrokeThickness = 1,
        };
        if (hot)
            p.Effect = new DropShadowEffect { Color = OrangeMid, BlurRadius = 26, ShadowDepth = 0, Opacity = 0.9 };
        // Children added later paint over earlier ones, so call order sets stacking.
        canvas.Children.Add(p);
    }

    TextBlock Text(string s, double size, FontWeight w, Color color, string font = null)
    {
        var tb = new TextBlock
        {
            Text = s, FontSize = size, FontWeight = w,
            Foreground = new SolidColorBrush(color),
            FontFamily = new FontFamily(font ?? "Segoe UI Variable Display, Segoe UI"),
            TextAlignment = TextAlignment.Center,
        };
        // Only default-font text flows right to left; icon glyphs passed with an explicit font are
        // not mirrored.
        if (S.Arabic && font == null) tb.FlowDirection = FlowDirection.RightToLeft;
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return tb;
    }

    void Place(UIElement el, double cx, double cy)
    {
        el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Centres the element on (cx, cy) by its measured size.
        var d = el.DesiredSize;
        Canvas.SetLeft(el, cx - d.Width / 2);
        Canvas.SetTop(el, cy - d.Height / 2);
        canvas.Children.Add(el);
    }

    void Redraw()
    {
        double c = Size / 2;
        // Everything is rebuilt in paint order: backdrop, tool ring, target ring, centre disc,
        // caption.
        canvas.Children.Clear();

        canvas.Children.Add(new Ellipse
        {
            Width = BackR * 2, Height = BackR * 2,
            Fill = new RadialGradientBrush(Color.FromArgb(235, 26, 22, 20), Color.FromArgb(242, 14, 12, 12)),
            Stroke = new LinearGradientBrush(OrangeLight, Color.FromArgb(200, OrangeDeep.R, OrangeDeep.G, OrangeDeep.B), 50),
            StrokeThickness = 1.5,
        });
        // ^1 is the backdrop just added.
        Canvas.SetLeft(canvas.Children[^1], c - BackR);
        Canvas.SetTop(canvas.Children[^1], c - BackR);

        // Only the slice under the pointer is filled; the rest share a whisper
        // of white so the mode boundaries stay legible on dark wallpapers too.
        if (tools.Length > 0)
        {
            double step = 360.0 / tools.Length;
            for (int i = 0; i < tools.Length; i++)
            {
                bool hot = hovered is ToolPick tp && tp.Index == i;
                // Mirrors SliceAt: with 6 tools, step 60, slice 1 is centred at 30°, around 2
                // o'clock.
                double mid = 90 - i * step;
                // A hot slice reaches 224, still inside the 228 backdrop.
                AddSlice(Ring(mid, step, R2In, hot ? R2Out + 6 : R2Out, 0.9), hot, mid, 0.05);
                // 182.5 is midway between R2In 147 and R2Out 218.
                double rr = 182.5 + (hot ? 3 : 0);
                var p = At(mid, rr);
                var col = hot ? Colors.White : Color.FromArgb(210, 255, 255, 255);
                // The icon sits above its caption.
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                var icon = Text(Catalog.Glyph(tools[i]), hot ? 19 : 17, FontWeights.Normal, col,
                    "Segoe Fluent Icons, Segoe MDL2 Assets");
                icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                sp.Children.Add(icon);
                // Labels are upper-cased except in Arabic, which has no letter case.
                var word = Text(S.Arabic ? Catalog.Label(tools[i]) : Catalog.Label(tools[i]).ToUpperInvariant(), hot ? 11.5 : 10.5, FontWeights.Bold, col);
                word.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                sp.Children.Add(word);
                Place(sp, p.X, p.Y);
            }
        }

        if (targets.Length > 0)
        {
            double step = 360.0 / targets.Length;
            for (int i = 0; i < targets.Length; i++)
            {
                bool hot = hovered is FormatPick fp && fp.Index == i;
                double mid = 90 - i * step;
                // The hovered slice grows outwards a little.
                AddSlice(Ring(mid, step, R1In, hot ? R1Out + 4 : R1Out, 1.3), hot, mid, 0.09);
                // 101 is midway between R1In 62 and R1Out 140.
                var p = At(mid, 101);
                Place(Text(Catalog.TargetLabel(targets[i]),
                    hot ? 15 : targets[i].Length > 4 ? 11.5 : 13.5,
                    hot ? FontWeights.Black : FontWeights.SemiBold,
                    hot ? Colors.White : Color.FromArgb(225, 255, 255, 255)), p.X, p.Y);
            }
        }

        // The halo is 3 pixels larger all round and drawn beneath the disc, so only an orange rim
        // shows.
        var halo = new Ellipse { Width = CenterR * 2 + 6, Height = CenterR * 2 + 6,
            Fill = new LinearGradientBrush(OrangeLight, OrangeDeep, 60) };
        Canvas.SetLeft(halo, c - CenterR - 3);
        Canvas.SetTop(halo, c - CenterR - 3);
        canvas.Children.Add(halo);
        var disc = new Ellipse { Width = CenterR * 2, Height = CenterR * 2,
            Fill = new SolidColorBrush(Color.FromRgb(20, 20, 20)) };
        Canvas.SetLeft(disc, c - CenterR);
        Canvas.SetTop(disc, c - CenterR);
        canvas.Children.Add(disc);

        // A tiny caption in the centre: the size or number of the files.
        if (caption.Length > 0)
        {
            // An empty wheel has an empty caption, so no pill is drawn.
            var pill = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 3, 9, 4),
                Child = Text(caption, 12, FontWeights.Bold, Colors.White),
            };
            Place(pill, c, c);
        }
    }
}
