#!/usr/bin/env python3
"""
Stand-in for the game's client/server UDP traffic, which can't be had here: writes a capture of a
made-up play session (stubs/session.cap unless a path is given) in the format `--replay` reads,
one record a line: number, seconds, source address and port, destination address and port,
payload as colon-separated hex. Frames and message bodies are encoded the way Decoder.Feed,
Decoder.Message and Reader read them.

The session: the overlay starts mid-play, so the character (4242) is found by two casts that hit
a Marsh Lurker, which is then left alone; a zone change brings the login (sent in fragments), the
learned skills, buffs and stats, and spawns; then a fight on Bloodthorn the Ravenous with an ally
under Negative Energy, a claimed Heat and Physical debuff, a shield, a crit, a miss, DoT ticks
(one frame sent twice) and the kill; a level-up ends it.
"""
import struct
import sys
from pathlib import Path

T0 = 1767261600.0
CLIENT = ("192.168.1.20", 50312)
SERVER = ("203.0.113.10", 21040)
ME, ALLY, BOSS, LURKER, PROTEUS = 4242, 5151, 77001, 77002, 77003


def uv(n):
    out = bytearray()
    while True:
        if n < 0x80:
            return bytes(out + bytes([n]))
        out.append(n & 0x7F | 0x80)
        n >>= 7


def sv(n):
    return uv(n << 1 if n >= 0 else (-n << 1) - 1)


def f32(x):
    return struct.pack("<f", x)


def ints(*xs):
    return b"".join(sv(x) for x in xs)


def frame(seq, body, frag=False):
    # type, fragment flag and 15-bit sequence, bit length, body
    return bytes([5, (seq & 0x7F) << 1 | frag, seq >> 7]) + struct.pack("<H", len(body) * 8) + body


def server(typ, payload, prefix=False):
    # a leading 1 carries four more bytes before the type
    return (b"\x01\x00\x00\x00\x00" if prefix else b"\x00") + uv(typ) + payload


def cast(skill, target, mode=4):
    return uv(13011) + bytes(36) + uv(mode) + uv(target) + bytes(8) + uv(skill)


def pick(target):
    return uv(13009) + bytes(36) + uv(0) + bytes(8) + uv(target)


def statuses(*ss):
    # (id, level, seconds, ability, mod)
    return uv(len(ss)) + b"".join(ints(i, lv, secs) + f32(ab) + f32(mod) for i, lv, secs, ab, mod in ss)


def spawn(ent, tpl, hp, level):
    return uv(ent) + uv(tpl) + f32(0) * 5 + ints(0, hp, 0, 0, level) + f32(0) * 2


def on_entities(npcs, players):
    # 15018: two lists of (npc flag, entity, statuses)
    def part(rows, flag):
        return uv(len(rows)) + b"".join(bytes([flag]) + uv(e) + statuses(*ss) for e, ss in rows)
    return server(15018, part(npcs, 1) + part(players, 0))


def login():
    name = "Brannoc".encode()
    equip = [(700101, 9001), (700102, 9002), (700103, 9003), (700107, 9007), (700108, 9008),
             (700109, 9009), (700110, 9010)]
    slots = b"".join(ints(uid, item, 92) + b"\x00" + sv(0) + b"\x01" for uid, item in equip)
    slots += bytes(6) * (24 - len(equip))
    body = (b"\x01" + ints(0, 0) + uv(ME) + uv(1) + uv(0) + uv(len(name)) + name + uv(0) + uv(3) + b"eu1"
            + ints(*[0] * 8) + f32(1.0) + bytes(3) + ints(*[0] * 26) + sv(60))
    return server(13002, body + slots)


def stats():
    # mode 1: 18 ints (entry 9 is stat slot 3), pairs, four numbers, abilities, pairs, compiled
    v = [0] * 18
    v[9], v[10], v[11], v[12] = 5676, 1200, 900, 800
    return (b"\x01" + ints(*v) + uv(0) + f32(1.0) + sv(0) + f32(0) + f32(0)
            + uv(1) + ints(7, 4550) + uv(0) + uv(0))


class Session:
    def __init__(self):
        self.records, self.seq = [], {True: 0, False: 0}
        self.hp = {BOSS: 20000, LURKER: 3000}

    def frame(self, down, body, frag=False):
        self.seq[down] += 1
        return frame(self.seq[down], body, frag)

    def send(self, t, down, *frames):
        src, dst = (SERVER, CLIENT) if down else (CLIENT, SERVER)
        self.records.append((t, src, dst, b"".join(frames)))

    def down(self, t, *messages):
        self.send(t, True, *[self.frame(True, m) for m in messages])

    def up(self, t, message):
        self.send(t, False, self.frame(False, message))

    def row(self, src, target, kind, skill, dmg, hit_id, crit=0, outcome=0, hp_change=None):
        self.hp[target] -= dmg if hp_change is None else hp_change
        return ints(0, src, target, kind, skill, dmg, self.hp[target], outcome, hit_id, crit)

    def damage(self, *rows):
        return server(13019, ints(0, 0) + uv(len(rows)) + b"".join(rows))


def build():
    s = Session()
    # Mid-play: two casts that hit make 4242 the character; the Lurker is then left for 30 s.
    s.down(0.0, server(13008, spawn(LURKER, 503, 3000, 58)))
    s.up(1.0, cast(52, LURKER))
    s.down(1.4, s.damage(s.row(ME, LURKER, 1, 52, 900, 1)))
    s.up(3.0, cast(61, LURKER))
    s.down(3.3, s.damage(s.row(ME, LURKER, 1, 61, 700, 2)))
    s.down(8.5, s.damage(s.row(ME, LURKER, 0, 0, 300, 3)))

    # Zone change: the login in three fragments, out of order over two packets.
    body = login()
    head = lambda i: uv(9) + uv(len(body) * 8) + uv(100) + uv(i)
    parts = [s.frame(True, head(i) + body[i * 100:(i + 1) * 100], True) for i in range(3)]
    s.send(10.0, True, parts[2], parts[0])
    s.send(10.02, True, parts[1])
    learned = [(33, 49), (46, 2), (52, 35), (60, 20), (61, 20), (62, 20)]
    s.down(10.3, server(16001, sv(0) + uv(len(learned)) + b"".join(ints(k, lv, 0) + f32(0) for k, lv in learned), True))
    buffs = [(101, 1, 1800, 0, 0), (102, 1, 1800, 0, 0), (105, 1, -1, 0, 0), (107, 1, 600, 0, 0)]
    s.down(10.5, server(15017, statuses(*buffs) + stats()))
    s.down(11.0, server(13006, uv(2) + spawn(BOSS, 501, 20000, 62) + spawn(PROTEUS, 502, 30000, 60)))

    # The fight on Bloodthorn.
    negative = (6169, 1, 60, 0, 0)
    s.up(12.0, pick(BOSS))
    s.up(13.0, cast(60, BOSS))
    s.down(13.4, server(16003, ints(60, 20) + f32(45.0)))
    s.down(13.6, on_entities([(BOSS, [(30, 20, 20, 3000, 1200)])], [(ALLY, [negative])]))
    s.up(15.0, cast(52, BOSS))
    s.down(15.3, s.damage(s.row(ME, BOSS, 1, 52, 1500, 10), s.row(ALLY, BOSS, 0, 0, 400, 11)))
    s.up(16.0, cast(62, BOSS))
    s.down(16.3, s.damage(s.row(ME, BOSS, 1, 62, 900, 12, crit=1)))
    s.down(16.5, on_entities([(BOSS, [(30, 20, 17, 3000, 1200), (32, 20, 12, 2000, 0), (40, 2, 20, 0, 0)])], []))
    s.up(17.0, cast(61, BOSS))
    # Stone Skin takes 1000 of this hit, so HP drops only 800.
    s.down(17.3, s.damage(s.row(ME, BOSS, 1, 61, 1800, 13, hp_change=800)))
    s.down(17.6, on_entities([(BOSS, [(30, 20, 16, 3000, 1200), (31, 20, 15, 2000, 400), (32, 20, 11, 2000, 0)])], []))
    s.down(18.0, s.damage(s.row(ME, BOSS, 2, 32, 300, 0)))
    tick = s.frame(True, s.damage(s.row(ME, BOSS, 2, 32, 300, 0)))
    s.send(20.0, True, tick)
    # The tick's frame comes again, in one packet with a new frame.
    s.send(21.0, True, tick, s.frame(True, s.damage(s.row(ME, BOSS, 0, 0, 600, 14))))
    s.down(22.0, s.damage(s.row(ME, BOSS, 2, 32, 300, 0)))
    s.up(23.0, cast(33, BOSS))
    s.down(23.3, s.damage(s.row(ME, BOSS, 1, 33, 0, 15)))
    s.down(24.0, s.damage(s.row(ME, BOSS, 2, 32, 300, 0)))
    s.up(25.0, cast(52, BOSS))
    s.down(25.3, s.damage(s.row(ME, BOSS, 1, 52, 0, 16, outcome=1)))
    # Under Negative Energy the ally's hit heals twice its damage.
    s.down(26.0, s.damage(s.row(ME, BOSS, 2, 32, 300, 0), s.row(ALLY, BOSS, 0, 0, 250, 17, hp_change=-500)))
    s.up(27.0, cast(52, BOSS))
    s.down(27.3, s.damage(s.row(ME, BOSS, 1, 52, 4200, 18, crit=1)))
    s.down(28.0, s.damage(s.row(ME, BOSS, 2, 32, 300, 0)))
    s.down(29.0, on_entities([(BOSS, [(30, 20, 4, 3000, 1200), (31, 20, 3, 2000, 400)])], [(ALLY, [(6169, 1, 44, 0, 0)])]))
    s.down(29.5, s.damage(s.row(ALLY, BOSS, 0, 0, 500, 19)))
    s.up(30.0, cast(46, BOSS))
    s.down(30.3, s.damage(s.row(ME, BOSS, 1, 46, 2400, 20)))
    s.up(31.0, cast(52, BOSS))
    s.down(31.3, s.damage(s.row(ME, BOSS, 1, 52, 3100, 21)))
    s.down(32.0, s.damage(s.row(ME, BOSS, 0, 0, 700, 22)))
    # This cast comes over 30 s after the Lurker's last hit, so that fight closes before the kill.
    s.up(39.0, cast(61, BOSS))
    s.down(39.3, s.damage(s.row(ME, BOSS, 1, 61, 4000, 23, crit=1)))
    s.down(40.0, server(13018, ints(0, 61)))
    return s.records


def main():
    out = Path(sys.argv[1]) if len(sys.argv) > 1 else Path(__file__).with_name("session.cap")
    with open(out, "w", newline="\n") as f:
        for i, (t, src, dst, payload) in enumerate(build(), 1):
            f.write("%d\t%.3f\t%s\t%d\t%s\t%d\t%s\n" % (i, T0 + t, src[0], src[1], dst[0], dst[1], payload.hex(":")))


if __name__ == "__main__":
    main()
