/*
 * The game's tables, cut down to the ids this program names or needs: the game's own data files
 * can't be had, so every other id reads as a plain fallback such as "Skill 123" with no icon. A
 * status lowers each stat listed for it by its Mod. Icon tiles point into Icons, a blank
 * placeholder sheet of 32-pixel tiles, 16 to a row.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

internal static class Data {
    // id to (name, icon tile, status it applies or 0)
    static readonly Dictionary<int, (string, int, int)> skills = new Dictionary<int, (string, int, int)> {
        [33] = ("Taunt", 1, 0),
        [46] = ("Provoke", 2, 0),
        [52] = ("Barbed Shot", 3, 25),
        [60] = ("Lure of Fire", 4, 30),
        [61] = ("Shatter Guard", 5, 31),
        [62] = ("Venom Arrow", 6, 32),
        [8324] = ("Challenge", 8, 0),
    };

    // id to (name, icon tile, stats it lowers)
    static readonly Dictionary<int, (string, int, string[])> statuses = new Dictionary<int, (string, int, string[])> {
        [25] = ("Barbed Shot", 3, new string[0]),
        [30] = ("Lure of Fire", 4, new[] { "Heat" }),
        [31] = ("Shatter Guard", 5, new[] { "Piercing", "Slashing", "Crushing" }),
        [32] = ("Venom Arrow", 6, new string[0]),
        [40] = ("Stone Skin", 9, new string[0]),
        [101] = ("Steady Aim", 7, new string[0]),
        [102] = ("Sharpen Weapons", 10, new string[0]),
        [103] = ("Fire Attunement", 11, new string[0]),
        [104] = ("Ice Attunement", 12, new string[0]),
        [105] = ("Protective Stance", 13, new string[0]),
        [106] = ("Defensive Formation", 14, new string[0]),
        [107] = ("Poison Weapon", 15, new string[0]),
        [6169] = ("Negative Energy", 16, new string[0]),
    };

    public static readonly Dictionary<int, string> Mobs = new Dictionary<int, string> {
        [501] = "Bloodthorn the Ravenous",
        [502] = "Proteus Prime",
        [503] = "Marsh Lurker",
    };

    // template to each stat's base value
    public static readonly Dictionary<int, Dictionary<string, int>> MobBase = new Dictionary<int, Dictionary<string, int>> {
        [501] = new Dictionary<string, int> { ["Piercing"] = 2500, ["Slashing"] = 2500, ["Crushing"] = 2500, ["Heat"] = 3000, ["Cold"] = 2000, ["Defence"] = 1200, ["Evasion"] = 300 },
        [502] = new Dictionary<string, int> { ["Piercing"] = 4000, ["Slashing"] = 4000, ["Crushing"] = 4000, ["Heat"] = 3500 },
    };

    // templates whose figures are still the game's placeholders, so every stat is shown
    public static readonly HashSet<int> Placeholder = new HashSet<int> { 503 };

    // bases that were estimated rather than read
    static readonly Dictionary<(int, string), string> confidence = new Dictionary<(int, string), string> {
        [(502, "Heat")] = "calc",
        [(501, "Evasion")] = "low",
    };

    public static readonly Dictionary<int, int> SkillStatus = skills.Where(x => x.Value.Item3 != 0).ToDictionary(x => x.Key, x => x.Value.Item3);
    public static readonly Dictionary<string, int> SkillByName = skills.ToDictionary(x => x.Value.Item1, x => x.Key);

    public static readonly HashSet<int> Equippable = new HashSet<int> { 9001, 9002, 9003, 9004, 9005, 9006, 9007, 9008, 9009, 9010 };
    // set pieces: (counts toward the full set, is the set's key piece)
    public static readonly Dictionary<int, (bool, bool)> DochGul = new Dictionary<int, (bool, bool)> {
        [9007] = (true, true), [9008] = (true, false), [9009] = (true, false), [9010] = (true, false),
    };
    // item (or set bonus 0 and 1) to skill to flat aggro
    public static readonly Dictionary<int, Dictionary<int, int>> GearAggro = new Dictionary<int, Dictionary<int, int>> {
        [9001] = new Dictionary<int, int> { [33] = 350 },
    };
    public static readonly Dictionary<int, Dictionary<int, int>> SetAggro = new Dictionary<int, Dictionary<int, int>> {
        [0] = new Dictionary<int, int> { [33] = 500 },
        [1] = new Dictionary<int, int> { [33] = 1000 },
    };
    // skill to (multiplier, stat slot, stat divisor, ability, level to coefficients)
    public static readonly Dictionary<int, (double, int, double, int, Dictionary<int, (double, double)>)> AggroSkill =
        new Dictionary<int, (double, int, double, int, Dictionary<int, (double, double)>)> {
            [33] = (1, 3, 8, 7, new Dictionary<int, (double, double)> { [48] = (1300, 930), [49] = (1332, 942) }),
            [8324] = (1, 3, 8, 7, new Dictionary<int, (double, double)> { [1] = (549, 267.8) }),
        };
    // skill to level to flat aggro added to its damage's
    public static readonly Dictionary<int, Dictionary<int, double>> AggroBonus = new Dictionary<int, Dictionary<int, double>> {
        [46] = new Dictionary<int, double> { [1] = 2490, [2] = 4980 },
    };
    // shield status to (amount, seconds) by level
    public static readonly Dictionary<int, (long, double)[]> Shield = new Dictionary<int, (long, double)[]> {
        [40] = new[] { (500L, 20d), (1000L, 20d) },
    };

    public static readonly Bitmap Icons = new Bitmap(512, 512);

    public static string Skill(int id) => skills.TryGetValue(id, out var s) ? s.Item1 : "Skill " + id;
    public static string Status(int id) => statuses.TryGetValue(id, out var s) ? s.Item1 : "Status " + id;
    public static int SkillTile(int id) => skills.TryGetValue(id, out var s) ? s.Item2 : -1;
    public static int StatusTile(int id) => statuses.TryGetValue(id, out var s) ? s.Item2 : -1;
    public static string Mob(int tpl) => Mobs.TryGetValue(tpl, out var m) ? m : "Mob " + tpl;
    public static string Confidence(int tpl, string stat) => confidence.TryGetValue((tpl, stat), out var c) ? c : null;

    public static IEnumerable<(string, double)> Shifts(Status s) {
        return statuses.TryGetValue(s.Id, out var st) ? st.Item3.Select(x => (x, -(double)s.Mod)) : Enumerable.Empty<(string, double)>();
    }

    // A tile's place on the icon sheet.
    public static Rectangle Tile(int tile) => new Rectangle(tile % 16 * 32, tile / 16 * 32, 32, 32);
}
