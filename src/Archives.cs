/*
 * Builds ZIP, TAR or gzip-compressed TAR archives from files and folders, and unpacks ZIP and TAR
 * archives, with or without gzip, using the .NET readers. Any other archive is handed to the
 * system tar.exe. Extracted output lands in a folder beside the source, and a lone top-level
 * folder is unwrapped into it. Repack chains the two: it copies the source into a private temp
 * folder, extracts it, rebuilds it in the new format and moves the result beside the original.
 * BaseName supplies the output name each step uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace Talmemex;

static class Archives
{
    /// <summary>
    /// Compound extensions are listed before their single parts, so "a.tar.gz" gives "a", not
    /// "a.tar". A folder keeps its whole name, dots included. Any other file loses only its last
    /// extension.
    /// </summary>
    static string BaseName(string fileName)
    {
        // Trimming trailing separators keeps a folder path like "C:\x\pics\" from yielding an
        // empty name.
        string name = Path.GetFileName(fileName.TrimEnd('\\', '/'));
        foreach (var ext in new[] { ".tar.gz", ".tar.bz2", ".tar.xz", ".tgz", ".zip", ".tar", ".7z", ".rar", ".gz", ".bz2", ".xz" })
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return name[..^ext.Length];
        return Directory.Exists(fileName) ? name : Path.GetFileNameWithoutExtension(name);
    }

    // Several items become one new archive beside the first of them; a folder
    // keeps its own name as the top level inside.
    public static string Make(IReadOnlyList<string> items, string fmt)
    {
        var folder = Path.GetDirectoryName(items[0].TrimEnd('\\'));
        // Several items share one generic, translated name, since no single item's name fits them
        // all.
        var name = items.Count > 1 ? S.T("Archive") : BaseName(items[0]);
        var dest = Media.Unique(folder, name, fmt);

        var entries = new List<(string Path, string Name)>();
        foreach (var item in items)
        {
            var path = item.TrimEnd('\\');
            if (Directory.Exists(path))
            {
                // Entry names are taken relative to the folder's parent, so the folder itself
                // becomes the top level: C:\a\pics\x.jpg becomes "pics/x.jpg". Only files are
                // enumerated, so empty subfolders are not recorded.
                var parent = Path.GetDirectoryName(path);
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    entries.Add((file, Path.GetRelativePath(parent!, file).Replace('\\', '/')));
                continue;
            }
            entries.Add((path, Path.GetFileName(path)));
        }

        // Any format other than "zip" writes a TAR; only "tar.gz" wraps it in gzip.
        if (fmt == "zip")
        {
            using var zip = ZipFile.Open(dest, ZipArchiveMode.Create);
            foreach (var (path, entry) in entries)
                zip.CreateEntryFromFile(path, entry, CompressionLevel.Optimal);
            return dest;
        }

        using var fs = File.Create(dest);
        using Stream stream = fmt == "tar.gz" ? new GZipStream(fs, CompressionLevel.Optimal) : fs;
        using var tar = new TarWriter(stream, TarEntryFormat.Pax, false);
        foreach (var (path, entry) in entries)
            tar.WriteEntry(path, entry);
        return dest;
    }

    public static string Extract(string src)
    {
        // The output folder is named from BaseName, so "photos.tar.gz" extracts into a folder
        // named "photos".
        var folder = Media.Folder(Path.GetDirectoryName(src), BaseName(src));
        var lower = src.ToLowerInvariant();
        try
        {
            if (lower.EndsWith(".zip"))
                ZipFile.ExtractToDirectory(src, folder);
            else if (lower.EndsWith(".tar"))
                TarFile.ExtractToDirectory(src, folder, true);
            else if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
            {
                using var gz = new GZipStream(File.OpenRead(src), CompressionMode.Decompress);
                TarFile.ExtractToDirectory(gz, folder, true);
            }
            else
                SystemTar(src, folder);
        }
        catch (Exception e)
        {
            // A failed extraction leaves no partial folder behind. A ConvError keeps its own
            // message; any other exception becomes a generic one.
            try { Directory.Delete(folder, true); } catch { }
            throw e as ConvError ?? new ConvError("Couldn’t extract this archive");
        }

        // An archive that holds a single folder is unwrapped so the result
        // isn't a folder inside a folder of the same name.
        var top = Directory.GetFileSystemEntries(folder);
        if (top.Length == 1 && Directory.Exists(top[0]))
        {
            var inner = top[0];
            // The inner folder cannot take its parent's name while that parent exists. So it moves
            // to a random sibling name, the emptied parent is deleted, and the sibling is renamed.
            // For example, "pics/pics/…" becomes "pics/…".
            var temp = folder + ".tmp-" + Guid.NewGuid().ToString("N")[..6];
            Directory.Move(inner, temp);
            Directory.Delete(folder);
            Directory.Move(temp, folder);
        }
        return folder;
    }

    // Windows' own tar.exe reads the formats the built-in readers don't.
    static void SystemTar(string src, string folder)
    {
        var exe = Path.Combine(Environment.SystemDirectory, "tar.exe");
        if (!File.Exists(exe))
            throw new ConvError("Unsupported format");

        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-xf", src, "-C", folder })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi)!;
        // Draining the redirected stderr before waiting keeps tar.exe from blocking on a full
        // pipe.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new ConvError("Couldn’t extract this archive");
    }

    public static string Repack(string src, string fmt)
    {
        // Extract and Make both write beside their input. Working on a copy in this temp folder
        // keeps their intermediate output away from the source. The finally block then removes all
        // of it, on success or failure.
        var temp = Path.Combine(Path.GetTempPath(), "talmemex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var copy = Path.Combine(temp, Path.GetFileName(src));
            File.Copy(src, copy);
            var extracted = Extract(copy);
            var made = Make(new[] { extracted }, fmt);
            var dest = Media.Unique(Path.GetDirectoryName(src), BaseName(src), fmt);
            File.Move(made, dest);
            return dest;
        }
        finally
        {
            try { Directory.Delete(temp, true); } catch { }
        }
    }
}
