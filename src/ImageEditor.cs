/*
 * A WPF window that lets the user crop, redact, annotate or adjust one bitmap, keeping every
 * coordinate in image pixels. The constructor puts the image view and a transparent overlay
 * Canvas, both sized W×H, into a uniform Viewbox, so positions read from the overlay are already
 * in image pixels. Down, Move and Up keep a drag anchor and a live rectangle or shape, then commit
 * it into State on release. Redraw rebuilds the overlay from State plus that live item after each
 * change. Save either flags the chosen video regions as applied or renders the source through
 * State.Render into Result, then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Bitmap = System.Drawing.Bitmap;

namespace Talmemex;

/// Draggable editor for the four basic operations. All coordinates are kept in
/// IMAGE PIXELS (the window letterboxes the image, but converting to pixels
/// here means the saved result ignores the window size completely).
internal sealed class ImageEditor : Window
{
    /// <summary>
    /// Collects every committed edit: mode, crop rectangle, regions, region style, shapes and
    /// adjust values. Save renders from it and RelativeRegions reads its regions.
    /// </summary>
    public readonly EditState State = new();

    private readonly Bitmap source;
    private readonly Canvas overlay = new();
    private readonly Image view = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// Image pixel size; the overlay and grid are given exactly this size, so overlay positions
    /// stay pixel-accurate whatever size the window has.
    /// </summary>
    private readonly double W, H;

    // annotation defaults
    private static readonly Color[] Colors =
    {
        Color.FromRgb(255, 133, 41), Color.FromRgb(255, 59, 48), Color.FromRgb(255, 204, 0),
        Color.FromRgb(52, 199, 89), Color.FromRgb(0, 122, 255), System.Windows.Media.Colors.White, System.Windows.Media.Colors.Black,
    };
    /// <summary>
    /// Longest side divided by 220, never below 3. For example 4000×3000 gives about 18.2, and
    /// 500×400 gives 2.27, which is raised to 3.
    /// </summary>
    private readonly double baseWidth;   // ~0.5% of image

    // reduced copy the adjust preview is rendered from
    private readonly Bitmap? previewBase;

    /// <summary>
    /// Indexed by the crop combo's selection, in the same order as its items; null is Free, and
    /// each value is width over height, so 9.0/16 is 0.5625.
    /// </summary>
    private static readonly double?[] Ratios = { null, 1, 4.0/5, 9.0/16, 16.0/9, 3.0/2, 2.0/3 };
    /// <summary>
    /// Only RectFrom reads this, and only in Crop mode; null leaves the drag unconstrained.
    /// </summary>
    private double? aspect = null;

    // ── live drag state ───────────────────────────────────────────────────
    private int tool = 0;
    /// <summary>
    /// Current annotation colour and stroke width, copied into each new shape when it is created.
    /// </summary>
    private Color color;
    private double lineWidth;
    /// <summary>
    /// Drag anchor in pixels; null means no drag is under way, so Move does nothing.
    /// </summary>
    private Point? start;
    /// <summary>
    /// Shape being drawn; Up appends it to State.Shapes.
    /// </summary>
    private Shape? live;
    /// <summary>
    /// Rectangle being dragged in Crop or Redact mode; Redraw shows it in place of the committed
    /// crop.
    /// </summary>
    private Rect? liveRect;

    private readonly bool forVideo;

    /// <summary>
    /// Set only on the image path of Save; it stays null when the window is cancelled.
    /// </summary>
    public Bitmap? Result;           // for images
    /// <summary>
    /// Becomes true only when Save succeeds, so after closing it tells the caller whether to use
    /// the edits.
    /// </summary>
    public bool Applied;             // for video: regions already chosen

    public ImageEditor(Bitmap image, string title, EditMode mode, bool forVideo = false)
    {
        color = Colors[0];
        source = image;
        State.Mode = mode;
        this.forVideo = forVideo;
        W = image.Width; H = image.Height;
        // Thin, Medium and Thick multiply this by 0.5, 1 and 1.8, so Medium matches this starting
        // width.
        baseWidth = Math.Max(3, Math.Max(W, H) / 220);
        lineWidth = baseWidth;
        Title = title;
        Width = 1100; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(26, 26, 28));
        Topmost = true;
        FlowDirection = S.Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // Only Adjust mode makes the reduced copy; in other modes it stays null and UpdatePreview
        // returns at once. It is disposed when the window closes.
        if (mode == EditMode.Adjust) previewBase = Images.Resized(image, 1600);
        Closed += (_, _) => previewBase?.Dispose();
        view.Source = Draw.ToSource(image);

        // the image + overlay must not be mirrored even when the app UI is in
        // Arabic, otherwise the crop frame no longer lines up with the image
        overlay.Width = W; overlay.Height = H;
        // transparent fill so every click lands on the overlay, not just
        // on painted pixels of the image
        overlay.Background = Brushes.Transparent;
        // Keeps strokes and dimming that lie near the edges inside the image area.
        overlay.ClipToBounds = true;
        Grid canvas = new()
        {
            Width = W, Height = H,
            FlowDirection = FlowDirection.LeftToRight,
            Children = { view, overlay },
        };

        // The viewbox scales it down to whatever room the window gives.
        Viewbox viewbox = new()
        {
            Child = canvas,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(20),
        };

        // The handlers sit on the overlay, so GetPosition(overlay) gives image pixels and not
        // window coordinates.
        overlay.MouseLeftButtonDown += Down;
        overlay.MouseMove += Move;
        overlay.MouseLeftButtonUp += Up;

        // ── tool bar ──
        DockPanel bar = new() { Background = new SolidColorBrush(Color.FromRgb(38, 38, 40)), LastChildFill = false };
        StackPanel left = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 10) };
        StackPanel right = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 10) };
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(left);
        bar.Children.Add(right);

        switch (mode)
        {
            case EditMode.Crop:
                left.Children.Add(Label("Ratio"));
                // Choosing a ratio centres the largest frame of that ratio in the image. For
                // 4000×3000 at 16:9, w = min(4000, 5333) = 4000 and h = 2250, so the frame is (0,
                // 375, 4000, 2250). At 1:1 it is 3000×3000 at x = 500. Free leaves CropRect as it
                // was.
                left.Children.Add(Combo(new[] { "Free", "1:1", "4:5", "9:16", "16:9", "3:2", "2:3" }, 0, i =>
                {
                    aspect = Ratios[i];
                    if (aspect is { } a)
                    {
                        double w = Math.Min(W, H * a), h = w / a;
                        State.CropRect = new Rect(Math.Round((W - w) / 2), Math.Round((H - h) / 2),
                                                  Math.Round(w), Math.Round(h));
                    }
                    Redraw();
                }));
                left.Children.Add(Label("Drag on the image to choose the area.", hint: true));
                break;

            case EditMode.Redact:
                left.Children.Add(Label("Style"));
                // The index is stored as RegionStyle; Redraw previews only style 2, Black box,
                // with an opaque fill.
                left.Children.Add(Combo(new[] { "Blur", "Pixelate", "Black box" }, 0, i => { State.RegionStyle = i; Redraw(); }));
                // Removes only the most recent region and does nothing when the list is empty.
                left.Children.Add(Btn("Undo", () => { if (State.Regions.Count > 0) State.Regions.RemoveAt(State.Regions.Count - 1); Redraw(); }));
                left.Children.Add(Label(forVideo ? "Draw boxes over what to hide in the whole video." : "Draw boxes over what to hide.", hint: true));
                break;

            case EditMode.Annotate:
                string[] toolNames = { "Arrow", "Box", "Pen", "Text" };
                List<ToggleButton> group = new();
                for (int i = 0; i < toolNames.Length; i++)
                {
                    int k = i;                          // per-click capture, never the loop variable
                    ToggleButton tb = new()
                    {
                        Content = S.T(toolNames[i]), IsChecked = i == 0,
                        Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 4, 0),
                        Foreground = Brushes.Black,
                    };
                    // Works like a radio group. A click on the button that is already checked
                    // toggles it off, and this loop checks it again, so exactly one tool stays
                    // selected.
                    tb.Click += (_, _) => { tool = k; foreach (var other in group) other.IsChecked = other == tb; };
                    group.Add(tb);
                    left.Children.Add(tb);
                }
                // The index maps straight into Colors, so the names must stay in the same order as
                // that array.
                left.Children.Add(Combo(new[] { "Orange", "Red", "Yellow", "Green", "Blue", "White", "Black" }, 0, i => color = Colors[i]));
                // Index 1 is the default, which matches the initial lineWidth of baseWidth.
                left.Children.Add(Combo(new[] { "Thin", "Medium", "Thick" }, 1, i => lineWidth = baseWidth * new[] { 0.5, 1, 1.8 }[i]));
                left.Children.Add(Btn("Undo", () => { if (State.Shapes.Count > 0) State.Shapes.RemoveAt(State.Shapes.Count - 1); Redraw(); }));
                break;

            case EditMode.Adjust:
                Slider[] sliders = new Slider[4];
                string[] labels = { "Brightness", "Contrast", "Saturation", "Exposure" };
                // Per slider, in the order of labels: its range and its starting value, which also
                // match the starting AdjustValues.
                double[] mins = { -0.5, 0.5, 0, -2 }, maxs = { 0.5, 1.5, 2, 2 }, defaults = { 0, 1, 1, 0 };
                for (int i = 0; i < 4; i++)
                {
                    int idx = i;
                    left.Children.Add(Label(labels[i]));
                    sliders[i] = new Slider { Minimum = mins[i], Maximum = maxs[i], Value = defaults[i], Width = 110, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                    // Each change stores its value in its own slot and rerenders the reduced
                    // preview.
                    sliders[i].ValueChanged += (_, e) => { State.AdjustValues[idx] = e.NewValue; UpdatePreview(); };
                    left.Children.Add(sliders[i]);
                }
                left.Children.Add(Btn("Reset", () =>
                {
                    // Setting each value fires ValueChanged, so the values and the preview reset
                    // first. The next line then swaps in the full-resolution source.
                    for (int j = 0; j < 4; j++) sliders[j].Value = defaults[j];
                    view.Source = Draw.ToSource(source);
                }));
                break;
        }

        // IsCancel makes Esc close the window, and IsDefault makes Enter run Save.
        Button cancel = Btn("Cancel", Close); cancel.IsCancel = true;
        Button done = Btn(forVideo ? "Apply to Video" : "Save", Save, primary: true); done.IsDefault = true;
        right.Children.Add(cancel);
        right.Children.Add(done);

        DockPanel shell = new();
        DockPanel.SetDock(bar, Dock.Bottom);
        shell.Children.Add(bar);
        shell.Children.Add(viewbox);
        Content = shell;
        // The first Redraw runs on Loaded, once the window is on screen.
        Loaded += (_, _) => { Activate(); Redraw(); };
    }

    private TextBlock Label(string s, bool hint = false) =>
        new() { Text = S.T(s), Foreground = new SolidColorBrush(hint ? Color.FromRgb(160, 158, 152) : Color.FromRgb(235, 233, 228)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(hint ? 10 : 0, 0, 8, 0), FontSize = 13 };

    private static ComboBox Combo(string[] items, int sel, Action<int> changed)
    {
        ComboBox c = new() { MinWidth = 96, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in items) c.Items.Add(S.T(item));
        // The selection is set before SelectionChanged is wired, so the default choice never runs
        // the callback.
        c.SelectedIndex = sel;
        c.SelectionChanged += (_, _) => changed(c.SelectedIndex);
        return c;
    }

    private static Button Btn(string text, Action click, bool primary = false)
    {
        Button b = new()
        {
            Content = S.T(text), MinWidth = 84, Height = 32, Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
            Background = primary ? new SolidColorBrush(Color.FromRgb(242, 107, 15)) : Brushes.WhiteSmoke,
            Foreground = primary ? Brushes.White : Brushes.Black,
            BorderThickness = new Thickness(0),
        };
        b.Click += (_, _) => click();
        return b;
    }

    // ── pointer → image pixels ────────────────────────────────────────────

    private Rect RectFrom(Point a, Point b)
    {
        // Signed drag size from anchor a to pointer b.
        double x = b.X - a.X, y = b.Y - a.Y;
        if (aspect is { } ratio)
        {
            if (State.Mode == EditMode.Crop)
            {
                // With a ratio, the axis that is longer relative to that ratio decides the other.
                // For a = (0,0), b = (300,100) and ratio 1.5, 300/1.5 = 200 > 100, so y becomes
                // 200 and the frame is 300×200. A zero delta counts as positive.
                if (Math.Abs(x) / ratio > Math.Abs(y)) y = Math.Sign(y == 0 ? 1 : y) * Math.Abs(x) / ratio;
                else x = Math.Sign(x == 0 ? 1 : x) * Math.Abs(y) * ratio;
            }
        }
        Rect r = new(a, new Point(a.X + x, a.Y + y));
        // Clipped to the image. A rectangle that misses it becomes default, a zero rectangle,
        // which Up then rejects.
        r.Intersect(new Rect(0, 0, W, H));
        return r.IsEmpty ? default : r;
    }

    /// <summary>
    /// Keeps pointer positions inside 0..W and 0..H even while the mouse is captured and outside
    /// the overlay.
    /// </summary>
    private Point Clamp(Point p) => new(Math.Clamp(p.X, 0, W), Math.Clamp(p.Y, 0, H));

    private void Down(object s, MouseButtonEventArgs e)
    {
        Point p = Clamp(e.GetPosition(overlay));
        start = p;
        // Capture lets Move and Up still arrive when the pointer leaves the image mid-drag.
        overlay.CaptureMouse();
        if (State.Mode == EditMode.Annotate)
        {
            // Tool numbers follow toolNames: 0 Arrow, 1 Box, 2 Pen, 3 Text. A Pen stroke starts
            // with the press point.
            if (tool == 2) live = new Shape { Kind = ShapeKind.Pen, Points = { p }, Color = color, Width = lineWidth };
            else if (tool == 3)
            {
                // Text needs no drag, so it clears the anchor and releases capture before the
                // dialog opens. A blank answer adds nothing.
                start = null; overlay.ReleaseMouseCapture();
                string? text = Dialogs.Text("Add text", "", "");
                if (!string.IsNullOrWhiteSpace(text)) State.Shapes.Add(new Shape { Kind = ShapeKind.Text, Points = { p }, Text = text, Color = color, Width = lineWidth });
                Redraw();
            }
        }
    }

    private void Move(object s, MouseEventArgs e)
    {
        if (start is not { } a || e.LeftButton != MouseButtonState.Pressed) return;
        Point b = Clamp(e.GetPosition(overlay));
        switch (State.Mode)
        {
            case EditMode.Crop:
            case EditMode.Redact:
                liveRect = RectFrom(a, b);
                break;
            case EditMode.Annotate:
                // Arrow and Box are rebuilt on every move from the anchor to the current point;
                // Pen appends each point to its existing stroke.
                if (tool == 0) live = new Shape { Kind = ShapeKind.Arrow, Points = { a, b }, Color = color, Width = lineWidth };
                else if (tool == 1) live = new Shape { Kind = ShapeKind.Box, Points = { a, b }, Color = color, Width = lineWidth };
                else if (tool == 2) live?.Points.Add(b);
                break;
        }
        Redraw();
    }

    private void Up(object s, MouseButtonEventArgs e)
    {
        overlay.ReleaseMouseCapture();
        // A rectangle of 4 pixels or less on either side counts as a click and is dropped.
        if (liveRect is { } raw && raw.Width > 4 && raw.Height > 4)
        {
            // Committed rectangles are rounded to whole pixels.
            Rect r = new(Math.Round(raw.X), Math.Round(raw.Y), Math.Round(raw.Width), Math.Round(raw.Height));
            if (State.Mode == EditMode.Crop) State.CropRect = r;
            else if (State.Mode == EditMode.Redact) State.Regions.Add(r);
        }
        // Text never reaches here because it clears the anchor. A Pen stroke with a single point
        // is stored but is skipped when drawn.
        if (live != null) State.Shapes.Add(live);
        start = null; live = null; liveRect = null;
        Redraw();
    }

    // ── rendering in overlay (image pixel) coordinates ────────────────────

    private void Redraw()
    {
        overlay.Children.Clear();
        // Overlay stroke scale in image pixels. For a 4000 px side, u is about 4.44, so the crop
        // frame is about 8.9 px wide in the image.
        double u = Math.Max(W, H) / 900.0;   // stroke scale

        switch (State.Mode)
        {
            case EditMode.Crop:
                // A live drag frame takes the place of the committed one. A zero-width frame, as
                // after an empty RectFrom, draws nothing.
                Rect? frame = liveRect ?? State.CropRect;
                if (frame is { Width: > 0 } f)
                {
                    // dim everything outside the frame
                    GeometryGroup g = new() { FillRule = FillRule.EvenOdd };
                    // With EvenOdd the area covered by both the full image and the frame counts
                    // twice and is left unfilled, so only the outside is dimmed.
                    g.Children.Add(new RectangleGeometry(new Rect(0, 0, W, H)));
                    g.Children.Add(new RectangleGeometry(f));
                    overlay.Children.Add(new System.Windows.Shapes.Path { Data = g, Fill = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)) });
                    overlay.Children.Add(Rect(f, Brushes.White, 2 * u));
                    for (int i = 1; i <= 2; i++)          // thirds
                    {
                        // Rule-of-thirds guides at one and two thirds across and down the frame.
                        double x = f.X + f.Width * i / 3, y = f.Y + f.Height * i / 3;
                        overlay.Children.Add(new Line { X1 = x, Y1 = f.Y, X2 = x, Y2 = f.Bottom, Stroke = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), StrokeThickness = u });
                        overlay.Children.Add(new Line { X1 = f.X, Y1 = y, X2 = f.Right, Y2 = y, Stroke = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)), StrokeThickness = u });
                    }
                }
                break;

            case EditMode.Redact:
                // Committed regions plus the one being dragged, each with a dashed orange outline.
                // The fill only hints at the style and does not show the actual blur or
                // pixelation.
                foreach (Rect r in State.Regions.Concat(liveRect is { } lr ? new[] { lr } : Array.Empty<Rect>()))
                {
                    Rectangle box = Rect(r, new SolidColorBrush(Color.FromRgb(255, 184, 77)), 2 * u,
                                         new SolidColorBrush(State.RegionStyle == 2 ? System.Windows.Media.Colors.Black : Color.FromArgb(115, 0, 0, 0)));
                    box.StrokeDashArray = new DoubleCollection { 4, 3 };
                    overlay.Children.Add(box);
                }
                break;

            case EditMode.Annotate:
                foreach (Shape shape in State.Shapes.Concat(live != null ? new[] { live } : Array.Empty<Shape>()))
                    AddShape(shape);
                break;
        }
    }

    /// <summary>
    /// A Rectangle carries only its size, so its position is set with Canvas.Left and Canvas.Top.
    /// </summary>
    private static System.Windows.Shapes.Rectangle Rect(Rect r, Brush stroke, double thick, Brush? fill = null)
    {
        System.Windows.Shapes.Rectangle rect = new()
        {
            Width = r.Width, Height = r.Height, Stroke = stroke, StrokeThickness = thick, Fill = fill,
        };
        Canvas.SetLeft(rect, r.X);
        Canvas.SetTop(rect, r.Y);
        return rect;
    }

    private void AddShape(Shape s)
    {
        var brush = new SolidColorBrush(s.Color);
        switch (s.Kind)
        {
            // Each case checks the point count, so a shape with the wrong number of points draws
            // nothing.
            case ShapeKind.Arrow when s.Points.Count == 2:
            {
                overlay.Children.Add(new Line
                {
                    X1 = s.Points[0].X, Y1 = s.Points[0].Y, X2 = s.Points[1].X, Y2 = s.Points[1].Y,
                    Stroke = brush, StrokeThickness = s.Width, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                });
                // The head is a triangle whose tip is the end point, with two corners 4.5×width
                // back along the line at ±π/7, about 25.7°. For width 18, each corner is 81 px
                // from the tip.
                double angle = Math.Atan2(s.Points[1].Y - s.Points[0].Y, s.Points[1].X - s.Points[0].X);
                double head = s.Width * 4.5;
                double spread = Math.PI / 7;
                overlay.Children.Add(new Polygon
                {
                    Fill = brush,
                    Points = new PointCollection
                    {
                        s.Points[1],
                        new(s.Points[1].X - head * Math.Cos(angle - spread), s.Points[1].Y - head * Math.Sin(angle - spread)),
                        new(s.Points[1].X - head * Math.Cos(angle + spread), s.Points[1].Y - head * Math.Sin(angle + spread)),
                    },
                });
                break;
            }
            case ShapeKind.Box when s.Points.Count == 2:
            {
                // Building a Rect from two points normalises it, so a drag in any direction draws
                // correctly.
                Rectangle rc = Rect(new Rect(s.Points[0], s.Points[1]), brush, s.Width);
                rc.RadiusX = rc.RadiusY = s.Width;
                overlay.Children.Add(rc);
                break;
            }
            case ShapeKind.Pen when s.Points.Count > 1:
                overlay.Children.Add(new Polyline
                {
                    Points = new PointCollection(s.Points), Stroke = brush, StrokeThickness = s.Width,
                    StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                });
                break;
            case ShapeKind.Text when s.Points.Count == 1:
                // Font size is seven times the stroke width, so the text follows the Thin, Medium
                // or Thick choice.
                TextBlock t = new()
                {
                    Text = s.Text, Foreground = brush, FontSize = s.Width * 7,
                    FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Segoe UI"),
                    Effect = new DropShadowEffect { BlurRadius = s.Width, ShadowDepth = 0, Opacity = 0.55 },
                };
                // Any character in U+0590–U+08FF, a range that covers the Hebrew and Arabic
                // blocks, makes the block read right to left.
                if (s.Text.Any(c => c >= '\u0590' && c <= '\u08FF')) t.FlowDirection = FlowDirection.RightToLeft;
                Canvas.SetLeft(t, s.Points[0].X);
                Canvas.SetTop(t, s.Points[0].Y);
                overlay.Children.Add(t);
                break;
        }
    }

    private void UpdatePreview()
    {
        // Only Adjust mode has a reduced copy to render from.
        if (previewBase is null) return;
        double[] v = State.AdjustValues;
        using Bitmap shown = Draw.Apply(previewBase, Draw.Adjust(v[0], v[1], v[2], v[3]));
        view.Source = Draw.ToSource(shown);
    }

    // regions as fractions of the image size, the form video regions are read in
    public List<Rect> RelativeRegions => State.Regions
        .Select(r => new Rect(r.X / W, r.Y / H, r.Width / W, r.Height / H)).ToList();

    // ── save ──────────────────────────────────────────────────────────────

    private void Save()
    {
        if (forVideo)
        {
            // For video, at least one region is required; otherwise the window stays open and
            // Applied stays false.
            if (State.Regions.Count == 0) { Dialogs.Message("Nothing to save", "Make a change first.", false); return; }
            Applied = true;
            Close();
            return;
        }

        // Renders from the full-resolution source and not the preview copy.
        Result = State.Render(source);
        // A null render counts as no change, so the window stays open for more edits.
        if (Result is null) { Dialogs.Message("Nothing to save", "Make a change first.", false); return; }
        Applied = true;
        Close();
    }
}
