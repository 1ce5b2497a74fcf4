/*
 * Decodes captured game traffic frame by frame and keeps the state of each client connection in a
 * Toon. It also turns the character's hits on tracked mobs into fight summaries. Feed splits a
 * capture into frames, drops repeats, reassembles fragments and hands each message to Message.
 * Message records casts and targets from the client, and level, equipment, stats, skills, statuses
 * and damage from the server. Damage and Others open and feed Fight objects through Join and
 * Touch, and EndFight folds a fight's timeline and hits into a Summary that goes to History and
 * OnSummary. Reassign, BuilderText and EquivalentChange re-derive text from stored summaries, and
 * SelfTest runs these paths on synthetic input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// Turns the game's packets into per-character state and fight summaries. Results surface as
// Toon.LastFight and Decoder.History.
internal class Decoder {
    /// <summary>
    /// The number of slot records ReadEquipment reads in sequence; each record has the same fixed
    /// run of fields.
    /// </summary>
    const int EquipSlots = 24;
    // What one point of damage is worth in aggro. Skills without their own aggro formula earn this
    // per point dealt; actions that add a flat amount on top are in Data.AggroBonus.
    public const double AggroPerDamage = 1.5;

    /// <summary>
    /// A packet counts as server-to-client when its source port is in this range and as
    /// client-to-server when its destination port is; Feed ignores every other packet.
    /// </summary>
    public int PortLo = 21000, PortHi = 21999;
    /// <summary>
    /// Keyed by the client end of the connection as "address:port", so each connection gets its own
    /// Toon. Feed creates a Toon on its first packet and this class never removes one.
    /// </summary>
    public readonly Dictionary<string, Toon> Toons = new Dictionary<string, Toon>();
    /// <summary>
    /// Log and OnSummary start as no-ops, so a caller may leave them unset.
    /// </summary>
    public Action<double, string> Log = (t, s) => {};
    public Action<Summary> OnSummary = s => {};
    /// <summary>
    /// EndFight appends to this list and drops the oldest entry once there are more than 50.
    /// </summary>
    public readonly List<Summary> History = new List<Summary>();

    /// <summary>
    /// The order in which stat rows are built in MobInfo and EndFight and sorted in Reassign.
    /// </summary>
    public static readonly string[] StatOrder = { "Piercing", "Slashing", "Crushing", "Heat", "Cold", "Magic", "Poison", "Divine", "Chaos", "Defence", "Evasion" };

    /// <summary>
    /// Together with seenOrder this forms a bounded set of frame hashes: the queue remembers
    /// insertion order so Fresh can evict the oldest hash first.
    /// </summary>
    readonly HashSet<ulong> seen = new HashSet<ulong>();
    readonly Queue<ulong> seenOrder = new Queue<ulong>();
    const int NegativeEnergy = 6169;

    /// <summary>
    /// Pending fragment groups keyed by stream and group id; the value holds the byte length
    /// wanted, the fragment count and the fragments received so far, by index.
    /// </summary>
    readonly Dictionary<(string, long), (int, int, Dictionary<long, byte[]>)> frags =
        new Dictionary<(string, long), (int, int, Dictionary<long, byte[]>)>();

    private static ulong Hash(string flow, bool down, int typ, int seq, byte[] body) {
        // Every part of the packet that identifies it: the flow, the direction, the type, the
        // sequence and the body. Some bodies are identical from every sender, so the bytes alone
        // aren't enough.
        ulong h = 1469598103934665603UL;
        // Folds one value into the running hash in the FNV-1a manner, XOR then multiply. Chars and
        // bytes go in as their numeric values and ints as uint.
        void Mix(int x) {
            h ^= (uint)x;
            h *= 1099511628211UL;
        }
        foreach (char c in flow) Mix(c);
        Mix(down ? 1 : 0);
        Mix(typ);
        Mix(seq);
        // The length is mixed in before the bytes so the body's size is part of the identity,
        // separate from its content.
        Mix(body.Length);
        foreach (byte b in body) Mix(b);
        return h;
    }

    /// <summary>
    /// True only the first time a hash is seen; a repeat returns false and leaves the queue alone.
    /// Past 50000 remembered hashes the oldest is forgotten, so a frame that repeats after that
    /// many newer ones counts as fresh again.
    /// </summary>
    bool Fresh(ulong h) {
        if (!seen.Add(h)) return false;
        seenOrder.Enqueue(h);
        if (seenOrder.Count > 50000) seen.Remove(seenOrder.Dequeue());
        return true;
    }

    /// <summary>
    /// Collects one fragment and returns the joined message once every fragment of its group has
    /// arrived, otherwise null. The header is four values read with Reader: group id, total size in
    /// bits, bytes per fragment and this fragment's index.
    /// </summary>
    byte[] Reassemble(string stream, byte[] body) {
        var r = new Reader(body);
        long group = r.U();
        long total = r.U();
        long frag = r.U();
        long index = r.U();
        // Rejects a non-positive fragment size or total, and totals above 8M bits (1 MiB), before
        // any of them feed the arithmetic below.
        if (frag <= 0 || total <= 0 || total > 8 * 1024 * 1024) return null;
        // For example, a total of 20000 bits needs 2500 bytes; with 1000 bytes per fragment that
        // makes 3 fragments, so the only valid indexes are 0 to 2.
        int bytes = (int)((total + 7) / 8);
        int count = (int)((bytes + frag - 1) / frag);
        if (index < 0 || index >= count) return null;
        // The stream string already carries the direction, so the same group id arriving in both
        // directions is kept apart.
        var key = (stream, group);
        if (!frags.TryGetValue(key, out var slot)) {
            // More than 500 groups pending at once drops all of them, incomplete ones included, to
            // bound memory.
            if (frags.Count > 500) frags.Clear();
            frags[key] = slot = (bytes, count, new Dictionary<long, byte[]>());
        }
        // Whatever follows the header is this fragment's payload; a second copy of an index
        // replaces the first.
        slot.Item3[index] = body.Skip(r.P).ToArray();
        // Indexes are range-checked above, so once the number of distinct indexes equals the
        // count, every index from 0 to count−1 is present.
        if (slot.Item3.Count < slot.Item2) return null;
        // The group is removed before joining, so a later fragment with the same key starts a new
        // group.
        frags.Remove(key);
        var joined = new List<byte>();
        for (int i = 0; i < slot.Item2; i++) {
            if (!slot.Item3.TryGetValue(i, out var part)) return null;
            joined.AddRange(part);
        }
        // The last fragment may run past the declared size, so the joined bytes are cut to the
        // exact byte length.
        return joined.Take(slot.Item1).ToArray();
    }

    /// <summary>
    /// Reads a count-prefixed list of statuses, each five fields in a fixed order: id, level and
    /// remaining seconds as ints, then two floats.
    /// </summary>
    static List<Status> StatusList(Reader r) {
        int n = r.Count();
        var l = new List<Status>(n);
        for (int j = 0; j < n; j++) l.Add(new Status {
            Id = r.S(), Level = r.S(), Secs = r.S(), Ability = r.F(), Mod = r.F() });
        return l;
    }

    // Mode 1 is the whole table in slot order; otherwise only what changed, as a count, then
    // field and value.
    static void ReadStats(Reader r, Toon toon) {
        // Reads count-prefixed int key/value pairs into the given dictionary, overwriting keys
        // already there, and returns the same dictionary.
        Dictionary<int, int> Pairs(Dictionary<int, int> into) {
            for (int i = 0, n = r.Count(); i < n; i++) {
                int k = r.S();
                into[k] = r.S();
            }
            return into;
        }
        // Consumes a pair list of the same shape without keeping it.
        void Skip() {
            for (int i = 0, n = r.Count(); i < n; i++) { r.S(); r.S(); }
        }
        // In the full table only entries 10, 12, 11 and 9 of the 18 leading ints are kept, as Stat
        // slots 0 to 3 in that order. Abil and Compiled are replaced rather than merged. FullStats
        // then tells Aggro that a missing ability means zero rather than unknown.
        if (r.Byte() == 1) {
            var v = new int[18];
            for (int i = 0; i < v.Length; i++) v[i] = r.S();
            toon.Stat[0] = v[10];
            toon.Stat[1] = v[12];
            toon.Stat[2] = v[11];
            toon.Stat[3] = v[9];
            Skip(); r.F(); r.S(); r.F(); r.F();
            toon.Abil.Clear(); Pairs(toon.Abil);
            Skip();
            toon.Compiled.Clear(); Pairs(toon.Compiled);
            toon.FullStats = true;
            return;
        }
        // In a change list the field number decides the value's shape: 15, 17 and 26 carry a
        // float, 18 to 20 two ints, 21 merges pairs into Abil, 22 replaces Compiled, and any other
        // field from 0 to 34 carries one int. An unknown field throws, abandoning the rest of the
        // message, and Feed counts it as an error.
        for (int i = 0, n = r.Count(); i < n; i++) {
            int f = r.S();
            if (f is 15 or 17 or 26) { r.F(); continue; }
            if (f is 18 or 19 or 20) { r.S(); r.S(); continue; }
            if (f == 21) { Pairs(toon.Abil); continue; }
            if (f == 22) { toon.Compiled.Clear(); Pairs(toon.Compiled); continue; }
            if (f is >= 0 and <= 34) {
                int v = r.S();
                // Only slots 0–3 are kept.
                if (f <= 3) toon.Stat[f] = v;
            }
            else throw new InvalidDataException("stat field " + f);
        }
    }

    /// <summary>
    /// Reads every slot and returns the item id in each one. Any field out of its rule throws: both
    /// flag bytes must be 0 or 1, condition 0 to 100, a non-empty item must be equippable, and an
    /// empty slot must have uid 0. These checks are what let FindEquipment probe arbitrary offsets.
    /// </summary>
    static int[] ReadEquipment(Reader r) {
        var equip = new int[EquipSlots];
        for (int i = 0; i < EquipSlots; i++) {
            long uid = r.S();
            int item = r.S();
            int condition = r.S();
            int first = r.Byte();
            r.S();
            int second = r.Byte();
            bool bad = first > 1 || second > 1 || condition < 0 || condition > 100;
            if (bad || item != 0 && !Data.Equippable.Contains(item) || item == 0 && uid != 0)
                throw new InvalidDataException("not an equipment block");
            equip[i] = item;
        }
        return equip;
    }

    // Looks for the equipment block anywhere in a body: the first offset that reads as one with at
    // least six items equipped.
    static int[] FindEquipment(byte[] body) {
        // Tries every byte offset in turn and keeps the first one that passes. The six-item
        // minimum cuts down chance matches on unrelated bytes. Only InvalidDataException is
        // swallowed; any other exception reaches the caller.
        for (int p = 0; p < body.Length; p++) {
            try {
                var equip = ReadEquipment(new Reader(body) { P = p });
                if (equip.Count(x => x != 0) >= 6) return equip;
            } catch (InvalidDataException) { }
        }
        return null;
    }

    /// <summary>
    /// Adds up the per-item bonuses for this skill from every equipped item, then the two set
    /// bonuses from Data.SetAggro under keys 0 and 1. The set list holds the DochGul entry of each
    /// equipped item that has one. Key 0 applies when some entry has Item2 set and there are at
    /// least four entries; key 1 when some entry has Item2 set and at least four have Item1 set.
    /// For example, five entries, one with Item2 and three with Item1, earn key 0 but not key 1.
    /// </summary>
    static int GearAggro(int[] equip, int skill) {
        // Zero when the item or key has no table, or the table has no entry for this skill.
        int Bonus(Dictionary<int, Dictionary<int, int>> d, int key) {
            return d.TryGetValue(key, out var bySkill) && bySkill.TryGetValue(skill, out int v) ? v : 0;
        }
        var set = equip.Where(Data.DochGul.ContainsKey).Select(i => Data.DochGul[i]).ToList();
        bool any = set.Any(x => x.Item2);
        int total = equip.Sum(i => Bonus(Data.GearAggro, i)) + (any && set.Count >= 4 ? Bonus(Data.SetAggro, 0) : 0);
        return total + (!any || set.Count(x => x.Item1) < 4 ? 0 : Bonus(Data.SetAggro, 1));
    }

    // Aggro a hit earned; null when the character's stats needed for it haven't been seen.
    static double? Aggro(Toon toon, int kind, int skill, int damage, bool landed) {
        // A miss earns exactly zero, which counts as known, unlike null.
        if (!landed) return 0;
        // Kinds 0 and 2 are auto-attacks and DoT ticks (see SourceName), so only other kinds are
        // uses of the skill itself.
        bool used = kind != 0 && kind != 2;
        // The skill level is taken from Compiled first, then Learned, else −1, which can only
        // match a table that lists −1.
        int level = toon.Compiled.TryGetValue(skill, out int compiled) ? compiled : toon.Learned.TryGetValue(skill, out int learned) ? learned : -1;
        // Skills with a formula ignore the damage. The result is Item1 × (ceil(c1 + c2 × (1 +
        // √(ability/100) + √(stat/Item3))) + gear bonus). It is null when the stat slot, the
        // equipment, a usable coefficient or, without full stats, the ability is missing. With
        // ability 4550 the ability term is √45.5 ≈ 6.75.
        if (used && Data.AggroSkill.TryGetValue(skill, out var formula)) {
            if (!toon.Stat.TryGetValue(formula.Item2, out int stat) || toon.Equip == null) return null;
            if (!formula.Item5.TryGetValue(level, out var coef)) {
                // A level missing from the coefficient table is tolerated only when the table has
                // a single entry, which is then used for every level.
                if (formula.Item5.Count != 1) return null;
                coef = formula.Item5.Values.First();
            }
            if (!toon.Abil.TryGetValue(formula.Item4, out int abil) && !toon.FullStats) return null;
            return formula.Item1 * (Math.Ceiling(coef.Item1 + coef.Item2 * (1 + Math.Sqrt(abil / 100.0) + Math.Sqrt(stat / formula.Item3)))
                + GearAggro(toon.Equip, skill));
        }
        // Every other hit earns 1.5 per damage point, so 1000 damage gives 1500.
        double aggro = Math.Max(damage, 0) * AggroPerDamage;
        // The flat bonus is read for the skill's level; a level not listed, −1 included, takes the
        // bonus of the highest listed level.
        if (used && Data.AggroBonus.TryGetValue(skill, out var bonus))
            aggro += bonus.TryGetValue(level, out double extra) ? extra : bonus[bonus.Keys.Max()];
        return aggro;
    }

    /// <summary>
    /// The Toon that acted most recently, or null when there are none.
    /// </summary>
    public Toon Current => Toons.Values.OrderByDescending(x => x.LastAction).FirstOrDefault();

    public void Feed(double t, string src, int sport, string dst, int dport, byte[] b) {
        // The direction comes from which port is in range. The flow key is always the client's
        // address and port, so both directions of one connection map to one Toon.
        bool down = sport >= PortLo && sport <= PortHi;
        if (!down && (dport < PortLo || dport > PortHi)) return;
        string flow = down ? dst + ":" + dport : src + ":" + sport;
        if (!Toons.TryGetValue(flow, out var toon)) Toons[flow] = toon = new Toon();
        Packets++;
        LastPacket = t;
        int p = 0;
        // Each frame is a 5-byte header and a body. Byte 0 is the type. Bit 0 of byte 1 flags a
        // fragment and the other 15 bits of bytes 1 and 2 are the sequence. Bytes 3 and 4 are a
        // little-endian bit length rounded up to whole bytes. For example, 05 03 00 10 00 is type
        // 5, sequence 1, a fragment, and 16 bits, so a 2-byte body.
        while (p + 5 <= b.Length) {
            int typ = b[p];
            int seq = b[p + 1] >> 1 | b[p + 2] << 7;
            bool frag = (b[p + 1] & 1) != 0;
            int n = (BitConverter.ToUInt16(b, p + 3) + 7) / 8;
            if (p + 5 + n > b.Length) break; // cut off at the end of the capture
            var body = new byte[n];
            Array.Copy(b, p + 5, body, 0, n);
            p += 5 + n;
            // Types from 0x80 up are skipped. Repeats are dropped before reassembly, so a resent
            // fragment is not stored again.
            if (typ >= 0x80 || !Fresh(Hash(flow, down, typ, seq, body))) continue;
            // Anything thrown while reassembling or decoding one frame is counted and the loop
            // goes on with the next frame; state already updated by that message stays.
            try {
                if (frag && (body = Reassemble(flow + down, body)) == null) continue;
                Message(t, toon, down, body);
            } catch (Exception) { Errors++; }
        }
        // After each packet, this Toon's fights with no activity for over 30 seconds close as not
        // killed, ending at their last activity. Other Toons' fights close only on their own
        // packets or in Flush.
        var gone = toon.Fights.Values.Where(f => t - f.Last > FightIdle).ToList();
        foreach (var f in gone) EndFight(toon, f, f.Last, false);
    }

    /// <summary>
    /// Packets counts accepted Feed calls, Messages counts server messages reaching the type
    /// switch, and Errors counts frames that threw.
    /// </summary>
    public long Packets, Messages, Errors;
    /// <summary>
    /// MinFight is the shortest fight EndFight will summarise, in seconds; it starts at zero.
    /// </summary>
    public double LastPacket, MinFight;
    /// <summary>
    /// When set, damage rows from anyone but the known character are skipped once the character is
    /// identified.
    /// </summary>
    public bool OnlyMine;

    /// <summary>
    /// Evasion can be driven down to zero; every other stat stops at 5% of its base.
    /// </summary>
    public static double FloorOf(string stat) { return stat == "Evasion" ? 0 : Floor; }
    public const double FightIdle = 30.0, Floor = 0.05;

    // Reverse a hit that healed the target because of Negative Energy. Returns the corrected
    // number, negative for a heal; the damage unchanged when no heal can have happened.
    static int Reverse(Toon toon, long source, long target, int damage, int hp, double t) {
        // Negative Energy counts as active on the source either from the character's own buff
        // expiry, or from the source's last seen status list and the time that list was stamped.
        bool mine = source == toon.Me
            ? toon.Buffs.TryGetValue(NegativeEnergy, out var at) && t <= at
            : toon.EntStatus.TryGetValue(source, out var sl) && toon.EntStatusAt.TryGetValue(source, out var when)
              && sl.Any(s => s.Id == NegativeEnergy && t <= Expiry(when, s.Secs));
        // The last HP seen on the target in an open fight, or −1 when there is no fight.
        long before = toon.Fights.TryGetValue(target, out var f) ? f.HpBefore : -1;
        // Without Negative Energy, or when HP fell, the hit stands. Otherwise the heal is the HP
        // rise, capped at twice the damage, or twice the damage when no earlier HP is known. For
        // example, with HP 1000 before and 142 damage: HP 1284 gives −284, HP 1200 gives −200, HP
        // 151000 is capped to −284, and HP 858 leaves 142. An unchanged HP gives 0.
        if (!mine || (before >= 0 && hp < before)) return damage;
        return -(int)(before >= 0 ? Math.Min(hp - before, 2L * damage) : 2L * damage);
    }

    /// <summary>
    /// DoT ticks are named after their status with " DoT", auto-attacks "Auto", everything else
    /// after the skill.
    /// </summary>
    static string SourceName(int kind, int skill) {
        return kind == 2 ? Data.Status(skill) + " DoT" : kind == 0 ? "Auto" : Data.Skill(skill);
    }

    /// <summary>
    /// Auto-attacks have no icon, shown as −1.
    /// </summary>
    static int SourceIcon(int kind, int skill) {
        return kind == 2 ? Data.StatusTile(skill) : kind == 0 ? -1 : Data.SkillTile(skill);
    }

    void Message(double t, Toon toon, bool down, byte[] body) {
        var r = new Reader(body);
        // From the client only two messages matter, and both skip the same 36-byte and 8-byte gaps
        // around mode and target.
        if (!down) {
            long op = r.U();
            if (op == 13011) {
                r.Take(36);
                long mode = r.U();
                long target = r.U();
                r.Take(8);
                int skill = (int)r.U();
                // Keys the press by skill and target so Damage can use it to identify the
                // character and Others can claim the status it applies; Others prunes entries
                // older than 10 seconds.
                toon.Pending[(skill, target)] = t;
                toon.LastAction = t;
                toon.Casts.Add(new Press { t = t, skill = skill, target = target });
                // Above 4000 casts the oldest 2000 are dropped in one go.
                if (toon.Casts.Count > 4000) toon.Casts.RemoveRange(0, 2000);
                // Flags a running DoT from this skill on this target so its next tick starts a
                // fresh Dot record.
                if (Data.SkillStatus.TryGetValue(skill, out int status) && toon.Dots.TryGetValue((target, status), out var dot)) dot.Recast = true;
                // Mode decides the side effects: a non-zero mode on another entity makes it the
                // target, mode 4 also marks it as an NPC, and mode 0 names the character itself
                // when it isn't known yet.
                if (mode != 0 && target != toon.Me) toon.Target = target;
                if (mode == 4) toon.Npcs.Add(target);
                if (mode == 0 && toon.Me == 0) toon.Me = target;
            } else if (op == 13009) {
                r.Take(36);
                r.U();
                r.Take(8);
                toon.Target = r.U();
                toon.LastAction = t;
                toon.Npcs.Add(toon.Target);
            }
            return;
        }
        // A leading byte of 1 means four more bytes come before the message type.
        if (r.Byte() == 1) r.Take(4);
        long type = r.U();
        Messages++;
        switch (type) {
        case 13002: {
            if (r.Byte() != 1) return;
            r.S();
            r.S();
            long me = r.U();
            // A different identity on the same connection wipes the previous character's state
            // before the new id is stored.
            if (toon.Me != 0 && me != toon.Me) NewCharacter(toon);
            toon.Me = me;
            // Name and level are optional. A read failure keeps the previous values while the
            // identity above is already updated. A name is kept only at 1 to 32 characters with no
            // control characters, and a level only from 1 to 400.
            try {
                r.U();
                r.U();
                int len = (int)r.U();
                string name = Encoding.UTF8.GetString(r.Take(len));
                if (len > 0 && len <= 32 && name.All(c => !char.IsControl(c))) toon.Name = name;
                r.U();
                r.Take((int)r.U());
                for (int i = 0; i < 8; i++) r.S();
                r.F();
                r.Take(3);
                for (int i = 0; i < 26; i++) r.S();
                int level = r.S();
                if (level > 0 && level <= 400) toon.Level = level;
            } catch (InvalidDataException) { }
            // The equipment block has no fixed place in this message, so the whole body is
            // searched, and the old equipment stays when nothing is found.
            toon.Equip = FindEquipment(body) ?? toon.Equip;
            break;
        }
        case 15002: {
            if (r.Byte() != 1) return;
            // Here the block is at a fixed position; a block that fails validation throws and is
            // counted as an error.
            toon.Equip = ReadEquipment(r);
            break;
        }
        case 13006:
        case 13008: {
            // Type 13006 carries a counted list of spawns and 13008 exactly one, with the same
            // record layout.
            int n = type == 13006 ? (int)r.U() : 1;
            for (int i = 0; i < n; i++) {
                long ent = r.U();
                int tpl = (int)r.U();
                for (int j = 0; j < 5; j++) r.F();
                var v = new int[5];
                for (int j = 0; j < 5; j++) v[j] = r.S();
                r.F();
                r.F();
                // Of the five ints, the second is kept as maximum HP when positive and the fifth
                // as the level. A fight opened before its spawn was seen, and so with template 0,
                // gets both filled in.
                toon.Spawns[ent] = (tpl, v[4]);
                if (v[1] > 0) toon.MaxHp[ent] = v[1];
                if (toon.Fights.TryGetValue(ent, out var fight) && fight.Tpl == 0) {
                    fight.Tpl = tpl;
                    fight.Level = v[4];
                }
            }
            break;
        }
        case 13018: {
            int which = r.S();
            int level = r.S();
            // Only a record with selector 0 and a level from 1 to 400 is taken.
            if (which != 0 || level <= 0 || level > 400) return;
            toon.Level = level;
            break;
        }
        case 16001: {
            r.S();
            // Each record gives a skill and its learned level, then an int and a float that are
            // skipped.
            for (int i = 0, n = r.Count(); i < n; i++) {
                int skill = r.S();
                toon.Known.Add(skill);
                toon.Learned[skill] = r.S();
                r.S();
                r.F();
            }
            break;
        }
        case 13025: {
            int skill = r.S();
            // Undoes the record of a cast: the newest cast of this skill within 6 seconds and
            // every pending press of the skill are removed.
            int i = toon.Casts.FindLastIndex(x => x.skill == skill && t - x.t < 6);
            if (i >= 0) toon.Casts.RemoveAt(i);
            foreach (var k in toon.Pending.Keys.Where(k => k.Item1 == skill).ToList()) toon.Pending.Remove(k);
            break;
        }
        case 16003: {
            int skill = r.S();
            int level = r.S();
            float cooldown = r.F();
            toon.Known.Add(skill);
            toon.Learned[skill] = level;
            toon.ReadyAt[skill] = t + cooldown;
            // Cooldowns of 30 seconds or more mark the skill as long.
            if (cooldown >= 30) toon.LongSkills.Add(skill);
            // A positive cooldown refreshes the skill's pending presses to now and stamps its
            // newest cast within 1.5 seconds, on any target, as having gone off.
            if (cooldown > 0) {
                foreach (var k in toon.Pending.Keys.Where(k => k.Item1 == skill).ToList()) toon.Pending[k] = t;
                Confirm(toon, skill, -1, t, 1.5);
            }
            break;
        }
        case 15017: {
            // The buff list is rebuilt from scratch, so a buff missing from this message has
            // ended. SeenBuffs only grows. The stats block follows the statuses in the same body.
            toon.Buffs.Clear();
            foreach (var s in StatusList(r)) {
                toon.Buffs[s.Id] = Expiry(t, s.Secs);
                toon.SeenBuffs.Add(s.Id);
            }
            ReadStats(r, toon);
            break;
        }
        case 15015:
            ReadStats(r, toon);
            break;
        case 15018: {
            // Two lists of the same shape follow each other; each entry is an NPC flag, an entity
            // and that entity's statuses.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0, n = r.Count(); i < n; i++) {
                    bool npc = r.Byte() == 1;
                    long ent = r.U();
                    if (npc) toon.Npcs.Add(ent); else toon.Players.Add(ent);
                    Others(t, toon, ent, StatusList(r));
                }
            break;
        }
        case 13019:
            Damage(t, toon, r, body);
            break;
        }
    }

    void Damage(double t, Toon toon, Reader r, byte[] body) {
        // Two leading ints are skipped. Each row is ten ints: an unused one, source, target, kind,
        // skill, damage, target HP after, outcome, hit id and crit flag.
        r.S();
        r.S();
        for (int i = 0, n = r.Count(); i < n; i++) {
            r.S();
            int source = r.S();
            int target = r.S();
            int kind = r.S();
            int skill = r.S();
            int damage = r.S();
            int hp = r.S();
            int outcome = r.S();
            int id = r.S();
            int crit = r.S();
            // A row with a non-zero id is dropped if the same source, target, skill and id came in
            // during the last 30 seconds. The map is cleared once it holds more than 5000 rows.
            if (id != 0) {
                var key = ((long)source, (long)target, skill, id);
                if (toon.RecentHits.TryGetValue(key, out double seenAt) && t - seenAt < FightIdle) continue;
                if (toon.RecentHits.Count > 5000) toon.RecentHits.Clear();
                toon.RecentHits[key] = t;
            }
            // This filter comes after the repeat check, so filtered rows are still recorded as
            // seen.
            if (OnlyMine && toon.Me != 0 && source != toon.Me) continue;
            if (hp <= 0) toon.Dead.Add(target); else toon.Dead.Remove(target);
            // While the character is unknown, a row that matches a pending press of the same skill
            // on the same target within 4 seconds is a vote for its source. The second vote for
            // one source names it as the character.
            if (toon.Me == 0 && toon.Pending.TryGetValue((skill, target), out double pressed) && t - pressed < 4) {
                toon.MeVotes[source] = toon.MeVotes.TryGetValue(source, out int votes) ? votes + 1 : 1;
                if (toon.MeVotes[source] >= 2) {
                    toon.Me = source;
                    Log(t, "me = " + source);
                }
            }
            // Outcomes 1 to 6 and 12 are misses. A miss clears the pending press so Others can't
            // later credit the character with a status from it.
            bool missed = outcome >= 1 && outcome <= 6 || outcome == 12;
            if (source == toon.Me && missed) toon.Pending.Remove((skill, target));
            // Fight tracking needs the character to be known and the target to be a known spawn or
            // NPC.
            if (toon.Me != 0 && (toon.Spawns.ContainsKey(target) || toon.Npcs.Contains(target))) {
                toon.Spawns.TryGetValue(target, out var spawn);
                // Only positive damage can be turned into a heal; healed records that it was.
                bool healed = damage > 0 && (damage = Reverse(toon, source, target, damage, hp, t)) < 0;
                bool landed = !missed;
                // A fight opens on positive damage, or on a landed skill use whose aggro formula
                // has a positive multiplier even when it does no damage.
                bool counts = damage > 0 || landed && kind == 1 && Data.AggroSkill.TryGetValue(skill, out var formula) && formula.Item1 > 0;
                // Only the character's own hit opens a fight, and not within 10 seconds of killing
                // the same entity, so late rows after a kill don't open a new one.
                if (!toon.Fights.TryGetValue(target, out var fight) && source == toon.Me && counts
                    && (!toon.KilledAt.TryGetValue(target, out double killed) || !(t - killed < 10)))
                    fight = Join(toon, target, spawn.Item1, spawn.Item2, t);
                // Once a fight exists or the target dies the pre-fight record goes; before that,
                // damage from anyone keeps it alive.
                if (fight != null || hp <= 0) toon.Pre.Remove(target);
                else if (damage > 0) Touch(toon, target, t);
                if (fight != null) {
                    long before = fight.HpBefore;
                    if (damage > 0 && fight.ShieldLeft > 0 && t <= fight.ShieldUntil && fight.HitHp >= 0) {
                        // The shield takes the part of the hit that HP did not lose, capped by
                        // what is left of it. For example: shield 500, HP 10000 before, 800
                        // damage, HP 9600 after. The drop is 400, so 400 is absorbed, 400 is
                        // counted as damage, and 100 shield is left.
                        int absorbed = (int)Math.Min(fight.ShieldLeft, Math.Min(damage, Math.Max(0L, damage - Math.Max(0L, fight.HitHp - hp))));
                        if (absorbed > 0) {
                            fight.ShieldLeft -= absorbed;
                            damage -= absorbed;
                            fight.Absorbed[fight.ShieldName] = (fight.Absorbed.TryGetValue(fight.ShieldName, out long was) ? was : 0) + absorbed;
                        }
                    }
                    // Damage or healing from anyone keeps the fight alive, and All totals
                    // everyone's damage on the target.
                    if (damage > 0) {
                        fight.Last = t;
                        fight.All += damage;
                    }
                    if (damage < 0) {
                        fight.Last = t;
                        fight.Healed -= damage;
                        // Ordinary heals are named after the skill, or Regeneration when the skill
                        // is 0. Heals caused through Negative Energy get the " (Negative Energy)"
                        // suffix, and an "Ally's " prefix when the source isn't the character.
                        // HealLines groups by exactly these strings.
                        string by = !healed
                            ? (skill == 0 ? "Regeneration" : Data.Skill(skill))
                            : (source == toon.Me ? "" : "Ally's ") + SourceName(kind, skill) + " (Negative Energy)";
                        fight.Heals.TryGetValue(by, out var heal);
                        fight.Heals[by] = (heal.Item1 - damage, heal.Item2 + 1);
                    }
                    if (source == toon.Me) {
                        // Totals are keyed by display name, so every DoT of one status, and every
                        // auto-attack, share a row.
                        string name = SourceName(kind, skill);
                        if (!fight.BySkill.TryGetValue(name, out var total))
                            fight.BySkill[name] = total = new SkillTotal { Icon = SourceIcon(kind, skill) };
                        total.Damage += Math.Max(damage, 0);
                        // Hits counts every row, misses included; Landed counts only rows that
                        // weren't misses.
                        total.Hits++;
                        fight.Mine += Math.Max(damage, 0);
                        if (landed) total.Landed++;
                        double? aggro = Aggro(toon, kind, skill, Math.Max(damage, 0), landed);
                        if (aggro.HasValue) total.Aggro += aggro.Value;
                        else total.AggroMissing++;
                        // A skill use confirms the cast on this target and adds the target to the
                        // newest matching cast's hit set, so a cast that hit several targets
                        // counts for each.
                        if (kind != 0 && kind != 2) {
                            Confirm(toon, skill, target, t, 5, true);
                            toon.Casts.LastOrDefault(x => x.skill == skill && t - x.t >= 0 && t - x.t < 5)?.hit.Add(target);
                        }
                        // Crits count only on damaging hits; MyDamage gives EndFight the time
                        // series for peak DPS.
                        if (damage > 0) {
                            fight.MyDamage.Add((t, damage));
                            fight.MyLast = t;
                            fight.MyHits++;
                            if (crit != 0) {
                                total.Crits++;
                                fight.MyCrits++;
                            }
                        }
                        // DoT ticks count as neither melee nor skill hits.
                        if (damage > 0 && kind == 0) fight.MyMelee++;
                        else if (damage > 0 && kind != 2) fight.MySkill++;
                        if (hp <= 0 && damage > 0) {
                            fight.KillingBlow = damage;
                            // Overkill is the part of the killing blow beyond the last HP seen, so
                            // a 1000 blow on 300 HP has 700 overkill; −1 when no HP was seen.
                            fight.Overkill = before >= 0 ? Math.Max(0L, damage - before) : -1;
                        }
                        // Kept by hit id so a hit the server later takes back can be subtracted
                        // exactly.
                        if (id != 0) fight.MyHitsById[id] = (name, Math.Max(damage, 0), kind, landed, damage > 0 && crit != 0, aggro);
                    }
                    // HpBefore feeds Reverse and the end-of-message HP list, HitHp the shield
                    // split, and HpMax the damage estimate in EndFight.
                    fight.HpBefore = hp;
                    fight.HitHp = hp;
                    fight.HpMax = Math.Max(fight.HpMax, hp);
                    if (hp <= 0) EndFight(toon, fight, t, true);
                }
            }
            // The character's hits on anything but itself and players feed the rolling 30-second
            // damage list, the DoT records and the last-hits list, whether or not a fight is open.
            if (source == toon.Me && toon.Me != 0 && target != toon.Me && !toon.Players.Contains(target)) {
                if (damage > 0) {
                    toon.Recent.Add((t, damage));
                    toon.Recent.RemoveAll(x => t - x.Item1 > FightIdle);
                }
                if (kind == 2) {
                    toon.Dots.TryGetValue((target, skill), out var dot);
                    // When a DoT's ticks change sign, from damage to healing or back, the old
                    // record is kept under the negated status id and a fresh one starts.
                    bool flipped = dot != null && dot.Ticks > 0 && damage != 0 && (damage < 0) != (dot.Total < 0);
                    if (flipped) toon.Dots[(target, -skill)] = dot;
                    // A new record also starts after a recast or a gap of more than 12 seconds
                    // between ticks.
                    if (dot == null || flipped || dot.Recast || t - dot.Last > 12)
                        toon.Dots[(target, skill)] = dot = new Dot { First = t, Name = Data.Status(skill), Icon = Data.StatusTile(skill) };
                    dot.Last = t;
                    dot.Total += damage;
                    dot.Ticks++;
                    if (crit != 0) dot.Crits++;
                    // Above 200 records, those idle for over 60 seconds are removed.
                    if (toon.Dots.Count > 200)
                        foreach (var k in toon.Dots.Where(x => t - x.Value.Last > 60).Select(x => x.Key).ToList()) toon.Dots.Remove(k);
                } else {
                    toon.Hits.Add(new Hit { T = t, Name = kind == 0 ? "Auto" : Data.Skill(skill), Icon = kind == 0 ? -1 : Data.SkillTile(skill),
                        Damage = damage, Outcome = outcome, Kind = kind, Crit = crit != 0 });
                    // Only the last 40 non-DoT rows are kept.
                    if (toon.Hits.Count > 40) toon.Hits.RemoveAt(0);
                }
            }
        }
        // The trailing sections are optional; a read failure inside them stops quietly and keeps
        // what was already applied.
        if (r.P < body.Length) {
            try {
                // Hits taken back by the server, then the final HP of what was hit.
                for (int i = 0, n = r.Count(); i < n; i++) {
                    r.S();
                    int source = r.S();
                    int target = r.S();
                    int id = r.S();
                    // Only the character's own recorded hits in open fights can be taken back;
                    // each one is removed from every total it was added to.
                    if (source == toon.Me && toon.Fights.TryGetValue(target, out var fight) && fight.MyHitsById.TryGetValue(id, out var hit)) {
                        fight.MyHitsById.Remove(id);
                        fight.Mine -= hit.Item2;
                        fight.All -= hit.Item2;
                        if (fight.BySkill.TryGetValue(hit.Item1, out var total)) {
                            total.Damage -= hit.Item2;
                            total.Hits--;
                            if (hit.Item4) total.Landed--;
                            if (hit.Item5) {
                                total.Crits--;
                                fight.MyCrits--;
                            }
                            if (hit.Item6.HasValue) total.Aggro -= hit.Item6.Value;
                            else total.AggroMissing--;
                        }
                        if (hit.Item2 > 0) {
                            fight.MyHits--;
                            if (hit.Item3 == 0) fight.MyMelee--;
                            else if (hit.Item3 != 2) fight.MySkill--;
                            // The time lists don't carry hit ids, so the newest entry with the
                            // same damage is removed, and for the last-hits list also the same
                            // kind.
                            int j = fight.MyDamage.FindLastIndex(x => x.Item2 == hit.Item2);
                            if (j >= 0) fight.MyDamage.RemoveAt(j);
                            j = toon.Recent.FindLastIndex(x => x.Item2 == hit.Item2);
                            if (j >= 0) toon.Recent.RemoveAt(j);
                            j = toon.Hits.FindLastIndex(x => x.Damage == hit.Item2 && x.Kind == hit.Item3);
                            if (j >= 0) toon.Hits.RemoveAt(j);
                        }
                    }
                }
                // The rest of the body is records of a mob flag, an entity and its HP. An HP drop
                // keeps the fight alive, and HP at or below zero ends it as a kill.
                while (r.P < body.Length) {
                    bool mob = r.S() == 1;
                    long ent = r.S();
                    int hp = r.S();
                    if (mob && toon.Fights.TryGetValue(ent, out var fight)) {
                        if (fight.HpBefore >= 0 && hp < fight.HpBefore) fight.Last = t;
                        fight.HpMax = Math.Max(fight.HpMax, hp);
                        fight.HpBefore = hp;
                        if (hp <= 0) {
                            toon.Dead.Add(ent);
                            EndFight(toon, fight, t, true);
                        }
                    }
                }
            } catch (InvalidDataException) { }
        }
    }

    // Statuses on another entity: feeds the fight's timeline, shields, and which of the target's
    // debuffs are the character's own.
    void Others(double t, Toon toon, long ent, List<Status> list) {
        // Past 2000 tracked entities both maps are emptied together, so a status list never lacks
        // its timestamp.
        if (toon.EntStatus.Count > 2000) {
            toon.EntStatus.Clear();
            toon.EntStatusAt.Clear();
        }
        toon.EntStatusAt[ent] = t;
        // The previous list is taken before it is replaced, so Longer and the ownership pass below
        // can compare old and new.
        toon.EntStatus.TryGetValue(ent, out var before);
        toon.EntStatus[ent] = list;
        // True for a status that is new, or whose remaining seconds went up, which means it was
        // reapplied.
        bool Longer(Status s) {
            return !before.Any(o => o.Id == s.Id) || s.Secs > before.First(o => o.Id == s.Id).Secs;
        }
        if (toon.Fights.TryGetValue(ent, out var fight)) {
            // A new or refreshed status keeps the fight alive, and every status list adds a
            // snapshot to the fight's timeline.
            if (before != null && list.Any(Longer)) fight.Last = t;
            fight.Timeline.Add((t, Parts(list, t)));
            foreach (var st in list)
                if (Data.Shield.TryGetValue(st.Id, out var levels) && levels.Length != 0
                    && (before == null || !before.Any(o => o.Id == st.Id))) {
                    // A newly seen shield status sets the shield from its level's entry: level 0
                    // or 1 uses the first entry, and levels past the table use the last. The
                    // shield is believed for its duration plus 5 seconds.
                    var shield = levels[Math.Max(0, Math.Min(levels.Length - 1, st.Level - 1))];
                    fight.ShieldLeft = shield.Item1;
                    fight.ShieldUntil = t + shield.Item2 + 5;
                    fight.ShieldName = Data.Status(st.Id);
                    fight.ShieldId = st.Id;
                }
            // When the shield status disappears, the shield is believed for at most another 1.5
            // seconds.
            if (fight.ShieldLeft > 0 && !list.Any(x => x.Id == fight.ShieldId))
                fight.ShieldUntil = Math.Min(fight.ShieldUntil, t + 1.5);
        } else if (toon.Npcs.Contains(ent) && !toon.Dead.Contains(ent)) {
            // Whether a recent pre-fight record existed is decided before Touch, since Touch adds
            // its own snapshot when it creates a record.
            bool open = toon.Pre.TryGetValue(ent, out var pre) && t - pre.Last <= FightIdle;
            // A new or refreshed status that lowers any stat on a live NPC starts or extends a
            // pre-fight record.
            if (list.Any(s => Data.Shifts(s).Any(x => x.Item2 < 0) && (before == null || Longer(s)))) Touch(toon, ent, t);
            if (open) pre.Timeline.Add((t, Parts(list, t)));
        }
        var present = new HashSet<int>();
        foreach (var s in list) {
            present.Add(s.Id);
            var key = (ent, s.Id);
            int j = before?.FindIndex(o => o.Id == s.Id) ?? -1;
            // A status is claimed by the character only when it is new or its time went up, and a
            // pending press on this entity within 3 seconds maps to it; those presses are used up.
            // For example, a press at 100 claims a 25-second status seen at 101. The same status
            // seen at 112 with more time but a different ability is not claimed, because the press
            // is 12 seconds old, so it goes to Theirs.
            var casts = j >= 0 && s.Secs <= before[j].Secs
                ? new List<(int, long)>()
                : toon.Pending.Where(p => p.Key.Item2 == ent && t - p.Value < 3 && Data.SkillStatus.TryGetValue(p.Key.Item1, out int status) && status == s.Id)
                    .Select(p => p.Key).ToList();
            foreach (var k in casts) toon.Pending.Remove(k);
            if (casts.Count > 0) {
                toon.Mine[key] = (s.Ability, s.Mod, Expiry(t, s.Secs), s.Level);
                toon.Theirs.Remove(key);
                toon.MyDebuffs.Add(s.Id);
            } else if (toon.Mine.TryGetValue(key, out var mine)) {
                if (mine.Item1 != s.Ability || mine.Item2 != s.Mod) {
                    toon.Mine.Remove(key);
                    var was = new Status { Id = s.Id, Level = mine.Item4, Ability = mine.Item1, Mod = mine.Item2 };
                    double now = Removes(s);
                    double then = Removes(was);
                    int dir = double.IsNaN(now)
                        ? Math.Sign(Math.Round(Strength(s) - Strength(was), 3))
                        : Math.Sign(Math.Round(now) - Math.Round(then));
                    toon.Theirs[key] = (dir, Expiry(t, s.Secs), now, then);
                    if (dir < 0)
                        Say(t, toon, Data.Status(s.Id) + " WEAKER" + (double.IsNaN(now) ? "" : $" −{now:N0} (you −{then:N0})"), true, s.Id);
                } else toon.Mine[key] = (mine.Item1, mine.Item2, Expiry(t, s.Secs), mine.Item4);
            } else if (toon.Theirs.TryGetValue(key, out var theirs))
                toon.Theirs[key] = (theirs.Item1, Expiry(t, s.Secs), theirs.Item3, theirs.Item4);
        }
        // Records of others' statuses that no longer appear on this entity are dropped.
        foreach (var k in toon.Theirs.Keys.Where(k => k.Item1 == ent && !present.Contains(k.Item2)).ToList()) toon.Theirs.Remove(k);
        foreach (var k in toon.Mine.Keys.Where(k => k.Item1 == ent && !present.Contains(k.Item2)).ToList()) {
            // A claimed status that vanished is reported only on the current live target:
            // "removed" when more than 2 seconds were left, "expired" otherwise. A status due at
            // 147 and gone at 147 counts as expired.
            double left = toon.Mine[k].Item3 - t;
            toon.Mine.Remove(k);
            if (!toon.Dead.Contains(ent) && ent == toon.Target)
                Say(t, toon, Data.Status(k.Item2) + (left > 2 ? " removed" : " expired"), left > 2, k.Item2);
        }
        // Presses older than 10 seconds can no longer claim anything.
        foreach (var k in toon.Pending.Where(p => t - p.Value > 10).Select(p => p.Key).ToList()) toon.Pending.Remove(k);
    }

    // Statuses expire after their remaining seconds; a negative count never expires.
    public static double Expiry(double t, int secs) { return secs < 0 ? double.PositiveInfinity : t + secs; }

    /// <summary>
    /// Ends every open fight on every Toon at its last activity, as not killed.
    /// </summary>
    public void Flush() {
        foreach (var toon in Toons.Values)
            foreach (var f in toon.Fights.Values.ToList())
                EndFight(toon, f, f.Last, false);
    }

    // What a shift actually does: measured against the template's own base and floored at the
    // engine's minimum.
    static double InForce(int tpl, string stat, double shift) {
        // For example, with base 3000 a shift of −3000 is floored at 150, so its effect is −2850.
        return Data.MobBase.TryGetValue(tpl, out var d) && d.TryGetValue(stat, out var b)
            ? Floored(b, shift, FloorOf(stat)) - b : shift;
    }

    /// <summary>
    /// The value after the shift, held at no less than the floor share of base and never below
    /// zero.
    /// </summary>
    static double Floored(double baseValue, double shift, double floor) {
        return Math.Max(Math.Max(baseValue + shift, floor * baseValue), 0);
    }

    /// <summary>
    /// The larger of casts and hit rows is the denominator, so a −1 meaning "casts unknown" falls
    /// back to hits. 12 casts, 100 rows and 75 landed give 75%.
    /// </summary>
    public static double HitRate(int casts, int hits, int landed) {
        return Math.Max(casts, hits) > 0 ? (double)landed / Math.Max(casts, hits) : 0;
    }

    /// <summary>
    /// 1106876 prints as "1.1M", 490000 as "490k", and values under 10000 with digit grouping.
    /// </summary>
    public static string K(double x) {
        return x >= 1e6 ? (x / 1e6).ToString("0.0") + "M" : x >= 1e4 ? (x / 1e3).ToString("0") + "k" : x.ToString("N0");
    }

    // Heals caused through Negative Energy are folded into who caused them; everything else is
    // listed by its source.
    public static IEnumerable<string> HealLines(IEnumerable<(string Name, long Amount, int Count)> heals) {
        // Heals caused through Negative Energy are summed into one line for the character or one
        // for allies, printed as a total; other sources print as count × average, such as
        // "Regeneration 1 × 50".
        var kind = heals
            .GroupBy(x => x.Name.EndsWith("(Negative Energy)") ? x.Name.StartsWith("Ally's ") ? "Allies healed it" : "You healed it" : x.Name)
            .Select(g => (Key: g.Key, Amount: g.Sum(x => x.Amount), Count: g.Sum(x => x.Count), Plain: g.Key.EndsWith(" healed it")))
            .OrderByDescending(x => x.Amount);
        return kind.Select(x => x.Plain ? $"{x.Key} {x.Amount:N0}" : $"{x.Key} {x.Count} × {x.Amount / x.Count:N0}");
    }

    public static string Dur(double x) {
        // Minutes and seconds, with the fraction dropped: 379.5 seconds gives "6:19".
        return $"{(int)x / 60}:{(int)x % 60:00}";
    }
    /// <summary>
    /// Uses the Unicode minus sign; zero prints with "+".
    /// </summary>
    public static string Signed(double x) { return (x < 0 ? "−" : "+") + Math.Abs(x).ToString("N0"); }

    static double? BaseOf(int tpl, string stat) {
        // Null when the template or the stat has no known base.
        return Data.MobBase.TryGetValue(tpl, out var d) && d.TryGetValue(stat, out int b) ? b : default(double?);
    }

    static string StatLabel(List<(string Stat, double Shift)> sh) {
        // Three shifts led by Piercing are labelled Physical; anything else joins its stat names
        // with "/".
        return sh.Count == 3 && sh[0].Stat == "Piercing"
            ? "Physical"
            : string.Join("/", sh.Select(y => y.Stat));
    }

    public static MobView MobInfo(Toon toon, double now = double.NaN) {
        // No view when there's no target, the target is dead, it was killed and has no open fight,
        // or it is neither a known spawn nor an NPC.
        if (toon.Target == 0 || toon.Dead.Contains(toon.Target)
            || toon.KilledAt.ContainsKey(toon.Target) && !toon.Fights.ContainsKey(toon.Target)
            || !toon.Spawns.ContainsKey(toon.Target) && !toon.Npcs.Contains(toon.Target)) return null;
        toon.Spawns.TryGetValue(toon.Target, out var sp);
        toon.Fights.TryGetValue(toon.Target, out var fight);
        // A target not in Spawns reads as template 0 and level 0.
        var v = new MobView { Name = Data.Mob(sp.Item1), Level = sp.Item2, Fight = fight, Placeholder = Data.Placeholder.Contains(sp.Item1) };
        // Statuses already expired by now are left out.
        if (!toon.EntStatus.TryGetValue(toon.Target, out var list)) list = new List<Status>();
        if (!double.IsNaN(now) && toon.EntStatusAt.TryGetValue(toon.Target, out var stamp))
            list = list.Where(x => Expiry(stamp, x.Secs) > now).ToList();
        // Net shift per stat, summed over every live status on the target.
        var rows = list
            .SelectMany(Data.Shifts)
            .GroupBy(x => x.Item1)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Item2));
        foreach (var st in StatOrder) {
            rows.TryGetValue(st, out double shift);
            var baseValue = BaseOf(sp.Item1, st);
            // A stat gets a row when its base is known, it is shifted, or the template is a
            // placeholder.
            if (baseValue != null || shift != 0 || v.Placeholder)
                v.Stats.Add(new StatRow { Stat = st, Base = baseValue, Change = InForce(sp.Item1, st, shift), Conf = Data.Confidence(sp.Item1, st) });
        }
        foreach (var x in list) {
            var shifts = Data.Shifts(x).ToList();
            // Statuses that shift stats are listed with the first shift's amount; others are
            // listed once by name.
            if (shifts.Count > 0)
                v.Debuffs.Add((Data.StatusTile(x.Id), Data.Status(x.Id), StatLabel(shifts), shifts[0].Item2));
            else if (v.Others.All(o => o.Item2 != Data.Status(x.Id)))
                v.Others.Add((Data.StatusTile(x.Id), Data.Status(x.Id)));
        }
        return v;
    }

    // Stamp the last cast of this skill on this target as having hit.
    static void Confirm(Toon toon, int skill, long target, double t, double within, bool byHit = false) {
        // With byHit, nothing changes while a matching cast in the window is already stamped, so
        // later hits in that window don't stamp an earlier cast. A target of −1 matches any
        // target.
        if (byHit && toon.Casts.Any(x => x.ok && x.skill == skill && (target < 0 || x.target == target) && t - x.t >= 0 && t - x.t < within)) return;
        int i = toon.Casts.FindLastIndex(x => x.skill == skill && (target < 0 || x.target == target) && t - x.t >= 0 && t - x.t < within);
        if (i >= 0) toon.Casts[i].ok = true;
    }

    // A login as a different character: everything known about the previous one goes.
    void NewCharacter(Toon toon) {
        // Fights are closed first, while the old name and level are still set, so their summaries
        // carry them. World data such as Spawns, MaxHp, Npcs, Players, EntStatus and Pre stays,
        // and the caller sets Me afterwards.
        foreach (var f in toon.Fights.Values.ToList()) EndFight(toon, f, f.Last, false);
        toon.Name = null;
        toon.Target = 0;
        toon.LastAction = 0;
        toon.LastFight = null;
        toon.Buffs.Clear();
        toon.SeenBuffs.Clear();
        toon.Known.Clear();
        toon.LongSkills.Clear();
        toon.ReadyAt.Clear();
        toon.Pending.Clear();
        toon.Mine.Clear();
        toon.Theirs.Clear();
        toon.MyDebuffs.Clear();
        toon.MeVotes.Clear();
        toon.Casts.Clear();
        toon.Hits.Clear();
        toon.Recent.Clear();
        toon.Dots.Clear();
        toon.Alerts.Clear();
        toon.KilledAt.Clear();
        toon.Dead.Clear();
        toon.Stat.Clear();
        toon.Abil.Clear();
        toon.Learned.Clear();
        toon.Compiled.Clear();
        toon.Equip = null;
        toon.FullStats = false;
    }

    /// <summary>
    /// The largest shift when the status has one, otherwise a key that orders by level, then
    /// ability, then mod.
    /// </summary>
    static double Strength(Status s) {
        return !double.IsNaN(Removes(s)) ? Removes(s)
            : s.Level * 1e6 + s.Ability + s.Mod / 1000;
    }

    /// <summary>
    /// NaN marks a status that shifts no stat.
    /// </summary>
    static double Removes(Status s) {
        var shifts = Data.Shifts(s).ToList();
        return shifts.Count > 0 ? Math.Abs(shifts.Max(x => Math.Abs(x.Item2))) : double.NaN;
    }

    /// <summary>
    /// Returns true only when every scenario below gives its expected result. It uses a fresh
    /// Decoder and Toons, and swaps HistoryFile.Path for a temporary file while the history part
    /// runs.
    /// </summary>
    public static bool SelfTest() {
        Status Barbed(int secs, float ability) {
            return new Status { Id = Data.SkillStatus[52], Level = 35, Secs = secs, Ability = ability, Mod = 437.88f };
        }
        var dec = new Decoder();
        var toon = new Toon { Target = 7 };
        // Ownership scenario: a press at 100 claims the status at 101, shorter time with the same
        // ability just ticks, and more time with a lower ability after the press has aged becomes
        // an overwrite with a WEAKER alert. A stronger overwrite raises no alert, and an empty
        // list at 147 reports the status as expired.
        toon.Pending[(52, 7L)] = 100;
        dec.Others(101, toon, 7, new List<Status> { Barbed(25, 5870) });
        bool claimed = toon.Mine.ContainsKey((7L, 25));
        dec.Others(110, toon, 7, new List<Status> { Barbed(16, 5870) });
        bool ticking = toon.Mine.ContainsKey((7L, 25)) && toon.Alerts.Count == 0;
        dec.Others(112, toon, 7, new List<Status> { Barbed(25, 5000) });
        bool weaker = !toon.Mine.ContainsKey((7L, 25)) && toon.Alerts.Any(a => a.Bad && a.Text == "Barbed Shot WEAKER")
            && toon.Theirs.TryGetValue((7L, 25), out var theirs) && theirs.Item1 < 0;
        toon.Pending[(52, 7L)] = 113;
        dec.Others(114, toon, 7, new List<Status> { Barbed(26, 5870) });
        int alerts = toon.Alerts.Count;
        dec.Others(116, toon, 7, new List<Status> { Barbed(27, 6500) });
        weaker &= toon.Alerts.Count == alerts && toon.Theirs[(7L, 25)].Item1 > 0;
        toon.Pending[(52, 7L)] = 117;
        dec.Others(118, toon, 7, new List<Status> { Barbed(25, 6500) });
        weaker &= !toon.Mine.ContainsKey((7L, 25));
        toon.Pending[(52, 7L)] = 120;
        dec.Others(121, toon, 7, new List<Status> { Barbed(26, 5870) });
        dec.Others(147, toon, 7, new List<Status>());
        bool expired = toon.Alerts.Last().Text == "Barbed Shot expired";

        string historyPath = HistoryFile.Path;
        HistoryFile.Path = Path.GetTempFileName();
        long errors = dec.Errors;
        bool survived = true;
        try {
            // A one-frame capture whose body can't be reassembled; it must be counted in Errors
            // and not escape Feed.
            dec.Feed(200, "203.0.113.9", 21000, "203.0.113.4", 5000, new byte[] { 67, 1, 0, 24, 0, 1, 255, 255 });
        } catch (Exception) {
            survived = false;
        }
        survived &= dec.Errors > errors;

        // A summary written and read back through HistoryFile must keep every field the
        // comparisons below check, and labelling and deleting must leave only the labelled entry.
        var saved = new Summary { T = 1.79147381829e9, Secs = 379.5, CritRate = 0.08, PeakDps = 5772.4, Mine = 1106876, All = 8500000, Died = true,
            Level = 220, Name = "Bloodthorn the Ravenous", Title = "Bloodthorn the Ravenous (220) · killed in 6:19", Lines = new List<string> { "You: ..." } };
        saved.Skills.Add(("Ice Shards", 12, 490000L, 100, 100, 75, 9));
        var heat = new StatRow { Stat = "Heat", Base = 3000, Change = -2659, Applied = -3047, Uptime = 1, Maxed = 0.8, Peak = -2850 };
        heat.Sources.Add(("Lure of Fire", 5, -2306.0, 0.91));
        saved.Avg.Add(heat);
        saved.Avg.Add(new StatRow { Stat = "Physical", Base = null, Change = -394, Applied = -394, Uptime = 0.34 });
        saved.Healed = 50;
        saved.Heals.Add(("Regeneration", 50L, 1));
        saved.Tpl = 123;
        saved.Who = "Tester";
        saved.YourLevel = 215;
        saved.Aggro.Add(("Taunt", 39, 2262271L, true));
        HistoryFile.Append(new Summary { T = 1, Secs = 1, Name = "Older", Title = "Older", Lines = new List<string>() });
        HistoryFile.Append(saved);
        var loaded = new List<Summary>();
        HistoryFile.Load(loaded, 1);
        bool stored = File.ReadLines(HistoryFile.Path).Count(l => l.StartsWith("F\t")) == 2;
        HistoryFile.SetLabel(loaded.Single(), "Tester's Bloodthorn");
        var everything = new List<Summary>();
        HistoryFile.Load(everything, 10);
        HistoryFile.Delete(new[] { everything.First(x => x.Name == "Older") });
        var remaining = new List<Summary>();
        HistoryFile.Load(remaining, 10);
        stored &= remaining.Count == 1 && remaining[0].Label == "Tester's Bloodthorn" && remaining[0].Name == saved.Name && remaining[0].Healed == 50;
        File.Delete(HistoryFile.Path);
        HistoryFile.Path = historyPath;

        var back = loaded.Single();
        bool same = back.T == saved.T && back.PeakDps == saved.PeakDps && back.Mine == saved.Mine && back.Died && back.Name == saved.Name
            && back.Skills.Single().Damage == 490000 && back.Skills.Single().Casts == 100 && back.Skills.Single().Landed == 75
            && back.Skills.Single().Crits == 9 && back.Avg.Count == 2
            && back.Avg[0].Base == 3000 && back.Avg[0].Maxed == 0.8 && back.Avg[0].Peak == -2850
            && back.Avg[0].Sources.Single().Name == "Lure of Fire" && !back.Avg[1].Base.HasValue && back.Lines.Single() == "You: ..."
            && back.Healed == 50 && back.Heals.Single().Amount == 50 && back.Tpl == 123 && back.Who == "Tester" && back.YourLevel == 215;
        bool text = same && stored && back.Aggro.Single() is var aggroRow
            && aggroRow.Name == "Taunt" && aggroRow.Icon == 39 && aggroRow.Aggro == 2262271 && aggroRow.SomeUnknown;
        text &= BuilderText(saved) == "The Codex resists v1 | Bloodthorn the Ravenous | Piercing 394 | Slashing 394 | Crushing 394 | Heat 2659 | Cold 0 | Magic 0 | Defence 0 | Evasion 0";
        // With base 4000 and a spread of −3900 for 100 seconds and −2800 for 200 seconds,
        // EquivalentChange must round to 3319 at level 220 and to 3339 when the character's level
        // is 180.
        var proteus = new Summary { Name = "Proteus Prime", Level = 220, Secs = 300 };
        proteus.Avg.Add(new StatRow { Stat = "Piercing", Base = 4000, Change = -3133.3333333333335 });
        proteus.Spread["Piercing"] = new Dictionary<double, double> { [-3900] = 100, [-2800] = 200 };
        text &= BuilderText(proteus) == "The Codex resists v1 | Proteus Prime | Piercing 3319 | Slashing 0 | Crushing 0 | Heat 0 | Cold 0 | Magic 0 | Defence 0 | Evasion 0";
        proteus.YourLevel = 180;
        // FillLevels must give each entry with no level the last level seen for the same
        // character, and leave other characters alone.
        var levels = new List<Summary> {
            new Summary { Who = "A" }, new Summary { Who = "A", YourLevel = 232 }, new Summary { Who = "B" },
            new Summary { Who = "A" }, new Summary { Who = "A", YourLevel = 233 }, new Summary { Who = "A" } };
        HistoryFile.FillLevels(levels);
        text &= string.Join(",", levels.Select(x => x.YourLevel)) == "232,232,0,232,233,233";
        text &= BuilderText(proteus).Contains("| Piercing 3339 |");

        // Aggro must stay unknown without equipment or the needed ability, be zero on a miss,
        // follow the formula once both are present, add gear bonuses, and pay 1.5 per damage point
        // otherwise.
        var tank = new Toon();
        tank.Stat[3] = 5676;
        tank.Abil[7] = 4550;
        tank.Learned[33] = 49;
        bool aggroOk = !Aggro(tank, 1, 33, 0, true).HasValue;
        tank.Equip = new int[EquipSlots];
        tank.Abil.Remove(7);
        tank.Abil[1] = 100;
        aggroOk &= !Aggro(tank, 1, 33, 0, true).HasValue;
        tank.Abil[7] = 4550;
        double taunt = Math.Ceiling(1332 + 942 * (1 + Math.Sqrt(45.5) + Math.Sqrt(709.5)));
        var gear = Data.GearAggro.First(kv => kv.Value.ContainsKey(33));
        aggroOk &= !Aggro(new Toon(), 1, 33, 0, true).HasValue && Aggro(tank, 1, 33, 0, false) == 0 && Aggro(tank, 1, 33, 0, true) == taunt;
        aggroOk &= Aggro(tank, 1, 8324, 0, true) == Math.Ceiling(549 + 267.8 * (1 + Math.Sqrt(45.5) + Math.Sqrt(709.5)));
        tank.Equip[0] = gear.Key;
        aggroOk &= Aggro(tank, 1, 33, 0, true) == taunt + gear.Value[33] && Aggro(tank, 0, 0, 1000, true) == 1500
            && Aggro(tank, 1, 46, 100, true) == 5130;

        // Reassign must move a fight onto a template with a known Heat base and re-floor its
        // averages against that base.
        int tpl = Data.MobBase.First(kv => kv.Value.ContainsKey("Heat")).Key;
        double baseHeat = Data.MobBase[tpl]["Heat"];
        var moved = new Summary { T = 3, Secs = 10, Name = Data.Mob(0), Title = "", Lines = new List<string>() };
        moved.Avg.Add(new StatRow { Stat = "Heat", Change = -baseHeat * 0.6, Applied = -baseHeat * 0.6, Uptime = 0.6, Peak = -baseHeat });
        moved.Spread["Heat"] = new Dictionary<double, double> { [-baseHeat] = 6 };
        Reassign(moved, tpl);
        var heatRow = moved.Avg.First(r => r.Stat == "Heat");
        bool reassigned = moved.Name == Data.Mob(tpl) && heatRow.Base == baseHeat
            && Math.Abs(heatRow.Change + (1 - FloorOf("Heat")) * baseHeat * 0.6) < 1e-6 && Math.Abs(heatRow.Maxed - 0.6) < 1e-9
            && moved.Lines.Any(l => l.StartsWith("Resists lowered"));

        // Reverse must leave hits alone without Negative Energy and turn them into capped heals
        // with it, for the character's own buff and for another source's status.
        var healer = new Toon { Me = 1 };
        healer.Fights[7] = new Fight { HpBefore = 1000 };
        bool reversed = Reverse(healer, 1, 7, 142, 1284, 10) == 142;
        healer.Buffs[NegativeEnergy] = 20;
        reversed &= Reverse(healer, 1, 7, 142, 1284, 10) == -284 && Reverse(healer, 1, 7, 142, 1200, 10) == -200
            && Reverse(healer, 1, 7, 142, 151000, 10) == -284 && Reverse(healer, 1, 7, 142, 858, 10) == 142
            && Reverse(healer, 1, 7, 142, 1284, 21) == 142;
        healer.EntStatus[2] = new List<Status> { new Status { Id = NegativeEnergy, Secs = 7 } };
        healer.EntStatusAt[2] = 5;
        reversed &= Reverse(healer, 2, 7, 100, 1200, 10) == -200 && Reverse(healer, 2, 7, 100, 1200, 13) == 100
            && Reverse(healer, 2, 8, 100, 0, 10) == -200;

        // A debuff seen at 100 before the fight joined at 108 and ended at 120 must give 12
        // seconds on the mob, a 20-second window, and full uptime for the lowered stats.
        var debuff = Data.SkillStatus.Values.Select(id => new Status { Id = id, Level = 1, Secs = 60, Ability = 1000, Mod = 100 })
            .First(x => Data.Shifts(x).Any(y => y.Item2 < 0));
        var watcher = new Toon { Me = 1 };
        watcher.Npcs.Add(9);
        dec.Others(100, watcher, 9, new List<Status> { debuff });
        var joined = Join(watcher, 9, 0, 0, 108);
        joined.Mine = 1000;
        dec.EndFight(watcher, joined, 120, true);
        var last = watcher.LastFight;
        bool lead = last != null && last.Secs == 12 && last.FightSecs == 20 && last.Avg.Count > 0
            && last.Avg.All(r => r.Stat is "Defence" or "Evasion" || Math.Abs(r.Uptime - 1) < 1e-9) && !watcher.Pre.ContainsKey(9)
            && last.Title.Contains("killed in 0:20 (you on it 0:12)");

        return claimed & ticking & weaker & expired & text & survived & reassigned & aggroOk & reversed & lead;
    }

    // Opens a fight, carrying over what was recorded on the target before it started.
    static Fight Join(Toon toon, long target, int tpl, int level, double t) {
        var fight = toon.Fights[target] = new Fight { Ent = target, Tpl = tpl, Level = level, Start = t, Begin = t, Last = t };
        // A pre-fight record from the last 30 seconds moves the window's start back to its first
        // activity and brings its timeline along. Otherwise the last status list is added with its
        // original stamp, so expiries stay correct.
        if (toon.Pre.TryGetValue(target, out var p) && t - p.Last <= FightIdle) {
            fight.Begin = p.Start;
            fight.Timeline.AddRange(p.Timeline);
        }
        else if (toon.EntStatus.TryGetValue(target, out var st) && toon.EntStatusAt.TryGetValue(target, out var stamp))
            fight.Timeline.Add((t, Parts(st, stamp)));
        toon.Pre.Remove(target);
        return fight;
    }

    // Notes activity on a mob before a fight on it is opened, so its debuffs can count from when
    // they began.
    static void Touch(Toon toon, long ent, double t) {
        // A new record starts when there is none or the last one is more than 30 seconds old. Past
        // 300 records, the stale ones are removed first.
        if (!toon.Pre.TryGetValue(ent, out var p) || t - p.Last > FightIdle) {
            if (toon.Pre.Count > 300)
                foreach (var k in toon.Pre.Where(x => t - x.Value.Last > FightIdle).Select(x => x.Key).ToList()) toon.Pre.Remove(k);
            p = toon.Pre[ent] = new Pre { Start = t };
            if (toon.EntStatus.TryGetValue(ent, out var es) && toon.EntStatusAt.TryGetValue(ent, out var stamp))
                p.Timeline.Add((t, Parts(es, stamp)));
        }
        p.Last = t;
    }

    // Each status's id, stat, shift and expiry out of a status list.
    static List<(int, string, double, double)> Parts(List<Status> list, double at) {
        // A status contributes one entry per stat it shifts; statuses with no shifts leave
        // nothing.
        return list.SelectMany(st => Data.Shifts(st).Select(x => (st.Id, x.Item1, x.Item2, Expiry(at, st.Secs)))).ToList();
    }

    internal static void Add(Dictionary<string, double> d, string k, double v) {
        d[k] = (d.TryGetValue(k, out double a) ? a : 0) + v;
    }

    void EndFight(Toon toon, Fight f, double end, bool died) {
        // The fight leaves the open set before anything else, so an early return below still
        // closes it, and a kill is stamped whether or not a summary follows.
        toon.Fights.Remove(f.Ent);
        if (died) {
            toon.KilledAt[f.Ent] = end;
            if (toon.KilledAt.Count > 500) toon.KilledAt.Clear();
        }
        double secs = end - f.Start;
        // No summary when the character did no damage, the fight is shorter than MinFight, or it
        // was left alive in under 5 seconds.
        if (f.Mine <= 0 || secs < MinFight || (!died && secs < 5)) return;
        secs = Math.Max(secs, 1);
        // From when the first debuff was seen to the end, at least as long as the fight itself.
        double whole = Math.Max(end - f.Begin, secs);
        var applied = new Dictionary<string, double>();
        var change = new Dictionary<string, double>();
        var uptime = new Dictionary<string, double>();
        var maxed = new Dictionary<string, double>();
        var peak = new Dictionary<string, double>();
        var sources = new Dictionary<(int, string), (double applied, double seconds)>();
        var spread = new Dictionary<string, Dictionary<double, double>>();
        bool KnownDefence(string st) {
            return st is "Defence" or "Evasion" && BaseOf(f.Tpl, st) != null;
        }
        // Each snapshot holds from its own time until the next snapshot, or the end, clamped to
        // the window. For example, a snapshot at 100 holding a status due at 105, followed by one
        // at 110, gives 100–105 with the status and 105–110 without it.
        for (int i = 0; i < f.Timeline.Count; i++) {
            double from = Math.Max(f.Timeline[i].Item1, f.Begin);
            double to = Math.Min(i + 1 < f.Timeline.Count ? f.Timeline[i + 1].Item1 : end, end);
            if (to - from <= 0) continue;
            // Segmented at every expiry inside the span, so a status counts only while it lasted.
            var cuts = f.Timeline[i].Item2.Select(p => p.Item4).Where(x => x > from && x < to).Append(from).Append(to).Distinct().OrderBy(x => x).ToList();
            for (int j = 0; j + 1 < cuts.Count; j++) {
                double dt = cuts[j + 1] - cuts[j];
                double at0 = cuts[j];
                var live = f.Timeline[i].Item2.Where(p => p.Item4 > at0).ToList();
                // Per stat: the seconds at each rounded total shift, shift × time applied, the
                // floored effect × time, time with any shift, time at the floor, and the lowest
                // shift seen.
                foreach (var stat in live.GroupBy(p => p.Item2)) {
                    var shift = stat.Sum(p => p.Item3);
                    if (!spread.TryGetValue(stat.Key, out var d)) spread[stat.Key] = d = new Dictionary<double, double>();
                    d.TryGetValue(Math.Round(shift, 1), out double prev);
                    d[Math.Round(shift, 1)] = prev + dt;
                    Add(applied, stat.Key, shift * dt);
                    Add(change, stat.Key, InForce(f.Tpl, stat.Key, shift) * dt);
                    if (shift != 0) Add(uptime, stat.Key, dt);
                    if (BaseOf(f.Tpl, stat.Key) is { } b && b + shift <= FloorOf(stat.Key) * b) Add(maxed, stat.Key, dt);
                    if (!peak.TryGetValue(stat.Key, out double best) || shift < best) peak[stat.Key] = shift;
                }
                foreach (var p in live) {
                    sources.TryGetValue((p.Item1, p.Item2), out var prev);
                    sources[(p.Item1, p.Item2)] = (prev.applied + p.Item3 * dt, prev.seconds + dt);
                }
            }
        }
        // Peak: the best ten seconds of your own hits, at least the whole fight's rate.
        double k = Math.Min(10, secs), peakDps = 0;
        double run = 0;
        // A window of k seconds slides over the character's hits in time order. With 1000 at 0,
        // 2000 at 5 and 3000 at 12 and k = 10, the hit at 0 falls out when the one at 12 arrives,
        // leaving 5000, or 500 DPS.
        for (int i = 0, j = 0; i < f.MyDamage.Count; i++) {
            run += f.MyDamage[i].Item2;
            while (f.MyDamage[i].Item1 - f.MyDamage[j].Item1 > k) run -= f.MyDamage[j++].Item2;
            peakDps = Math.Max(peakDps, run / k);
        }
        var sum = new Summary {
            T = end, Secs = secs, FightSecs = whole, Name = Data.Mob(f.Tpl), Level = f.Level,
            Died = died, Mine = f.Mine, Healed = f.Healed, Tpl = f.Tpl, Who = toon.Name, YourLevel = toon.Level,
            // A kill's known maximum HP where there is one, otherwise what was seen of it.
            All = Math.Max(f.All, died && toon.MaxHp.TryGetValue(f.Ent, out long mh) ? mh + f.Healed : f.HpMax - (died ? 0 : Math.Max(0, f.HpBefore)) + f.Healed),
            CritRate = f.MyHits > 0 ? (double)f.MyCrits / f.MyHits : 0, PeakDps = Math.Max(peakDps, f.Mine / secs),
        };
        sum.Title = TitleOf(sum);
        foreach (var kv in spread) sum.Spread[kv.Key] = kv.Value;

        // What you cast at this target, from the outcomes just stamped.
        var casts = toon.Casts.Where(x => (x.ok && x.target == f.Ent && x.t <= end || x.hit.Contains(f.Ent)) && x.t >= f.Start - 5)
            .GroupBy(x => Data.Skill(x.skill)).ToDictionary(g => g.Key, g => g.Count());
        // Skills that dealt damage, and non-auto rows with hits even without damage, listed by
        // damage; the cast count is −1 when none was recorded.
        sum.Skills.AddRange(f.BySkill.Where(x => x.Value.Damage > 0 || x.Value.Hits > 0 && x.Key != "Auto").OrderByDescending(x => x.Value.Damage)
            .Select(x => (x.Key, x.Value.Icon, x.Value.Damage,
                casts.TryGetValue(x.Key, out int c) ? c : -1, x.Value.Hits, x.Value.Landed, x.Value.Crits)));
        // Everything cast at it, a cast everything missed included, carrying no damage.
        foreach (var cast in casts.Where(c => !f.BySkill.ContainsKey(c.Key)))
            sum.Skills.Add((cast.Key, Data.SkillByName.TryGetValue(cast.Key, out int sk) ? Data.SkillTile(sk) : -1, 0L, cast.Value, 0, 0, 0));

        // Skills whose aggro rounds to non-zero, or has unknown uses, listed by aggro.
        sum.Aggro.AddRange(f.BySkill.Where(x => Math.Round(x.Value.Aggro) != 0 || x.Value.AggroMissing > 0).OrderByDescending(x => x.Value.Aggro)
            .Select(x => (x.Key, x.Value.Icon, (long)Math.Round(x.Value.Aggro), x.Value.AggroMissing > 0)));

        // A row is built for every stat shifted in the window, and always for Defence and Evasion
        // when the template's base is known. Its values are averaged over the whole window,
        // pre-fight time included.
        foreach (var st in StatOrder.Where(s => applied.ContainsKey(s) || KnownDefence(s))) {
            var row = new StatRow {
                Stat = st, Base = BaseOf(f.Tpl, st),
                Conf = Data.Confidence(f.Tpl, st),
                Applied = (applied.TryGetValue(st, out double ap) ? ap : 0) / whole,
                Change = (change.TryGetValue(st, out double ch) ? ch : 0) / whole,
                Uptime = (uptime.TryGetValue(st, out double up) ? up : 0) / whole,
                Maxed = (maxed.TryGetValue(st, out double mx) ? mx : 0) / whole,
                Peak = peak.TryGetValue(st, out double pk) ? pk : 0,
            };
            // Each source shows its average shift while it was up and the share of the window it
            // was up.
            row.Sources.AddRange(sources.Where(x => x.Key.Item2 == st && x.Value.seconds > 0)
                .OrderByDescending(x => Math.Abs(x.Value.applied))
                .Select(x => (Data.Status(x.Key.Item1), Data.StatusTile(x.Key.Item1), x.Value.applied / x.Value.seconds,
                              x.Value.seconds / whole)));
            if (Math.Abs(row.Applied) >= 1 || KnownDefence(st)) sum.Avg.Add(row);
        }
        // Three equal physical lines are one reduction.
        MergePhysical(sum);
        sum.Heals.AddRange(f.Heals.OrderByDescending(x => x.Value.Item1).Select(x => (x.Key, x.Value.Item1, x.Value.Item2)));
        sum.Absorbed.AddRange(f.Absorbed.OrderByDescending(x => x.Value).Select(x => (x.Key, x.Value)));
        // The overkill is subtracted from the character's damage for the leaderboard figure, and
        // shield absorption is listed but not counted as damage.
        sum.Lines = new List<string> {
            $"For the leaderboard: {f.MyMelee} melee hits, {f.MySkill} skill hits"
                + (f.KillingBlow < 0 ? ", killing blow not yours"
                    : $", your killing blow {f.KillingBlow:N0}"
                      + (f.Overkill >= 0 ? $" of which {f.Overkill:N0} past its last HP (the leaderboard likely credits {f.Mine - f.Overkill:N0})" : "")),
            $"You: {f.Mine:N0} damage · {f.Mine / secs:N0} DPS average · {sum.PeakDps:N0} peak (best 10s) · {(sum.All > 0 ? (double)f.Mine / sum.All : 0):P0} of all damage · {sum.CritRate:P0} crits"
                + (f.Healed > 0 ? " · mob healed " + f.Healed.ToString("N0") + " (" + string.Join(", ", HealLines(sum.Heals).Take(3)) + ")" : "")
                + (sum.Absorbed.Count > 0 ? " · shields took " + string.Join(", ", sum.Absorbed.Select(x => $"{x.Amount:N0} ({x.Name})")) + ", not counted" : ""),
            "Skills: " + string.Join(" · ", sum.Skills.Take(8).Select(x =>
                $"{x.Name} {K(x.Damage)} ({(double)x.Damage / f.Mine:P0}"
                + (x.Casts >= 0 ? $", {x.Casts} used" : "") + $", {x.Landed} hit ({HitRate(x.Casts, x.Hits, x.Landed):P0}), {x.Crits} crit)")),
        };
        if (sum.Aggro.Count > 0) sum.Lines.Add(AggroLine(sum));
        ResistLines(sum);
        // The character's level, when it wasn't seen, from its last fight that had it.
        if (sum.YourLevel == 0) sum.YourLevel = History.LastOrDefault(x => x.Who == sum.Who && sum.Who != null && x.YourLevel > 0)?.YourLevel ?? 0;
        toon.LastFight = sum;
        History.Add(sum);
        // The history holds at most 50 summaries, oldest dropped first.
        if (History.Count > 50) History.RemoveAt(0);
        Log(end, sum.Title + " | " + string.Join(" | ", sum.Lines));
        OnSummary(sum);
    }

    static string AggroLine(Summary s) {
        // Estimate only, labelled as such everywhere it's printed.
        long total = s.Aggro.Sum(x => x.Aggro);
        // Each skill's share is of the summed aggro, and "+?" marks skills with unknown uses.
        return $"Aggro (estimate): {total:N0} · {total / s.Secs:N0} per second · "
            + string.Join(" · ", s.Aggro.Take(8).Select(x => $"{x.Name} {K(x.Aggro)}{(x.SomeUnknown ? "+?" : "")} ({(total != 0 ? (double)x.Aggro / total : 0):P0})"))
            + (s.Aggro.Any(x => x.SomeUnknown) ? " · +?: some uses unknown (your stats weren't seen: start the overlay before logging in)" : "");
    }

    static string TitleOf(Summary s) {
        // When the window exceeds the time on the mob by a second or more, the time on it is added
        // in brackets.
        return s.Name + (s.Level > 0 ? $" ({s.Level})" : "") + " · " + (s.Died ? "killed in" : "left after") + " " + Dur(s.Whole)
            + (s.Whole - s.Secs >= 1 ? " (you on it " + Dur(s.Secs) + ")" : "");
    }
    static void MergePhysical(Summary sum) {
        var phys = sum.Avg.Where(r => r.Stat is "Piercing" or "Slashing" or "Crushing").ToList();
        // The three lines merge only when Applied and Change are each within 1 of the first line
        // and the bases match; the first line is renamed Physical and keeps its values.
        if (phys.Count == 3 && phys.All(r => Math.Abs(r.Applied - phys[0].Applied) < 1 && Math.Abs(r.Change - phys[0].Change) < 1 && r.Base == phys[0].Base)) {
            phys[0].Stat = "Physical";
            sum.Avg.Remove(phys[1]);
            sum.Avg.Remove(phys[2]);
        }
    }

    public static string BuilderText(Summary s) {
        // Poison, Divine and Chaos are left out of this text.
        string[] order = { "Piercing", "Slashing", "Crushing", "Heat", "Cold", "Magic", "Defence", "Evasion" };
        double Lowered(string st) {
            // Piercing, Slashing and Crushing fall back to a merged Physical row.
            var row = s.Avg.FirstOrDefault(r => r.Stat == st)
                ?? (st is "Piercing" or "Slashing" or "Crushing" ? s.Avg.FirstOrDefault(r => r.Stat == "Physical") : null);
            // A stat that wasn't lowered prints 0; otherwise the constant equivalent is negated
            // and rounded.
            return row != null && !(row.Change >= 0) ? Math.Round(-EquivalentChange(s, st, row)) : 0;
        }
        // Pipes are removed from the name because the fields are separated by pipes.
        return "The Codex resists v1 | " + s.Name.Replace("|", "")
            + " | " + string.Join(" | ", order.Select(st => $"{st} {Lowered(st):0}"));
    }

    // The constant change that would have held the mob to the same average over the whole window,
    // with the level's treasury of 6 + 3 per level added to the value.
    public static double EquivalentChange(Summary s, string st, StatRow row) {
        // Defence, Evasion, an unknown or non-positive base, a missing spread or an empty window
        // return the plain average change.
        if (st is "Defence" or "Evasion" || row.Base is not double b || b <= 0
            || !s.Spread.TryGetValue(st, out var d) || s.Whole <= 0)
            return row.Change;
        // Time not covered by the spread counts as unshifted, at base value.
        double k = 6 + 3 * (s.YourLevel > 0 ? s.YourLevel : s.Level), unexplained = Math.Max(0, s.Whole - d.Values.Sum());
        // held is the time-average of k/(value + k), with each shifted value floored. Solving k/(b
        // + c + k) = held gives c = k/held − k − b. With base 4000 and k = 666, −3900 for 100
        // seconds (floored to 200) and −2800 for 200 seconds (value 1200) over 300 seconds give
        // held ≈ 0.4943, so c ≈ −3319.
        double held = (d.Sum(x => k / (Floored(b, x.Key, FloorOf(st)) + k) * x.Value) + k / (b + k) * unexplained)
            / s.Whole;
        return Math.Min(0, k / held - k - b);
    }

    static void ResistLines(Summary sum) {
        // Everything from the first "Resists lowered" line on is replaced, so running this again
        // doesn't duplicate lines.
        int n = sum.Lines.FindIndex(l => l.StartsWith("Resists lowered"));
        if (n >= 0) sum.Lines.RemoveRange(n, sum.Lines.Count - n);
        if (sum.Avg.Count > 0) sum.Lines.Add("Resists lowered (average over the fight · peak · max possible on this mob · time at max):");
        foreach (var r in sum.Avg) {
            // The max is the most a stat can lose on this mob, (1 − floor) × base. A peak beyond
            // it is marked, and a gap of 1 or more between applied and in-force shows how much was
            // wasted past the floor.
            sum.Lines.Add($"  {r.Stat}: average {Signed(r.Change)} · peak {Signed(r.Peak)}" + (r.Base is double bv && -r.Peak > (1 - FloorOf(r.Stat)) * bv ? " (past the max)" : "")
                + (r.Base is double bb
                    ? " · max " + Signed(-(1 - FloorOf(r.Stat)) * bb) + $" (base {(r.Conf != null ? "~" : "")}{bb:N0}"
                      + (r.Conf == "calc" ? ", calculated from its other levels" : r.Conf != null ? ", " + r.Conf + "-confidence estimate" : "")
                      + ") · at max " + (double.IsNaN(r.Maxed) ? "reached (time not recorded)" : r.Maxed > 0 ? r.Maxed.ToString("P0") + " of the fight" : "never")
                    : " · max unknown (base unknown)")
                + (Math.Abs(r.Applied - r.Change) >= 1 ? " · " + Signed(r.Applied) + " applied on average, the rest was over the max" : "")
                + ". Debuffs: " + string.Join(", ", r.Sources.Select(x => $"{x.Name} {Signed(x.Applied)} (up {x.Uptime:P0})")));
        }
    }

    // Re-reads a fight's profile against another template's base values.
    public static void Reassign(Summary s, int tpl) {
        s.Tpl = tpl;
        s.Name = Data.Mob(tpl);
        s.Title = TitleOf(s);
        // A merged Physical row is split back into three copies so each can be floored against its
        // own new base.
        foreach (var r in s.Avg.Where(r => r.Stat == "Physical").ToList()) {
            s.Avg.InsertRange(s.Avg.IndexOf(r), new[] { "Piercing", "Slashing", "Crushing" }
                .Select(st => {
                    var row = new StatRow { Stat = st, Applied = r.Applied, Uptime = r.Uptime, Peak = r.Peak, Change = r.Change, Maxed = r.Maxed };
                    row.Sources.AddRange(r.Sources);
                    return row;
                }));
            s.Avg.Remove(r);
        }
        // Defence and Evasion get empty rows when the new template has a base for them.
        foreach (var st in new[] { "Defence", "Evasion" })
            if (BaseOf(tpl, st) != null && s.Avg.All(r => r.Stat != st)) s.Avg.Add(new StatRow { Stat = st });
        s.Avg.Sort((a, b) => Array.IndexOf(StatOrder, a.Stat).CompareTo(Array.IndexOf(StatOrder, b.Stat)));
        foreach (var r in s.Avg) {
            r.Base = BaseOf(tpl, r.Stat);
            r.Conf = Data.Confidence(tpl, r.Stat);
            // With no base there is no floor, so the limit is minus infinity.
            double limit = r.Base is double b ? -(1 - FloorOf(r.Stat)) * b : double.NegativeInfinity;
            // With a recorded spread, change and time at max are recomputed against the new floor.
            // For example, a shift of −base held for 6 of 10 seconds gives Change −0.95 × base ×
            // 0.6 and Maxed 0.6.
            if (s.Spread.TryGetValue(r.Stat, out var d)) {
                r.Change = d.Sum(x => InForce(tpl, r.Stat, x.Key) * x.Value) / s.Whole;
                r.Maxed = d.Where(x => x.Key <= limit).Sum(x => x.Value) / s.Whole;
            }
            // Without a recorded spread, what was applied down to the new floor.
            else {
                r.Change = Math.Max(r.Applied, limit);
                // Maxed is NaN when the peak reached the limit but the time spent there is
                // unknown.
                r.Maxed = r.Peak > limit ? 0 : double.NaN;
            }
        }
        MergePhysical(s);
        ResistLines(s);
    }

    void Say(double t, Toon toon, string text, bool bad, int status) {
        toon.Alerts.Add(new Alert { T = t, Text = text, Bad = bad, Icon = Data.StatusTile(status), Name = Data.Status(status) });
        // At most 20 alerts are kept, oldest dropped first, and every alert is also logged.
        if (toon.Alerts.Count > 20) toon.Alerts.RemoveAt(0);
        Log(t, text);
    }
}
