/*
 * Stores each fight summary as a block of tab-separated lines: one "F" header line, then detail
 * lines whose first column names their kind. Append adds a block to the end of the file. Load
 * reads every block back, accepts older shorter layouts, fills in missing levels and keeps only
 * the newest entries. SetLabel, Delete and Replace all go through Rewrite, which matches header
 * lines on start time plus name and writes the result to a temporary file that then takes the
 * place of the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class HistoryFile {
    /// <summary>
    /// Round-trip format in the invariant culture means D parses back the exact double that was
    /// written. Rewrite's match on start time depends on this.
    /// </summary>
    private static string N(double x) => x.ToString("R", Inv);

    // Pads older entries out to fifteen columns so the label always lands at its fixed index.
    public static void SetLabel(Summary s, string label) {
        // The change returns only a new header line, and whole is left false, so the block's
        // detail lines are kept as they are.
        Rewrite(new[] { s }, f => {
            var a = f.ToList();
            while (a.Count < 15) a.Add(a.Count == 11 ? s.Tpl.ToString() : a.Count == 12 ? s.Healed.ToString() : "");
            a[14] = Clean(label ?? "");
            return string.Join("\t", a);
        });
    }

    /// <summary>
    /// With no change function, every line of a matched block is left out, header included.
    /// </summary>
    public static void Delete(ICollection<Summary> fights) { Rewrite(fights, null); }

    // Finds each "F" block matching a given entry, keyed on START plus NAME.
    private static void Rewrite(ICollection<Summary> fights, Func<string[], string> change, bool whole = false) {
        if (!File.Exists(Path)) return;
        // Names are cleaned the same way Block writes them, so they compare equal to column 9.
        // Every block with the same start and name is affected, not just the first.
        var doomed = new HashSet<(double, string)>(fights.Select(x => (x.T, Clean(x.Name))));
        var kept = new List<string>();
        bool drop = false;
        foreach (var line in File.ReadLines(Path)) {
            if (line.StartsWith("F\t")) {
                var f = line.Split('\t');
                double t;
                // drop stays set for the non-header lines that follow, so it covers the whole
                // block until the next "F". A header that is too short or won't parse ends any
                // drop.
                drop = f.Length > 9 && double.TryParse(f[1], System.Globalization.NumberStyles.Float,
                    Inv, out t) && doomed.Contains((t, f[9]));
                if (drop && change != null) { kept.Add(change(f)); continue; }
            }
            // A line is skipped only inside a matched block when deleting or replacing whole.
            // SetLabel keeps the detail lines under its rewritten header.
            if (!drop || !(change == null || whole)) kept.Add(line);
        }
        string tmp = Path + ".tmp";
        File.WriteAllLines(tmp, kept);
        // Exceptions from writing or swapping the file are not caught here, unlike in Append.
        File.Replace(tmp, Path, null);
    }

    private static string Clean(string x) => x.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    public static void Append(Summary s) {
        // AppendAllLines creates the file when it does not exist yet.
        try { File.AppendAllLines(Path, Block(s)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }  // a locked history must never stall a fight
    }

    // Reuses the rewrite path, keyed on the OLD name so renaming an already-saved fight edits that
    // block in place rather than duplicating it.
    public static void Replace(Summary s, string oldName) {
        // The new block is joined into one string, and WriteAllLines then writes it out as several
        // lines. whole: true drops the old detail lines.
        Rewrite(new[] { new Summary { T = s.T, Name = oldName } }, _ => string.Join(Environment.NewLine, Block(s)), whole: true);
    }

    private static List<string> Block(Summary s) {
        // Column order must match the indices Load reads: label at 14, fight seconds at 15, level
        // at 16.
        var lines = new List<string> {
            string.Join("\t", "F", N(s.T), N(s.Secs), N(s.CritRate), N(s.PeakDps),
                s.Mine, s.All, s.Died ? 1 : 0, s.Level, Clean(s.Name), Clean(s.Title),
                s.Tpl, s.Healed, Clean(s.Who ?? ""), Clean(s.Label ?? ""), N(s.FightSecs), s.YourLevel)
        };
        foreach (var x in s.Skills)
            lines.Add(string.Join("\t", "S", Clean(x.Name), x.Icon, x.Damage, x.Casts, x.Hits, x.Landed, x.Crits));
        foreach (var a in s.Avg) {
            lines.Add(string.Join("\t", "A", a.Stat, a.Base.HasValue ? N(a.Base.Value) : "", N(a.Change),
                N(a.Applied), N(a.Uptime), N(a.Maxed), N(a.Peak), a.Conf ?? ""));
            // Each "R" line must follow its "A" line, because Load attaches sources to the most
            // recent stat row.
            lines.AddRange(a.Sources.Select(x => string.Join("\t", "R", Clean(x.Name), x.Icon, N(x.Applied), N(x.Uptime))));
        }
        lines.AddRange(s.Heals.Select(x => string.Join("\t", "H", Clean(x.Name), x.Amount, x.Count)));
        lines.AddRange(s.Absorbed.Select(x => string.Join("\t", "X", Clean(x.Name), x.Amount)));
        lines.AddRange(s.Aggro.Select(x => string.Join("\t", "G", Clean(x.Name), x.Icon, x.Aggro, x.SomeUnknown ? 1 : 0)));
        // Each entry is its key followed by comma-separated "x:y" number pairs.
        lines.AddRange(s.Spread.Select(x => "W\t" + x.Key + "\t" + string.Join(",",
            x.Value.Select(v => N(v.Key) + ":" + N(v.Value)))));
        lines.AddRange(s.Lines.Select(l => "L\t" + Clean(l)));
        return lines;
    }

    // "F" starts an entry and owns the next sixteen columns; the rest are keyed on the first
    // character. The parser skips any line it cannot read, so adding another type costs old files nothing.
    public static void Load(List<Summary> into, int keep) {
        if (!File.Exists(Path)) return;
        var fights = new List<Summary>();
        Summary cur = null;
        StatRow row = null;
        bool healedColumn = false;  // set per entry by its own column count, so an old file's healed total still adds up
        foreach (var line in File.ReadLines(Path)) {
            var f = line.Split('\t');
            try {
                switch (f[0]) {
                case "F":
                    row = null;
                    fights.Add(cur = new Summary {
                        T = D(f[1]), Secs = D(f[2]), CritRate = D(f[3]), PeakDps = D(f[4]),
                        Mine = long.Parse(f[5]), All = long.Parse(f[6]), Died = f[7] == "1",
                        Level = int.Parse(f[8]), Name = f[9], Title = f[10], Lines = new List<string>()
                    });
                    healedColumn = f.Length > 13;
                    if (healedColumn) { cur.Tpl = int.Parse(f[11]); cur.Healed = long.Parse(f[12]);
                                        cur.Who = f[13].Length > 0 ? f[13] : null; }
                    if (f.Length > 14 && f[14].Length > 0) cur.Label = f[14];
                    if (f.Length > 15) cur.FightSecs = D(f[15]);
                    if (f.Length > 16 && f[16].Length > 0) cur.YourLevel = int.Parse(f[16]);
                    break;
                case "S":
                    // Short "S" lines from older files get -1 for the casts, 0 for the hits and
                    // landed, and -1 for the crits.
                    cur.Skills.Add((f[1], int.Parse(f[2]), long.Parse(f[3]),
                        f.Length > 6 ? int.Parse(f[4]) : -1, f.Length > 6 ? int.Parse(f[5]) : 0,
                        f.Length > 6 ? int.Parse(f[6]) : 0, f.Length > 7 ? int.Parse(f[7]) : -1));
                    break;
                case "A":
                    row = null;
                    cur.Avg.Add(row = new StatRow {
                        Stat = f[1], Base = f[2].Length > 0 ? D(f[2]) : null,
                        Change = D(f[3]), Applied = D(f[4]), Uptime = D(f[5]), Maxed = D(f[6]),
                        Peak = f.Length > 7 ? D(f[7]) : D(f[3]),
                        Conf = f.Length > 8 && f[8].Length > 0 ? f[8] : null
                    });
                    break;
                case "R":
                    // An "R" line before any "A" line of its entry, or after an "A" line that
                    // didn't parse, or any detail line before an "F", throws and is dropped by the
                    // catch below.
                    row.Sources.Add((f[1], int.Parse(f[2]), D(f[3]), D(f[4])));
                    break;
                case "L":
                    cur.Lines.Add(f[1]);
                    break;
                case "H":
                    cur.Heals.Add((f[1], long.Parse(f[2]), int.Parse(f[3])));
                    if (!healedColumn) cur.Healed += long.Parse(f[2]);  // old files have the amount but no healed column
                    break;
                case "X":
                    cur.Absorbed.Add((f[1], long.Parse(f[2])));
                    break;
                case "G":
                    cur.Aggro.Add((f[1], int.Parse(f[2]), long.Parse(f[3]), f[4] == "1"));
                    break;
                case "W":
                    cur.Spread[f[1]] = f[2].Split(',').Select(x => x.Split(':')).ToDictionary(x => D(x[0]), x => D(x[1]));
                    break;
                }
            } catch (Exception) { }  // a damaged line loses itself, not the whole history
        }
        // Levels are filled across every loaded entry before trimming, so entries that are cut
        // still lend their level to the ones kept.
        FillLevels(fights);
        // Out of 50 entries with keep 20, skip is 30, and the newest 20 go to the front of into. A
        // keep of zero or less inserts nothing.
        int skip = Math.Max(0, fights.Count - keep);
        into.InsertRange(0, fights.Skip(skip));
    }

    private static double D(string x) => double.Parse(x, Inv);

    // Entries without a level take the last level seen before them for that character; any earlier
    // than the first known level take that first level instead.
    public static void FillLevels(List<Summary> fights) {
        var known = new Dictionary<string, int>();
        // For a character's entries at levels 0, 30, 0, 32, this pass gives the third entry 30.
        // The last loop then gives the first entry 30, the earliest level known.
        foreach (var s in fights.Where(s => s.Who != null))
            if (s.YourLevel > 0) known[s.Who] = s.YourLevel;
            else if (known.TryGetValue(s.Who, out int v)) s.YourLevel = v;
        var fallback = new Dictionary<string, int>();
        foreach (var s in fights.Where(s => s.Who != null && s.YourLevel > 0))
            if (!fallback.ContainsKey(s.Who)) fallback[s.Who] = s.YourLevel;
        foreach (var s in fights.Where(s => s.Who != null && s.YourLevel == 0))
            if (fallback.TryGetValue(s.Who, out int v)) s.YourLevel = v;
    }

    /// <summary>
    /// A public mutable field, read on every call, so changing it redirects all later reads and
    /// writes.
    /// </summary>
    public static string Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history.tsv");
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
