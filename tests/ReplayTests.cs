// Replaying a capture to a text log, and the rules of Decoder.Feed it rests on, on frames built here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ReplayTests {
    /// <summary>
    /// Entity ids used as damage-row sources and targets; Me is also what the decoder must work out
    /// as the character in the vote test.
    /// </summary>
    const long Me = 1, Ally = 2, Mob = 9;

    /// <summary>
    /// Replays the capture through the built exe and checks the text log for the character id, its
    /// name, the kill title and per-skill totals; the log's last line must report zero errors.
    /// </summary>
    [Fact]
    public void ReplayWritesTheLogOfTheSession() {
        string dir = Exe.Folder();
        var (code, output) = Exe.Run(dir, "--replay \"" + Exe.Capture() + "\" --log out.txt");
        Assert.True(code == 0, output);
        string log = File.ReadAllText(Path.Combine(dir, "out.txt"));
        Assert.Contains("me = 4242", log);
        Assert.Contains("name=Brannoc", log);
        Assert.Contains("Bloodthorn the Ravenous (62) · killed in", log);
        Assert.Contains("your killing blow 4,000", log);
        Assert.Contains("Venom Arrow 1800 x6", log);
        Assert.EndsWith("errors=0", log.TrimEnd());
    }

    // Frames and message bodies the way Feed and Reader read them.
    static byte[] U(long v) {
        var b = new List<byte>();
        // Base-128 varint: low seven bits first, with the high bit set on every byte but the last,
        // so 300 gives 0xAC 0x02.
        for (; v >= 0x80; v >>= 7) b.Add((byte)(v & 0x7f | 0x80));
        b.Add((byte)v);
        return b.ToArray();
    }
    /// <summary>
    /// Zigzag: negatives map to odd numbers and the rest to even ones, so -2 becomes 3 and 5
    /// becomes 10, then each is written as a varint.
    /// </summary>
    static byte[] S(params long[] v) => v.SelectMany(x => U(x < 0 ? (-x << 1) - 1 : x << 1)).ToArray();
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(x => x).ToArray();
    /// <summary>
    /// A server message body is a zero byte, the message type as a varint, then its fields.
    /// </summary>
    static byte[] Server(int type, params byte[][] parts) => Cat(new byte[] { 0 }, U(type), Cat(parts));
    static byte[] Cast(int skill, long target) => Cat(U(13011), new byte[36], U(4), U(target), new byte[8], U(skill));
    static byte[] Level(int level) => Server(13018, S(0, level));
    /// <summary>
    /// Damage message 13019: two zigzag zeros, the row count, then each row's ten values
    /// zigzag-encoded.
    /// </summary>
    static byte[] Damage(params long[][] rows) => Server(13019, S(0, 0), U(rows.Length), Cat(rows.Select(r => S(r)).ToArray()));
    /// <summary>
    /// hp is the target's health after the hit; the tests end a fight with a value at or below
    /// zero, and fields 0 and 7 to 9 stay zero.
    /// </summary>
    static long[] Row(long source, int kind, int skill, int damage, int hp, long target = Mob) => new long[] { 0, source, target, kind, skill, damage, hp, 0, 0, 0 };
    // One status list entry: id, level, seconds, then ability and mod as floats.
    static byte[] Statuses(int id, int level, int secs) => Cat(U(1), S(id, level, secs), new byte[8]);

    /// <summary>
    /// Drives one Decoder as the link between a fixed server and client endpoint; a given toon is
    /// registered under the client endpoint that Down and Up use, so decoded data lands in it.
    /// </summary>
    class Wire {
        public readonly Decoder Dec = new Decoder();
        public readonly Toon Toon;
        public readonly List<string> Log = new List<string>();
        /// <summary>
        /// Sequence number of the last frame built; each Frame call takes the next one.
        /// </summary>
        int seq;

        public Wire(Toon toon = null) {
            if (toon != null) Dec.Toons["10.0.0.2:50000"] = toon;
            Dec.Log = (t, s) => Log.Add(s);
            Toon = toon;
        }

        public byte[] Frame(byte[] body, bool frag = false) {
            seq++;
            // Header: type byte 5, the sequence's low seven bits shifted left with the fragment
            // flag in bit 0, the rest of the sequence, then the body length in bits as two
            // little-endian bytes; seq 1 with a 5-byte body gives 5, 2, 0, 40, 0.
            int bits = body.Length * 8;
            return Cat(new byte[] { 5, (byte)((seq & 0x7f) << 1 | (frag ? 1 : 0)), (byte)(seq >> 7), (byte)bits, (byte)(bits >> 8) }, body);
        }

        /// <summary>
        /// Down concatenates several frames into one datagram from the server; Up carries a single
        /// frame from the client.
        /// </summary>
        public void Down(double t, params byte[][] frames) => Dec.Feed(t, "203.0.113.10", 21040, "10.0.0.2", 50000, Cat(frames));
        public void Up(double t, byte[] body) => Dec.Feed(t, "10.0.0.2", 50000, "203.0.113.10", 21040, Frame(body));
        public void Send(double t, params byte[][] bodies) => Down(t, bodies.Select(b => Frame(b)).ToArray());
    }

    [Fact]
    public void RepeatsAreDroppedFragmentsJoinAndADamagedFrameSparesTheRest() {
        var w = new Wire();
        // Reusing the same frame bytes keeps one sequence number, so the second copy in the
        // datagram and the one at t=2 are repeats, and only one message counts.
        var frame = w.Frame(Level(40));
        w.Down(1, frame, frame);
        w.Down(2, frame);
        Assert.Equal(1, w.Dec.Messages);

        // A 5-byte level message in three 2-byte fragments, last first.
        var body = Level(61);
        // Each fragment carries U(7), the whole body's length in bits, U(2), its index and its
        // slice of the body, with the fragment flag set.
        var parts = Enumerable.Range(0, 3).Select(i => w.Frame(Cat(U(7), U(body.Length * 8), U(2), U(i), body.Skip(i * 2).Take(2).ToArray()), true)).ToList();
        w.Down(3, parts[2], parts[1]);
        // Parts 2 and 1 alone complete nothing, so the count stays at one until part 0 arrives.
        Assert.Equal(1, w.Dec.Messages);
        w.Down(4, parts[0]);
        Assert.Equal(61, w.Dec.Current.Level);

        // A skill list whose count runs past the end, then a frame that is still read.
        w.Down(5, w.Frame(Server(16001, S(0), U(5))), w.Frame(Level(62)));
        // The skill list claims five entries with none behind them; the error is counted for that
        // frame only, and the next frame in the same datagram still sets level 62.
        Assert.Equal(1, w.Dec.Errors);
        Assert.Equal(62, w.Dec.Current.Level);
    }

    [Fact]
    public void TheCharacterIsFoundByTwoVotes() {
        // No toon is given, so the decoder must find the character from its casts.
        var w = new Wire();
        w.Up(1, Cast(52, Mob));
        w.Send(1.5, Damage(Row(Ally, 0, 0, 100, 900), Row(Me, 1, 52, 100, 800)));
        // A cast followed by a damage row from Me with the same skill is one vote; one vote is not
        // enough, so Me is still unset.
        Assert.Equal(0, w.Dec.Current.Me);
        w.Up(3, Cast(61, Mob));
        w.Send(3.5, Damage(Row(Me, 1, 61, 100, 700)));
        Assert.Equal(Me, w.Dec.Current.Me);
        // The second vote settles Me and logs it once.
        Assert.Equal(new[] { "me = 1" }, w.Log);
    }

    [Fact]
    public void AFightOpensOnYourHitAndEndsOnTheKillOrWhenIdle() {
        var toon = new Toon { Me = Me, Npcs = { Mob, 8 } };
        var w = new Wire(toon);
        // A hit by Ally opens no fight; only Me's hit on a listed npc does.
        w.Send(10, Damage(Row(Ally, 0, 0, 100, 900)));
        Assert.Empty(toon.Fights);
        w.Send(11, Damage(Row(Me, 0, 0, 100, 800)));
        Assert.True(toon.Fights.ContainsKey(Mob));
        // Health below zero ends the fight as a kill, moving it to History with Died set.
        w.Send(12, Damage(Row(Me, 0, 0, 900, -100)));
        Assert.Empty(toon.Fights);
        Assert.True(w.Dec.History.Single().Died);

        w.Send(100, Damage(Row(Me, 0, 0, 100, 900, 8)));
        w.Send(106, Damage(Row(Me, 0, 0, 100, 800, 8)));
        // The level messages carry no damage and only move time on: at 136, 30 s after the last
        // hit, the fight is still open; at 136.5 it has closed as left, timed from the first hit
        // to the last (6 s).
        w.Send(136, Level(50));
        Assert.True(toon.Fights.ContainsKey(8));
        w.Send(136.5, Level(50));
        Assert.Empty(toon.Fights);
        Assert.Contains("left after 0:06", w.Dec.History.Last().Title);
    }

    // SelfTest's figures: shield 500, HP 10000 before, 800 damage, HP 9600 after absorbs 400; with
    // Negative Energy on you, 142 damage on HP 1000 that rises to 1284 heals it 284.
    [Fact]
    public void AShieldsPartAndANegativeEnergyHealAreCountedApart() {
        var toon = new Toon { Me = Me, Npcs = { Mob } };
        var w = new Wire(toon);
        w.Send(10, Damage(Row(Me, 0, 0, 100, 10000)));
        // Status 40 at level 1 for 20 s on Mob, which the summary names Stone Skin.
        w.Send(11, Server(15018, U(1), new byte[] { 1 }, U(Mob), Statuses(40, 1, 20), U(0)));
        // Health goes from 10000 to 9600 on an 800 hit, so only 400 got through; the other 400 is
        // booked as absorbed and just 400 counts toward Mine.
        w.Send(12, Damage(Row(Me, 0, 0, 800, 9600)));
        w.Send(13, Damage(Row(Me, 0, 0, 8600, 1000)));
        w.Send(14, Server(15017, Statuses(6169, 1, 10), new byte[] { 0, 0 }));
        // With status 6169 on the character, health rises from 1000 to 1284 despite a 142 hit; the
        // 284 is booked as a heal and the hit adds nothing to Mine.
        w.Send(15, Damage(Row(Me, 0, 0, 142, 1284)));
        w.Send(16, Damage(Row(Me, 0, 0, 2000, -716)));
        var sum = w.Dec.History.Single();
        Assert.Equal(("Stone Skin", 400L), sum.Absorbed.Single());
        Assert.Equal(("Auto (Negative Energy)", 284L, 1), sum.Heals.Single());
        Assert.Equal(100 + 400 + 8600 + 2000, sum.Mine);
        Assert.Contains("mob healed 284 (You healed it 284)", sum.Lines[1]);
    }

    [Fact]
    public void OnlyMineLeavesOthersRowsOut() {
        var toon = new Toon { Me = Me, Npcs = { Mob } };
        var w = new Wire(toon);
        // With OnlyMine, Ally's 500 that takes Mob to 0 is skipped: the fight totals only Me's 300
        // and Mob is not marked dead.
        w.Dec.OnlyMine = true;
        w.Send(10, Damage(Row(Me, 0, 0, 300, 700), Row(Ally, 0, 0, 500, 0)));
        Assert.Equal(300, toon.Fights[Mob].All);
        Assert.DoesNotContain(Mob, toon.Dead);
    }
}
