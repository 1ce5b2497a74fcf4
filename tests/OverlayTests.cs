// The overlay: its frame drawn to a PNG through the built exe on the stand-in capture, then the
// rules its panels rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[Collection("history")]
public class OverlayTests {
    // Whether the card at the panel's place (from the ini the run wrote) covers a patch just inside
    // its corner.
    static bool Shown(string dir, string png, string panel) {
        string[] pos = File.ReadLines(Path.Combine(dir, "CodexOverlay.ini")).First(l => l.StartsWith("panel." + panel + "="))
            .Split('=')[1].Split(',');
        using (var bmp = new Bitmap(Path.Combine(dir, png))) {
            int x = (int)(float.Parse(pos[0], CultureInfo.InvariantCulture) * bmp.Width) + 6;
            int y = (int)(float.Parse(pos[1], CultureInfo.InvariantCulture) * bmp.Height) + 6;
            return Enumerable.Range(0, 8).All(i => bmp.GetPixel(x + i, y + i).A > 100);
        }
    }

    static void Png(string dir, string args) {
        var (code, output) = Exe.Run(dir, "--replay \"" + Exe.Capture() + "\" --png " + args);
        Assert.True(code == 0, output);
    }

    // 20 s in, the fight on Bloodthorn is on and no fight has ended; after the kill, at 41 s, its
    // summary shows (--flush closing nothing newer).
    [Fact]
    public void PngShowsThePanelsOfTheMoment() {
        string dir = Exe.Folder();
        Png(dir, "fight.png 20");
        Png(dir, "flushed.png 41 --flush");
        Assert.True(Shown(dir, "fight.png", "mobinfo") && Shown(dir, "fight.png", "target") && Shown(dir, "fight.png", "damage"));
        Assert.False(Shown(dir, "fight.png", "summary"));
        Assert.True(Shown(dir, "flushed.png", "summary"));
    }

    [Fact]
    public void PngShowsThePinnedFight() {
        string dir = Exe.Folder(), path = HistoryFile.Path;
        HistoryFile.Path = Path.Combine(dir, "history.tsv");
        try {
            HistoryFile.Append(new Summary { T = 1.7e9, Secs = 30, Name = "Proteus Prime", Title = "Proteus Prime · killed in 0:30", Who = "Brannoc", Lines = { "You: 1 damage" } });
        } finally {
            HistoryFile.Path = path;
        }
        Png(dir, "pinned.png 5 --history --pin \"Proteus Prime\"");
        Assert.True(Shown(dir, "pinned.png", "summary"));
    }

    [Fact]
    public void EitherBuffOfAnEntryCountsWhileItLasts() {
        var buffs = new Dictionary<int, double> { [101] = 99, [103] = 105 };   // Steady Aim ran out, Fire Attunement has 5 s
        Assert.Equal((103, 5d), Overlay.BuffUp("Ice Attunement | Fire Attunement", buffs, 100));
        Assert.Null(Overlay.BuffUp("Steady Aim", buffs, 100));
        Assert.Null(Overlay.BuffUp("Ice Attunement", buffs, 100));
    }

    [Fact]
    public void ReadyShowsLongAndNamedKnownSkillsLessHidden() {
        var toon = new Toon();
        toon.LongSkills.Add(60);
        toon.Known.UnionWith(new[] { 33, 46, 60 });
        toon.ReadyAt[60] = 110;
        toon.ReadyAt[33] = 99;
        var shown = Overlay.ReadySkills(toon, new List<string> { "Taunt", "Provoke", "Venom Arrow" }, new List<string> { "Provoke" }, 100);
        Assert.Equal(new[] { (33, 0d), (60, 10d) }, shown);
    }

    // The character's own watch list stands over the shared one; a debuff counts while it lasts.
    [Fact]
    public void MissingDebuffsOnTheTarget() {
        var settings = new Settings();
        settings["debuffs.watch.Brannoc"] = "Lure of Fire;Shatter Guard|Venom Arrow;Barbed Shot";
        try {
            var toon = new Toon { Name = "Brannoc", Target = 9 };
            toon.EntStatus[9] = new List<Status> { new Status { Id = 32, Secs = 10 }, new Status { Id = 30, Secs = 2 } };
            toon.EntStatusAt[9] = 95;
            Assert.Equal(new[] { "Lure of Fire", "Barbed Shot" }, Overlay.MissingOn(settings, toon, 100));
            toon.Name = "Someone";
            Assert.Empty(Overlay.MissingOn(settings, toon, 100));
        } finally {
            settings.Remove("debuffs.watch.Brannoc");
        }
    }

    // Under Xvfb with the user32/gdi32 stand-in beside the exe: frames are presented (the stand-in
    // writes each to CODEX_FRAME) and the fight the capture closes is kept beside the exe.
    [Fact]
    public void LiveReplayPresentsFramesAndKeepsTheFight() {
        string dir = Exe.Folder();
        var start = new ProcessStartInfo("mono", "CodexOverlay.exe --replay \"" + Exe.Capture() + "\" --speed 20") { WorkingDirectory = dir, UseShellExecute = false };
        start.EnvironmentVariables["CODEX_FRAME"] = Path.Combine(dir, "frame.png");
        string fights = Path.Combine(dir, "fights.txt"), history = Path.Combine(dir, "history.tsv");
        using (Process p = Process.Start(start)) {
            for (int i = 0; i < 60 && !(File.Exists(fights) && File.ReadAllText(fights).Contains("Bloodthorn")); i++)
                System.Threading.Thread.Sleep(500);
            p.Kill();
        }
        using (var frame = new Bitmap(Path.Combine(dir, "frame.png")))
            Assert.Equal(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size, frame.Size);
        Assert.Contains("Bloodthorn the Ravenous (62) · killed in", File.ReadAllText(fights));
        Assert.Contains(File.ReadLines(history), l => l.StartsWith("F\t") && l.Contains("Bloodthorn the Ravenous"));
    }

    [Fact]
    public void TheGameIsTheForegroundMainWindowOfANamedProcess() {
        var processes = new[] { ("notepad", (IntPtr)5), ("HD-Player", (IntPtr)7) };
        var windows = new List<string> { "dnplayer", "hd-player" };
        Assert.True(Overlay.IsGame((IntPtr)7, true, false, processes, windows));
        Assert.False(Overlay.IsGame((IntPtr)5, true, false, processes, windows));
        Assert.False(Overlay.IsGame((IntPtr)7, true, true, processes, windows));
        Assert.False(Overlay.IsGame((IntPtr)7, false, false, processes, windows));
    }

    // Each tone once per event, however many frames see it.
    [Fact]
    public void TonesSoundOncePerEvent() {
        var cues = new Cues();
        var toon = new Toon();
        toon.Buffs[101] = 104;
        toon.Alerts.Add(new Alert { T = 80, Bad = true });
        var buffs = new List<string> { "Steady Aim" };
        List<(int, double)> Skill(double left) => new List<(int, double)> { (60, left) };
        Assert.Empty(cues.Due(toon, buffs, Skill(12), 90));
        toon.Alerts.Add(new Alert { T = 99, Text = "Lure of Fire removed", Bad = true });
        Assert.Equal(new[] { Tone.Expiring, Tone.Alert }, cues.Due(toon, buffs, Skill(2), 100).ToArray());
        Assert.Empty(cues.Due(toon, buffs, Skill(1.8), 100.2));
        Assert.Equal(new[] { Tone.Ready }, cues.Due(toon, buffs, Skill(0), 103).ToArray());
        Assert.Empty(cues.Due(toon, buffs, Skill(0), 103.2));
    }

    // A panel dropped keeps its top left as a fraction of the frame, held inside it.
    [Fact]
    public void ADropSavesThePanelsFraction() {
        var settings = new Settings();
        string was = settings["panel.damage"];
        try {
            using (var overlay = new Overlay(settings)) {
                overlay.Frame(new Size(1000, 500)).Dispose();
                overlay.Drop("damage", new Point(250, 100));
                Assert.Equal("0.250,0.200", new Settings()["panel.damage"]);
                overlay.Drop("damage", new Point(-40, 700));
                Assert.Equal("0.000,0.998", new Settings()["panel.damage"]);
            }
        } finally {
            settings["panel.damage"] = was;
        }
    }
}
