/*
 * Converts documents, subtitles and PDFs between formats, and splits, merges, reorders, rotates
 * and compresses PDFs. Document inputs are reduced to a list of plain-text lines, by
 * ReadParagraphs or PdfText, and a Write method turns that list into txt, html, rtf, docx or pdf
 * in the source's folder. Subtitles are parsed into cues and written back out in the chosen
 * format. Page operations open files through OpenPdf in import mode with PdfSharp, while rendering
 * pages to images uses the Windows PDF renderer, waiting on its async calls synchronously. Errors
 * reach callers as ConvError, and WinForms and printing work runs through Sta.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRt = System.WindowsRuntimeSystemExtensions;

namespace Talmemex;

static class Docs
{
    /// <summary>
    /// Runs f directly when the caller is already STA; otherwise it runs f on a new STA thread and
    /// blocks on Join until it ends. An exception from f is caught on that thread and rethrown on
    /// the caller's thread: a ConvError unchanged, anything else as a new ConvError holding only
    /// its message.
    /// </summary>
    static T Sta<T>(Func<T> f)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) return f();
        T result = default!;
        Exception? err = null;
        var t = new Thread(() => { try { result = f(); } catch (Exception ex) { err = ex; } });
        t.SetApartmentState(ApartmentState.STA); t.Start(); t.Join();
        if (err != null) throw err is ConvError ? err : new ConvError(err.Message);
        return result;
    }

    /// <summary>
    /// True if any character is in U+0590–U+08FF or U+FB1D–U+FEFF. These ranges include Hebrew and
    /// Syriac as well as Arabic, and one such character anywhere marks the whole line as
    /// right-to-left for WriteDocx and WritePdf.
    /// </summary>
    static bool IsArabic(string s) => s.Any(c => (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFEFF'));

    public static List<string> ReadParagraphs(string src)
    {
        string e = Path.GetExtension(src).ToLowerInvariant();
        // The extension match ignores case. RTF is loaded into a RichTextBox, which needs an STA
        // thread, and its plain Text is read back.
        string text = e switch
        {
            ".txt" or ".md" => ReadText(src),
            ".htm" or ".html" => HtmlToText(ReadText(src)),
            ".rtf" => Sta(() => { using var rtb = new RichTextBox(); rtb.Rtf = File.ReadAllText(src); return rtb.Text; }),
            ".docx" => DocxText(src),
            ".odt" => OdtText(src),
            ".pdf" => PdfText(src),
            _ => throw new ConvError("Unsupported format")
        };
        // CRLF and lone CR both become LF before the split, so each item is one line and blank
        // lines stay as empty strings: "a\r\n\r\nb" gives ["a", "", "b"].
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
    }

    public static string ReadText(string p)
    {
        // Decodes as UTF-8 unless the file starts with a byte order mark, which then picks the
        // encoding.
        using var reader = new StreamReader(p, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    static string HtmlToText(string html)
    {
        // Removes script, style and head elements together with their contents. The \1
        // backreference makes the closing tag match the opening name, and Singleline lets the lazy
        // .*? run across newlines up to the first matching close.
        html = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Line breaks and closing block tags become newlines before the remaining tags are
        // stripped; without this step, adjacent paragraphs would run together on one line.
        html = Regex.Replace(html, @"<br\s*/?>|</(p|div|h\d|li|tr)>", "\n", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"<[^>]+>", "");
        // Entities are decoded only after tags are gone, so an escaped "&lt;b&gt;" in the text
        // survives as literal "<b>" rather than being stripped as a tag.
        return WebUtility.HtmlDecode(html).Trim('\n');
    }

    static string DocxText(string p)
    {
        using var z = ZipFile.OpenRead(p);
        using var s = (z.GetEntry("word/document.xml") ?? throw new ConvError("Couldn’t read the document")).Open();
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var xml = XDocument.Load(s);
        var sb = new StringBuilder();
        // Each w:p, nested ones included, ends with exactly one newline.
        foreach (var para in xml.Descendants(w + "p"))
        {
            // A nested w:p, such as a text box's, is left for its own turn of the outer loop.
            foreach (var node in para.Descendants().Where(n => n.Ancestors(w + "p").First() == para))
            {
                // Only w:t text, w:tab and w:br add characters; every other element contributes
                // nothing.
                if (node.Name == w + "t") sb.Append(node.Value);
                else if (node.Name == w + "tab") sb.Append('\t');
                else if (node.Name == w + "br") sb.Append('\n');
            }
            sb.Append('\n');
        }
        // Trailing newlines are trimmed so the last paragraph does not produce an empty final
        // line.
        return sb.ToString().TrimEnd('\n');
    }

    static string OdtText(string p)
    {
        using var z = ZipFile.OpenRead(p);
        using var s = (z.GetEntry("content.xml") ?? throw new ConvError("Couldn’t read the document")).Open();
        XNamespace t = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
        var xml = XDocument.Load(s);
        // Headings (text:h) count as paragraphs alongside text:p. Only XText nodes are
        // concatenated, so ODT elements such as tabs, spaces or line breaks add no characters.
        bool IsPara(XElement x) => x.Name == t + "p" || x.Name == t + "h";
        // A nested paragraph, such as a text box's, gives its text once, on its own line.
        return string.Join("\n", xml.Descendants().Where(IsPara)
            .Select(x => string.Concat(x.DescendantNodes().OfType<XText>().Where(n => n.Ancestors().First(IsPara) == x))));
    }

    /// <summary>
    /// Lines are joined with CRLF and written as UTF-8 without a byte order mark.
    /// </summary>
    public static void WriteTxt(List<string> paras, string outPath)
        => File.WriteAllText(outPath, string.Join("\r\n", paras), new UTF8Encoding(false));

    public static void WriteHtml(List<string> paras, string outPath, string title)
    {
        // The title is HTML-encoded, and the meta tag declares UTF-8 to match the encoding used
        // for the write.
        var sb = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>" + WebUtility.HtmlEncode(title) + "</title>\n</head>\n<body>\n");
        // An empty line becomes <p><br></p> so it keeps a line's height. Other lines are encoded,
        // and dir="auto" lets the browser pick each paragraph's direction.
        foreach (var p in paras)
            sb.Append(p.Length == 0 ? "<p><br></p>\n" : "<p dir=\"auto\">" + WebUtility.HtmlEncode(p) + "</p>\n");
        File.WriteAllText(outPath, sb.Append("</body>\n</html>\n").ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// The lines are joined with LF into a RichTextBox on an STA thread, the control's Rtf is read
    /// back, and the result is written with ASCII encoding.
    /// </summary>
    public static void WriteRtf(List<string> paras, string outPath)
        => File.WriteAllText(outPath, Sta(() => { using var rtb = new RichTextBox { Text = string.Join("\n", paras) }; return rtb.Rtf; }), Encoding.ASCII);

    // Word write (minimal, right-to-left aware)
    public static void WriteDocx(List<string> paras, string outPath)
    {
        // Produces one w:p holding a single run for each input line, so every line becomes its own
        // Word paragraph.
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var body = new XElement(w + "body");
        foreach (var p in paras)
        {
            // A line containing any right-to-left character gets rtl on its run and bidi on its
            // paragraph; other lines carry no properties.
            bool rtl = IsArabic(p);
            var run = new XElement(w + "r");
            if (rtl) run.Add(new XElement(w + "rPr", new XElement(w + "rtl")));
            // xml:space="preserve" keeps leading and trailing spaces in the text.
            run.Add(new XElement(w + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), p));
            var para = new XElement(w + "p");
            if (rtl) para.Add(new XElement(w + "pPr", new XElement(w + "bidi")));
            para.Add(run);
            body.Add(para);
        }
        // The root declares the w prefix, so the serialized part uses w: names instead of repeated
        // default namespace declarations.
        var doc = new XDocument(new XElement(w + "document", new XAttribute(XNamespace.Xmlns + "w", w), body));
        using var z = ZipFile.Open(outPath, ZipArchiveMode.Create);
        // Each entry is written as UTF-8 without a BOM, and its writer is disposed before the next
        // entry is created, because a ZipArchive in Create mode allows only one open entry stream
        // at a time.
        void Ent(string name, string content) { using var sw = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false)); sw.Write(content); }
        Ent("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        // Package relationship that points readers to word/document.xml.
        Ent("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // The XML declaration is prepended by hand because serializing an XElement leaves it out.
        Ent("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + doc.Root);
    }

    public static void WritePdf(List<string> paras, string outPath)
    {
        // The virtual printer is looked up by name before any printing work begins.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains("Microsoft Print to PDF")) throw new ConvError("Microsoft Print to PDF is not available on this PC");
        Sta(() =>
        {
            using var font = new Font("Segoe UI", 11f);
            using var pd = new PrintDocument();
            pd.DocumentName = Path.GetFileName(outPath);
            // StandardPrintController prints without showing a progress dialog.
            pd.PrintController = new StandardPrintController();
            // PrintToFile with PrintFileName sends the printer output to outPath.
            pd.PrinterSettings = new PrinterSettings { PrinterName = "Microsoft Print to PDF", PrintToFile = true, PrintFileName = outPath };
            // Margins are in hundredths of an inch, so 70 means 0.7 inch on every side.
            pd.DefaultPageSettings.Margins = new Margins(70, 70, 70, 70);
            // i (current line) and offset (characters of that line already printed) are captured
            // by the handler and persist across PrintPage calls, so each new page resumes where
            // the last one stopped.
            int i = 0; int offset = 0;
            pd.PrintPage += (_, ev) =>
            {
                var g = ev.Graphics!; var area = ev.MarginBounds;
                float y = area.Top;
                while (i < paras.Count)
                {
                    // An empty line is drawn as a single space so it still takes one line of
                    // height.
                    string s = paras[i].Length == 0 ? " " : paras[i][offset..];
                    var fmt = new StringFormat { Trimming = StringTrimming.Word };
                    if (IsArabic(s)) fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                    var rect = new SizeF(area.Width, area.Bottom - y);
                    // fit receives how many characters of s fit in the remaining page area.
                    g.MeasureString(s, font, rect, fmt, out int fit, out int _);
                    // Math.Max keeps the drawn slice at least one character long, and its measured
                    // height sets how far y advances.
                    var h = g.MeasureString(s[..Math.Max(1, fit)], font, area.Width, fmt);
                    g.DrawString(s[..Math.Max(1, fit)], font, Brushes.Black, new RectangleF(area.Left, y, area.Width, h.Height + 2), fmt);
                    y += h.Height + 4;
                    // If a line is cut off, the next page starts inside it: for a 500-character
                    // line where 320 fit, offset becomes 320 and the next page draws from
                    // character 320.
                    if (fit < s.Length && fit > 0) { offset += fit; ev.HasMorePages = true; return; }
                    i++; offset = 0;
                    // Ends the page when less than one font height of space remains, and asks for
                    // another page only if lines are left.
                    if (y > area.Bottom - font.Height) { ev.HasMorePages = i < paras.Count; return; }
                }
                ev.HasMorePages = false;
            };
            pd.Print();
            return 0;
        });
        // Polls up to 50 times at 100 ms (about five seconds) until the file exists and is
        // non-empty.
        for (int n = 0; n < 50 && (!File.Exists(outPath) || new FileInfo(outPath).Length == 0); n++) Thread.Sleep(100);
        // After the wait, only a missing file is treated as an error.
        if (!File.Exists(outPath)) throw new ConvError("Couldn’t create the PDF");
    }

    public static string ConvertDocument(string src, string ext)
    {
        string name = Path.GetFileNameWithoutExtension(src);
        // The output path comes from Media.Unique, using the source's folder, base name and the
        // target extension, which is passed without a dot.
        string outPath = Media.Unique(Path.GetDirectoryName(src)!, name, ext);
        var paras = ReadParagraphs(src);
        switch (ext)
        {
            case "txt": WriteTxt(paras, outPath); break;
            case "html": WriteHtml(paras, outPath, name); break;
            case "rtf": WriteRtf(paras, outPath); break;
            case "docx": WriteDocx(paras, outPath); break;
            case "pdf": WritePdf(paras, outPath); break;
            default: throw new ConvError("Unsupported format");
        }
        return outPath;
    }

    // ---------- subtitles ----------
    record Cue(string Start, string End, List<string> Text);

    /// <summary>
    /// Blocks are separated by a blank line, and a block is used only if one of its lines contains
    /// "--&gt;", so headers such as WEBVTT and cue numbers are skipped.
    /// </summary>
    static List<Cue> ParseSubs(string raw)
    {
        var cues = new List<Cue>();
        foreach (var blockText in raw.Replace("\r\n", "\n").Replace('\r', '\n').Split("\n\n"))
        {
            var lines = blockText.Split('\n').ToList();
            int arrow = lines.FindIndex(l => l.Contains("-->"));
            if (arrow < 0) continue;
            var times = lines[arrow].Split("-->");
            var start = times[0].Trim();
            // The end time stops at the first space, which drops VTT cue settings written after
            // it.
            var end = times[1].Trim().Split(' ')[0];
            // Text lines are those after the timing line, with empty ones left out.
            cues.Add(new Cue(start, end, lines.Skip(arrow + 1).Where(l => l.Length > 0).ToList()));
        }
        return cues;
    }

    /// <summary>
    /// Pads a timestamp to hours and a fractional part, then picks the separator: "01:02.5" becomes
    /// "00:01:02.5", or "00:01:02,5" for SRT; "00:00:05" becomes "00:00:05.000". Existing digits
    /// are not padded.
    /// </summary>
    static string SubTime(string t, bool comma)
    {
        var x = t.Replace(',', '.'); if (x.Split(':').Length == 2) x = "00:" + x; if (!x.Contains('.')) x += ".000";
        return comma ? x.Replace('.', ',') : x;
    }

    public static string ConvertSubtitle(string src, string ext)
    {
        var cues = ParseSubs(ReadText(src));
        if (cues.Count == 0) throw new ConvError("No subtitles were found in this file");
        var sb = new StringBuilder();
        // SRT numbers cues from 1 and uses comma separators; VTT adds the WEBVTT header and uses
        // periods; txt keeps only the cue text, one line each.
        if (ext == "srt")
        {
            for (int i = 0; i < cues.Count; i++)
                sb.Append($"{i + 1}\n{SubTime(cues[i].Start, true)} --> {SubTime(cues[i].End, true)}\n{string.Join("\n", cues[i].Text)}\n\n");
        }
        else if (ext == "vtt")
        {
            sb.Append("WEBVTT\n\n");
            foreach (var c in cues) sb.Append($"{SubTime(c.Start, false)} --> {SubTime(c.End, false)}\n{string.Join("\n", c.Text)}\n\n");
        }
        else if (ext == "txt")
        {
            foreach (var c in cues) sb.Append(string.Join("\n", c.Text)).Append('\n');
        }
        else throw new ConvError("Unsupported format");

        // The output path is chosen only after the text is built, so an unsupported extension
        // throws before a path is reserved.
        string outPath = Media.Unique(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src), ext);
        File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
        return outPath;
    }

    // ---------- text from PDF ----------
    public static string PdfText(string src)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(src);
        var sb = new StringBuilder();
        foreach (var page in doc.GetPages())
        {
            // Each page's text is taken in content order, and pages are separated by a blank line.
            string t = ContentOrderTextExtractor.GetText(page);
            sb.Append(t.TrimEnd()).Append("\n\n");
        }
        // NFKC normalization folds compatibility characters, for example the "ﬁ" ligature into
        // "fi" and Arabic presentation forms into base letters.
        string result = sb.ToString().Normalize(NormalizationForm.FormKC).Trim();
        // Text that is empty after trimming means no extractable characters, as in an image-only
        // PDF.
        if (result.Length == 0) throw new ConvError("This PDF has no text (it may be scanned)");
        return result;
    }

    public static string PdfToImages(string src, string ext)
    {
        // The async WinRT calls are waited on synchronously, and the path is made absolute before
        // the storage file is looked up.
        var doc = WinRt.AsTask(global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(WinRt.AsTask(StorageFile.GetFileFromPathAsync(Path.GetFullPath(src))).GetAwaiter().GetResult())).GetAwaiter().GetResult();
        int total = (int)doc.PageCount;
        if (total == 0) throw new ConvError("Couldn’t open the PDF");
        string name = Path.GetFileNameWithoutExtension(src);
        string dir = Path.GetDirectoryName(src)!;
        // Several pages go into a new folder named after the file; a single page is written next
        // to the source.
        string target = total > 1 ? Media.Folder(dir, S.F("{0} (pages)", name)) : dir;
        // The digit count sets the zero padding, so 120 pages give names like "name - 007.png"
        // that sort in page order.
        int digits = total.ToString().Length;
        string? first = null;

        for (uint i = 0; i < total; i++)
        {
            using var page = doc.GetPage(i);
            using var stream = new InMemoryRandomAccessStream();
            // Page size is in 1/96-inch units, so 2.5 times is about 240 dpi: an 816-unit-wide
            // page renders 2040 px wide, capped at 4000. The white background replaces transparent
            // areas.
            var opts = new global::Windows.Data.Pdf.PdfPageRenderOptions
            { DestinationWidth = (uint)Math.Min(4000, page.Size.Width * 2.5), BackgroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255) };
            WinRt.AsTask(page.RenderToStreamAsync(stream, opts)).GetAwaiter().GetResult();
            using var bmp = new Bitmap(WindowsRuntimeStreamExtensions.AsStream(stream));
            string outPath = total <= 1
                ? Media.Unique(dir, name, ext)
                : Path.Combine(target, $"{name} - {(i + 1).ToString().PadLeft(digits, '0')}.{ext}");
            if (ext == "jpg") File.WriteAllBytes(outPath, Images.EncodeJpeg(bmp, 90));
            else if (ext == "heic")
            {
                // HEIC output goes through a temporary PNG because Heic.Write takes file paths.
                // The temporary file is deleted in finally, and delete errors are ignored.
                string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".png");
                try { bmp.Save(temp, ImageFormat.Png); Heic.Write(temp, outPath, 85); }
                finally { try { File.Delete(temp); } catch { } }
            }
            else bmp.Save(outPath, ext == "tiff" ? ImageFormat.Tiff : ImageFormat.Png);
            // Keeps the first output path, which is what a one-page PDF returns.
            first ??= outPath;
        }
        return total <= 1 ? first! : target;
    }

    public static string ConvertPdf(string src, string ext)
    {
        // Image targets render pages; txt and docx instead use the PDF's extracted text, split
        // into lines.
        if (ext == "jpg" || ext == "png" || ext == "tiff" || ext == "heic") return PdfToImages(src, ext);
        string name = Path.GetFileNameWithoutExtension(src);
        string outPath = Media.Unique(Path.GetDirectoryName(src)!, name, ext);
        var paras = PdfText(src).Split('\n').ToList();
        if (ext == "txt") WriteTxt(paras, outPath);
        else if (ext == "docx") WriteDocx(paras, outPath);
        else throw new ConvError("Unsupported format");
        return outPath;
    }

    /// <summary>
    /// Import mode is what PdfSharp requires before pages can be added to another document. Any
    /// failure to open becomes a ConvError that names the file.
    /// </summary>
    static PdfSharp.Pdf.PdfDocument OpenPdf(string p)
    { try { return PdfReader.Open(p, PdfDocumentOpenMode.Import); } catch { throw new ConvError(S.F("Couldn’t open {0}", Path.GetFileName(p))); } }

    public static string SplitPdf(string src)
    {
        using var input = OpenPdf(src);
        string name = Path.GetFileNameWithoutExtension(src);
        // Each page is saved as its own PDF in a "(pages)" folder, with zero-padded numbers.
        string dir = Media.Folder(Path.GetDirectoryName(src)!, S.F("{0} (pages)", name));
        int digits = input.PageCount.ToString().Length;
        for (int i = 0; i < input.PageCount; i++)
        {
            using var page = new PdfSharp.Pdf.PdfDocument();
            page.AddPage(input.Pages[i]);
            page.Save(Path.Combine(dir, name + " - " + (i + 1).ToString().PadLeft(digits, '0') + ".pdf"));
        }
        return dir;
    }

    public static string MergePdf(IReadOnlyList<string> files)
    {
        // Inputs are merged in the order given by Images.SortedByName, and the result is saved in
        // the folder of the first sorted file.
        var ordered = Images.SortedByName(files);
        using var output = new PdfSharp.Pdf.PdfDocument();
        foreach (var f in ordered)
        {
            using var input = OpenPdf(f);
            foreach (var page in input.Pages) output.AddPage(page);
        }
        string outPath = Media.Unique(Path.GetDirectoryName(ordered[0])!, S.T("Merged"), "pdf");
        output.Save(outPath);
        return outPath;
    }

    public static int PageCount(string src) { using var d = OpenPdf(src); return d.PageCount; }

    // "1-3,2,5" style patterns, any number of times, and the rebuilt PDF gets saved.
    public static string ReorderPdf(string src, string order)
    {
        using var doc = OpenPdf(src);
        var pages = new List<int>();

        // Parts may be separated by commas, spaces or the Arabic comma; a part that parses neither
        // as a range nor as a number is skipped.
        foreach (string part in order.Split(new[] { ',', ' ', '،' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var span = part.Split('-');
            if (span.Length == 2 && int.TryParse(span[0], out int a) && int.TryParse(span[1], out int b))
            {
                // Ranges can run backward: "5-3" adds 5, 4, 3. Repeats are kept, so "1-3,2" yields
                // 1, 2, 3, 2.
                for (int p = a; a <= b ? p <= b : p >= b; p += a <= b ? 1 : -1) pages.Add(p);
            }
            else if (int.TryParse(part, out int single)) pages.Add(single);
        }
        // Numbers outside 1..PageCount are dropped; an error is raised only if nothing remains.
        pages = pages.Where(p => p >= 1 && p <= doc.PageCount).ToList();
        if (pages.Count == 0) throw new ConvError("No valid page numbers were given");

        using var output = new PdfSharp.Pdf.PdfDocument();
        // Page numbers are 1-based, so p - 1 indexes the source pages.
        foreach (int p in pages) output.AddPage(doc.Pages[p - 1]);

        string outPath = Media.Tagged(src, "reordered", "pdf");
        output.Save(outPath);
        return outPath;
    }

    // pages given as (original, rotation) in the new order; rotation is extra
    public static string OrganizePdf(string src, IReadOnlyList<(int original, int rotate)> pages)
    {
        using var input = OpenPdf(src);
        using var output = new PdfSharp.Pdf.PdfDocument();
        foreach (var (original, rotate) in pages)
        {
            // original is 1-based. The rotation is added to the page's existing one and wrapped:
            // 270 plus 180 gives 90.
            var page = output.AddPage(input.Pages[original - 1]);
            if (rotate != 0) page.Rotate = (page.Rotate + rotate) % 360;
        }
        string outPath = Media.Tagged(src, "reordered", "pdf");
        output.Save(outPath);
        return outPath;
    }

    public static string CompressPdf(string src)
    {
        string outPath = Media.Tagged(src, "compressed", "pdf");
        // Pages with no letters but at least one image are marked for re-rendering; if PdfPig
        // fails, the set stays empty and every page is copied unchanged.
        var imagePages = new HashSet<int>();
        try
        {
            using var pig = UglyToad.PdfPig.PdfDocument.Open(src);
            foreach (var page in pig.GetPages())
                if (page.Letters.Count == 0 && page.GetImages().Any()) imagePages.Add(page.Number - 1);
        }
        catch { }

        using var input = OpenPdf(src);
        using var output = new PdfSharp.Pdf.PdfDocument();
        output.Options.CompressContentStreams = true;
        output.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Automatic;
        output.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;

        global::Windows.Data.Pdf.PdfDocument? rendered = null;
        // The Windows renderer is loaded only when some page needs re-rendering.
        if (imagePages.Count > 0)
        {
            var file = WinRt.AsTask(StorageFile.GetFileFromPathAsync(Path.GetFullPath(src))).GetAwaiter().GetResult();
            rendered = WinRt.AsTask(global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file)).GetAwaiter().GetResult();
        }

        for (int i = 0; i < input.PageCount; i++)
        {
            if (rendered != null && imagePages.Contains(i))
            {
                using var page = rendered.GetPage((uint)i);
                using var stream = new InMemoryRandomAccessStream();
                // The page size comes in device-independent pixels of 1/96 inch; w and h are in PDF
                // points of 1/72 inch. Renders at 150 dpi, so a 612 pt page becomes 1275 px wide.
                double w = page.Size.Width * 72 / 96, h = page.Size.Height * 72 / 96;
                var opts = new global::Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)(w * 150.0 / 72.0) };
                WinRt.AsTask(page.RenderToStreamAsync(stream, opts)).GetAwaiter().GetResult();
                using var bmp = new System.Drawing.Bitmap(WindowsRuntimeStreamExtensions.AsStream(stream));
                var newPage = output.AddPage();
                newPage.Width = XUnit.FromPoint(w);
                newPage.Height = XUnit.FromPoint(h);
                // The rendering is saved as JPEG at quality 60 and drawn to fill the new page,
                // replacing its original content.
                using var ms = new MemoryStream(Images.EncodeJpeg(bmp, 60));
                using var img = XImage.FromStream(ms);
                using var gfx = XGraphics.FromPdfPage(newPage);
                gfx.DrawImage(img, 0, 0, w, h);
            }
            else output.AddPage(input.Pages[i]);
        }
        output.Save(outPath);
        // A result that is not smaller than the source is deleted, and the call fails instead of
        // returning it.
        if (new FileInfo(outPath).Length >= new FileInfo(src).Length)
        {
            try { File.Delete(outPath); } catch { }
            throw new ConvError("This PDF is already as small as it can get");
        }
        return outPath;
    }
}
