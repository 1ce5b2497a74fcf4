/*
 * Checks the rules under decoding and storage: Reader's varints, zigzag, floats, bytes and counted
 * byte runs, and its InvalidDataException when a read runs past the end; HistoryFile replacing a
 * saved fight in place and loading older, shorter lines; and Settings choosing a character's list
 * key and storing panel positions. The history and settings tests repoint HistoryFile.Path or
 * write the shared ini and undo it afterwards, and the "history" collection keeps them from
 * running alongside the other classes that touch the same files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class ReaderTests {
    [Fact]
    public void ReadsVarintsZigzagFloatsAndBytes() {
        // 0xAC 0x02 is 44 + 2·128 = 300; zigzag 0x03 is -2, and 0x07 is 3 ^ -1 = -4.
        var body = new List<byte> { 0xAC, 0x02, 0x03, 0x07 };   // 300, then -2, then 7
        body.AddRange(BitConverter.GetBytes(1.5f));
        body.AddRange(new byte[] { 9, 2, 0xAA, 0xBB });
        var r = new Reader(body.ToArray());
        Assert.Equal(300L, r.U());
        Assert.Equal(-2, r.S());
        Assert.Equal(7 >> 1 ^ -(7 & 1), r.S());
        Assert.Equal(1.5f, r.F());
        Assert.Equal(9, r.Byte());
        // Count reads the 2 and Take returns the two bytes after it, leaving P at the end: 4 + 4 +
        // 4 = 12.
        Assert.Equal(new byte[] { 0xAA, 0xBB }, r.Take(r.Count()));
        Assert.Equal(body.Count, r.P);
    }

    [Fact]
    public void ThrowsPastTheEnd() {
        // Each read stops short: a varint whose continuation bit has nothing after it, a float
        // with 2 of 4 bytes, a count of 5 with one byte left, and a byte read at the end.
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 0x80 }).U());
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 1, 2 }).F());
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 5, 1 }).Count());
        Assert.Throws<InvalidDataException>(() => new Reader(new byte[] { 1 }) { P = 1 }.Byte());
    }
}

[Collection("history")]
public class HistoryTests {
    /// <summary>
    /// A 30-second kill with one summary line, to write and read back.
    /// </summary>
    static Summary Fight(string name, string line) {
        var s = new Summary { T = 1.5e9, Secs = 30, Name = name, Title = name + " · killed in 0:30", Who = "Tester" };
        s.Lines.Add(line);
        return s;
    }

    [Fact]
    public void ReplaceRewritesTheBlockUnderItsOldName() {
        string saved = HistoryFile.Path;
        // Points HistoryFile at a fresh temp file; the finally block deletes it and restores the
        // shared path.
        HistoryFile.Path = Path.GetTempFileName();
        try {
            HistoryFile.Append(Fight("Mob 0", "old line"));
            HistoryFile.Append(Fight("Other", "kept"));
            // Replace finds the block saved as Mob 0 and rewrites it there under the new name, so
            // it stays ahead of Other and holds only the new line.
            HistoryFile.Replace(Fight("Proteus Prime", "new line"), "Mob 0");
            var all = new List<Summary>();
            HistoryFile.Load(all, 10);
            Assert.Equal(new[] { "Proteus Prime", "Other" }, all.Select(x => x.Name));
            Assert.Equal("new line", all[0].Lines.Single());
        } finally {
            File.Delete(HistoryFile.Path);
            HistoryFile.Path = saved;
        }
    }

    // Older files: no level, label or healed columns, and short "S" lines.
    [Fact]
    public void LoadsOlderShortLines() {
        string saved = HistoryFile.Path;
        HistoryFile.Path = Path.GetTempFileName();
        try {
            // An F line of eleven fields, a four-field S line and an H line; the R line yields no
            // summary of its own, as Single shows.
            File.WriteAllLines(HistoryFile.Path, new[] {
                "F\t100\t20\t0.1\t900\t18000\t20000\t1\t50\tOld Mob\tOld Mob (50)",
                "S\tFireball\t10\t12000",
                "H\tRegeneration\t300\t2",
                "R\torphan\t1\t2\t3",
            });
            var all = new List<Summary>();
            HistoryFile.Load(all, 10);
            var s = all.Single();
            // Fields the short S line lacks come back as -1 or 0.
            Assert.Equal(("Fireball", 10, 12000L, -1, 0, 0, -1), s.Skills.Single());
            Assert.Equal(300, s.Healed);
            Assert.Null(s.Label);
        } finally {
            File.Delete(HistoryFile.Path);
            HistoryFile.Path = saved;
        }
    }
}

// OverlayTests writes the same ini beside the tests.
[Collection("history")]
public class SettingsTests {
    [Fact]
    public void ListKeyAndPositions() {
        var settings = new Settings();
        settings["debuffs.watch.Tester"] = "Lure of Fire";
        // The character's own key is returned only while it exists; an unknown or null name falls
        // back to the shared key.
        Assert.Equal("debuffs.watch.Tester", settings.ListKey("debuffs.watch", "Tester"));
        Assert.Equal("debuffs.watch", settings.ListKey("debuffs.watch", "Someone"));
        Assert.Equal("debuffs.watch", settings.ListKey("debuffs.watch", null));
        // Positions are kept to three decimals, so 0.1234 is saved as 0.123, and a fresh Settings
        // reads the same value back from the file.
        settings.SetPos("probe", new PointF(0.1234f, 0.5f));
        Assert.Equal("0.123,0.500", settings["panel.probe"]);
        Assert.Equal(new PointF(0.123f, 0.5f), new Settings().Pos("probe"));
        // Both keys are removed so the shared ini is left without them.
        settings.Remove("panel.probe");
        settings.Remove("debuffs.watch.Tester");
    }
}
