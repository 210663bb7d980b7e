using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Talmemex;

/// <summary>Check for a newer signed build and install it.</summary>
/// <remarks>The feed is a small JSON file. A download is never run unless its signature verifies against the public key embedded here,
/// so a compromised feed or mirror can only ever offer more of the same.</remarks>
static class Updater
{
    /// <summary>Where the feed lives, read from the assembly’s metadata. Empty keeps the check off.</summary>
    public static string FeedUrl =>
        typeof(Updater).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "FeedUrl")?.Value ?? "";

    /// <summary>True only when a real feed has been configured.</summary>
    public static bool IsConfigured => FeedUrl.StartsWith("https://") || FeedUrl.StartsWith("http://");

    /// <summary>The embedded public key, PEM-armoured. Empty means configured but unsigned, in which case updates are refused.</summary>
    static string PublicKeyPem
    {
        get
        {
            using var stream = typeof(Updater).Assembly.GetManifestResourceStream("update.pem");
            // A missing resource yields an empty string, which Verify treats as no key and so
            // refuses every update.
            return stream == null ? "" : new StreamReader(stream).ReadToEnd();
        }
    }

    static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Check the feed. <paramref name="manual"/> is true when asked for, false for the quiet daily check.</summary>
    public static async Task Check(bool manual, Action<Action> ui, Action shutdown)
    {
        if (!IsConfigured) { return; }
        // The quiet check runs at most once a day; a manual check always goes through.
        if (!manual && DateTime.UtcNow - Settings.Current.LastUpdateCheck < TimeSpan.FromDays(1)) return;
        // The time is stamped before the request, so a failed quiet check still waits a full day
        // before trying again.
        Settings.Current.LastUpdateCheck = DateTime.UtcNow; Settings.Current.Save();

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"Talmemex/{Current}");

            var feed = JsonSerializer.Deserialize<Feed>(await http.GetStringAsync(FeedUrl));
            if (!Version.TryParse(feed!.version, out var available) || available <= Current)
            {
                if (manual) ui(() => Dialogs.Message("You’re up to date.", S.F("Orange {0} is the newest version.", Current.ToString(3)), false));
                return;
            }

            bool go = false;
            // The dialog's answer is read back after ui returns, so the check relies on ui running
            // its action before returning.
            ui(() => go = Dialogs.Confirm(S.F("Orange {0} is available", feed.version), feed.notes ?? "", "Install Update", "Later"));
            if (!go) return;

            var arm = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture == System.Runtime.InteropServices.Architecture.Arm64;
            var url = arm ? feed.arm64 : feed.x64;
            // A missing signature field is an empty string, which decodes to an empty array and
            // then fails verification.
            var sig = Convert.FromBase64String(arm ? feed.arm64Sig : feed.x64Sig);

            var zip = Path.Combine(Path.GetTempPath(), "talmemex-" + feed.version + ".zip");
            await File.WriteAllBytesAsync(zip, await http.GetByteArrayAsync(url));

            if (!Verify(zip, sig))
            { ui(() => Dialogs.Message("Couldn’t finish", "The update file failed its signature check, so it was not installed.", false)); return; }

            // Extract, then hand off to a little script that can wait for this process to let go of its files before replacing them.
            var stage = Path.Combine(Path.GetTempPath(), "talmemex-update-" + Guid.NewGuid().ToString("N")[..8]);
            ZipFile.ExtractToDirectory(zip, stage);
            // Archives that wrap everything in one top folder are unwrapped to the folder that
            // holds the executable; otherwise the stage itself is copied.
            var root = Directory.GetDirectories(stage).FirstOrDefault(d => File.Exists(Path.Combine(d, "Talmemex.exe"))) ?? stage;
            Apply(root);

            // Shutdown runs only after the script has started, and the script waits up to sixty
            // seconds for this process to exit before copying.
            ui(shutdown);
        }
        catch (Exception ex)
        {
            if (manual) ui(() => Dialogs.Message("Couldn’t check for updates", ex.Message, false));
        }
    }

    /// <summary>True when the file’s ECDSA-P256 signature checks out against the embedded public key.</summary>
    public static bool Verify(string file, byte[] signature)
    {
        if (PublicKeyPem.Length == 0) return false;   // no key baked in: refuse rather than run something unverified
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(PublicKeyPem);
        using var stream = File.OpenRead(file);
        return ecdsa.VerifyData(stream, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>Quit, swap the files in, and start the new copy.</summary>
    static void Apply(string newDir)
    {
        var here = AppContext.BaseDirectory.TrimEnd('\\');
        var bat = Path.Combine(Path.GetTempPath(), "talmemex-update.ps1");
        // The script writes into the folder this copy runs from, whether or not that is the
        // install folder.
        File.WriteAllText(bat, $"""
            $ErrorActionPreference = 'SilentlyContinue'
            Wait-Process -Id {Environment.ProcessId} -Timeout 60
            robocopy {Quote(newDir)} {Quote(here)} /E /R:3 /W:1 /NFL /NDL /NJH /NJS | Out-Null
            Start-Process {Quote(Path.Combine(here, "Talmemex.exe"))}
            """);
        // The script is written to the same temp path every time, so a later update overwrites an
        // earlier one.
        Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + bat + "\"")
            { CreateNoWindow = true, UseShellExecute = false });
    }

    /// <summary>A PowerShell literal string, so nothing in a path is expanded or run.</summary>
    static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

    /// <summary>
    /// Any field the feed leaves out takes its default, so only version is required to parse.
    /// </summary>
    private sealed record Feed(string version, string x64 = "", string arm64 = "", string x64Sig = "", string arm64Sig = "", string? notes = null);
}
