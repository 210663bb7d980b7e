/*
 * Drives Converter.Run for each kind of input, plus the multi-file Images.MakePdf and
 * Archives.Make. Each test builds small inputs in a fresh temporary folder from Make. It reads the
 * outputs back through Make.Stream, Make.Pages, Docs.ReadParagraphs or the zip and tar readers.
 * Checks go by codec, pixel size, duration, page width and exact text rather than by bytes.
 * Outputs land beside their inputs, so repeated conversions in one folder also show how a taken
 * name is avoided.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Talmemex;
using Xunit;

/// <summary>Each conversion target through Converter.Run, as the wheel's inner ring calls it.</summary>
public class ConverterTests
{
    [Fact]
    public void ImageToJpg()
    {
        // Make.Picture's default size is 160x120, which is where the expected width and height
        // come from.
        var src = Make.Picture(Make.Dir(), "pattern.png");
        var output = Converter.Run(src, Kind.Image, "jpg");
        Assert.Equal("pattern.jpg", Path.GetFileName(output));
        // With csv=p=0 the probe prints the chosen entries joined by commas, in the order they
        // were asked for.
        Assert.Equal("mjpeg,160,120", Make.Stream(output, "v:0", "codec_name,width,height"));
    }

    [Fact]
    public void ImageToHeicKeepsThePaddedSizeInIspe()
    {
        // Both sides are odd, so the HEIC writer has to pad them: 101 becomes 104 and 75 becomes
        // 80, each rounded up to a multiple of 8.
        var src = Make.Picture(Make.Dir(), "odd.png", "101x75");
        var bytes = File.ReadAllBytes(Converter.Run(src, Kind.Image, "heic"));
        // Bytes 4 to 11 hold the ftyp box type and then its major brand, so this checks the file
        // is branded heic.
        Assert.Equal("ftypheic", System.Text.Encoding.ASCII.GetString(bytes, 4, 8));
        // The index points at the box type, and the offsets used below count from there.
        int ispe = bytes.AsSpan().IndexOf("ispe"u8);
        // After the box type come four bytes of version and flags, then width and height.
        int Be32(int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
        // The stored size is the padded one, read as big-endian 32-bit values.
        Assert.Equal((104, 80), (Be32(ispe + 8), Be32(ispe + 12)));
        // A clean-aperture box has to be present so that readers can crop the padding away again,
        // as the next test shows.
        Assert.True(bytes.AsSpan().IndexOf("clap"u8) > 0);
    }

    [Fact]
    public void HeicIsReadAtItsOwnSize()
    {
        var dir = Make.Dir();
        var heic = Path.Combine(dir, "odd.heic");
        // Heic.Write is called directly to make a HEIC input that carries padding. Converting it
        // must give the true 101x75, not 104x80.
        Heic.Write(Make.Picture(dir, "odd.png", "101x75"), heic);
        Assert.Equal("mjpeg,101,75", Make.Stream(Converter.Run(heic, Kind.Image, "jpg"), "v:0", "codec_name,width,height"));
    }

    [Fact]
    public void ImageToPdfGivesAPageTheSizeOfEachImage()
    {
        // PNG goes to PDFsharp as it is, so this runs without GDI+.
        var dir = Make.Dir();
        var src = Make.Picture(dir, "b.png", "200x100");
        // A 200-pixel-wide image gives a 200-point page with no rotation, so one pixel is one
        // point.
        Assert.Equal(new[] { (200.0, 0) }, Make.Pages(Converter.Run(src, Kind.Image, "pdf")));
        // The Make PDF tool: pages in file-name order, the PDF named after the first.
        var both = Images.MakePdf(new[] { src, Make.Picture(dir, "a.png", "50x80") });
        Assert.Equal("a.pdf", Path.GetFileName(both));
        Assert.Equal(new[] { (50.0, 0), (200.0, 0) }, Make.Pages(both));
    }

    [Fact]
    public void ClipToMp4IsH264WithAac()
    {
        // Make.Clip gives two seconds of a 320x240 pattern with a tone, as H.264 and AAC, here in
        // an MKV container.
        var src = Make.Clip(Make.Dir(), "clip.mkv");
        var output = Converter.Run(src, Kind.Video, "mp4");
        Assert.Equal("h264", Make.Stream(output, "v:0", "codec_name"));
        Assert.Equal("aac", Make.Stream(output, "a:0", "codec_name"));
        // The third argument is a tolerance, so the duration has to be within 0.15 s of two
        // seconds.
        Assert.Equal(2, Media.Duration(output), 0.15);
    }

    [Fact]
    public void ClipToMp3KeepsOnlyTheSound()
    {
        var output = Converter.Run(Make.Clip(Make.Dir()), Kind.Video, "mp3");
        Assert.Equal("mp3", Make.Stream(output, "a:0", "codec_name"));
        // "v" selects every video stream, and empty probe output means none is left.
        Assert.Equal("", Make.Stream(output, "v", "codec_name"));
    }

    [Fact]
    public void AudioToFlac()
    {
        var output = Converter.Run(Make.Sound(Make.Dir(), "tone.wav"), Kind.Audio, "flac");
        Assert.Equal("flac", Make.Stream(output, "a:0", "codec_name"));
        Assert.Equal(2, Media.Duration(output), 0.15);
    }

    [Fact]
    public void PdfTextToTxtAndDocx()
    {
        var pdf = Make.TextPdf(Make.Dir(), "letter.pdf", "Hello from a PDF");
        // The extracted text has to match exactly, with no trailing newline.
        Assert.Equal("Hello from a PDF", File.ReadAllText(Converter.Run(pdf, Kind.Pdf, "txt")));
        Assert.Equal(new[] { "Hello from a PDF" }, Docs.ReadParagraphs(Converter.Run(pdf, Kind.Pdf, "docx")));
    }

    [Fact]
    public void DocumentsConvertBetweenFormats()
    {
        var dir = Make.Dir();
        var txt = Path.Combine(dir, "note.txt");
        // The LF splits the text into two paragraphs. The second one is right-to-left text for the
        // bidi check.
        File.WriteAllText(txt, "one\nاثنان");
        var docx = Converter.Run(txt, Kind.Document, "docx");
        Assert.Equal(new[] { "one", "اثنان" }, Docs.ReadParagraphs(docx));
        // The Arabic paragraph is marked right to left.
        using (var zip = ZipFile.OpenRead(docx))
            Assert.Contains("<w:bidi />", new StreamReader(zip.GetEntry("word/document.xml")!.Open()).ReadToEnd());
        // Paragraphs are joined with CRLF on the way back to text, even though the source used LF.
        Assert.Equal("one\r\nاثنان", File.ReadAllText(Converter.Run(docx, Kind.Document, "txt")));
        // A text box's paragraph, nested inside another, is read once, on its own line.
        var boxed = Path.Combine(dir, "boxed.docx");
        // A bare archive holding only word/document.xml is enough for the reader, which looks at
        // nothing else here.
        using (var zip = ZipFile.Open(boxed, ZipArchiveMode.Create))
        using (var xml = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            xml.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>outer</w:t></w:r>"
                + "<w:r><w:txbxContent><w:p><w:r><w:t>box</w:t></w:r></w:p></w:txbxContent></w:r></w:p></w:body></w:document>");
        // The nested paragraph comes after its parent's own text and is not joined into it.
        Assert.Equal(new[] { "outer", "box" }, Docs.ReadParagraphs(boxed));
        // The same nesting in ODF: a paragraph inside a text box in a frame, inside another
        // paragraph.
        var odt = Path.Combine(dir, "boxed.odt");
        using (var zip = ZipFile.Open(odt, ZipArchiveMode.Create))
        using (var xml = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            xml.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" "
                + "xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\"><office:body><office:text><text:p>outer<draw:frame><draw:text-box><text:p>box</text:p>"
                + "</draw:text-box></draw:frame></text:p></office:text></office:body></office:document-content>");
        Assert.Equal(new[] { "outer", "box" }, Docs.ReadParagraphs(odt));

        var html = Path.Combine(dir, "page.html");
        // The title and style contents must be dropped and the entity decoded. The p and br
        // elements each start a new line.
        File.WriteAllText(html, "<html><head><title>x</title><style>p{}</style></head><body><p>First &amp; best</p><p>Second<br>line</p></body></html>");
        Assert.Equal("First & best\r\nSecond\r\nline", File.ReadAllText(Converter.Run(html, Kind.Document, "txt")));

        var md = Path.Combine(dir, "readme.md");
        // A blank line between two lines, and a raw tag that must come out escaped.
        File.WriteAllText(md, "Title\n\n<b>bold</b>");
        var page = File.ReadAllText(Converter.Run(md, Kind.Document, "html"));
        // The page title is the file name without its extension.
        Assert.Contains("<title>readme</title>", page);
        // Each source line becomes its own p element. Lines with text get dir="auto", the empty
        // line becomes <p><br></p>, and the elements are joined by LF.
        Assert.Contains("<p dir=\"auto\">Title</p>\n<p><br></p>\n<p dir=\"auto\">&lt;b&gt;bold&lt;/b&gt;</p>", page);
    }

    [Fact]
    public void SubtitlesConvertBetweenSrtVttAndText()
    {
        var dir = Make.Dir();
        var srt = Path.Combine(dir, "talk.srt");
        // Two cues with CRLF endings; the first cue has two lines of text.
        File.WriteAllText(srt, "1\r\n00:00:01,500 --> 00:00:03,000\r\nHello\r\nthere\r\n\r\n2\r\n00:00:04,000 --> 00:00:05,250\r\nBye\r\n");
        var vtt = Converter.Run(srt, Kind.Subtitle, "vtt");
        // The WEBVTT header comes first and cue numbers are dropped. The comma before milliseconds
        // becomes a period, endings become LF, and a blank line follows each cue.
        Assert.Equal("WEBVTT\n\n00:00:01.500 --> 00:00:03.000\nHello\nthere\n\n00:00:04.000 --> 00:00:05.250\nBye\n\n", File.ReadAllText(vtt));

        // This overwrites the VTT with a cue whose start has no hours and one fractional digit,
        // and which carries a cue setting.
        File.WriteAllText(vtt, "WEBVTT\n\n01:02.5 --> 01:04.000 position:10%\nShort time\n");
        // Cues are numbered from 1 and a missing hour becomes 00. The fraction stays "5" as
        // written, and the position setting is dropped.
        Assert.Equal("1\n00:01:02,5 --> 00:01:04,000\nShort time\n\n", File.ReadAllText(Converter.Run(vtt, Kind.Subtitle, "srt")));
        // Only the cue text lines are kept, each on its own line.
        Assert.Equal("Hello\nthere\nBye\n", File.ReadAllText(Converter.Run(srt, Kind.Subtitle, "txt")));
    }

    [Fact]
    public void ArchivesExtractAndUnwrapASingleTopFolder()
    {
        var dir = Make.Dir();
        var zip = Path.Combine(dir, "photos.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Both entries sit under a single top folder, photos.
            using (var w = new StreamWriter(z.CreateEntry("photos/a.txt").Open())) w.Write("a");
            using (var w = new StreamWriter(z.CreateEntry("photos/sub/b.txt").Open())) w.Write("b");
        }
        var folder = Converter.Run(zip, Kind.Archive, "extract");
        // The single top folder is unwrapped: the result is dir/photos, not a folder inside a
        // folder.
        Assert.Equal(Path.Combine(dir, "photos"), folder);
        Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));

        // Two entries at the top stay as they are.
        var tree = Path.Combine(Make.Dir(), "tree");
        Directory.CreateDirectory(tree);
        File.WriteAllText(Path.Combine(tree, "x.txt"), "x");
        File.WriteAllText(Path.Combine(tree, "y.txt"), "y");
        var tar = Path.Combine(dir, "flat.tar");
        // The false argument leaves out the base directory, so x.txt and y.txt sit at the top of
        // the tar.
        TarFile.CreateFromDirectory(tree, tar, false);
        // With two top entries nothing is unwrapped, and both files sit directly in the returned
        // folder.
        Assert.Equal(new[] { "x.txt", "y.txt" }, Directory.GetFiles(Converter.Run(tar, Kind.Archive, "extract")).Select(Path.GetFileName).Order());

        // Archive-to-archive conversion names the result after the source, so photos.zip becomes
        // photos.tar.gz.
        var tgz = Converter.Run(zip, Kind.Archive, "tar.gz");
        Assert.Equal("photos.tar.gz", Path.GetFileName(tgz));
        var again = Converter.Run(tgz, Kind.Archive, "extract");
        // dir/photos already exists from the first extraction, so the new folder is given " 2".
        Assert.Equal("photos 2", Path.GetFileName(again));
        Assert.Equal("a", File.ReadAllText(Path.Combine(again, "a.txt")));
    }

    [Fact]
    public void FolderAndFilesBecomeArchives()
    {
        var dir = Make.Dir();
        // The dot in the folder name must not be taken for an extension; entries keep "album.v2".
        var folder = Path.Combine(dir, "album.v2");
        Directory.CreateDirectory(Path.Combine(folder, "inner"));
        File.WriteAllText(Path.Combine(folder, "inner", "c.txt"), "c");
        // The only entry is the file, with the folder name as its prefix, so no separate directory
        // entries are written.
        using (var z = ZipFile.OpenRead(Converter.Run(folder, Kind.Other, "zip")))
            Assert.Equal("album.v2/inner/c.txt", Assert.Single(z.Entries).FullName);
        // The first tar entry is already the file, with the same prefix as in the zip.
        Assert.Equal("album.v2/inner/c.txt", new TarReader(File.OpenRead(Converter.Run(folder, Kind.Other, "tar"))).GetNextEntry()!.Name);
        var tgz = Converter.Run(folder, Kind.Other, "tar.gz");
        Assert.Equal("album.v2/inner/c.txt", new TarReader(new GZipStream(File.OpenRead(tgz), CompressionMode.Decompress)).GetNextEntry()!.Name);

        // Several files, as the wheel hands mixed files on: one archive beside the first.
        File.WriteAllText(Path.Combine(dir, "1.txt"), "1");
        // A plain file and a folder together: the file goes at the root and the folder keeps its
        // name as a prefix.
        var both = Archives.Make(new[] { Path.Combine(dir, "1.txt"), folder }, "zip");
        Assert.Equal("Archive.zip", Path.GetFileName(both));
        using var all = ZipFile.OpenRead(both);
        Assert.Equal(new[] { "1.txt", "album.v2/inner/c.txt" }, all.Entries.Select(e => e.FullName).Order());
    }
}
