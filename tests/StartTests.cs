using System.IO;
using System.Linq;
using Xunit;

public class StartTests {
    [Fact]
    public void SelfTestPasses() {
        var (code, output) = Exe.Run(Exe.Folder(), "--selftest");
        Assert.True(code == 0, output);
    }

    // Any start writes the ini from the defaults; an edited ini is read at the next start, and the
    // list migration merges "ready" into "ready.X" once only.
    [Fact]
    public void SettingsFileIsWrittenReadAndMigratedOnce() {
        string dir = Exe.Folder(), ini = Path.Combine(dir, "CodexOverlay.ini");
        Exe.Run(dir, "--selftest");
        var lines = File.ReadAllLines(ini).ToList();
        Assert.Contains("ports=21000-21999", lines);
        Assert.Contains("lists=2", lines);

        lines.RemoveAll(l => l.StartsWith("lists=") || l.StartsWith("ready="));
        lines.AddRange(new[] { "ready=A;B", "ready.Tester=B;C", "ready.hide=X" });
        File.WriteAllLines(ini, lines);
        Exe.Run(dir, "--selftest");
        Assert.Contains("ready.Tester=A;B;C", File.ReadAllLines(ini));
        Assert.Contains("ready.hide=X", File.ReadAllLines(ini));

        // ports: a range that holds none of the capture's ports leaves every packet out.
        File.WriteAllLines(ini, File.ReadAllLines(ini).Select(l => l.StartsWith("ready=") ? "ready=D" : l.StartsWith("ports=") ? "ports=22000" : l));
        Exe.Run(dir, "--replay \"" + Exe.Capture() + "\" --log out.txt");
        Assert.Contains("ready.Tester=A;B;C", File.ReadAllLines(ini));
        Assert.Contains("packets=0 ", File.ReadAllText(Path.Combine(dir, "out.txt")));
    }
}
