// The overlay: its frame drawn to a PNG through the built exe on the stand-in capture, then the
// rules its panels rest on.
using System;
using System.Collections.Generic;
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

    // 20 s in, the fight on Bloodthorn is on and no fight has ended; at 31 s --flush summarises it.
    [Fact]
    public void PngShowsThePanelsOfTheMoment() {
        string dir = Exe.Folder();
        Png(dir, "fight.png 20");
        Png(dir, "flushed.png 31 --flush");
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
}
