/*
 * Reads one message body from position P: varints low group first, zigzag for signed values,
 * little-endian floats. Any read past the end throws InvalidDataException, which the Decoder
 * catches to drop a damaged message.
 */
using System;
using System.IO;

internal class Reader {
    readonly byte[] b;
    public int P;

    public Reader(byte[] body) { b = body; }

    public int Byte() {
        if (P >= b.Length) throw new InvalidDataException("read past the end");
        return b[P++];
    }

    public long U() {
        long v = 0;
        for (int shift = 0; ; shift += 7) {
            int x = Byte();
            if (shift > 63) throw new InvalidDataException("varint too long");
            v |= (long)(x & 0x7f) << shift;
            if ((x & 0x80) == 0) return v;
        }
    }

    public int S() {
        long u = U();
        return (int)((u >> 1) ^ -(u & 1));
    }

    public float F() {
        return BitConverter.ToSingle(Take(4), 0);
    }

    // A list length can't be more than the bytes left, so a damaged one fails here, not later.
    public int Count() {
        long n = U();
        if (n > b.Length - P) throw new InvalidDataException("count " + n + " past the end");
        return (int)n;
    }

    public byte[] Take(int n) {
        if (n < 0 || n > b.Length - P) throw new InvalidDataException("read past the end");
        var part = new byte[n];
        Array.Copy(b, P, part, 0, n);
        P += n;
        return part;
    }
}
