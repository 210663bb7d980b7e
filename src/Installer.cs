using System.Diagnostics;
using System.IO;

namespace Talmemex;

/// <summary>Move the app into a fixed folder of its own, the way every real installer does.</summary>
/// <remarks>Running loose is fine until the app wants to update itself: there’s nowhere stable to put the download. Installing means
/// somewhere to look (Programs\Talmemex), a Start menu entry to find it from, and the chance to update quietly from then on.</remarks>
static class Installer
{
    /// <summary>Where the installed copy lives. Per-user, so installing needs no administrator rights.</summary>
    public static string InstallDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Talmemex");

    /// <summary>The folder this copy is running from, without a trailing backslash.</summary>
    static string Here => AppContext.BaseDirectory.TrimEnd('\\');

    /// <summary>True when the app already runs from its install folder.</summary>
    public static bool IsInstalled => string.Equals(Here, InstallDir, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ask whether to install. A refusal is remembered and isn’t asked again.</summary>
    public static bool OfferInstall()
    {
        // Returning false keeps the current copy running; only a successful hand-off returns true.
        if (IsInstalled || Settings.Current.InstallDeclined) return false;

        // A refusal is saved at once, so the offer isn't shown again on later starts.
        if (!Dialogs.Confirm("Install Orange?", "It will be copied to your programs folder and added to the Start menu, so it can update itself.", "Install", "Not Now"))
        {
            Settings.Current.InstallDeclined = true; Settings.Current.Save();
            return false;
        }

        try
        {
            Copy(Here, InstallDir);
            var exe = Path.Combine(InstallDir, "Talmemex.exe");
            Shortcut(exe);
            // The startup entry would otherwise keep launching the loose copy.
            if (Settings.StartWithWindows) Settings.SetStartup(exe, true);   // re-point it at the installed copy
            // The installed copy is started before this one exits, so both run briefly.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = InstallDir });
            return true;                                                     // the caller closes this copy
        }
        catch (Exception ex) { Dialogs.Message("Couldn’t finish", ex.Message, false); return false; }
    }

    /// <summary>Copy every folder and file under one folder into another, overwriting what is already there.</summary>
    public static void Copy(string from, string to)
    {
        // Subfolders are created before any file is copied, since File.Copy needs the target
        // folder to exist.
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        // This covers a source folder with no subfolders, where the loop above creates nothing.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), overwrite: true);
    }

    /// <summary>A Start menu entry for the given program, named in the current language.</summary>
    public static void Shortcut(string exe)
    {
        // This is the per-user Start menu programs folder, matching the per-user install.
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        // Remove shortcuts left under the names older builds used.
        foreach (var stale in new[] { "Talmemex.lnk", "Orange.lnk", "برتقالة.lnk" })
            try { File.Delete(Path.Combine(dir, stale)); } catch { }

        // The shortcut name follows the current language, which is why the names used by earlier
        // builds are cleared first.
        var path = Path.Combine(dir, S.T("Orange") + ".lnk");
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null) return;   // no shell, nothing useful to do
        dynamic? shortcut = Activator.CreateInstance(type);
        dynamic link = shortcut!.CreateShortcut(path);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        // The ",0" picks the first icon embedded in the executable.
        link.IconLocation = exe + ",0";
        link.Description = S.T("Orange");
        link.Save();
    }
}
