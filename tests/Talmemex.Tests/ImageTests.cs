/*
 * Tests the image tools in Images, Background and the SVG conversion on GDI+. Inputs are made with
 * lavfi sources through Make.Ff and Make.Picture, and EXIF-bearing copies come from Make.Exif.
 * Results are checked by probed codec and size, output names, pixel values, and, for refusals, by
 * the folder holding only the source.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Talmemex;
using Xunit;
using ZXing;

/// <summary>The image tools, on GDI+ through Debian's libgdiplus.</summary>
public class ImageTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every one of them. The Lazy
    /// inside Gdi does the native setup only once per process.
    /// </summary>
    public ImageTests() => Gdi.Ready();

    [Fact]
    public void CompressImageToASideOrASize()
    {
        var dir = Make.Dir();
        // A noisy 3000x2000 RGB frame makes a large PNG that does not compress away easily.
        var src = Make.Ff(dir, "big.png", "-f", "lavfi", "-i", "testsrc=size=3000x2000", "-vf", "noise=alls=30", "-frames:v", "1", "-pix_fmt", "rgb24");
        // Level 1 brings the longest side down to 2560. The height becomes 2000 × 2560 / 3000 ≈
        // 1706.7, rounded to 1707.
        Assert.Equal("mjpeg,2560,1707", Make.Stream(Images.Compress(src, 1), "v:0", "codec_name,width,height"));
        var small = Images.Compress(src, 5);
        Assert.Equal("mjpeg", Make.Stream(small, "v:0", "codec_name"));
        // Level 5 has to land under 200,000 bytes.
        Assert.InRange(new FileInfo(small).Length, 1, 200_000);
    }

    [Fact]
    public void CompressImageThatCannotGetSmallerIsRefusedAndLeavesNoFile()
    {
        var dir = Make.Dir();
        // A flat colour is already tiny as a PNG, so a JPEG cannot beat it.
        var src = Make.Ff(dir, "flat.png", "-f", "lavfi", "-i", "color=size=64x64", "-frames:v", "1");
        Assert.Equal("This file is already well compressed", Assert.Throws<ConvError>(() => Images.Compress(src, 0)).Message);
        // The refusal leaves only the source in the folder.
        Assert.Equal(new[] { src }, Directory.GetFiles(dir));
    }

    [Fact]
    public void CompressImageKeepsTheWayAPhotoStands()
    {
        var dir = Make.Dir();
        // A 640x480 frame tagged with EXIF orientation 6, which stands upright as 480x640.
        var sideways = Make.Exif(Make.Picture(dir, "sensor.jpg", "640x480"), "phone.jpg", orientation: 6);
        // The rotation is applied to the pixels, so width and height swap in the output.
        Assert.Equal("480,640", Make.Stream(Images.Compress(sideways, 1), "v:0", "width,height"));
    }

    [Fact]
    public void MetadataIsShownThenStripped()
    {
        var dir = Make.Dir();
        var photo = Make.Exif(Make.Picture(dir, "plain.jpg", "320x240"), "photo.jpg");
        var summary = Images.MetadataSummary(photo).Split('\n');
        Assert.Contains("Camera make: Testmaker", summary);
        Assert.Contains("Camera model: T-1000", summary);
        // The rationals become decimal degrees: 48 + 51/60 + 29.5/3600 = 48.858194, and 2 + 17/60
        // + 40.2/3600 = 2.2945, made negative for W.
        Assert.Contains("GPS position: 48.858194, -2.2945", summary);
        // The latitude reference, GPS tag 1, is folded into the position and not listed as a raw
        // tag.
        Assert.DoesNotContain(summary, line => line.StartsWith("Tag 0x0001"));
        var clean = Images.StripMetadata(photo);
        Assert.Equal("photo (clean).jpg", Path.GetFileName(clean));
        Assert.Equal("320,240", Make.Stream(clean, "v:0", "width,height"));
        // This exact text is returned when nothing is found.
        Assert.Equal("No metadata found.", Images.MetadataSummary(clean));
    }

    [Fact]
    public void CollageOfThreeImagesIsATwoByTwoGrid()
    {
        var dir = Make.Dir();
        // Three inputs of different sizes and formats, one of them WebP.
        var collage = Images.Collage(new[] { Make.Picture(dir, "a.jpg"), Make.Picture(dir, "b.webp", "300x500"), Make.Picture(dir, "c.png") });
        Assert.Equal("Collage.jpg", Path.GetFileName(collage));
        // Two cells of 800 a side, with a gap of 16 around and between them.
        Assert.Equal("mjpeg,1648,1648", Make.Stream(collage, "v:0", "codec_name,width,height"));
    }

    [Fact]
    public void ReadQrGivesTheCodesText()
    {
        var dir = Make.Dir();
        // ZXing draws the QR code as 240x240 raw pixel data.
        var code = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = { Width = 240, Height = 240 } }.Write("https://example.org/qr");
        var raw = Path.Combine(dir, "qr.raw");
        File.WriteAllBytes(raw, code.Pixels);
        // The raw pixels are wrapped as a PNG, read as BGRA at the code's own size.
        var png = Make.Ff(dir, "qr.png", "-f", "rawvideo", "-pixel_format", "bgra", "-video_size", $"{code.Width}x{code.Height}", "-i", raw);
        Assert.Equal(new[] { "https://example.org/qr" }, Images.QrPayloads(png));
        // An image with no code gives an empty list, not an error.
        Assert.Empty(Images.QrPayloads(Make.Picture(dir, "none.png")));
    }

    [Fact]
    public void MakePdfGivesAPageTheSizeOfEachImageAsItStands()
    {
        var dir = Make.Dir();
        var sideways = Make.Exif(Make.Picture(dir, "sensor.jpg", "640x480"), "c.jpg", orientation: 8);
        // The third image is a 640x480 frame tagged with orientation 8, which stands upright as
        // 480 wide.
        var pdf = Images.MakePdf(new[] { Make.Picture(dir, "b.jpg", "200x100"), Make.Picture(dir, "a.webp", "50x80"), sideways });
        // Pages follow file-name order a, b, c, and c's page takes its width from the upright
        // image.
        Assert.Equal(new[] { (50.0, 0), (200.0, 0), (480.0, 0) }, Make.Pages(pdf));
    }

    [Fact]
    public void ImageToSvgHoldsItAsAPngOfItsSize()
    {
        var dir = Make.Dir();
        var svg = File.ReadAllText(Converter.Run(Make.Picture(dir, "pattern.jpg", "120x90"), Kind.Image, "svg"));
        // The SVG's size and viewBox match the source image.
        Assert.Contains("width=\"120\" height=\"90\" viewBox=\"0 0 120 90\"", svg);
        var png = Path.Combine(dir, "inner.png");
        // The base64 payload of the data URI is decoded back into a PNG file.
        File.WriteAllBytes(png, Convert.FromBase64String(Regex.Match(svg, "data:image/png;base64,([^\"]+)").Groups[1].Value));
        Assert.Equal("png,120,90", Make.Stream(png, "v:0", "codec_name,width,height"));
    }

    [Fact]
    public void BackgroundIsRemovedWithTheModel()
    {
        var dir = Make.Dir();
        // The model is looked for in a models folder beside the test binaries. It is deleted first
        // so that the missing case can be tested.
        var model = Path.Combine(AppContext.BaseDirectory, "models", "u2netp.onnx");
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);
        File.Delete(model);
        // A dark 400x300 frame with a white 160x120 box spanning x 120 to 280 and y 90 to 210.
        var src = Make.Ff(dir, "box.png", "-f", "lavfi", "-i", "color=c=0x202020:size=400x300", "-vf", "drawbox=x=120:y=90:w=160:h=120:color=white:t=fill", "-frames:v", "1");
        Assert.Equal("The background model is missing next to the app", Assert.Throws<ConvError>(() => Background.Run(src, 0)).Message);

        // The model written here makes the mask the channel mean, so the white box counts as the
        // subject.
        Make.Model(model);
        var png = Background.Run(src, 0);
        // Style 0 gives a PNG with a transparent background, named with " (no background)".
        Assert.Equal(Path.Combine(dir, "box (no background).png"), png);
        using (var cut = new Bitmap(png))
        {
            Assert.Equal((400, 300), (cut.Width, cut.Height));
            // A corner pixel in the dark area has to be fully transparent.
            Assert.Equal(0, cut.GetPixel(2, 2).A);
            // The centre of the box stays opaque white.
            Assert.Equal(Color.White.ToArgb(), cut.GetPixel(200, 150).ToArgb());
        }
        // Style 3 fills the background with orange and gives a JPEG.
        var orange = Background.Run(src, 3);
        Assert.Equal(Path.Combine(dir, "box (orange background).jpg"), orange);
        using (var flat = new Bitmap(orange))
        {
            // JPEG is lossy, so colours are compared within a margin rather than exactly.
            Near(Color.FromArgb(255, 140, 41), flat.GetPixel(2, 2));
            Near(Color.White, flat.GetPixel(200, 150));
        }

        // An all-black frame gives an empty mask.
        var black = Make.Ff(Make.Dir(), "black.png", "-f", "lavfi", "-i", "color=c=black:size=400x300", "-frames:v", "1");
        Assert.Equal("No subject was found in the image", Assert.Throws<ConvError>(() => Background.Run(black, 0)).Message);
        // Only the source is left after the refusal.
        Assert.Equal(new[] { black }, Directory.GetFiles(Path.GetDirectoryName(black)!));
    }

    static void Near(Color expected, Color actual)
    {
        // Only red, green and blue are compared, each within ±8; alpha is ignored.
        foreach (var (e, a) in new[] { (expected.R, actual.R), (expected.G, actual.G), (expected.B, actual.B) }) Assert.InRange(a, e - 8, e + 8);
    }
}
