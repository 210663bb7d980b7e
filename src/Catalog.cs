/*
 * Sorts a path into a Kind by its file extension, ignoring case, and for each Kind supplies the
 * conversion targets and tool buttons to offer. Folders count as Other. Each tool also has a
 * display label and an icon glyph string. Some tools appear only when count is above 1.
 */
namespace Talmemex;

internal static class Catalog
{
    /// <summary>
    /// Prefixes a dot so entries match Path.GetExtension output, and ignores case so ".JPG" matches
    /// "jpg".
    /// </summary>
    static HashSet<string> Set(params string[] e) => new(e.Select(x => "." + x), StringComparer.OrdinalIgnoreCase);

    static readonly HashSet<string> ImageExts = Set("jpg","jpeg","jpe","png","heic","heif","webp","avif","tif","tiff","bmp","gif","jxl","svg","ico");
    static readonly HashSet<string> VideoExts = Set("mp4","mov","m4v","mkv","avi","wmv","webm","flv","mpg","mpeg","3gp","ts","mts","m2ts","ogv");
    static readonly HashSet<string> AudioExts = Set("mp3","m4a","wav","flac","ogg","oga","opus","aiff","aif","aac","wma","caf","amr");
    static readonly HashSet<string> DocExts = Set("docx","doc","rtf","txt","html","htm","md","odt");
    static readonly HashSet<string> SubExts = Set("srt","vtt");
    static readonly HashSet<string> ArchiveExts = Set("zip","tar","gz","tgz","bz2","xz","7z","rar");

    public static Kind KindOf(string path)
    {
        // Checked first, so a folder named "photos.zip" becomes Other instead of Archive.
        if (Directory.Exists(path)) return Kind.Other;
        // Only the last extension is taken: "a.tar.gz" yields ".gz" and so Archive, and a name
        // without an extension yields an empty string and falls through to Other.
        string ext = Path.GetExtension(path);
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return Kind.Pdf;
        if (ImageExts.Contains(ext)) return Kind.Image;
        if (DocExts.Contains(ext)) return Kind.Document;
        if (SubExts.Contains(ext)) return Kind.Subtitle;
        if (ArchiveExts.Contains(ext)) return Kind.Archive;
        if (VideoExts.Contains(ext)) return Kind.Video;
        if (AudioExts.Contains(ext)) return Kind.Audio;
        return Kind.Other;
    }

    /// <summary>
    /// Entries are lowercase extensions plus the special "extract" for archives; any kind not
    /// listed, such as Other, is offered packing only.
    /// </summary>
    public static string[] Targets(Kind k) => k switch
    {
        Kind.Image => new[] { "jpg", "png", "heic", "webp", "avif", "tiff", "bmp", "gif", "pdf", "svg" },
        Kind.Video => new[] { "mp4", "mov", "mkv", "avi", "wmv", "webm", "gif", "mp3" },
        Kind.Audio => new[] { "mp3", "m4a", "wav", "flac", "ogg", "opus", "aiff" },
        Kind.Pdf => new[] { "jpg", "png", "heic", "tiff", "txt", "docx" },
        Kind.Document => new[] { "pdf", "docx", "txt", "rtf", "html" },
        Kind.Subtitle => new[] { "srt", "vtt", "txt" },
        Kind.Archive => new[] { "extract", "zip", "tar", "tar.gz" },
        _ => new[] { "zip", "tar", "tar.gz" }
    };

    /// <summary>
    /// Upper-cases ordinary targets, so "tar.gz" shows as "TAR.GZ", while "extract" takes its text
    /// from S.T with the key "EXTRACT".
    /// </summary>
    public static string TargetLabel(string t) => t == "extract" ? S.T("EXTRACT") : t.ToUpperInvariant();

    public static Tool[] Tools(Kind k, int count)
    {
        // A count above 1 adds Join for video, Make PDF and Collage for images, and Merge for
        // PDFs.
        IEnumerable<Tool>? head = k switch
        {
            Kind.Video => new[] { Tool.Compress, Tool.Trim, Tool.Crop, Tool.Speed, Tool.Mute, Tool.Split, Tool.Snapshot, Tool.Redact, Tool.Bleep, Tool.Metadata }
                .Concat(count > 1 ? new[] { Tool.Join } : Array.Empty<Tool>()),
            Kind.Image => new[] { Tool.Compress, Tool.Crop, Tool.Adjust, Tool.Annotate, Tool.Redact, Tool.Background, Tool.Metadata, Tool.Qr }
                .Concat(count > 1 ? new[] { Tool.MakePdf, Tool.Collage } : Array.Empty<Tool>()),
            Kind.Audio => new[] { Tool.Compress, Tool.Trim, Tool.Normalize, Tool.Channels, Tool.Bleep, Tool.Metadata },
            Kind.Pdf => new[] { Tool.Compress, Tool.Reorder, Tool.SplitPdf }
                .Concat(count > 1 ? new[] { Tool.MergePdf } : Array.Empty<Tool>()),
            Kind.Document or Kind.Subtitle => Array.Empty<Tool>(),
            _ => null
        };
        // Zip is added after every non-null list, so documents and subtitles get Zip alone, while
        // archives and other kinds hit null and get no tools at all.
        return head == null ? Array.Empty<Tool>() : head.Append(Tool.Zip).ToArray();
    }

    /// <summary>
    /// Split and SplitPdf share the label "Split"; Zip and any tool not listed fall to "ZIP".
    /// </summary>
    public static string Label(Tool t) => S.T(t switch
    {
        Tool.Compress => "Compress",
        Tool.Trim => "Trim",
        Tool.Crop => "Crop",
        Tool.Speed => "Speed",
        Tool.Mute => "Mute",
        Tool.Split => "Split",
        Tool.Snapshot => "Snapshot",
        Tool.Metadata => "Metadata",
        Tool.Join => "Join",
        Tool.Normalize => "Normalize",
        Tool.Channels => "Channels",
        Tool.Background => "Background",
        Tool.Qr => "Read QR",
        Tool.MakePdf => "Make PDF",
        Tool.Collage => "Collage",
        Tool.SplitPdf => "Split",
        Tool.MergePdf => "Merge",
        Tool.Adjust => "Adjust",
        Tool.Annotate => "Annotate",
        Tool.Redact => "Redact",
        Tool.Bleep => "Bleep",
        Tool.Reorder => "Reorder",
        _ => "ZIP"
    });

    /// <summary>
    /// Split and SplitPdf share a glyph, and Zip and any tool not listed share the fallback.
    /// </summary>
    public static string Glyph(Tool t) => t switch
    {
        Tool.Compress => "\uE73F",
        Tool.Trim => "\uE8C6",
        Tool.Crop => "\uE7A8",
        Tool.Speed => "\uEC4A",
        Tool.Mute => "\uE74F",
        Tool.Split => "\uE8C8",
        Tool.Snapshot => "\uE722",
        Tool.Metadata => "\uE8EC",
        Tool.Join => "\uE71B",
        Tool.Normalize => "\uE9D9",
        Tool.Channels => "\uE7F6",
        Tool.Background => "\uE77B",
        Tool.Qr => "\uED14",
        Tool.MakePdf => "\uE8A5",
        Tool.Collage => "\uF0E2",
        Tool.SplitPdf => "\uE8C8",
        Tool.MergePdf => "\uE8F1",
        Tool.Adjust => "\uE790",
        Tool.Annotate => "\uE70F",
        Tool.Redact => "\uED1A",
        Tool.Bleep => "\uE8BD",
        Tool.Reorder => "\uE8CB",
        _ => "\uE7B8"
    };
}
