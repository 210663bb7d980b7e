/*
 * Wraps the ffmpeg and ffprobe executables in an "ffmpeg" folder beside the app to convert, trim,
 * crop, speed up, split, join, redact, bleep and otherwise rewrite media files. Each public
 * operation picks a non-colliding output path with Unique, Tagged or Folder, then builds one or
 * more ffmpeg argument lists. It hands them to Ff directly, or to FfAny/FfRaw, which try the lists
 * in order until one succeeds. Ff deletes a half-written output and raises ConvError with ffmpeg's
 * last error line, so callers get either a finished file path or an exception. Probe-based helpers
 * (Duration, HasAudio, DisplaySize, SampleRate) read source properties that shape the filters.
 */
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Text;
global using System.Threading.Tasks;
global using Windows.Media.SpeechRecognition;
using System.Drawing;

namespace Talmemex;

static class Media
{
    // Unique path in the directory (never overwrites)
    public static string Unique(string dir, string name, string ext)
    {
        // First tries the plain name, e.g. "clip.mp4". If a file or folder already has it, the
        // loop tries "clip 2.mp4", "clip 3.mp4" and so on until the name is free at the time of
        // the check.
        var p = Path.Combine(dir, name + "." + ext);
        int i = 2;
        while (File.Exists(p) || Directory.Exists(p)) { p = Path.Combine(dir, $"{name} {i}.{ext}"); i++; }
        return p;
    }
    /// <summary>
    /// Adds the tag, passed through S.T, in parentheses after the source's base name in the
    /// source's folder. Without ext, the source extension is kept but lower-cased, so "Clip.MOV"
    /// with a tag rendered as X gives "Clip (X).mov".
    /// </summary>
    public static string Tagged(string src, string tag, string? ext = null)
        => Unique(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src) + " (" + S.T(tag) + ")",
            ext ?? Path.GetExtension(src).TrimStart('.').ToLowerInvariant());

    public static string Ffmpeg => Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
    public static string Ffprobe => Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffprobe.exe");
    /// <summary>
    /// Throws ConvError when the executable is absent. Returns the exit code plus the captured
    /// standard error, or standard output when the error text is blank; Probe relies on this
    /// fallback to get ffprobe's printed values through the Err field.
    /// </summary>
    public static (int Code, string Err) Run(string exe, IEnumerable<string> args)
    {
        if (!File.Exists(exe)) throw new ConvError("ffmpeg is missing next to the app");
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, StandardErrorEncoding = System.Text.Encoding.UTF8, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Standard error is drained asynchronously while standard output is read to the end, so
        // neither pipe can fill up and stall the child process while the other is being read.
        var err = p.StandardError.ReadToEndAsync(); var outT = p.StandardOutput.ReadToEnd();
        p.WaitForExit(); string e = err.Result;
        return (p.ExitCode, string.IsNullOrWhiteSpace(e) ? outT : e);
    }

    // Run ffmpeg into the output path; remove the partial file on failure
    static void Ff(IEnumerable<string> args, string outPath)
    {
        // "-y" lets ffmpeg overwrite without prompting, which the retries against the same path in
        // FfAny/FfRaw need. "-loglevel error" limits stderr to errors, so its last non-empty line
        // is a usable message. The output path goes last, after all caller arguments.
        var list = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-y" };
        list.AddRange(args); list.Add(outPath);
        var (code, err) = Run(Ffmpeg, list);
        if (code != 0)
        {
            // Removes any partial output so a later variant or the caller never finds a broken
            // file; failures to delete are ignored.
            try { File.Delete(outPath); } catch { }
            var last = err.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
            throw new ConvError(string.IsNullOrEmpty(last) ? "Processing failed" : last);
        }
    }

    // try variants until one works (hardware encoder fallback)
    static void FfAny(string src, IEnumerable<string[]> variants, string outPath)
    {
        // Every variant gets "-i src" in front. Only the last failure is rethrown, and an empty
        // variant list produces a generic ConvError.
        ConvError? last = null;
        foreach (var v in variants)
        {
            try { Ff(new[] { "-i", src }.Concat(v), outPath); return; }
            catch (ConvError e) { last = e; }
        }
        throw last ?? new ConvError("Processing failed");
    }

    /// <summary>
    /// Limits ffprobe's logging to errors and returns its trimmed printed text (see the fallback in
    /// Run).
    /// </summary>
    public static string Probe(params string[] args)
        => Run(Ffprobe, new[] { "-v", "error" }.Concat(args)).Err.Trim();
    /// <summary>
    /// Returns the container duration in seconds, parsed with invariant culture, or 0 when nothing
    /// parseable is printed. Split and Bleep rely on this 0.
    /// </summary>
    public static double Duration(string p)
        => double.TryParse(Probe("-show_entries", "format=duration", "-of", "csv=p=0", p),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Two variants with the same bitrate and filter: h264_mf with nv12 pixels first, then
    /// libopenh264 with yuv420p, so the software encoder is used only when the first variant fails.
    /// </summary>
    static string[][] H264(string bitrate, string vf)
        => new[] { // Windows hardware encoder (Media Foundation) first, then software fallback
            new[] { "-vf", vf, "-c:v", "h264_mf", "-b:v", bitrate, "-pix_fmt", "nv12" },
            new[] { "-vf", vf, "-c:v", "libopenh264", "-b:v", bitrate, "-pix_fmt", "yuv420p" } };

    static string[][] VideoArgs(string ext)
    {
        var aac = new[] { "-c:a", "aac", "-b:a", "192k" };
        var fast = new[] { "-movflags", "+faststart" };
        switch (ext)
        {
            // mp4 also gets +faststart, which moves the index to the front of the file; mov is
            // otherwise identical.
            case "mp4":  return H264("8M", Even).Select(v => v.Concat(aac).Concat(fast).ToArray()).ToArray();
            case "mov":  return H264("8M", Even).Select(v => v.Concat(aac).ToArray()).ToArray();
            // mkv first tries copying every stream unchanged into the new container, and
            // re-encodes only if that copy fails.
            case "mkv":  return new[] { new[] { "-map", "0", "-c", "copy" } }
                .Concat(H264("8M", Even).Select(v => v.Concat(aac).ToArray())).ToArray();
            case "avi":  return new[] { new[] { "-vf", Even, "-c:v", "mpeg4", "-q:v", "3",
                                                "-c:a", "libmp3lame", "-q:a", "3" } };
            case "wmv":  return new[] { new[] { "-vf", Even, "-c:v", "wmv2", "-b:v", "6M",
                                                "-c:a", "wmav2", "-b:a", "192k" } };
            case "webm": return new[] {
                new[] { "-vf", Even, "-c:v", "libvpx-vp9", "-crf", "32", "-b:v", "0",
                        "-row-mt", "1", "-deadline", "good", "-cpu-used", "4", "-pix_fmt", "yuv420p",
                        "-c:a", "libopus", "-b:a", "128k" },
                new[] { "-vf", Even, "-c:v", "libsvtav1", "-crf", "35", "-preset", "8",
                        "-pix_fmt", "yuv420p", "-c:a", "libopus", "-b:a", "128k" } };
            // GIF output runs at 12 fps with width capped at 720, and builds a palette from the
            // clip itself through split, palettegen and paletteuse.
            case "gif":  return new[] { new[] { "-vf",
                "fps=12,scale='min(720,iw)':-2:flags=lanczos,split[a][b];[a]palettegen[p];[b][p]paletteuse",
                "-loop", "0" } };
            // Any other extension is treated as an audio target, so a video converted to mp3 keeps
            // only its sound; unknown extensions end in ConvError there.
            default: return AudioArgs(ext);
        }
    }

    /// <summary>
    /// Each entry is a single variant starting with "-vn". Normalize, Channels and Bleep take
    /// element [0], and Bleep removes the "-vn".
    /// </summary>
    static string[][] AudioArgs(string ext) => ext switch
    {
        "mp3"  => new[] { new[] { "-vn", "-c:a", "libmp3lame", "-q:a", "2" } },
        "m4a"  => new[] { new[] { "-vn", "-c:a", "aac", "-b:a", "256k" } },
        "wav"  => new[] { new[] { "-vn", "-c:a", "pcm_s16le" } },
        "flac" => new[] { new[] { "-vn", "-c:a", "flac" } },
        "ogg"  => new[] { new[] { "-vn", "-c:a", "libvorbis", "-q:a", "6" } },
        "opus" => new[] { new[] { "-vn", "-c:a", "libopus", "-b:a", "160k" } },
        "aiff" => new[] { new[] { "-vn", "-c:a", "pcm_s16be" } },
        _ => throw new ConvError("Unsupported format"),
    };

    static string[][] ImageArgs(string ext) => ext switch
    {
        "jpg"  => new[] { new[] { "-frames:v", "1", "-q:v", "2", "-pix_fmt", "yuvj444p" }, new[] { "-frames:v", "1", "-q:v", "2" } },
        "png"  => new[] { new[] { "-frames:v", "1" } },
        "webp" => new[] { new[] { "-frames:v", "1", "-c:v", "libwebp", "-quality", "90" } },
        "avif" => new[] { new[] { "-frames:v", "1", "-c:v", "libaom-av1", "-still-picture", "1", "-crf", "28", "-cpu-used", "6" },
                          new[] { "-frames:v", "1", "-c:v", "libsvtav1", "-crf", "30" } },
        "tiff" => new[] { new[] { "-frames:v", "1", "-compression_algo", "lzw" } },
        "bmp"  => new[] { new[] { "-frames:v", "1", "-pix_fmt", "bgr24" } },
        "gif"  => new[] { new[] { "-frames:v", "1", "-vf", "split[a][b];[a]palettegen[p];[b][p]paletteuse" } },
        _ => throw new ConvError("Unsupported format"),
    };

    public static string ConvertMedia(string src, Kind kind, string ext)
    {
        // Keeps the source base name with the new extension, so converting "clip.mp4" to mp4
        // yields "clip 2.mp4" instead of overwriting the source.
        var outPath = Unique(Path.GetDirectoryName(src)!, Path.GetFileNameWithoutExtension(src), ext);
        var variants = kind switch
        {
            Kind.Image => ImageArgs(ext), Kind.Video => VideoArgs(ext), Kind.Audio => AudioArgs(ext),
            _ => throw new ConvError("Unsupported format"),
        };
        FfAny(src, variants, outPath);
        return outPath;
    }

    /// <summary>
    /// Formats seconds for ffmpeg with a dot and at most three decimals: 12.34567 becomes "12.346"
    /// and 5 becomes "5".
    /// </summary>
    static string F3(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// ffprobe prints one index line per audio stream, so any output means at least one audio
    /// stream exists.
    /// </summary>
    public static bool HasAudio(string p) => Probe("-select_streams", "a", "-show_entries", "stream=index",
        "-of", "csv=p=0", p).Length > 0;

    // Actual displayed frame size (swapped when the camera recorded a vertical phone video)
    public static (int W, int H) DisplaySize(string p)
    {
        // Reads key=value lines for width, height and a rotation side-data entry; values that fail
        // to parse leave 0.
        int w = 0, h = 0, rot = 0;
        foreach (var line in Probe("-select_streams", "v:0", "-show_entries",
            "stream=width,height:stream_side_data=rotation", "-of", "default=nw=1", p).Split('\n'))
        {
            var kv = line.Trim().Split('='); if (kv.Length != 2) continue;
            if (kv[0] == "width") int.TryParse(kv[1], out w);
            else if (kv[0] == "height") int.TryParse(kv[1], out h);
            else if (kv[0] == "rotation" && int.TryParse(kv[1], out var r)) rot = Math.Abs(r);
        }
        // A rotation of 90, -90 or 270 swaps the pair, so a 1920x1080 stream tagged -90 reports
        // (1080, 1920). 0 or 180 keeps the pair as it is.
        return rot % 180 == 90 ? (h, w) : (w, h);
    }

    static string VideoExt(string src)
    {
        var e = Path.GetExtension(src).TrimStart('.').ToLowerInvariant();
        return new[] { "mp4", "mov", "m4v", "mkv", "webm", "avi", "wmv" }.Contains(e) ? e : "mp4";
    }
    static string AudioExt(string src)
    {
        // "aif" is mapped to "aiff" to match AudioArgs; unrecognised audio extensions fall back to
        // m4a.
        var e = Path.GetExtension(src).TrimStart('.').ToLowerInvariant(); if (e == "aif") e = "aiff";
        return new[] { "mp3", "m4a", "wav", "flac", "ogg", "opus", "aiff" }.Contains(e) ? e : "m4a";
    }

    // Encode args per container — for re-encodes that just need the right codec
    static string[][] VideoCodec(string ext, string vf = Even)
    {
        switch (ext)
        {
            case "webm":
                // Reuses the webm variants but replaces their leading "-vf Even" pair with the
                // caller's filter.
                return VideoArgs("webm").Select(v => v.Skip(2).ToArray()).Select(v => new[] { "-vf", vf }.Concat(v).ToArray()).ToArray();
            case "avi":  return new[] { new[] { "-vf", vf, "-c:v", "mpeg4", "-q:v", "3", "-c:a", "libmp3lame", "-q:a", "3" } };
            case "wmv":  return new[] { new[] { "-vf", vf, "-c:v", "wmv2", "-b:v", "6M", "-c:a", "wmav2", "-b:a", "192k" } };
            default:
                // mkv and any other container not handled above get the H.264/AAC pair; faststart
                // is added only for mp4, m4v and mov.
                return H264("8M", vf).Select(v => v.Concat(new[] { "-c:a", "aac", "-b:a", "192k" })
                    .Concat(new[] { "mp4", "m4v", "mov" }.Contains(ext) ? new[] { "-movflags", "+faststart" } : Array.Empty<string>()).ToArray()).ToArray();
        }
    }

    static IEnumerable<string[]> With(IEnumerable<string> pre, string[][] variants)
        => variants.Select(v => pre.Concat(v).ToArray());

    // Try each variant until one succeeds
    static void FfRaw(IEnumerable<string[]> variants, string outPath)
    {
        ConvError? last = null;
        // Unlike FfAny, these variants already contain their own "-i", so seeks and filters can be
        // placed before or after the input.
        foreach (var v in variants) { try { Ff(v, outPath); return; } catch (ConvError e) { last = e; } }
        throw last ?? new ConvError("Processing failed");
    }

    // mode: 0 small (720p), 1 medium (1080p), 2 high (source resolution). size: target MB or null.
    public static string CompressVideo(string src, int mode, double? targetMB = null)
    {
        // The output is always mp4, whatever the source container.
        var outPath = Tagged(src, "compressed", "mp4");
        var tail = new[] { "-movflags", "+faststart" };
        if (targetMB is double mb)
        {
            // Clamping to at least 1 s means an unreadable length cannot divide by zero.
            double dur = Math.Max(Duration(src), 1);
            // Converts megabytes to kilobits (×8192), keeps 92% as headroom, spreads that over the
            // duration and subtracts the 96k audio, with a floor of 150. E.g. 10 MB over 60 s
            // gives about 1160 kbps, so the 720 filter is chosen with maxrate 1450k and bufsize
            // 2320k.
            double kbps = Math.Max(150, mb * 8192 * 0.92 / dur - 96);
            var vf = kbps < 1500 ? Short720 : Short1080;
            var rate = new[] { "-maxrate", (int)(kbps * 1.25) + "k", "-bufsize", (int)(kbps * 2) + "k", "-c:a", "aac", "-b:a", "96k" };
            // This branch returns before the size check below, so a target-size result is kept
            // even when it is not smaller than the source.
            FfRaw(With(new[] { "-i", src }, H264(((int)kbps) + "k", vf).Select(v => v.Concat(rate).Concat(tail).ToArray()).ToArray()), outPath);
            return outPath;
        }
        else
        {
            // mode picks the short-side limit and bitrate; any mode above 2 is treated as 2, which
            // keeps the source size at 6000k.
            var (vf, rate) = new[] { (Short720, "2000k"), (Short1080, "4000k"), (Even, "6000k") }[Math.Min(mode, 2)];
            FfRaw(With(new[] { "-i", src }, H264(rate, vf).Select(v => v.Concat(new[] { "-c:a", "aac", "-b:a", "128k" }).Concat(tail).ToArray()).ToArray()), outPath);
        }
        // A result that is not smaller than the source is deleted and reported as an error instead
        // of being returned.
        if (new FileInfo(outPath).Length >= new FileInfo(src).Length)
        {
            try { File.Delete(outPath); } catch { }
            throw new ConvError("This video is already well compressed — try a smaller size");
        }
        return outPath;
    }

    /// <summary>
    /// Rounds width and height down to even numbers, which the 4:2:0 pixel formats of the H.264
    /// variants require; a height of 1081 becomes 1080.
    /// </summary>
    const string Even = "scale=trunc(iw/2)*2:trunc(ih/2)*2";
    /// <summary>
    /// Limits the shorter side to 720 without upscaling, and -2 derives the other side as an even
    /// value that keeps the aspect ratio. A 3840x2160 frame becomes 1280x720, and a 1080x1920 frame
    /// becomes 720x1280.
    /// </summary>
    const string Short720 = "scale='if(gt(iw,ih),-2,min(720,iw))':'if(gt(iw,ih),min(720,ih),-2)'";
    const string Short1080 = "scale='if(gt(iw,ih),-2,min(1080,iw))':'if(gt(iw,ih),min(1080,ih),-2)'";

    public static string Trim(string src, double s, double e, bool video)
    {
        var ext = video ? VideoExt(src) : AudioExt(src);
        var outPath = Tagged(src, "trimmed", ext);
        // "-ss" before "-i" seeks the input, and "-t" is the kept length, at least 0.05 s; s=10
        // and e=12.5 keep 2.5 s.
        var pre = new[] { "-ss", F3(s), "-i", src, "-t", F3(Math.Max(0.05, e - s)) };
        FfRaw(video ? With(pre, VideoCodec(ext)) : With(pre, AudioArgs(ext)), outPath);
        return outPath;
    }

    // Centre-crop to a ratio (w/h), staying within the frame
    public static string CropVideo(string src, double ratio)
    {
        var ext = VideoExt(src);
        // Written in invariant culture with up to six decimals, so the filter expression reads the
        // same on every locale.
        var r = ratio.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var outPath = Tagged(src, "cropped", ext);
        // Keeps the largest even-sized box with the ratio that fits the frame; with no x/y given,
        // ffmpeg centres it. For 9/16 on 1920x1080, the width is min(1920, 607.5), which becomes
        // 606, and the height stays 1080.
        FfRaw(With(new[] { "-i", src }, VideoCodec(ext,
            $"crop='trunc(min(iw,ih*{r})/2)*2':'trunc(min(ih,iw/{r})/2)*2'")), outPath);
        return outPath;
    }

    // Slow motion / speed up (0.5x / 2x), audio included
    public static string Speed(string src, double f)
    {
        var ext = VideoExt(src);
        var outPath = Tagged(src, f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "x", ext);
        var tempos = new List<string>();
        double rem = f;
        // Keeps each atempo stage within 0.5 to 2 by chaining stages. f=4 gives atempo=2,atempo=2;
        // f=3 gives atempo=2,atempo=1.5; f=0.25 gives atempo=0.5,atempo=0.5.
        while (rem > 2) { tempos.Add("atempo=2"); rem /= 2; }
        while (rem < 0.5) { tempos.Add("atempo=0.5"); rem /= 0.5; }
        tempos.Add("atempo=" + rem.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));

        var pre = new List<string> { "-i", src };
        // Sources without audio get -an, so no audio filter is applied to a missing stream.
        if (HasAudio(src)) pre.AddRange(new[] { "-af", string.Join(",", tempos) }); else pre.Add("-an");
        // setpts=PTS/f divides timestamps by the factor, and Even then rounds the size.
        FfRaw(With(pre, VideoCodec(ext, "setpts=PTS/" + f.ToString("0.######",
            System.Globalization.CultureInfo.InvariantCulture) + "," + Even)), outPath);
        return outPath;
    }

    // Remove the audio (copy video when possible, re-encode otherwise)
    public static string Mute(string src)
    {
        // With no extension given, Tagged keeps the source's, so the first try copies the video
        // stream as-is into the same container.
        var outPath = Tagged(src, "muted");
        try { Ff(new[] { "-i", src, "-map", "0:v", "-c", "copy", "-an" }, outPath); return outPath; }
        catch (ConvError)
        {
            var ext = VideoExt(src);
            var out2 = Tagged(src, "muted", ext);
            FfRaw(With(new[] { "-i", src, "-an" }, VideoCodec(ext)), out2);
            return out2;
        }
    }

    // Unique folder path; never overwrites
    public static string Folder(string dir, string name)
    {
        // Uses the same numbering as Unique ("name", "name 2", …) without an extension, and
        // creates the directory before returning.
        string p = Path.Combine(dir, name);
        int i = 2;
        while (Directory.Exists(p) || File.Exists(p)) { p = Path.Combine(dir, $"{name} {i}"); i++; }
        Directory.CreateDirectory(p);
        return p;
    }

    // Split a video into N equal parts, saved in a new folder
    public static string Split(string src, int parts)
    {
        // A duration of 0 means unreadable, and stops before any folder is created.
        double total = Duration(src);
        if (total <= 0) throw new ConvError("Couldn’t read the video length");
        var ext = VideoExt(src);
        var name = Path.GetFileNameWithoutExtension(src);
        var dir = Folder(Path.GetDirectoryName(src)!, S.F("{0} (parts)", name));
        // Part i starts at i*len and lasts len: 90 s in 3 parts gives starts at 0, 30 and 60 of 30
        // s each, saved as "name - 1.ext" to "name - 3.ext".
        double len = total / parts;
        for (int i = 0; i < parts; i++)
            FfRaw(With(new[] { "-ss", F3(i * len), "-i", src, "-t", F3(len) }, VideoCodec(ext)),
                Path.Combine(dir, $"{name} - {i + 1}.{ext}"));
        return dir;
    }

    public static string Snapshot(string src, double t)
    {
        // Passes the whole minutes and seconds of t, so t=75.4 passes 1 and 15.
        var outPath = Tagged(src, S.F("frame {0:00}-{1:00}", (int)t / 60, (int)t % 60), "png");
        Ff(new[] { "-ss", F3(t), "-i", src, "-frames:v", "1" }, outPath);
        return outPath;
    }

    public static string Join(IReadOnlyList<string> files)
    {
        // Files are joined in case-insensitive file-name order, not in the order given.
        var ordered = files.OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase).ToList();
        // The first file's displayed size sets the canvas for all inputs. An unreadable size falls
        // back to 1920x1080, and odd values are rounded down to even.
        var (W, H) = DisplaySize(ordered[0]);
        if (W <= 0 || H <= 0) { W = 1920; H = 1080; }
        W -= W % 2; H -= H % 2;
        // Audio is joined only when every input has an audio stream; otherwise the output is
        // silent.
        bool audio = ordered.All(HasAudio);

        var args = new List<string>();
        foreach (var f in ordered) { args.Add("-i"); args.Add(f); }
        var fc = new StringBuilder();
        for (int i = 0; i < ordered.Count; i++)
        {
            // Each input is scaled to fit the canvas, padded to the centre, given square pixels
            // and 30 fps, so the concat filter gets matching streams.
            fc.Append($"[{i}:v]scale={W}:{H}:force_original_aspect_ratio=decrease,pad={W}:{H}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps=30[v{i}];");
            if (audio) fc.Append($"[{i}:a]aresample=48000[a{i}];");
        }
        // concat expects its inputs grouped per segment, [v0][a0][v1][a1]…, matching n and the a=
        // count.
        for (int i = 0; i < ordered.Count; i++) fc.Append(audio ? $"[v{i}][a{i}]" : $"[v{i}]");
        fc.Append($"concat=n={ordered.Count}:v=1:a={(audio ? 1 : 0)}" + (audio ? "[v][a]" : "[v]"));
        args.AddRange(new[] { "-filter_complex", fc.ToString(), "-map", "[v]" });
        if (audio) args.AddRange(new[] { "-map", "[a]" });
        var outPath = Unique(Path.GetDirectoryName(ordered[0])!, S.T("Joined"), "mp4");
        // Uses the same hardware-then-software H.264 order as H264, but after the filter graph
        // instead of with -vf.
        FfRaw(new[] { new[] { "-c:v", "h264_mf", "-b:v", "8M", "-pix_fmt", "nv12" },
                      new[] { "-c:v", "libopenh264", "-b:v", "8M", "-pix_fmt", "yuv420p" } }
            .Select(c => args.Concat(c).Concat(new[] { "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart" }).ToArray()), outPath);
        return outPath;
    }

    public static string MetadataSummary(string p)
    {
        // Removes ffprobe's "TAG:" prefix from each key=value line and drops duplicates that
        // appear in both format and stream tags.
        var lines = Probe("-show_entries", "format_tags:stream_tags", "-of", "default=nw=1", p)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().Replace("TAG:", "")).Distinct().ToList();
        // At most 25 lines are shown, and a final "…" line marks that more exist.
        return lines.Count == 0 ? S.T("No metadata found.")
            : string.Join("\n", lines.Take(25)) + (lines.Count > 25 ? "\n…" : "");
    }

    public static string StripMediaMetadata(string src)
    {
        var outPath = Tagged(src, "clean");
        // Copies every stream unchanged while dropping tags and chapters; +bitexact keeps ffmpeg
        // from adding its own encoder tags.
        Ff(new[] { "-i", src, "-map", "0", "-map_metadata", "-1", "-map_chapters", "-1",
                   "-c", "copy", "-fflags", "+bitexact" }, outPath);
        return outPath;
    }

    // Beep over the given ranges (seconds) — audio or the video's audio track
    public static string Bleep(string src, IReadOnlyList<(double Start, double End)> ranges, bool video)
    {
        // The sum of between() terms is non-zero inside any range: (1,2) and (5,5.5) give
        // "between(t,1,2)+between(t,5,5.5)".
        string conds = string.Join("+", ranges.Select(r => $"between(t,{F3(r.Start)},{F3(r.End)})"));
        // The tone lasts at least to the last range end, even when the reported duration is
        // shorter or 0.
        double total = Math.Max(Duration(src), ranges.Max(r => r.End));
        // Silences the original audio inside the ranges and a 1 kHz tone at 25% outside them. amix
        // with duration=first keeps the original length, and normalize=0 leaves both levels
        // unscaled.
        string chain =
            $"[0:a]volume=0:enable='{conds}'[m];" +
            $"sine=frequency=1000:sample_rate=48000:duration={F3(total)},volume=0.25,volume=0:enable='not({conds})'[s];" +
            "[m][s]amix=inputs=2:duration=first:normalize=0[a]";

        if (video)
        {
            var ext = VideoExt(src);
            var outPath2 = Tagged(src, "bleeped", ext);
            // The video stream is copied untouched; only the new audio is encoded, with a codec
            // suited to the container.
            var aud = ext == "webm" ? new[] { "-c:a", "libopus", "-b:a", "128k" } :
                      ext == "avi" ? new[] { "-c:a", "libmp3lame", "-q:a", "3" } :
                      ext == "wmv" ? new[] { "-c:a", "wmav2", "-b:a", "192k" } : new[] { "-c:a", "aac", "-b:a", "192k" };
            Ff(new[] { "-i", src, "-filter_complex", chain, "-map", "0:v", "-map", "[a]", "-c:v", "copy" }.Concat(aud), outPath2);
            return outPath2;
        }
        var ext2 = AudioExt(src);
        var out2 = Tagged(src, "bleeped", ext2);
        // Reuses the first audio variant without "-vn", since only the filtered [a] output is
        // mapped.
        Ff(new[] { "-i", src, "-filter_complex", chain, "-map", "[a]" }
            .Concat(AudioArgs(ext2)[0].Where(x => x != "-vn")), out2);
        return out2;
    }

    public static string CompressAudio(string src, int kbps)
    {
        var ext = Path.GetExtension(src).TrimStart('.').ToLowerInvariant();
        // m4a and aac sources stay AAC in an .m4a file; every other source becomes mp3 at the
        // given bitrate.
        bool m4a = ext is "m4a" or "aac";
        var outPath = Tagged(src, "compressed", m4a ? "m4a" : "mp3");
        Ff(new[] { "-i", src, "-vn", "-c:a", m4a ? "aac" : "libmp3lame", "-b:a", kbps + "k" }, outPath);
        // As in CompressVideo, a result that is not smaller than the source is deleted and
        // reported as an error.
        if (new FileInfo(outPath).Length >= new FileInfo(src).Length)
        {
            try { File.Delete(outPath); } catch { }
            throw new ConvError("This file is already well compressed");
        }
        return outPath;
    }

    static string SampleRate(string p)
    {
        var sr = Probe("-select_streams", "a:0", "-show_entries", "stream=sample_rate",
            "-of", "csv=p=0", p);
        // Takes the first line, which is the rate of the first audio stream, or "48000" when
        // ffprobe prints nothing.
        return string.IsNullOrWhiteSpace(sr) ? "48000" : sr.Split('\n')[0].Trim();
    }

    // Loudness normalisation (streaming standard, −16 LUFS)
    public static string Normalize(string src)
    {
        var ext = AudioExt(src);
        var outPath = Tagged(src, "normalized", ext);
        // Targets -16 LUFS integrated loudness, -1.5 dBTP true peak and an 11 LU range; "-ar"
        // writes the result at the source's sample rate.
        Ff(new[] { "-i", src, "-af", "loudnorm=I=-16:TP=-1.5:LRA=11", "-ar", SampleRate(src) }
            .Concat(AudioArgs(ext)[0]), outPath);
        return outPath;
    }

    public static string Channels(string src, int mode)
    {
        var ext = AudioExt(src);
        // mode indexes the table: 0 mono, 1 stereo, 2 left channel only, 3 right channel only, 4
        // left and right swapped. The name becomes the file tag.
        var (name, args) = new (string, string[])[]
        {
            ("mono", new[] { "-ac", "1" }), ("stereo", new[] { "-ac", "2" }),
            ("left", new[] { "-af", "pan=mono|c0=FL" }), ("right", new[] { "-af", "pan=mono|c0=FR" }),
            ("swapped", new[] { "-af", "pan=stereo|c0=c1|c1=c0" }),
        }[mode];
        var outPath = Tagged(src, name, ext);
        Ff(new[] { "-i", src }.Concat(args).Concat(AudioArgs(ext)[0]), outPath);
        return outPath;
    }

    public static string RedactVideo(string src, IReadOnlyList<(double X, double Y, double W, double H)> regions, int style)
    {
        // Regions are fractions of the displayed frame, so they are scaled by DisplaySize's
        // result, rounded down to even.
        var (W, H) = DisplaySize(src);
        if (W <= 0 || H <= 0) throw new ConvError("Couldn’t read the video size");
        W -= W % 2; H -= H % 2;
        var ext = VideoExt(src);
        var outPath = Tagged(src, "redacted", ext);

        var fc = new StringBuilder("[0:v]" + Even + "[v0];");
        for (int i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            // On 1920x1080, a region (0.5, 0.25, 0.1, 0.1) gives x=960, y=270, w=192, h=108.
            // Offsets are made even, sizes even and at least 4, then clipped at the frame edge.
            int x = (int)(r.X * W), y = (int)(r.Y * H), w = (int)(r.W * W), h = (int)(r.H * H);
            x -= x % 2; y -= y % 2;
            w = Math.Max(4, w - w % 2); h = Math.Max(4, h - h % 2);
            w = Math.Min(w, W - x); h = Math.Min(h, H - y);
            // Each region reads label v{i} and writes v{i+1}, so the final label v{Count} carries
            // every effect. With no regions, the graph is only the even scale into v0.
            string a = $"[v{i}]", b = $"[v{i + 1}]";
            // Style 2 fills a black box, and style 1 shrinks the region 16 times (192x108 to
            // 12x6). Any other style blurs with sigma equal to one sixth of the shorter side, at
            // least 2 (18 here).
            if (style == 2)
                fc.Append($"{a}drawbox=x={x}:y={y}:w={w}:h={h}:color=black:t=fill{b};");
            else if (style == 1) // pixelate: downscale + nearest upscale of the region
                fc.Append($"{a}split[a{i}][b{i}];[b{i}]crop={w}:{h}:{x}:{y},scale={Math.Max(2, w / 16)}:{Math.Max(2, h / 16)},scale={w}:{h}:flags=neighbor[c{i}];[a{i}][c{i}]overlay={x}:{y}{b};");
            else
                fc.Append($"{a}split[a{i}][b{i}];[b{i}]crop={w}:{h}:{x}:{y},gblur=sigma={Math.Max(2, Math.Min(w, h) / 6)}:steps=3[c{i}];[a{i}][c{i}]overlay={x}:{y}{b};");
        }
        var fcs = fc.ToString().TrimEnd(';');
        var sw = VideoCodec(ext).Select(v => v.Skip(2).ToArray()).ToArray(); // drop leading "-vf scale=..."
        // "0:a?" carries audio over only when it exists, encoded with the variant's audio codec.
        FfRaw(With(new[] { "-i", src, "-filter_complex", fcs, "-map", $"[v{regions.Count}]", "-map", "0:a?" }, sw), outPath);
        return outPath;
    }

    // A frame at one third of the video, as a bitmap (for the editor preview)
    public static Bitmap FrameImage(string src)
    {
        // The frame goes through a uniquely named temp PNG, which the finally block tries to
        // delete on success and on failure.
        var p = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        try
        {
            // Seeks to a third of the duration, or to 0 when the duration is unreadable.
            Ff(new[] { "-ss", F3(Duration(src) / 3), "-i", src, "-frames:v", "1",
                       "-vf", Even }, p);
            using var fs = File.OpenRead(p);
            using var img = Image.FromStream(fs);
            // Copying into a new Bitmap lets the stream and temp file be closed and deleted while
            // the returned image stays usable.
            return new Bitmap(img);
        }
        finally { try { File.Delete(p); } catch { } }
    }

    /// <summary>
    /// Gives callers with their own argument list the same overwrite, cleanup and error handling as
    /// Ff.
    /// </summary>
    public static void Run(IEnumerable<string> args, string outPath) => Ff(args, outPath);
}
