/*
 * Turns a chosen tool and a selection of files into deferred work. Prepare asks the user for every
 * option up front, through choice and number dialogs, the player window, the image editor or the
 * page organizer, and returns a closure that does the processing later and yields the output
 * paths. A null result means there is nothing to run: the user cancelled, the tool does not handle
 * this kind of file, or the tool only shows a report. Some tools run once per file through Each,
 * some use only the first file, and some combine every selected file into a single output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Talmemex
{
    /// <summary>
    /// The shared "run a tool on N files" helper. Asks the few options a tool needs and returns
    /// the work to run over the files.
    /// </summary>
    static class ToolRunner
    {
        /// <summary>
        /// Ask whatever the tool needs, WITHOUT running it (null = the user cancelled or the tool
        /// doesn't apply to this kind of file).
        /// </summary>
        public static Func<List<string>> Prepare(Tool tool, string[] files, Kind kind)
        {
            // The first file is read before any tool is considered, so an empty array throws here.
            // Single-file tools such as Trim, Snapshot, Bleep, video redaction, the image editors
            // and Reorder act only on this file, even when more are selected.
            string first = files[0];

            switch (tool)
            {
                case Tool.Compress:
                {
                    if (kind == Kind.Video)
                    {
                        var mode = Dialogs.Choice("Compress video", "Choose how small the video should be.",
                            new[] { "Smaller file (720p)", "Balanced (1080p)", "High quality (original size)", "For WhatsApp (under 16 MB)", "Custom size…" }, 1);
                        if (mode == null) return null;
                        // Preset 3 fixes the target at 15 MB, below the 16 MB named in its label.
                        // Presets 0 to 2 pass null, so no size target is given.
                        double? mb = mode == 3 ? 15 : null;
                        // Custom size (index 4) replaces the null target with the number the user
                        // enters.
                        if (mode == 4)
                        {
                            var n = Dialogs.Number("Target size", "Size in megabytes:", 25, 1, 4000);
                            if (n == null) return null;
                            mb = n.Value;
                        }
                        // The closure captures mode and mb. mode.Value cannot be null here because
                        // a cancelled choice has already returned. Each applies the step to the
                        // files in array order and lists one output per input.
                        return () => Each(files, f => Media.CompressVideo(f, mode.Value, mb));
                    }
                    if (kind == Kind.Audio)
                    {
                        // The chosen index maps back into this array. The default index 2
                        // preselects 128 kbps.
                        int[] rates = { 64, 96, 128, 192 };
                        var i = Dialogs.Choice("Compress audio", "Lower bitrate means a smaller file.",
                            rates.Select(r => r == 64 ? S.F("{0} kbps (smallest)", r) : S.F("{0} kbps", r)).ToArray(), 2);
                        if (i == null) return null;
                        return () => Each(files, f => Media.CompressAudio(f, rates[i.Value]));
                    }
                    if (kind == Kind.Image)
                    {
                        var i = Dialogs.Choice("Compress image", "",
                            new[] { "High quality", "Balanced", "Small", "Under 1 MB", "Under 500 KB", "Under 200 KB" }, 1);
                        if (i == null) return null;
                        return () => Each(files, f => Images.Compress(f, i.Value));
                    }
                    if (kind == Kind.Pdf)
                        return () => Each(files, Docs.CompressPdf);
                    return null;
                }

                case Tool.Trim:
                {
                    if (kind != Kind.Video && kind != Kind.Audio) return null;
                    var t = PlayerWindow.AskTrim(first);
                    if (t == null) return null;
                    // Only the first file is trimmed, giving a single output. The last argument
                    // tells Media.Trim whether the source is a video.
                    return () => new List<string> { Media.Trim(first, t.Value.Start, t.Value.End, kind == Kind.Video) };
                }

                case Tool.Crop:
                {
                    if (kind == Kind.Video)
                    {
                        var ratios = new (string Label, double Ratio)[]
                        {
                            ("Vertical 9:16", 9.0 / 16.0), ("Square 1:1", 1.0), ("Portrait 4:5", 4.0 / 5.0), ("Landscape 16:9", 16.0 / 9.0),
                        };
                        var i = Dialogs.Choice("Crop video", "The crop is taken from the center.",
                            ratios.Select(r => r.Label).ToArray(), 0);
                        if (i == null) return null;
                        return () => Each(files, f => Media.CropVideo(f, ratios[i.Value].Ratio));
                    }
                    // Anything other than a video continues in the editor branch with tool still
                    // equal to Crop. That branch maps it to EditMode.Crop and the "cropped" tag,
                    // and it returns null unless the file is an image.
                    goto case Tool.Adjust; // images open the editor
                }

                case Tool.Adjust:
                case Tool.Annotate:
                case Tool.Redact:
                {
                    // Video redaction is set up on one frame taken from the first file. The
                    // regions marked on that frame are passed to Media.RedactVideo for the whole
                    // clip.
                    if (tool == Tool.Redact && kind == Kind.Video)
                    {
                        System.Drawing.Bitmap frame;
                        try { frame = Media.FrameImage(first); }
                        catch { Dialogs.Message("Couldn’t read the video", ""); return null; }
                        var redactor = new ImageEditor(frame, S.F("Redact — {0}", System.IO.Path.GetFileName(first)), EditMode.Redact, true);
                        redactor.ShowDialog();
                        if (!redactor.Applied) return null;
                        // The regions are copied into plain tuples and the region style is read
                        // now, while the editor is still at hand. The closure then holds only
                        // these values.
                        var regions = redactor.RelativeRegions.Select(r => (r.X, r.Y, r.Width, r.Height)).ToList();
                        var style = redactor.State.RegionStyle;
                        return () => new List<string> { Media.RedactVideo(first, regions, style) };
                    }
                    // Audio and PDF files end here, as do videos for Adjust, Annotate and Crop.
                    if (kind != Kind.Image) return null;
                    System.Drawing.Bitmap img;
                    try { img = Images.Load(first); }
                    catch { Dialogs.Message("Couldn’t open the image", ""); return null; }
                    // Crop, Adjust and Annotate get their own modes. Any other tool that reaches
                    // this point, which can only be Redact, gets EditMode.Redact.
                    EditMode mode = tool == Tool.Crop ? EditMode.Crop
                        : tool == Tool.Adjust ? EditMode.Adjust
                        : tool == Tool.Annotate ? EditMode.Annotate : EditMode.Redact;
                    // The tag is passed to Images.SaveEdited with the edited bitmap.
                    string tag = tool == Tool.Crop ? "cropped" : tool == Tool.Adjust ? "adjusted"
                        : tool == Tool.Annotate ? "annotated" : "redacted";
                    var editor = new ImageEditor(img, Catalog.Label(tool) + " — " + System.IO.Path.GetFileName(first), mode, false);
                    editor.ShowDialog();
                    // The editor must report Applied and also hold a result. Otherwise nothing is
                    // saved.
                    if (!editor.Applied || editor.Result == null) return null;
                    var result = editor.Result;
                    // The closure saves only the first file's edit, with the bitmap kept from the
                    // editor.
                    return () => new List<string> { Images.SaveEdited(first, result, tag) };
                }

                case Tool.Background:
                {
                    if (kind != Kind.Image) return null;
                    var i = Dialogs.Choice("Background", "The subject is detected automatically.",
                        new[] { "Remove background (transparent)", "White background", "Black background", "Orange background" }, 0);
                    if (i == null) return null;
                    // The chosen index goes straight to Background.Run: 0 is transparent removal,
                    // and 1 to 3 pick the listed colors.
                    return () => Each(files, f => Background.Run(f, i.Value));
                }

                case Tool.Speed:
                {
                    if (kind != Kind.Video) return null;
                    double[] speeds = { 0.25, 0.5, 0.75, 1.25, 1.5, 2, 3, 4 };
                    var i = Dialogs.Choice("Change speed", "Sound is kept in tune.",
                        speeds.Select(s => s.ToString("0.##") + "×").ToArray(), 5);
                    if (i == null) return null;
                    return () => Each(files, f => Media.Speed(f, speeds[i.Value]));
                }

                case Tool.Mute:
                    return kind == Kind.Video ? () => Each(files, Media.Mute) : null;

                case Tool.Split:
                {
                    if (kind != Kind.Video) return null;
                    // Asks for 2 to 50 parts, starting at 2. Every selected video is split into
                    // that many parts.
                    var n = Dialogs.Number("Split video", "Number of equal parts:", 2, 2, 50);
                    if (n == null) return null;
                    return () => Each(files, f => Media.Split(f, n.Value));
                }

                case Tool.Snapshot:
                {
                    if (kind != Kind.Video) return null;
                    var t = PlayerWindow.AskSnapshot(first);
                    if (t == null) return null;
                    return () => new List<string> { Media.Snapshot(first, t.Value) };
                }

                case Tool.Join:
                    // The whole array goes into one join, giving a single output.
                    return kind == Kind.Video ? () => new List<string> { Media.Join(files) } : null;

                case Tool.Metadata:
                {
                    if (kind == Kind.Image)
                    {
                        // The summary shown is only for the first file, but confirming strips
                        // metadata from every selected file.
                        if (Dialogs.Confirm(S.F("Metadata — {0}", System.IO.Path.GetFileName(first)), Images.MetadataSummary(first), "Remove All", "Close"))
                            return () => Each(files, Images.StripMetadata);
                        return null;
                    }
                    // Video and audio share one path, with Media methods in place of Images
                    // methods.
                    if (kind == Kind.Video || kind == Kind.Audio)
                    {
                        if (Dialogs.Confirm(S.F("Metadata — {0}", System.IO.Path.GetFileName(first)), Media.MetadataSummary(first), "Remove All", "Close"))
                            return () => Each(files, Media.StripMediaMetadata);
                        return null;
                    }
                    return null;
                }

                case Tool.Bleep:
                {
                    if (kind != Kind.Video && kind != Kind.Audio) return null;
                    // The player window collects the ranges on the first file. A null result means
                    // the user cancelled.
                    var ranges = PlayerWindow.AskBleep(first);
                    if (ranges == null) return null;
                    return () => new List<string> { Media.Bleep(first, ranges, kind == Kind.Video) };
                }

                case Tool.Normalize:
                    return kind == Kind.Audio ? () => Each(files, Media.Normalize) : null;

                case Tool.Channels:
                {
                    if (kind != Kind.Audio) return null;
                    var i = Dialogs.Choice("Audio channels", "", new[] { "Mono", "Stereo", "Left channel only", "Right channel only", "Swap left and right" }, 0);
                    if (i == null) return null;
                    return () => Each(files, f => Media.Channels(f, i.Value));
                }

                case Tool.Qr:
                {
                    if (kind != Kind.Image) return null;
                    string[] codes;
                    // Any failure while reading codes counts the same as finding none.
                    try { codes = Images.QrPayloads(first); } catch { codes = Array.Empty<string>(); }
                    if (codes.Length == 0) Dialogs.Message("No QR code found", "Make sure the code is clear and not too small.");
                    else Dialogs.Message("QR code", string.Join("\n\n", codes), true);
                    // Null is returned whether or not a code was found, so the caller runs
                    // nothing.
                    return null; // a one-shot report, nothing to run
                }

                case Tool.MakePdf:
                    // All selected images go into one PDF.
                    return kind == Kind.Image ? () => new List<string> { Images.MakePdf(files, null) } : null;

                case Tool.Collage:
                    // All selected images go into one collage.
                    return kind == Kind.Image ? () => new List<string> { Images.Collage(files) } : null;

                case Tool.SplitPdf:
                    // Each PDF is split on its own.
                    return kind == Kind.Pdf ? () => Each(files, Docs.SplitPdf) : null;

                case Tool.MergePdf:
                    // All selected PDFs are merged into one file.
                    return kind == Kind.Pdf ? () => new List<string> { Docs.MergePdf(files) } : null;

                case Tool.Reorder:
                {
                    if (kind != Kind.Pdf) return null;
                    List<PageItem> pages;
                    // A failure while loading the PDF shows a message and returns null. A null
                    // page list from the organizer means the user cancelled.
                    try { pages = PageOrganizer.Ask(first); } catch { Dialogs.Message("Couldn’t open the PDF", ""); return null; }
                    if (pages == null) return null;
                    // The pages keep the order the organizer returned, each as a page number and
                    // rotation pair. Docs.OrganizePdf rebuilds the first file from this list.
                    var order = pages.Select(p => (p.Number, p.Rotation)).ToList();
                    return () => new List<string> { Docs.OrganizePdf(first, order) };
                }

                case Tool.Zip:
                    // Zip has no kind check, so it is the only tool that accepts any kind of file.
                    // All selected files go into one archive.
                    return () => new List<string> { Archives.Make(files, "zip") };
            }
            // Reached by any tool without a case above, which then has nothing to run.
            return null;
        }

        /// <summary>Runs the same step on every file and collects the outputs.</summary>
        static List<string> Each(string[] files, Func<string, string> work) => files.Select(work).ToList();
    }
}
