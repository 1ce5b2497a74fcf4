// Runs the built program the way a user starts it: a fresh folder with the exe, under mono.
using System;
using System.Diagnostics;
using System.IO;

internal static class Exe {
    // A new folder holding a copy of the built program, so its ini and history start empty.
    public static string Folder() {
        string dir = Path.Combine(Path.GetTempPath(), "codex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // with the user32/gdi32 stand-in and the dllmap that sends Mono to it (stubs/)
        foreach (string name in new[] { "CodexOverlay.exe", "CodexOverlay.exe.config", "libwinstub.so" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dir, name));
        return dir;
    }

    // The stand-in capture in the repo's stubs/, found from the folder holding CodexOverlay.csproj.
    // The test assembly's own folder, not its shadow copy.
    public static string Capture() {
        var d = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(Exe).Assembly.CodeBase).LocalPath));
        while (!File.Exists(Path.Combine(d.FullName, "CodexOverlay.csproj"))) d = d.Parent;
        return Path.Combine(d.FullName, "stubs", "session.cap");
    }

    public static (int, string) Run(string dir, string args, int seconds = 60) {
        var start = new ProcessStartInfo("mono", "CodexOverlay.exe " + args) {
            WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using (var p = Process.Start(start)) {
            string output = p.StandardOutput.ReadToEndAsync().Result + p.StandardError.ReadToEnd();
            if (!p.WaitForExit(seconds * 1000)) {
                p.Kill();
                throw new TimeoutException("CodexOverlay.exe " + args);
            }
            return (p.ExitCode, output);
        }
    }
}
