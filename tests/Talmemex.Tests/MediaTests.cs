/*
 * Tests Media's video and audio tools on clips and tones made through Make. Results are checked by
 * probed codec and size, by duration within 0.15 s, and by output names of the form "name
 * (action).ext". Sound is measured by decoding it to samples and taking RMS over time windows, and
 * frames by comparing grey pixels.
 */
using Talmemex;
using Xunit;

/// <summary>The video and audio tools, called as ToolRunner hands them on.</summary>
public class MediaTests
{
    /// <summary>
    /// MPEG-4 at -q:v 1 is near its best quality, so the source is large and re-encoding should
    /// shrink it.
    /// </summary>
    static string Sharp(string dir) => Make.Ff(dir, "big.mp4", "-f", "lavfi", "-i", "testsrc2=size=640x480:rate=30:duration=2",
        "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "mpeg4", "-q:v", "1", "-c:a", "aac");

    [Fact]
    public void CompressVideoWithAPresetAndWithATargetSize()
    {
        var src = Sharp(Make.Dir());
        // The second argument selects a preset by index.
        var preset = Media.CompressVideo(src, 0);
        Assert.Equal("big (compressed).mp4", Path.GetFileName(preset));
        Assert.Equal("h264", Make.Stream(preset, "v:0", "codec_name"));
        Assert.True(new FileInfo(preset).Length < new FileInfo(src).Length);

        // Preset 3 with a target of 0.25 MB.
        var sized = Media.CompressVideo(src, 3, 0.25);
        // The first output already holds the name, so this one gets " 2".
        Assert.Equal("big (compressed) 2.mp4", Path.GetFileName(sized));
        // The limit is 0.25 × 1024 × 1024 = 262,144 bytes.
        Assert.InRange(new FileInfo(sized).Length, 1, 0.25 * 1024 * 1024);
        Assert.Equal(2, Media.Duration(sized), 0.15);
    }

    [Fact]
    public void CompressVideoThatGrowsIsRefused()
    {
        var dir = Make.Dir();
        // CRF 51 is libx264's lowest quality, so re-encoding with preset 2 would make the file
        // bigger.
        var small = Make.Ff(dir, "tiny.mp4", "-f", "lavfi", "-i", "color=size=64x64:duration=1", "-c:v", "libx264", "-crf", "51");
        var e = Assert.Throws<ConvError>(() => Media.CompressVideo(small, 2));
        Assert.Equal("This video is already well compressed — try a smaller size", e.Message);
        // The refusal leaves only the source in the folder.
        Assert.Single(Directory.GetFiles(dir));
    }

    [Fact]
    public void TrimCutsClipsAndSound()
    {
        var dir = Make.Dir();
        // Keeps 0.5 s to 1.5 s. true marks the input as a video.
        var clip = Media.Trim(Make.Clip(dir), 0.5, 1.5, true);
        Assert.Equal("clip (trimmed).mp4", Path.GetFileName(clip));
        Assert.Equal(1, Media.Duration(clip), 0.15);
        var sound = Media.Trim(Make.Sound(dir, "tone.aif"), 0.2, 1.2, false);
        // An .aif input comes back with the .aiff extension.
        Assert.Equal("tone (trimmed).aiff", Path.GetFileName(sound));
        Assert.Equal(1, Media.Duration(sound), 0.15);
    }

    [Fact]
    public void CropVideoToARatio()
    {
        // A 9:16 crop of a 320x240 clip keeps the full height, so the width becomes 240 × 9/16 =
        // 135.
        var (w, h) = Media.DisplaySize(Media.CropVideo(Make.Clip(Make.Dir()), 9.0 / 16.0));
        Assert.Equal(240, h);
        // The ratio has to match to two decimal places.
        Assert.Equal(9.0 / 16.0, (double)w / h, 2);
    }

    [Fact]
    public void SpeedAndMute()
    {
        var src = Make.Clip(Make.Dir());
        // Double speed halves two seconds to one and keeps the sound.
        var fast = Media.Speed(src, 2);
        Assert.Equal("clip (2x).mp4", Path.GetFileName(fast));
        Assert.Equal(1, Media.Duration(fast), 0.15);
        Assert.True(Media.HasAudio(fast));
        // Quarter speed stretches two seconds to eight.
        Assert.Equal(8, Media.Duration(Media.Speed(src, 0.25)), 0.15);

        var muted = Media.Mute(src);
        // The audio stream is removed but the length stays the same.
        Assert.False(Media.HasAudio(muted));
        Assert.Equal(2, Media.Duration(muted), 0.15);
    }

    [Fact]
    public void SplitSnapshotAndJoin()
    {
        var dir = Make.Dir();
        var src = Make.Clip(dir, "a.mp4", 3);
        // Three equal parts of a three-second clip, one second each.
        var parts = Media.Split(src, 3);
        Assert.Equal("a (parts)", Path.GetFileName(parts));
        var files = Directory.GetFiles(parts).Order().ToArray();
        Assert.Equal(new[] { "a - 1.mp4", "a - 2.mp4", "a - 3.mp4" }, files.Select(Path.GetFileName));
        Assert.All(files, f => Assert.Equal(1, Media.Duration(f), 0.15));

        var shot = Media.Snapshot(src, 1.5);
        // 1.5 s is written as minutes and whole seconds, 00-01, in the name.
        Assert.Equal("a (frame 00-01).png", Path.GetFileName(shot));
        Assert.Equal("png,320,240", Make.Stream(shot, "v:0", "codec_name,width,height"));

        // A 3 s MP4 and a 2 s MKV are joined into one 5 s MP4 with sound.
        var joined = Media.Join(new[] { src, Make.Clip(dir, "b.mkv", 2) });
        Assert.Equal("Joined.mp4", Path.GetFileName(joined));
        Assert.Equal(5, Media.Duration(joined), 0.15);
        Assert.True(Media.HasAudio(joined));
    }

    [Fact]
    public void MetadataIsShownThenStripped()
    {
        // The extra arguments tag the clip with a title.
        var src = Make.Clip(Make.Dir(), "tagged.mp4", 1, false, "-metadata", "title=Holiday");
        // The summary lists one key=value line for each tag.
        Assert.Contains("title=Holiday", Media.MetadataSummary(src).Split('\n'));
        var clean = Media.StripMediaMetadata(src);
        Assert.Equal("tagged (clean).mp4", Path.GetFileName(clean));
        Assert.DoesNotContain("Holiday", Media.MetadataSummary(clean));
        Assert.Equal(1, Media.Duration(clean), 0.15);
    }

    [Fact]
    public void BleepPutsAToneOverTheRangesOnly()
    {
        var dir = Make.Dir();
        // The expression "0" makes pure silence, so any sound afterwards comes from the bleep.
        var sound = Make.Sound(dir, "quiet.wav", "0");
        // The ranges are in seconds; false means the input is audio only.
        var bleeped = Media.Bleep(sound, new[] { (0.5, 1.0), (1.5, 1.8) }, false);
        Assert.Equal("quiet (bleeped).wav", Path.GetFileName(bleeped));
        // The tone is lavfi's sine, at an eighth of full scale, turned down to a quarter: an RMS of
        // 32767 / 8 / 4 / √2, about 724.
        var s = Make.Samples(bleeped);
        // The measuring windows sit inside each range, clear of the edges.
        Assert.InRange(Make.Rms(s, 0.6, 0.9), 650, 800);
        Assert.InRange(Make.Rms(s, 1.55, 1.75), 650, 800);
        // Outside the ranges the samples stay exactly zero.
        Assert.Equal(0, Make.Rms(s, 0, 0.45));
        Assert.Equal(0, Make.Rms(s, 1.1, 1.45));

        // A silent stereo clip, bleeped as video; its video is expected as H.264.
        var clip = Media.Bleep(Make.Clip(dir, "talk.mp4", 2, true), new[] { (0.5, 1.0) }, true);
        Assert.Equal("h264", Make.Stream(clip, "v:0", "codec_name"));
        // The clip's sound is stereo, so the tone is spread over both sides at -3 dB, about 512.
        var c = Make.Samples(clip);
        Assert.InRange(Make.Rms(c, 0.6, 0.9), 450, 570);
        Assert.Equal(0, Make.Rms(c, 1.1, 1.9));
    }

    [Fact]
    public void CompressAudioAndNormalize()
    {
        var dir = Make.Dir();
        // A tone at 0.02 of full scale leaves room for normalizing to raise it.
        var wav = Make.Sound(dir, "voice.wav", "0.02*sin(440*2*PI*t)");
        var mp3 = Media.CompressAudio(wav, 96);
        Assert.Equal("voice (compressed).mp3", Path.GetFileName(mp3));
        // 96 kbps probes as a bit_rate of 96000.
        Assert.Equal("mp3,96000", Make.Stream(mp3, "a:0", "codec_name,bit_rate"));

        var loud = Media.Normalize(wav);
        Assert.Equal("voice (normalized).wav", Path.GetFileName(loud));
        Assert.Equal("48000", Make.Stream(loud, "a:0", "sample_rate"));
        // After normalizing, the level has to be more than four times the original.
        Assert.True(Make.Rms(Make.Samples(loud), 0.5, 1.5) > 4 * Make.Rms(Make.Samples(wav), 0.5, 1.5));
    }

    [Fact]
    public void CompressAudioThatGrowsIsRefusedAndLeavesNoFile()
    {
        var dir = Make.Dir();
        // A 32 kbps MP3 would only grow at 192 kbps.
        var small = Make.Ff(dir, "small.mp3", "-f", "lavfi", "-i", "sine=duration=1", "-b:a", "32k");
        var e = Assert.Throws<ConvError>(() => Media.CompressAudio(small, 192));
        Assert.Equal("This file is already well compressed", e.Message);
        Assert.Single(Directory.GetFiles(dir));
    }

    [Fact]
    public void ChannelsMakeMonoAndSwapSides()
    {
        var dir = Make.Dir();
        // The tone is on the left channel and the right is silent.
        var src = Make.Sound(dir, "left.wav", "0.5*sin(440*2*PI*t)|0");
        var mono = Media.Channels(src, 0);
        Assert.Equal("left (mono).wav", Path.GetFileName(mono));
        Assert.Equal("1", Make.Stream(mono, "a:0", "channels"));

        // Mode 4 swaps left and right; mode 0, above, mixes to mono.
        var swapped = Media.Channels(src, 4);
        Assert.Equal("2", Make.Stream(swapped, "a:0", "channels"));
        var s = Make.Samples(swapped, 2);
        // Left is now silent. Right carries the tone at about 32767 × 0.5 / √2 ≈ 11585 RMS, well
        // over 5000.
        Assert.Equal(0, Make.Rms(s, 0.5, 1.5, 0, 2));
        Assert.True(Make.Rms(s, 0.5, 1.5, 1, 2) > 5000);
    }

    [Fact]
    public void RedactVideoHidesTheRegionInEachStyle()
    {
        var src = Make.Clip(Make.Dir());
        // The grey frame at one second, before redaction, to compare against.
        var before = Make.Gray(src, 1);
        // The region is the left half of the top half: x 0..160, y 0..120 of 320 x 240.
        double Diff(byte[] after, bool inside) => Enumerable.Range(0, 320 * 240)
            .Where(i => (i % 320 < 150 && i / 320 < 110) == inside && (i % 320 < 170 && i / 320 < 130) == inside)
            .Average(i => Math.Abs(after[i] - before[i]));
        for (int style = 0; style < 3; style++)
        {
            // Each style is run on the same source, and each output is compared with the frame
            // from before.
            var output = Media.RedactVideo(src, new[] { (0.0, 0.0, 0.5, 0.5) }, style);
            var after = Make.Gray(output, 1);
            Assert.True(Diff(after, true) > 10, $"style {style} left the region as it was");
            Assert.True(Diff(after, false) < 5, $"style {style} changed the rest");
            // Style 2 has to paint the region dark: the first 100 diagonal pixels all fall below
            // 20.
            if (style == 2) Assert.True(Enumerable.Range(0, 100).All(i => after[i * 320 + i] < 20));
        }
    }
}
