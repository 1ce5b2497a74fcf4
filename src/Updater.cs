/*
 * Checks for and installs a newer build on background threads, with Check and Update sharing state
 * through static fields. Check downloads the manifest and reads its windows block; only when that
 * version beats this assembly's does it store url and sha256 and then set Latest. Update runs only
 * once Latest is set and Busy is clear. It downloads the zip, verifies its SHA-256 and extracts
 * the new executable beside the running one, then swaps the two by renaming, runs BeforeRestart,
 * starts the new copy with RestartArgs and exits. Failures land in Problem, and Cleanup later
 * removes the renamed old file.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;

// Finds and fetches a newer overlay from the published downloads manifest.
internal static class Updater {
    // CODEX_UPDATES points it elsewhere, such as the stand-in site on this machine (stubs/)
    private static string Manifest { get { return Environment.GetEnvironmentVariable("CODEX_UPDATES") ?? "https://updates.example/downloads/version.json"; } }

    // what's ready to install - null until the check finds one
    public static volatile string Latest, Problem;
    public static volatile bool Busy;
    private static string url, sha256;
    private static int foundAt;          // tick, when the check found the new version

    /// <summary>
    /// Before anything is found, foundAt is 0, so this counts from the tick origin; after a find at
    /// tick 10000, a reading at 25500 gives 15.5.
    /// </summary>
    public static double SecondsSinceFound { get { return (Environment.TickCount - foundAt) / 1000.0; } }

    // runs right before the new copy is started
    public static Action BeforeRestart;

    public static void Check() {
        var worker = new Thread(() => {
            try {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var net = new WebClient()) {
                    // The tick-count query string keeps caches from serving a stale manifest.
                    var json = net.DownloadString(Manifest + "?t=" + DateTime.UtcNow.Ticks);
                    // The windows block is taken up to its first closing brace, so it must hold
                    // only flat string fields; if the block is absent, the empty group makes
                    // version null and the check stops.
                    var win = Regex.Match(json, "\"windows\"\\s*:\\s*\\{([^}]*)\\}").Groups[1].Value;
                    var version = Field(win, "version");
                    if (version == null) return;
                    if (new Version(version) <= typeof(Updater).Assembly.GetName().Version) return;
                    url = Field(win, "url");
                    sha256 = Field(win, "sha256");
                    if (url == null || sha256 == null) return;
                    foundAt = Environment.TickCount;
                    Latest = version;
                }
            } catch (Exception) {
                // no internet, manifest missing, nothing to do - the overlay keeps running
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    // the manifest is small and fixed-shape, no need for a full JSON library just for this
    private static string Field(string json, string key) {
        // Only quoted string values match, so a key that is missing or holds a number yields null.
        var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    public static string RestartArgs = "";

    public static void Update() {
        // Busy keeps a second call from starting another download while one is already running.
        if (Busy || Latest == null) return;
        Busy = true;
        Problem = null;
        var worker = new Thread(() => {
            try {
                var exe = Application.ExecutablePath;
                var dir = Path.GetDirectoryName(exe);
                var zip = Path.Combine(Path.GetTempPath(), "CodexOverlay-" + Latest + ".zip");
                // A relative url resolves against the manifest's location; an absolute one is used
                // as given.
                using (var net = new WebClient()) net.DownloadFile(new Uri(new Uri(Manifest), url), zip);

                // a damaged download must never replace a working overlay
                string got;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(zip))
                    got = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the download was damaged, try again");

                // a running .exe can't be overwritten, but it can be renamed out of the way
                var quarantine = exe + ".new";
                var old = exe + ".old";
                using (var zipFile = ZipFile.OpenRead(zip)) {
                    // First throws if the package lacks the main executable, which surfaces as an
                    // Update failed message.
                    var main = zipFile.Entries.First(e => e.Name.Equals("CodexOverlay.exe", StringComparison.OrdinalIgnoreCase));
                    main.ExtractToFile(quarantine, true);
                    // everything else the new build needs
                    foreach (var entry in zipFile.Entries.Where(e => e != main && e.Name.Length > 0))
                        try { entry.ExtractToFile(Path.Combine(dir, entry.Name), true); }
                        catch (IOException) { }  // the one running right now can't be replaced - it's kept this run
                }
                // File.Move fails when the target exists, so a leftover old file is removed first;
                // the running exe is then renamed aside and the new one takes its name, or, should
                // that fail, the running one gets its name back.
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                try { File.Move(quarantine, exe); } catch (Exception) { File.Move(old, exe); throw; }
                try { File.Delete(zip); } catch (IOException) { }
                if (BeforeRestart != null) BeforeRestart();
                Process.Start(new ProcessStartInfo(exe, RestartArgs) { UseShellExecute = false });
                // On success Busy is never cleared, because this process ends here.
                Environment.Exit(0);
            } catch (UnauthorizedAccessException) {
                Problem = "Can't write to the overlay's folder. Download it from updates.example";
                // Clearing Busy lets the user try again.
                Busy = false;
            } catch (Exception e) {
                Problem = "Update failed: " + e.Message;
                Busy = false;
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    // the file the running copy renamed itself to can be deleted once nothing needs it
    public static void Cleanup() {
        // This fails silently while the old file is missing or still locked, leaving it for a
        // later run.
        try { File.Delete(Application.ExecutablePath + ".old"); } catch (Exception) { }
    }
}
