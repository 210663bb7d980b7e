using System.Text;

namespace Talmemex;

/// <summary>
/// HEIC output: ffmpeg's kvazaar encoder produces a raw HEVC picture, and that
/// elementary stream is wrapped in an HEIF container by hand here.
/// </summary>
internal static class Heic
{
    public static void Write(string src, string outPath, int quality = 82)
    {
        var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hevc");
        try
        {
            // Lower QP = better quality.
            var qp = Math.Clamp((int)Math.Round(51 - quality * 0.33), 12, 40);
            // Pad to a multiple of 8 pixels; the padding is cropped back off via the clean
            // aperture in Wrap.
            Media.Run(new[]
            {
                "-i", src, "-frames:v", "1",
                "-vf", "pad=ceil(iw/8)*8:ceil(ih/8)*8:0:0,format=yuv420p",
                "-c:v", "libkvazaar", "-kvazaar-params", $"preset=medium,qp={qp},period=1",
                "-f", "hevc"
            }, tmp);
            // This is the unpadded source size; Wrap derives the padded size with the same
            // round-up-to-8 as the pad filter.
            var (w, h) = ProbeSize(src);
            Wrap(File.ReadAllBytes(tmp), w, h, outPath);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception thrown by the
            // encode.
            try { File.Delete(tmp); } catch { }
        }
    }

    private static (int, int) ProbeSize(string src)
    {
        var parts = Media.Probe(new[]
        {
            "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "csv=p=0:s=x", src
        }).Split('\n')[0].Trim().Split('x');
        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }

    private static List<byte[]> Nals(byte[] d)
    {
        var nals = new List<byte[]>();
        int i = 0, start = -1;
        while (i + 3 <= d.Length)
        {
            if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1)
            {
                if (start >= 0)
                {
                    var end = i;
                    while (end > start && d[end - 1] == 0) end--; // annex-B zero padding
                    nals.Add(d[start..end]);
                }
                i += 3;
                start = i;
            }
            else i++;
        }
        if (start >= 0 && start < d.Length) nals.Add(d[start..]);
        return nals;
    }

    private static int Type(byte[] nal) => (nal[0] >> 1) & 0x3F;

    /// <summary>Removes the 0x000003 emulation-prevention bytes (RBSP unescape).</summary>
    private static byte[] Rbsp(byte[] nal)
    {
        var o = new List<byte>(nal.Length);
        for (var i = 0; i < nal.Length; i++)
        {
            if (i >= 2 && nal[i] == 3 && nal[i - 1] == 0 && nal[i - 2] == 0) continue;
            o.Add(nal[i]);
        }
        return o.ToArray();
    }

    private static byte[] Box(string type, params byte[][] parts)
    {
        var size = 8 + parts.Sum(p => p.Length);
        var b = new byte[size];
        BE32(b, 0, (uint)size);
        Encoding.ASCII.GetBytes(type).CopyTo(b, 4);
        var o = 8;
        foreach (var p in parts) { p.CopyTo(b, o); o += p.Length; }
        return b;
    }

    private static byte[] Full(string type, byte version, uint flags, params byte[][] parts)
        => Box(type, new[] { new[] { version, (byte)(flags >> 16), (byte)(flags >> 8), (byte)flags } }.Concat(parts).ToArray());

    private static void BE32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    private static byte[] U32(uint v) { var b = new byte[4]; BE32(b, 0, v); return b; }
    private static byte[] U16(int v) => [(byte)(v >> 8), (byte)v];
    private static byte[] Str(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// HEVCDecoderConfigurationRecord (ISO/IEC 14496-15 8.3.3.1.2) built from the VPS,
    /// SPS, and PPS the encoder emitted. configurationVersion is 1 and lengthSizeMinusOne
    /// is 3, matching the 4-byte NALU lengths written in Wrap.
    /// </summary>
    private static byte[] HvcC(byte[] vps, byte[] sps, byte[] pps)
    {
        var r = Rbsp(sps);
        // Bytes 0-1 are the NAL header and byte 2 holds the VPS ID and sub-layer fields. From byte
        // 3, profile_tier_level is laid out exactly as hvcC expects, with profile space and tier
        // included in byte 3.
        var profileIdc = r[3];
        var profileCompat = r[4..8];
        var constraints = r[8..14];
        var levelIdc = r[14];
        var ms = new MemoryStream();
        ms.WriteByte(1);
        ms.WriteByte(profileIdc);
        ms.Write(profileCompat);
        ms.Write(constraints);
        ms.WriteByte(levelIdc);
        ms.Write(U16(0xF000));           // reserved + min_spatial_segmentation_idc = 0
        ms.WriteByte(0xFC);              // reserved + parallelismType = 0
        ms.WriteByte((byte)(0xFC | 1));  // reserved + chromaFormat = 1 (4:2:0)
        ms.WriteByte((byte)(0xF8 | 0));  // reserved + bitDepthLuma 8
        ms.WriteByte((byte)(0xF8 | 0));  // reserved + bitDepthChroma 8
        ms.Write(U16(0));                // avgFrameRate = unspecified
        ms.WriteByte((byte)((0 << 6) | (1 << 3) | (1 << 2) | 3)); // constFR 0, temporal layers 1, nested 1, lengthSize 3
        ms.WriteByte(3);                 // three parameter-set arrays
        foreach (var (type, nal) in new[] { (32, vps), (33, sps), (34, pps) })
        {
            ms.WriteByte((byte)(0x80 | type));
            ms.Write(U16(1));
            ms.Write(U16(nal.Length));
            ms.Write(nal);
        }
        return Box("hvcC", ms.ToArray());
    }

    /// <summary>
    /// ISOBMFF HEIF container (ISO/IEC 14496-12/15, ISO/IEC 23008-12), hand-built because
    /// .NET has no HEIF muxer. One primary item of type hvc1 whose data is the encoder's
    /// picture NALUs as 4-byte length-prefixed units in one mdat; the parameter sets go in
    /// the hvcC property. The item size is the padded size, and a clean aperture crops it
    /// back to the source size when padding was added.
    /// </summary>
    private static void Wrap(byte[] stream, int w, int h, string outPath)
    {
        var nals = Nals(stream);
        var vps = nals.First(n => Type(n) == 32);
        var sps = nals.First(n => Type(n) == 33);
        var pps = nals.First(n => Type(n) == 34);
        var payload = new MemoryStream();
        // Types below 32 are the coded slices; the parameter sets travel in hvcC instead.
        foreach (var n in nals.Where(n => Type(n) < 32))
        {
            payload.Write(U32((uint)n.Length));
            payload.Write(n);
        }
        // 68 (0x44) gives 4-byte offset and length fields with no base offset. Then come one item,
        // item ID 1, data reference 0, and one extent covering the whole payload.
        byte[] Iloc(uint offset) => Full("iloc", 0, 0, [68, 0], U16(1), U16(1), U16(0), U16(1), U32(offset), U32((uint)payload.Length));

        var ftyp = Box("ftyp", Str("heic"), U32(0), Str("mif1"), Str("heic"));
        var hdlr = Full("hdlr", 0, 0, U32(0), Str("pict"), new byte[12], [0]);
        var pitm = Full("pitm", 0, 0, U16(1));
        var infe = Full("infe", 2, 0, U16(1), U16(0), Str("hvc1"), [0]);
        var iinf = Full("iinf", 0, 0, U16(1), infe);
        var aw = (w + 7) / 8 * 8;
        var ah = (h + 7) / 8 * 8;
        var ispe = Full("ispe", 0, 0, U32((uint)aw), U32((uint)ah));
        var aligned = w != aw || h != ah;
        // Clap offsets are measured from the image centre. Since padding sits right and bottom, (w
        // - aw)/2 keeps the top-left anchored: for w=1001, aw=1008 the offset is -7/2, keeping
        // columns 0..1000.
        var clap = Box("clap", U32((uint)w), U32(1), U32((uint)h), U32(1), I32(w - aw), U32(2), I32(h - ah), U32(2));
        var ipco = aligned ? Box("ipco", HvcC(vps, sps, pps), ispe, clap) : Box("ipco", HvcC(vps, sps, pps), ispe);
        // Each entry is a 1-based ipco index. 0x80 marks it essential, so 0x81 is hvcC, 2 is ispe
        // and 0x83 is clap. The leading byte is the entry count.
        var ipma = aligned ? Full("ipma", 0, 0, U32(1), U16(1), [3, 0x81, 2, 0x83]) : Full("ipma", 0, 0, U32(1), U16(1), [2, 0x81, 2]);
        var iprp = Box("iprp", ipco, ipma);
        var pre = Full("meta", 0, 0, hdlr, pitm, Iloc(0), iinf, iprp);
        // The item offset must be known before meta is written, so a throwaway meta with offset 0
        // is measured first. Its length matches the real one because iloc stores the offset in a
        // fixed 4 bytes. The extra 8 skips the mdat header, so the offset points at the first
        // length prefix.
        var mdatOffset = (uint)(ftyp.Length + pre.Length + 8);
        var meta = Full("meta", 0, 0, hdlr, pitm, Iloc(mdatOffset), iinf, iprp);
        using var f = File.Create(outPath);
        f.Write(ftyp);
        f.Write(meta);
        f.Write(Box("mdat", payload.ToArray()));
    }

    private static byte[] I32(int v) => U32((uint)v);
}
