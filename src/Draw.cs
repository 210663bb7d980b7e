using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace Talmemex;

/// <summary>The image editor's view of a bitmap, and its colour adjustments.</summary>
internal static class Draw
{
    /// <summary>A frozen copy for the editor's view, one unit a pixel.</summary>
    public static System.Windows.Media.ImageSource ToSource(Bitmap bmp)
    {
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var source = BitmapSource.Create(bmp.Width, bmp.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                data.Scan0, data.Stride * bmp.Height, data.Stride);
            source.Freeze();
            return source;
        }
        finally { bmp.UnlockBits(data); }
    }

    /// <summary>
    /// Saturation mixes each channel with the luminance, contrast scales around mid-grey, exposure
    /// multiplies by 2 to its power and brightness is added last; 0, 1, 1, 0 gives the identity.
    /// </summary>
    public static ColorMatrix Adjust(double brightness, double contrast, double saturation, double exposure)
    {
        float[] lum = { 0.3086f, 0.6094f, 0.0820f };
        float s = (float)saturation, gain = (float)(contrast * Math.Pow(2, exposure));
        float offset = (float)(Math.Pow(2, exposure) * 0.5 * (1 - contrast) + brightness);
        // GDI+ multiplies the row (r, g, b, a, 1) by the matrix: row i is what input channel i adds
        // to each output.
        var m = new float[5][];
        for (int i = 0; i < 5; i++) m[i] = new float[5];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                m[i][j] = gain * ((1 - s) * lum[i] + (i == j ? s : 0));
        for (int j = 0; j < 3; j++) m[4][j] = offset;
        m[3][3] = m[4][4] = 1;
        return new ColorMatrix(m);
    }

    /// <summary>A new bitmap with the matrix applied.</summary>
    public static Bitmap Apply(Bitmap bmp, ColorMatrix matrix)
    {
        var result = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(result);
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(matrix);
        g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attributes);
        return result;
    }
}
