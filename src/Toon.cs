/*
 * Plain state the Decoder keeps and hands on: one Toon per client connection, the open Fight and
 * pre-fight record on each mob, the rows they collect, and the Summary a fight ends as. Fields
 * only; every collection starts empty. HP and blow figures start at -1, meaning "not seen".
 */
using System.Collections.Generic;

// One client connection: who plays it, what they see and what they did.
internal class Toon {
    public long Me, Target;
    public string Name;
    public int Level;
    public double LastAction;
    public Summary LastFight;
    public int[] Equip;
    public bool FullStats;
    // stat slots, abilities and skill levels as the server last sent them
    public readonly Dictionary<int, int> Stat = new Dictionary<int, int>();
    public readonly Dictionary<int, int> Abil = new Dictionary<int, int>();
    public readonly Dictionary<int, int> Learned = new Dictionary<int, int>();
    public readonly Dictionary<int, int> Compiled = new Dictionary<int, int>();
    public readonly HashSet<int> Known = new HashSet<int>();
    public readonly HashSet<int> LongSkills = new HashSet<int>();
    public readonly Dictionary<int, double> ReadyAt = new Dictionary<int, double>();
    // own buffs: status id to expiry
    public readonly Dictionary<int, double> Buffs = new Dictionary<int, double>();
    public readonly HashSet<int> SeenBuffs = new HashSet<int>();
    // presses not yet matched: (skill, target) to when
    public readonly Dictionary<(int, long), double> Pending = new Dictionary<(int, long), double>();
    public readonly List<Press> Casts = new List<Press>();
    public readonly Dictionary<long, int> MeVotes = new Dictionary<long, int>();
    // entity to (template, level)
    public readonly Dictionary<long, (int, int)> Spawns = new Dictionary<long, (int, int)>();
    public readonly Dictionary<long, long> MaxHp = new Dictionary<long, long>();
    public readonly HashSet<long> Npcs = new HashSet<long>();
    public readonly HashSet<long> Players = new HashSet<long>();
    public readonly HashSet<long> Dead = new HashSet<long>();
    public readonly Dictionary<long, double> KilledAt = new Dictionary<long, double>();
    public readonly Dictionary<long, List<Status>> EntStatus = new Dictionary<long, List<Status>>();
    public readonly Dictionary<long, double> EntStatusAt = new Dictionary<long, double>();
    // (entity, status) to (ability, mod, expiry, level) of a debuff the character put there
    public readonly Dictionary<(long, int), (float, float, double, int)> Mine = new Dictionary<(long, int), (float, float, double, int)>();
    // (entity, status) to (direction, expiry, its shift, yours) of one somebody else overwrote
    public readonly Dictionary<(long, int), (int, double, double, double)> Theirs = new Dictionary<(long, int), (int, double, double, double)>();
    public readonly HashSet<int> MyDebuffs = new HashSet<int>();
    public readonly Dictionary<long, Fight> Fights = new Dictionary<long, Fight>();
    public readonly Dictionary<long, Pre> Pre = new Dictionary<long, Pre>();
    public readonly List<Hit> Hits = new List<Hit>();
    // (time, damage) of the last 30 seconds
    public readonly List<(double, int)> Recent = new List<(double, int)>();
    public readonly Dictionary<(long, int), Dot> Dots = new Dictionary<(long, int), Dot>();
    public readonly List<Alert> Alerts = new List<Alert>();
    public readonly Dictionary<(long, long, int, int), double> RecentHits = new Dictionary<(long, long, int, int), double>();
}

// An open fight on one mob.
internal class Fight {
    public long Ent;
    public int Tpl, Level;
    public double Start, Begin, Last, MyLast;
    public long HpBefore = -1, HitHp = -1, HpMax;
    public long ShieldLeft;
    public double ShieldUntil;
    public string ShieldName;
    public int ShieldId;
    public long All, Mine, Healed, KillingBlow = -1, Overkill = -1;
    public int MyHits, MyCrits, MyMelee, MySkill;
    public readonly Dictionary<string, long> Absorbed = new Dictionary<string, long>();
    public readonly Dictionary<string, (long, int)> Heals = new Dictionary<string, (long, int)>();
    public readonly Dictionary<string, SkillTotal> BySkill = new Dictionary<string, SkillTotal>();
    public readonly List<(double, int)> MyDamage = new List<(double, int)>();
    // hit id to (name, damage, kind, landed, crit, aggro or null when unknown)
    public readonly Dictionary<int, (string, int, int, bool, bool, double?)> MyHitsById = new Dictionary<int, (string, int, int, bool, bool, double?)>();
    // snapshots of (status, stat, shift, expiry)
    public readonly List<(double, List<(int, string, double, double)>)> Timeline = new List<(double, List<(int, string, double, double)>)>();
}

// Activity on a mob before a fight on it opened.
internal class Pre {
    public double Start, Last;
    public readonly List<(double, List<(int, string, double, double)>)> Timeline = new List<(double, List<(int, string, double, double)>)>();
}

// One cast from the client.
internal class Press {
    public double t;
    public int skill;
    public long target;
    public bool ok;
    public readonly HashSet<long> hit = new HashSet<long>();
}

internal class Hit {
    public double T;
    public string Name;
    public int Icon, Damage, Outcome, Kind;
    public bool Crit;
}

internal class Dot {
    public double First, Last;
    public string Name;
    public int Icon, Ticks, Crits;
    public long Total;
    public bool Recast;
}

internal class SkillTotal {
    public int Icon, Hits, Landed, Crits, AggroMissing;
    public long Damage;
    public double Aggro;
}

internal class Alert {
    public double T;
    public string Text, Name;
    public bool Bad;
    public int Icon;
}

// What the mob info panel shows of the target.
internal class MobView {
    public string Name;
    public int Level;
    public Fight Fight;
    public bool Placeholder;
    public readonly List<StatRow> Stats = new List<StatRow>();
    // (tile, name, stat label, shift)
    public readonly List<(int, string, string, double)> Debuffs = new List<(int, string, string, double)>();
    public readonly List<(int, string)> Others = new List<(int, string)>();
}

// One stat's reduction over a fight, or its state on the target now.
internal class StatRow {
    public string Stat, Conf;
    public double? Base;
    public double Change, Applied, Uptime, Maxed, Peak;
    public readonly List<(string Name, int Icon, double Applied, double Uptime)> Sources = new List<(string Name, int Icon, double Applied, double Uptime)>();
}

// One fight, as shown, logged and stored in the history.
internal class Summary {
    public double T, Secs, FightSecs, CritRate, PeakDps;
    public long Mine, All, Healed;
    public bool Died;
    public int Level, Tpl, YourLevel;
    public string Name, Title, Who, Label;
    public List<string> Lines = new List<string>();
    public readonly List<(string Name, int Icon, long Damage, int Casts, int Hits, int Landed, int Crits)> Skills = new List<(string Name, int Icon, long Damage, int Casts, int Hits, int Landed, int Crits)>();
    public readonly List<StatRow> Avg = new List<StatRow>();
    public readonly List<(string Name, long Amount, int Count)> Heals = new List<(string Name, long Amount, int Count)>();
    public readonly List<(string Name, long Amount)> Absorbed = new List<(string Name, long Amount)>();
    public readonly List<(string Name, int Icon, long Aggro, bool SomeUnknown)> Aggro = new List<(string Name, int Icon, long Aggro, bool SomeUnknown)>();
    public readonly Dictionary<string, Dictionary<double, double>> Spread = new Dictionary<string, Dictionary<double, double>>();

    // Older history entries have no FightSecs, so the window falls back to the time on the mob.
    public double Whole => FightSecs > Secs ? FightSecs : Secs;
}
