/*
 * Pins down, with xUnit facts, what the jobs depend on: extension-to-kind mapping, the tools and
 * targets each kind offers, clash-free output names, the converter's refusals and their messages,
 * update verification, and time parsing and formatting. Each fact works in its own directory from
 * Make.Dir. ArabicTests changes the shared Settings.Current.Language and restores it, so it runs
 * in a collection kept apart from parallel runs.
 */
using Talmemex;
using Xunit;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class RulesTests
{
    [Fact]
    public void KindOfGoesByExtensionAndFoldersAreOther()
    {
        // Extensions match whatever their case, as JPG, MOV and PDF show.
        Assert.Equal(Kind.Image, Catalog.KindOf("Photo.JPG"));
        Assert.Equal(Kind.Video, Catalog.KindOf("clip.MOV"));
        Assert.Equal(Kind.Audio, Catalog.KindOf("song.opus"));
        Assert.Equal(Kind.Pdf, Catalog.KindOf("A.PDF"));
        Assert.Equal(Kind.Document, Catalog.KindOf("notes.md"));
        Assert.Equal(Kind.Subtitle, Catalog.KindOf("talk.vtt"));
        // A compound extension such as .tar.gz still yields Archive.
        Assert.Equal(Kind.Archive, Catalog.KindOf("backup.tar.gz"));
        Assert.Equal(Kind.Other, Catalog.KindOf("data.xyz"));
        // A directory named like an archive must still be Other, so the name alone does not decide
        // the kind.
        var folder = Path.Combine(Make.Dir(), "album.zip");
        Directory.CreateDirectory(folder);
        Assert.Equal(Kind.Other, Catalog.KindOf(folder));
    }

    [Fact]
    public void ToolsThatCombineFilesNeedMoreThanOne()
    {
        // Assert.Equal compares sequences in order, so this fixes both the set and the order of
        // single-video tools.
        Assert.Equal(new[] { Tool.Compress, Tool.Trim, Tool.Crop, Tool.Speed, Tool.Mute, Tool.Split, Tool.Snapshot, Tool.Redact, Tool.Bleep, Tool.Metadata, Tool.Zip },
            Catalog.Tools(Kind.Video, 1));
        // [^2..] takes the last two entries: with two videos, Join sits just before Zip.
        Assert.Equal(new[] { Tool.Join, Tool.Zip }, Catalog.Tools(Kind.Video, 2)[^2..]);
        Assert.DoesNotContain(Tool.MakePdf, Catalog.Tools(Kind.Image, 1));
        // MakePdf and Collage appear only with several images, just ahead of Zip.
        Assert.Equal(new[] { Tool.MakePdf, Tool.Collage, Tool.Zip }, Catalog.Tools(Kind.Image, 3)[^3..]);
        Assert.Equal(new[] { Tool.Compress, Tool.Reorder, Tool.SplitPdf, Tool.MergePdf, Tool.Zip }, Catalog.Tools(Kind.Pdf, 2));
        Assert.Equal(new[] { Tool.Zip }, Catalog.Tools(Kind.Document, 3));
        Assert.Equal(new[] { Tool.Zip }, Catalog.Tools(Kind.Subtitle, 1));
        // Archives and unknown files get no tools, not even Zip.
        Assert.Empty(Catalog.Tools(Kind.Archive, 1));
        Assert.Empty(Catalog.Tools(Kind.Other, 2));
        // Labels are display names that can differ from the enum name.
        Assert.Equal("Split", Catalog.Label(Tool.SplitPdf));
        Assert.Equal("ZIP", Catalog.Label(Tool.Zip));
    }

    [Fact]
    public void ArchivesAndOtherFilesGetArchiveTargets()
    {
        // Only archives offer extract; both kinds can be repacked into the three archive formats,
        // in this order.
        Assert.Equal(new[] { "extract", "zip", "tar", "tar.gz" }, Catalog.Targets(Kind.Archive));
        Assert.Equal(new[] { "zip", "tar", "tar.gz" }, Catalog.Targets(Kind.Other));
        Assert.Equal("EXTRACT", Catalog.TargetLabel("extract"));
        Assert.Equal("TAR.GZ", Catalog.TargetLabel("tar.gz"));
    }

    [Fact]
    public void UniqueNeverNamesAnExistingFileOrFolder()
    {
        var dir = Make.Dir();
        // With no clash the plain name returns; each taken name moves on to the next number,
        // starting at 2 after a space.
        Assert.Equal(Path.Combine(dir, "a.txt"), Media.Unique(dir, "a", "txt"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "");
        Assert.Equal(Path.Combine(dir, "a 2.txt"), Media.Unique(dir, "a", "txt"));
        File.WriteAllText(Path.Combine(dir, "a 2.txt"), "");
        Assert.Equal(Path.Combine(dir, "a 3.txt"), Media.Unique(dir, "a", "txt"));
        // A folder with the candidate name counts as taken too.
        Directory.CreateDirectory(Path.Combine(dir, "b.zip"));
        Assert.Equal(Path.Combine(dir, "b 2.zip"), Media.Unique(dir, "b", "zip"));
    }

    [Fact]
    public void ABrokenArchiveFailsAndLeavesNoFolder()
    {
        var dir = Make.Dir();
        var bad = Path.Combine(dir, "bad.zip");
        File.WriteAllText(bad, "not a zip");
        var e = Assert.Throws<ConvError>(() => Converter.Run(bad, Kind.Archive, "extract"));
        Assert.Equal("Couldn’t extract this archive", e.Message);
        // A failed extraction must leave no partial folder beside the archive.
        Assert.Empty(Directory.GetDirectories(dir));
    }

    [Fact]
    public void SubtitlesWithoutACueAreRefused()
    {
        var src = Path.Combine(Make.Dir(), "empty.srt");
        // A numbered block with no timing line holds no cue.
        File.WriteAllText(src, "1\nno times here\n");
        Assert.Equal("No subtitles were found in this file", Assert.Throws<ConvError>(() => Converter.Run(src, Kind.Subtitle, "vtt")).Message);
    }

    [Fact]
    public void UnsupportedTargetsAreRefused()
    {
        var dir = Make.Dir();
        var txt = Path.Combine(dir, "a.txt");
        File.WriteAllText(txt, "a");
        // Refusal depends on the kind and target pair: odt is refused for documents, mp4 for
        // audio.
        Assert.Equal("Unsupported format", Assert.Throws<ConvError>(() => Converter.Run(txt, Kind.Document, "odt")).Message);
        Assert.Equal("Unsupported format", Assert.Throws<ConvError>(() => Converter.Run(txt, Kind.Audio, "mp4")).Message);
    }

    [Fact]
    public void UpdatesAreRefusedWithoutAnEmbeddedKey()
    {
        var file = Path.Combine(Make.Dir(), "update.zip");
        File.WriteAllText(file, "payload");
        Assert.False(Updater.Verify(file, new byte[72]));
    }

    [Fact]
    public void TimesAreReadAndWritten()
    {
        // Plain seconds, m:ss and h:mm:ss all parse; surrounding spaces are ignored and fractions
        // kept.
        Assert.Equal(5, Dialogs.ParseTime("5"));
        Assert.Equal(65.5, Dialogs.ParseTime(" 1:05.5 "));
        Assert.Equal(3723, Dialogs.ParseTime("1:02:03"));
        // Bad input yields NaN instead of throwing; each input is passed as the failure message to
        // show which one failed.
        Assert.All(new[] { "", "1:2:3:4", "abc", "1,5", "-3", ":30" }, t => Assert.True(double.IsNaN(Dialogs.ParseTime(t)), t));
        Assert.Equal("0:00", Dialogs.FormatTime(0));
        // Output is rounded to whole seconds: 59.6 becomes 60 and carries into 1:00.
        Assert.Equal("1:05", Dialogs.FormatTime(65.4));
        Assert.Equal("1:00", Dialogs.FormatTime(59.6));
        Assert.Equal("1:02:03", Dialogs.FormatTime(3723));
        // Formatting then parsing whole seconds gives the same value back.
        Assert.Equal(3723, Dialogs.ParseTime(Dialogs.FormatTime(3723)));
    }
}

/// <summary>
/// DisableParallelization runs this collection apart from the parallel ones, so the switched
/// language cannot reach messages checked in RulesTests.
/// </summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection;

/// <summary>Apart from the other tests, since files are named through S.T in the language set.</summary>
[Collection("Language")]
public class ArabicTests
{
    [Fact]
    public void TextComesInArabicFromBothTables()
    {
        // Restored in finally so a failed assertion does not leave Arabic set for later tests.
        var saved = Settings.Current.Language;
        try
        {
            Settings.Current.Language = "ar";
            Assert.Equal("تم", S.T("Done"));
            Assert.Equal("ملفات: 3", S.F("{0} files", 3));
            // The argument is inserted unchanged into the translated pattern.
            Assert.Equal("اقتطاع — clip.mp4", S.F("Trim — {0}", "clip.mp4"));
            // Format specifiers survive translation, padding 1 and 5 to 01 and 05.
            Assert.Equal("إطار 01-05", S.F("frame {0:00}-{1:00}", 1, 5));
            Assert.Equal("Not a key", S.T("Not a key"));
            var src = Path.Combine(Make.Dir(), "empty.srt");
            File.WriteAllText(src, "");
            // The converter's refusal of an empty subtitle file also comes back in the chosen
            // language.
            Assert.Equal("لا توجد ترجمة في هذا الملف", Assert.Throws<ConvError>(() => Converter.Run(src, Kind.Subtitle, "txt")).Message);
            // Switching back to en gives English for the same key.
            Settings.Current.Language = "en";
            Assert.Equal("Trim — clip.mp4", S.F("Trim — {0}", "clip.mp4"));
        }
        finally { Settings.Current.Language = saved; }
    }
}
