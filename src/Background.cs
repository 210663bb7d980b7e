/*
 * Removes an image's background with an ONNX segmentation model, which is loaded once from a
 * models folder beside the app and shared by all calls. Mask shrinks the image to a 320x320
 * normalized tensor, runs the model and stretches its output back to full size as one byte per
 * pixel. Cutout multiplies the image's alpha by that mask and rejects images where almost nothing
 * is kept. Run saves the cutout as a PNG in mode 0; modes 1 to 3 flatten it onto a solid colour
 * and save a JPEG.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Talmemex;

internal static class Background
{
    /// <summary>
    /// Side length of the square model input and output; every image is squashed to 320x320
    /// regardless of aspect ratio, and the mask is stretched back afterwards.
    /// </summary>
    const int N = 320;

    /// <summary>
    /// Stays null until the first successful load; a missing model file throws each time and leaves
    /// it null, so a later call tries again.
    /// </summary>
    static InferenceSession? session;

    static readonly object gate = new();

    static InferenceSession Session()
    {
        lock (gate)
        {
            if (session != null) return session;
            string path = Path.Combine(AppContext.BaseDirectory, "models", "u2netp.onnx");
            if (!File.Exists(path)) throw new ConvError("The background model is missing next to the app");
            return session = new InferenceSession(path);
        }
    }

    /// <summary>
    /// Returns a row-major array of img.Width * img.Height bytes, 0 for background up to 255 for
    /// subject, with stride padding dropped.
    /// </summary>
    static byte[] Mask(Bitmap img)
    {
        using var small = new Bitmap(N, N, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            g.DrawImage(img, 0, 0, N, N);
        }
        var input = new DenseTensor<float>(new[] { 1, 3, N, N });
        var data = small.LockBits(new Rectangle(0, 0, N, N), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var row = new byte[data.Stride];
        // Each channel is scaled to 0..1, then has its mean subtracted and is divided by its
        // spread; a red byte of 255 gives (1 - 0.485) / 0.229, about 2.249.
        float[] mean = { 0.485f, 0.456f, 0.406f }, sd = { 0.229f, 0.224f, 0.225f };
        for (int y = 0; y < N; y++)
        {
            Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
            for (int x = 0; x < N; x++)
            {
                // Format24bppRgb rows hold bytes in blue, green, red order, and channel 0 receives
                // red.
                float b = row[x * 3] / 255f, g = row[x * 3 + 1] / 255f, r = row[x * 3 + 2] / 255f;
                input[0, 0, y, x] = (r - mean[0]) / sd[0];
                input[0, 1, y, x] = (g - mean[1]) / sd[1];
                input[0, 2, y, x] = (b - mean[2]) / sd[2];
            }
        }
        small.UnlockBits(data);
        var s = Session();
        // The tensor is bound to whatever name the model declares first, and only the first output
        // is read.
        using var outs = s.Run(new[] { NamedOnnxValue.CreateFromTensor(s.InputMetadata.Keys.First(), input) });
        var result = outs.First().AsTensor<float>();
        float min = float.MaxValue, max = float.MinValue;
        // Min and max cover every element of the output, and they feed the stretch below.
        foreach (var v in result) { min = Math.Min(min, v); max = Math.Max(max, v); }
        using var raw = new Bitmap(N, N, PixelFormat.Format24bppRgb);
        var data2 = raw.LockBits(new Rectangle(0, 0, N, N), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        var row2 = new byte[data2.Stride];
        for (int y = 0; y < N; y++)
        {
            for (int x = 0; x < N; x++)
            {
                // Stretches the output to 0..1; the 1e-6 floor avoids dividing by zero when the
                // output is flat.
                float v = (result[0, 0, y, x] - min) / Math.Max(1e-6f, max - min);
                // Ramps contrast so values under 0.15 become 0 and over 0.85 become 1; 0.5 stays
                // 0.5 and truncates to byte 127.
                v = Math.Clamp((v - 0.15f) / 0.7f, 0, 1);
                byte a = (byte)(v * 255);
                // The grey goes into all three channels, and only the blue byte is read back after
                // upscaling.
                row2[x * 3] = row2[x * 3 + 1] = row2[x * 3 + 2] = a;
            }
            Marshal.Copy(row2, 0, data2.Scan0 + y * data2.Stride, row2.Length);
        }
        raw.UnlockBits(data2);
        using var big = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(big))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Half offset samples at pixel centres so the enlarged mask does not drift half a
            // pixel against the image.
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(raw, 0, 0, img.Width, img.Height);
        }
        var m = big.LockBits(new Rectangle(0, 0, big.Width, big.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var mask = new byte[img.Width * img.Height];
        var row3 = new byte[m.Stride];
        for (int y = 0; y < img.Height; y++)
        {
            Marshal.Copy(m.Scan0 + y * m.Stride, row3, 0, row3.Length);
            for (int x = 0; x < img.Width; x++)
                mask[y * img.Width + x] = row3[x * 3];
        }
        big.UnlockBits(m);
        return mask;
    }

    public static Bitmap Cutout(Bitmap img)
    {
        var mask = Mask(img);
        // A pixel counts as subject when its mask byte is above 128; a 1000x1000 image needs at
        // least 1,000,000 / 2000 = 500 of them, while images under 2000 pixels have a threshold of
        // 0 and never fail here.
        int found = mask.Count(a => a > 128);
        if (found < mask.Length / 2000) throw new ConvError("No subject was found in the image");
        var output = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
        // Redrawing onto a 32bpp ARGB bitmap gives every pixel four bytes with alpha at offset 3,
        // whatever the source format was.
        using (var g = Graphics.FromImage(output)) g.DrawImage(img, 0, 0, img.Width, img.Height);
        var data = output.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var row = new byte[data.Stride];
        for (int y = 0; y < img.Height; y++)
        {
            Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
            for (int x = 0; x < img.Width; x++)
                row[x * 4 + 3] = (byte)(row[x * 4 + 3] * mask[y * img.Width + x] / 255);
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }
        output.UnlockBits(data);
        return output;
    }

    public static string Run(string src, int mode)
    {
        using var img = Images.Load(src);
        // When flattening an image that already has transparency, its own alpha is kept and the
        // model is not run.
        using var cut = mode > 0 && Images.HasAlpha(img) ? new Bitmap(img) : Cutout(img);
        if (mode == 0)
        {
            string outPath = Media.Tagged(src, "no background", "png");
            cut.Save(outPath, ImageFormat.Png);
            return outPath;
        }
        // Indexed by mode - 1 together with names, so mode 1 is white, 2 black and 3 orange; both
        // arrays must stay in step.
        Color[] colors = { Color.White, Color.Black, Color.FromArgb(255, 140, 41) };
        using var flat = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(flat))
        {
            g.Clear(colors[mode - 1]);
            // Drawing the cutout over the cleared bitmap blends it by its alpha into the 24bpp
            // result.
            g.DrawImage(cut, 0, 0, img.Width, img.Height);
        }
        string[] names = { "white background", "black background", "orange background" };
        string result = Media.Tagged(src, names[mode - 1], "jpg");
        File.WriteAllBytes(result, Images.EncodeJpeg(flat, 92));
        return result;
    }
}
