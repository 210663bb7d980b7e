/*
 * Runs one command picked by its first argument, or a fixed self-test over a folder of sample
 * files, and ends with an exit code. Every message goes through Out, which writes it to the parent
 * console and to a log file in the temp folder. Each run truncates that log. SelfTest wraps each
 * operation in Case, which counts passes and failures without stopping. Any exception that reaches
 * Run becomes an "ERROR" line and exit code 1. A wrong argument count gives exit code 2.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Talmemex;

// Headless mode for testing: runs one conversion, a tool or the self-test
// without starting a window, and writes results to both the console and talmemex-cli.txt.
internal static class Cli
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    public static int Run(string[] args)
    {
        // Attaching to the parent's console (-1) lets Console.WriteLine reach the shell that
        // started the process. The result is ignored, so with no parent console the output still
        // lands in the log file.
        AttachConsole(-1);
        Console.OutputEncoding = Encoding.UTF8;
        // append: false truncates the log on every run. AutoFlush writes each line at once, so the
        // log keeps all output up to an exception.
        var log = Path.Combine(Path.GetTempPath(), "talmemex-cli.txt");
        using StreamWriter w = new(log, append: false) { AutoFlush = true };
        void Out(string s) { Console.WriteLine(s); w.WriteLine(s); }
        try
        {
            // With no arguments, args[0] throws. The catch below turns that into an "ERROR" line
            // and exit code 1, not the usage text.
            switch (args[0])
            {
                // Each when guard checks the argument count, so "--convert a.jpg" (two arguments)
                // falls through to the usage line and returns 2.
                case "--convert" when args.Length == 3:
                    // The kind comes from the input path, and args[2] is the target extension
                    // passed straight to Converter.Run.
                    Out(Converter.Run(args[1], Catalog.KindOf(args[1]), args[2]));
                    return 0;
                case "--selftest" when args.Length == 2:
                    return SelfTest(args[1], Out);
                case "--verify" when args.Length == 3:
                    // args[2] must be Base64; bad text throws FormatException and ends as exit
                    // code 1. A verified or rejected signature both return 0, so only the printed
                    // text tells them apart.
                    Out(Updater.Verify(args[1], Convert.FromBase64String(args[2])) ? "SIGNATURE OK" : "SIGNATURE BAD");
                    return 0;
                case "--ui" when args.Length >= 3:
                    // Tool names match case-insensitively; an unknown name throws and is reported
                    // as an error.
                    var tool = Enum.Parse<Tool>(args[1], true);
                    string[] files = args.Skip(2).ToArray();
                    // The kind is taken from the first file only. A null result means the tool was
                    // cancelled. Otherwise the returned function is called and each line it yields
                    // is printed.
                    var work = ToolRunner.Prepare(tool, files, Catalog.KindOf(files[0]));
                    if (work == null) { Out("cancelled"); return 0; }
                    foreach (var line in work()) Out(line);
                    return 0;
                default:
                    Out("usage: --convert <file> <ext> | --selftest <dir>");
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Out("ERROR " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// For a folder this counts every entry in all subfolders. For a file it shows kilobytes with
    /// at most one decimal: 1536 bytes gives "1.5 KB" and 2048 gives "2 KB".
    /// </summary>
    static string Describe(string p) => Directory.Exists(p)
        ? $"{Path.GetFileName(p)} [folder: {Directory.GetFileSystemEntries(p, "*", SearchOption.AllDirectories).Length} items]"
        : $"{Path.GetFileName(p)} [{new FileInfo(p).Length / 1024.0:0.#} KB]";

    /// <summary>
    /// dir must hold the fixed sample names used below. A missing sample fails only its own cases.
    /// </summary>
    static int SelfTest(string dir, Action<string> Out)
    {
        string F(string n) => Path.Combine(dir, n);
        int ok = 0, fail = 0;
        // ToList forces lazy results to run inside the try, so errors thrown during enumeration
        // also count as failures. Each case runs at once, before the next one starts.
        void Case(string name, Func<IEnumerable<string>> work)
        {
            try
            {
                var outs = work().ToList();
                ok++; Out("OK   " + name + " -> " + string.Join(", ", outs.Select(Describe)));
            }
            catch (Exception ex) { fail++; Out("FAIL " + name + " -> " + ex.Message); }
        }
        static IEnumerable<string> One(string s) => new[] { s };
        // Every pair in the catalog
        (string file, Kind kind)[] samples =
        {
            ("photo.jpg", Kind.Image), ("video.mov", Kind.Video), ("audio.wav", Kind.Audio),
            ("doc.pdf", Kind.Pdf), ("doc.docx", Kind.Document), ("doc.rtf", Kind.Document),
            ("doc.html", Kind.Document), ("doc.txt", Kind.Document), ("sub.srt", Kind.Subtitle), ("sub.vtt", Kind.Subtitle),
            ("folder.zip", Kind.Archive), ("folder.tar.gz", Kind.Archive), ("folder", Kind.Other),
        };
        // One case per target that Catalog.Targets lists for each sample's kind, so the case count
        // follows the catalog.
        foreach (var (file, kind) in samples)
            foreach (var t in Catalog.Targets(kind))
                Case(file + " -> " + t, () => One(Converter.Run(F(file), kind, t)));
        // Transparency, reading HEIC and writing HEIC at an odd size
        Case("alpha.png -> jpg", () => One(Converter.Run(F("alpha.png"), Kind.Image, "jpg")));
        Case("photo.heic -> jpg (reading HEIC)", () => One(Converter.Run(F("photo.heic"), Kind.Image, "jpg")));
        Case("odd size -> heic", () => One(Converter.Run(F("subject.jpg"), Kind.Image, "heic")));
        string v = F("video.mov"), v2 = F("video2.mp4"), a = F("audio.wav"), img = F("alpha.png"), photo = F("photo.jpg"), pdf = F("doc.pdf");

        Case("video compress 720p", () => One(Media.CompressVideo(v, 0)));
        Case("video compress 1 MB", () => One(Media.CompressVideo(v, 3, 1)));
        Case("video trim", () => One(Media.Trim(v, 0.5, 1.5, true)));
        Case("video crop 9:16", () => One(Media.CropVideo(v, 9.0 / 16.0)));
        Case("video speed 2x", () => One(Media.Speed(v, 2)));
        Case("video speed 0.25x", () => One(Media.Speed(v, 0.25)));
        Case("video mute", () => One(Media.Mute(v)));
        Case("video split 3", () => One(Media.Split(v, 3)));
        Case("video snapshot", () => One(Media.Snapshot(v, 1)));
        Case("video join", () => One(Media.Join(new[] { v, v2 })));
        // This summary is not wrapped in Case, so an exception here leaves SelfTest and is
        // reported by Run as "ERROR" with exit code 1. Newlines become " | " to keep the summary
        // on one line.
        Out("  metadata: " + Media.MetadataSummary(v).Replace("\n", " | "));
        Case("video strip metadata", () => One(Media.StripMediaMetadata(v)));
        Case("bleep video", () => One(Media.Bleep(v, new[] { (0.5, 1.0) }, true)));
        Case("audio compress", () => One(Media.CompressAudio(a, 96)));
        Case("audio normalize", () => One(Media.Normalize(a)));
        // m is a per-iteration copy captured by the lambda, covering channel modes 0 through 4.
        for (int mm = 0; mm < 5; mm++) { int m = mm; Case($"audio channels {m}", () => One(Media.Channels(a, m))); }
        Case("audio trim", () => One(Media.Trim(a, 0.2, 1.2, false)));
        Case("bleep audio", () => One(Media.Bleep(a, new[] { (0.5, 1.0), (2.0, 2.4) }, false)));
        Case("image compress balanced", () => One(Images.Compress(photo, 1)));
        Case("image compress 200 KB", () => One(Images.Compress(photo, 5)));
        Case("image compress alpha", () => One(Images.Compress(img, 1)));
        Out("  photo metadata: " + Images.MetadataSummary(photo).Replace("\n", " | "));
        Case("image strip metadata", () => One(Images.StripMetadata(photo)));
        Case("image crop 1:1", () => One(Images.CropRatio(photo, 1)));
        Case("make PDF", () => One(Images.MakePdf(new[] { photo, img })));
        Case("collage", () => One(Images.Collage(new[] { photo, img, photo })));
        // The QR payloads are only printed, not counted as a pass or a failure.
        Out("  QR: " + string.Join(" | ", Images.QrPayloads(F("qr.png"))));
        Case("pdf compress", () => One(Docs.CompressPdf(pdf)));
        Case("pdf split", () => One(Docs.SplitPdf(pdf)));
        Case("pdf merge", () => One(Docs.MergePdf(new[] { pdf, pdf })));
        Case("pdf reorder 3,1", () => One(Docs.ReorderPdf(pdf, "3,1")));
        Case("pdf organize (3 rotated, 1)", () => One(Docs.OrganizePdf(pdf, new[] { (3, 90), (1, 0) })));
        (double x, double y, double w, double h)[] box = { (0.1, 0.1, 0.35, 0.3), (0.6, 0.55, 0.3, 0.35) };
        // All three redact styles (0 to 2) run against the same two boxes.
        for (int kk = 0; kk < 3; kk++) { int k = kk; Case($"video redact style {k}", () => One(Media.RedactVideo(v, box, k))); }
        // FrameImage returns an image rather than paths, so this check updates ok and fail by hand
        // instead of using Case. The frame is disposed afterwards.
        try
        {
            using var frame = Media.FrameImage(v);
            ok++; Out($"OK   video frame -> {frame.Width}x{frame.Height}");
        }
        catch (Exception ex) { fail++; Out("FAIL video frame -> " + ex.Message); }
        // Background removal
        Case("background remove", () => One(Background.Run(F("subject.jpg"), 0)));
        Case("background white", () => One(Background.Run(F("subject.jpg"), 1)));
        Case("background on alpha image", () => One(Background.Run(img, 3)));
        // Editor: each mode must produce a saved image
        using (var src = Images.Load(photo))
        {
            // Editor geometry is in pixels of the loaded photo. For a 1000x800 photo, the crop is
            // x=200, y=80, 500x400.
            double w = src.Width, h = src.Height;
            var crop = new EditState { Mode = EditMode.Crop, CropRect = new System.Windows.Rect(w * 0.2, h * 0.1, w * 0.5, h * 0.4) };
            Case("editor crop", () => One(Images.SaveEdited(photo, crop.Render(src), "cropped")));
            for (int kk = 0; kk < 3; kk++)
            {
                int k = kk;
                var red = new EditState { Mode = EditMode.Redact, RegionStyle = k, Regions = { new System.Windows.Rect(0, 0, w * 0.5, h * 0.25) } };
                Case($"editor redact {k}", () => One(Images.SaveEdited(photo, red.Render(src), "redacted")));
            }
            var ann = new EditState { Mode = EditMode.Annotate };
            ann.Shapes.Add(new Shape { Kind = ShapeKind.Arrow, Points = { new System.Windows.Point(w * 0.1, h * 0.1), new System.Windows.Point(w * 0.5, h * 0.4) },
                Color = System.Windows.Media.Color.FromRgb(255, 133, 41), Width = 10 });
            ann.Shapes.Add(new Shape { Kind = ShapeKind.Box, Points = { new System.Windows.Point(w * 0.55, h * 0.6), new System.Windows.Point(w * 0.85, h * 0.8) },
                Color = System.Windows.Media.Colors.Red, Width = 8 });
            ann.Shapes.Add(new Shape { Kind = ShapeKind.Pen, Points = { new System.Windows.Point(w * 0.2, h * 0.7), new System.Windows.Point(w * 0.25, h * 0.75), new System.Windows.Point(w * 0.3, h * 0.7) },
                Color = System.Windows.Media.Colors.Yellow, Width = 8 });
            // The label mixes right-to-left script with Latin text, so rendering of
            // mixed-direction text is exercised.
            ann.Shapes.Add(new Shape { Kind = ShapeKind.Text, Points = { new System.Windows.Point(w * 0.1, h * 0.8) }, Text = "برتقالة TOP-LEFT",
                Color = System.Windows.Media.Colors.White, Width = 8 });
            Case("editor annotate", () => One(Images.SaveEdited(photo, ann.Render(src), "annotated")));
            var adj = new EditState { Mode = EditMode.Adjust, AdjustValues = new[] { 0.1, 1.2, 1.4, 0.3 } };
            Case("editor adjust", () => One(Images.SaveEdited(photo, adj.Render(src), "adjusted")));
        }

        Case("zip folder", () => One(Archives.Make(new[] { F("folder") }, "zip")));
        Case("zip 2 files", () => One(Archives.Make(new[] { a, photo }, "zip")));
        // The exit code is 1 if any counted case failed, so the result also works as a pass or
        // fail signal for scripts.
        Out(fail == 0 ? $"ALL PASSED ({ok})" : $"{fail} FAILED, {ok} passed");
        return fail == 0 ? 0 : 1;
    }
}
