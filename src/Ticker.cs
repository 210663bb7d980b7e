using System;
using System.IO;
using System.Media;

namespace Talmemex;

// A single soft mechanical tick, synthesised rather than bundled as a file.
static class Ticker
{
    static SoundPlayer? player;

    public static void Prepare()
    {
        // 22 ms at 44.1 kHz: 44100 * 22 / 1000 = 970 samples.
        int samples = 44100 * 22 / 1000;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // 16-bit mono uses 2 bytes per sample, so the data is 1940 bytes and RIFF holds 36 more
        // for the header.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + samples * 2);
        w.Write("WAVE"u8.ToArray()); w.Write("fmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100);
        w.Write(44100 * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(samples * 2);

        // A fixed seed makes the noise, and so the tick, the same on every launch.
        var rnd = new Random(7);
        for (int i = 0; i < samples; i++)
        {
            double t = i / 44100.0;
            // The decay reaches about e^-7 ≈ 0.0009 by the last sample, so the tick ends silent.
            double env = Math.Exp(-t * 320);
            // A high, short transient plus a little noise: reads as a click.
            double s = (Math.Sin(2 * Math.PI * 2600 * t) * 0.6 + (rnd.NextDouble() * 2 - 1) * 0.4) * env * 0.35;
            w.Write((short)(s * 32767));
        }

        // The stream is rewound before SoundPlayer reads it, and Load runs now so the first Tick
        // plays without delay.
        ms.Position = 0;
        player = new SoundPlayer(ms);
        player.Load();
    }

    public static void Tick()
    {
        if (!Settings.Current.TickSound) return;
        try { player?.Play(); } catch { }
    }
}
