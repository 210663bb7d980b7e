using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Talmemex;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

/// <summary>Inputs the tests make for themselves, and readings of what the jobs give back.</summary>
static class Make
{
    public static string Dir() => Directory.CreateTempSubdirectory("talmemex-").FullName;

    /// <summary>Runs ffmpeg through the program's own runner into dir/name.</summary>
    public static string Ff(string dir, string name, params string[] args)
    {
        var path = Path.Combine(dir, name);
        Media.Run(args, path);
        return path;
    }

    public static string Picture(string dir, string name, string size = "160x120")
        => Ff(dir, name, "-f", "lavfi", "-i", $"testsrc=size={size}", "-frames:v", "1");

    /// <summary>A test pattern with a 440 Hz tone, or with silence.</summary>
    public static string Clip(string dir, string name = "clip.mp4", double seconds = 2, bool silent = false, params string[] extra)
        => Ff(dir, name, new[] { "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=30:duration={seconds}",
                "-f", "lavfi", "-i", silent ? $"anullsrc=r=48000:cl=stereo:d={seconds}" : $"sine=frequency=440:duration={seconds}",
                "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest" }.Concat(extra).ToArray());

    /// <summary>Sound from an aevalsrc expression, one a channel, e.g. "0.5*sin(440*2*PI*t)|0".</summary>
    public static string Sound(string dir, string name, string exprs = "0.5*sin(440*2*PI*t)", double seconds = 2)
        => Ff(dir, name, "-f", "lavfi", "-i", $"aevalsrc={exprs}:s=48000:d={seconds}");

    /// <summary>
    /// A copy of a JPEG with an EXIF block after its start marker: camera make and model, the
    /// orientation given, and the GPS position 48°51'29.5" N, 2°17'40.2" W.
    /// </summary>
    public static string Exif(string jpg, string name, int orientation = 1)
    {
        // Little-endian TIFF: IFD0 at 8, its text at 62, the GPS IFD at 80 and its rationals at 134.
        var tiff = new MemoryStream();
        var w = new BinaryWriter(tiff);
        void Entry(int tag, int type, int count, uint value) { w.Write((ushort)tag); w.Write((ushort)type); w.Write(count); w.Write(value); }
        w.Write("II*\0"u8); w.Write(8);
        w.Write((ushort)4);
        Entry(0x010F, 2, 10, 62); Entry(0x0110, 2, 7, 72); Entry(0x0112, 3, 1, (uint)orientation); Entry(0x8825, 4, 1, 80);
        w.Write(0); w.Write("Testmaker\0T-1000\0\0"u8);
        w.Write((ushort)4);
        Entry(1, 2, 2, 'N'); Entry(2, 5, 3, 134); Entry(3, 2, 2, 'W'); Entry(4, 5, 3, 158);
        w.Write(0);
        foreach (var n in new uint[] { 48, 1, 51, 1, 295, 10, 2, 1, 17, 1, 402, 10 }) w.Write(n);
        var bytes = File.ReadAllBytes(jpg);
        var path = Path.Combine(Path.GetDirectoryName(jpg)!, name);
        int length = 8 + (int)tiff.Length;
        File.WriteAllBytes(path, [.. bytes[..2], 0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. tiff.ToArray(), .. bytes[2..]]);
        return path;
    }

    /// <summary>
    /// A stand-in for the background model, in ONNX's protobuf: one ReduceMean over the channels
    /// of a 1×3×320×320 input, so the mask is the mean of the normalised channels and bright
    /// parts are the subject.
    /// </summary>
    public static void Model(string path)
    {
        static byte[] Varint(long v) => v < 0x80 ? [(byte)v] : [(byte)(v & 0x7F | 0x80), .. Varint(v >> 7)];
        static byte[] Int(int field, long v) => [.. Varint(field << 3), .. Varint(v)];
        static byte[] Bytes(int field, byte[] body) => [.. Varint(field << 3 | 2), .. Varint(body.Length), .. body];
        static byte[] Text(int field, string s) => Bytes(field, System.Text.Encoding.UTF8.GetBytes(s));
        // ValueInfoProto: name, and a float tensor type (elem_type 1) with its shape's dim_values.
        static byte[] Value(int field, string name, params int[] dims)
            => Bytes(field, [.. Text(1, name), .. Bytes(2, Bytes(1, [.. Int(1, 1), .. Bytes(2, dims.SelectMany(d => Bytes(1, Int(1, d))).ToArray())]))]);
        // NodeProto: input, output, op_type, and the attribute axes = [1] (type 7, a list of ints).
        var node = Bytes(1, [.. Text(1, "x"), .. Text(2, "y"), .. Text(4, "ReduceMean"), .. Bytes(5, [.. Text(1, "axes"), .. Int(8, 1), .. Int(20, 7)])]);
        // GraphProto: the node, its name, input and output.
        var graph = Bytes(7, [.. node, .. Text(2, "g"), .. Value(11, "x", 1, 3, 320, 320), .. Value(12, "y", 1, 1, 320, 320)]);
        // ModelProto: ir_version 7, the graph, and opset 13 of the default domain.
        File.WriteAllBytes(path, [.. Int(1, 7), .. graph, .. Bytes(8, Int(2, 13))]);
    }

    /// <summary>Blank pages, each as wide as given, in points, so that the pages can be told apart.</summary>
    public static string Pdf(string dir, string name, params double[] widths)
    {
        var path = Path.Combine(dir, name);
        using var doc = new PdfDocument();
        foreach (var w in widths) { var page = doc.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromPoint(w); }
        doc.Save(path);
        return path;
    }

    public static string TextPdf(string dir, string name, string text)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        page.AddText(text, 12, new PdfPoint(72, 720), builder.AddStandard14Font(Standard14Font.Helvetica));
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>Each page's width in points and its rotation.</summary>
    public static (double Width, int Rotate)[] Pages(string pdf)
    {
        using var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        return doc.Pages.Cast<PdfPage>().Select(p => (Math.Round(p.Width.Point), p.Rotate)).ToArray();
    }

    public static string Stream(string path, string select, string entry)
        => Media.Probe("-select_streams", select, "-show_entries", "stream=" + entry, "-of", "csv=p=0", path);

    /// <summary>The sound as 16-bit samples at 8 kHz, the channels interleaved.</summary>
    public static short[] Samples(string path, int channels = 1)
    {
        var raw = Ff(Dir(), "raw.pcm", "-i", path, "-vn", "-f", "s16le", "-ac", channels.ToString(), "-ar", "8000");
        var bytes = File.ReadAllBytes(raw);
        return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
    }

    /// <summary>Root mean square of the samples from one second to another, of one channel of several.</summary>
    public static double Rms(short[] s, double from, double to, int channel = 0, int channels = 1)
    {
        var part = Enumerable.Range((int)(from * 8000), (int)((to - from) * 8000)).Select(i => (double)s[i * channels + channel]).ToArray();
        return Math.Sqrt(part.Average(v => v * v));
    }

    /// <summary>The frame at a time as grey bytes, a row after another.</summary>
    public static byte[] Gray(string path, double t)
        => File.ReadAllBytes(Ff(Dir(), "frame.raw", "-ss", t.ToString(CultureInfo.InvariantCulture), "-i", path, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "gray"));
}
