// The program's own code against the stand-ins for its Windows hosts (stubs/): the schtasks.exe
// that Elevation drives, and an update site on 127.0.0.1 for Updater.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Both tests change process-wide environment variables (CODEX_TASKS, PATH, CODEX_UPDATES), which
/// stay set for later tests in the same process.
/// </summary>
public class HostTests {
    /// <summary>
    /// Four folders up from the test assembly's own folder, then stubs.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));

    static (int, string) Query() {
        // Asks the schtasks.exe in Stubs for the task's XML; its exit code is 0 while the task
        // exists and nonzero once it is gone.
        var start = new ProcessStartInfo(Path.Combine(Stubs, "schtasks.exe"), "/query /tn \"The Codex Overlay\" /xml") {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        using (var p = Process.Start(start)) {
            string output = p.StandardOutput.ReadToEnd();
            // Reading all output before waiting drains the pipe, so the child can't block on a
            // full buffer while the test waits for it to exit.
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }

    [Fact]
    public void SetTaskOnThenOffCreatesAndRemovesTheTask() {
        string dir = Exe.Folder();
        // Child processes inherit this, so the exe and Query's schtasks.exe both see the same
        // tasks.json in the new folder.
        Environment.SetEnvironmentVariable("CODEX_TASKS", Path.Combine(dir, "tasks.json"));
        // Prepended with the Unix ':' separator, so a search of PATH for schtasks.exe reaches
        // Stubs before any other folder.
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        var (code, output) = Exe.Run(dir, "--set-task on");
        Assert.True(code == 0, output);
        (code, output) = Query();
        Assert.Equal(0, code);
        Assert.Contains("<Command>\"" + Path.Combine(dir, "CodexOverlay.exe") + "\"</Command>", output);
        Assert.Contains("<Arguments>--overlay</Arguments>", output);

        (code, output) = Exe.Run(dir, "--set-task off");
        Assert.True(code == 0, output);
        // After "off" the query fails with exit code 1.
        Assert.Equal(1, Query().Item1);
    }

    // An update site like stubs/update-site.sh's: version.json naming 99.0 and a zip with the given
    // SHA-256, served on a free port of 127.0.0.1 until the test ends.
    static Process Site(string sha256) {
        string site = Path.Combine(Path.GetTempPath(), "codex-site-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(site);
        // Plain text, not a zip, so its SHA-256 can't equal a hash chosen by a test.
        File.WriteAllText(Path.Combine(site, "CodexOverlay.zip"), "not the zip that was published");
        File.WriteAllText(Path.Combine(site, "version.json"),
            "{\"windows\": {\"version\": \"99.0\", \"url\": \"CodexOverlay.zip\", \"sha256\": \"" + sha256 + "\"}}");
        // Binding to port 0 lets the system pick a free port; stopping the listener releases it
        // for python3 to bind.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory " + site + " " + port) {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
        });
        Environment.SetEnvironmentVariable("CODEX_UPDATES", "http://127.0.0.1:" + port + "/version.json");
        // At most 100 tries of 100 ms, about 10 s; after that it returns the server whether or not
        // it answers.
        for (int i = 0; i < 100 && !Up(port); i++)
            Thread.Sleep(100);
        return server;
    }

    static void Stop(Process site) {
        // Dispose at the end of the caller's using doesn't end the server, so it is killed here.
        site.Kill();
        Environment.SetEnvironmentVariable("CODEX_UPDATES", null);
    }

    static bool Up(int port) {
        try {
            using (new TcpClient("127.0.0.1", port)) return true;
        } catch (SocketException) {
            return false;
        }
    }

    /// <summary>
    /// At most 200 polls of 50 ms, about 10 s; it returns quietly and the asserts that follow
    /// report a timeout.
    /// </summary>
    static void Until(Func<bool> done) {
        for (int i = 0; i < 200 && !done(); i++)
            Thread.Sleep(50);
    }

    [Fact]
    public void CheckFindsTheNewerVersion() {
        using (var site = Site("0"))
            try {
                // Cleared first so the wait below sees this Check's result, not one left by an
                // earlier test.
                Updater.Latest = null;
                Updater.Check();
                Until(() => Updater.Latest != null);
                Assert.Equal("99.0", Updater.Latest);
            } finally {
                Stop(site);
            }
    }

    // A download whose SHA-256 doesn't match ends in Problem and touches nothing beside the exe.
    // (The damaged zip holds no CodexOverlay.exe, so the test host is safe even if the check failed.)
    [Fact]
    public void DamagedDownloadChangesNothing() {
        // The exe's bytes as Base64, compared at the end to show the update left the file
        // unchanged.
        string exe = Application.ExecutablePath, before = Convert.ToBase64String(File.ReadAllBytes(exe));
        using (var site = Site(new string('0', 64)))
            try {
                Updater.Latest = null;
                Updater.Check();
                Until(() => Updater.Latest != null);
                Updater.Update();
                Until(() => Updater.Problem != null);
                Assert.Equal("Update failed: the download was damaged, try again", Updater.Problem);
                Assert.False(Updater.Busy);
                Assert.False(File.Exists(exe + ".old") || File.Exists(exe + ".new"));
                Assert.Equal(before, Convert.ToBase64String(File.ReadAllBytes(exe)));
            } finally {
                Stop(site);
                // The downloaded zip is kept in the temp folder under the version's name, so it is
                // removed here.
                File.Delete(Path.Combine(Path.GetTempPath(), "CodexOverlay-99.0.zip"));
            }
    }
}
