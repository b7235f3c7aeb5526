// Stand-in for TruckLib, which no package registry serves: CityHash64 (version 1.1), the hash
// that HashFS archives index their paths by. No registry serves it either.
using System.Buffers.Binary;
using System.Numerics;

namespace TruckLib.HashFs;

internal static class CityHash
{
    private const ulong K0 = 0xc3a5c85c97cb3127;
    private const ulong K1 = 0xb492b66fbe98f273;
    private const ulong K2 = 0x9ae16a3b2f90404f;

    private static ulong Fetch64(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt64LittleEndian(s[at..]);

    private static ulong Fetch32(ReadOnlySpan<byte> s, int at) => BinaryPrimitives.ReadUInt32LittleEndian(s[at..]);

    private static ulong Rotate(ulong value, int shift) => BitOperations.RotateRight(value, shift);

    private static ulong ShiftMix(ulong value) => value ^ (value >> 47);

    private static ulong HashLen16(ulong u, ulong v, ulong mul = 0x9ddfea08eb382d69)
    {
        var a = (u ^ v) * mul;
        a ^= a >> 47;
        var b = (v ^ a) * mul;
        b ^= b >> 47;
        return b * mul;
    }

    private static ulong HashLen0To16(ReadOnlySpan<byte> s)
    {
        var length = (ulong)s.Length;
        var mul = K2 + length * 2;
        if (s.Length >= 8)
        {
            var a = Fetch64(s, 0) + K2;
            var b = Fetch64(s, s.Length - 8);
            return HashLen16(Rotate(b, 37) * mul + a, (Rotate(a, 25) + b) * mul, mul);
        }
        if (s.Length >= 4) return HashLen16(length + (Fetch32(s, 0) << 3), Fetch32(s, s.Length - 4), mul);
        if (s.Length == 0) return K2;
        var y = (uint)s[0] + ((uint)s[s.Length >> 1] << 8);
        var z = (uint)s.Length + ((uint)s[^1] << 2);
        return ShiftMix(y * K2 ^ z * K0) * K2;
    }

    private static ulong HashLen17To32(ReadOnlySpan<byte> s)
    {
        var mul = K2 + (ulong)s.Length * 2;
        var a = Fetch64(s, 0) * K1;
        var b = Fetch64(s, 8);
        var c = Fetch64(s, s.Length - 8) * mul;
        var d = Fetch64(s, s.Length - 16) * K2;
        return HashLen16(Rotate(a + b, 43) + Rotate(c, 30) + d, a + Rotate(b + K2, 18) + c, mul);
    }

    private static ulong HashLen33To64(ReadOnlySpan<byte> s)
    {
        var mul = K2 + (ulong)s.Length * 2;
        var a = Fetch64(s, 0) * K2;
        var b = Fetch64(s, 8);
        var c = Fetch64(s, s.Length - 24);
        var d = Fetch64(s, s.Length - 32);
        var e = Fetch64(s, 16) * K2;
        var f = Fetch64(s, 24) * 9;
        var g = Fetch64(s, s.Length - 8);
        var h = Fetch64(s, s.Length - 16) * mul;
        var u = Rotate(a + g, 43) + (Rotate(b, 30) + c) * 9;
        var v = ((a + g) ^ d) + f + 1;
        var w = BinaryPrimitives.ReverseEndianness((u + v) * mul) + h;
        var x = Rotate(e + f, 42) + c;
        var y = (BinaryPrimitives.ReverseEndianness((v + w) * mul) + g) * mul;
        var z = e + f + c;
        a = BinaryPrimitives.ReverseEndianness((x + z) * mul + y) + b;
        b = ShiftMix((z + a) * mul + d + h) * mul;
        return b + x;
    }

    private static (ulong First, ulong Second) WeakHashLen32WithSeeds(ReadOnlySpan<byte> s, int at, ulong a, ulong b)
    {
        var w = Fetch64(s, at); var x = Fetch64(s, at + 8); var y = Fetch64(s, at + 16); var z = Fetch64(s, at + 24);
        a += w;
        b = Rotate(b + a + z, 21);
        var c = a;
        a += x + y;
        b += Rotate(a, 44);
        return (a + z, b + c);
    }

    public static ulong Hash64(ReadOnlySpan<byte> s)
    {
        if (s.Length <= 16) return HashLen0To16(s);
        if (s.Length <= 32) return HashLen17To32(s);
        if (s.Length <= 64) return HashLen33To64(s);

        var length = (ulong)s.Length;
        var x = Fetch64(s, s.Length - 40);
        var y = Fetch64(s, s.Length - 16) + Fetch64(s, s.Length - 56);
        var z = HashLen16(Fetch64(s, s.Length - 48) + length, Fetch64(s, s.Length - 24));
        var v = WeakHashLen32WithSeeds(s, s.Length - 64, length, z);
        var w = WeakHashLen32WithSeeds(s, s.Length - 32, y + K1, x);
        x = x * K1 + Fetch64(s, 0);
        // Whole 64-byte blocks from the start; the tail was mixed in above.
        for (var at = 0; at < ((s.Length - 1) & ~63); at += 64)
        {
            x = Rotate(x + y + v.First + Fetch64(s, at + 8), 37) * K1;
            y = Rotate(y + v.Second + Fetch64(s, at + 48), 42) * K1;
            x ^= w.Second;
            y += v.First + Fetch64(s, at + 40);
            z = Rotate(z + w.First, 33) * K1;
            v = WeakHashLen32WithSeeds(s, at, v.Second * K1, x + w.First);
            w = WeakHashLen32WithSeeds(s, at + 32, z + w.Second, Fetch64(s, at + 16));
            (z, x) = (x, z);
        }
        return HashLen16(HashLen16(v.First, w.First) + ShiftMix(y) * K1 + z, HashLen16(v.Second, w.Second) + x);
    }
}
