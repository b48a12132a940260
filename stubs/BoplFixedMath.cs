/*
 * Stand-in for the game's fixed-point math: Fix is a 64-bit number with 32 fractional bits, and
 * Vec2 a pair of them. Only the members the plug-in calls.
 */
using System.Numerics;

namespace BoplFixedMath
{
    public struct Fix
    {
        private const int Shift = 32;
        private readonly long raw;
        private Fix(long raw) { this.raw = raw; }

        public static readonly Fix Zero = new Fix(0L);
        public static readonly Fix One = new Fix(1L << Shift);
        public static readonly Fix MaxValue = new Fix(long.MaxValue);

        public static Fix Max(Fix a, Fix b) => a.raw > b.raw ? a : b;

        internal static Fix Sqrt(Fix value)
        {
            if (value.raw <= 0L)
                return Zero;
            // Newton's method on the integer square root of raw·2^32.
            BigInteger n = (BigInteger)value.raw << Shift, x = n, y = (x + 1) / 2;
            while (y < x)
            {
                x = y;
                y = (x + n / x) / 2;
            }
            return new Fix((long)x);
        }

        public static Fix operator +(Fix a, Fix b) => new Fix(a.raw + b.raw);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.raw - b.raw);
        public static Fix operator -(Fix a) => new Fix(-a.raw);
        public static Fix operator *(Fix a, Fix b) => new Fix((long)((BigInteger)a.raw * b.raw >> Shift));
        public static Fix operator /(Fix a, Fix b) => new Fix((long)(((BigInteger)a.raw << Shift) / b.raw));
        public static bool operator ==(Fix a, Fix b) => a.raw == b.raw;
        public static bool operator !=(Fix a, Fix b) => a.raw != b.raw;
        public static bool operator <(Fix a, Fix b) => a.raw < b.raw;
        public static bool operator >(Fix a, Fix b) => a.raw > b.raw;
        public static bool operator <=(Fix a, Fix b) => a.raw <= b.raw;
        public static bool operator >=(Fix a, Fix b) => a.raw >= b.raw;
        public static explicit operator Fix(long value) => new Fix(value << Shift);
        public static explicit operator float(Fix value) => value.raw / 4294967296f;
        public override string ToString() => ((float)this).ToString("0.##");
    }

    public struct Vec2
    {
        public Fix x, y;
        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }

        public static Vec2 zero => new Vec2(Fix.Zero, Fix.Zero);
        public static Vec2 up => new Vec2(Fix.Zero, Fix.One);
        public static Vec2 down => new Vec2(Fix.Zero, -Fix.One);
        public static Vec2 left => new Vec2(-Fix.One, Fix.Zero);
        public static Vec2 right => new Vec2(Fix.One, Fix.Zero);

        public static Fix SqrMagnitude(Vec2 v) => v.x * v.x + v.y * v.y;
        public static Fix Magnitude(Vec2 v) => Fix.Sqrt(SqrMagnitude(v));
        public static Vec2 NormalizedSafe(Vec2 v)
        {
            Fix length = Magnitude(v);
            return length == Fix.Zero ? zero : v / length;
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix f) => new Vec2(a.x * f, a.y * f);
        public static Vec2 operator /(Vec2 a, Fix f) => new Vec2(a.x / f, a.y / f);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);
        public static explicit operator UnityEngine.Vector3(Vec2 v) => new UnityEngine.Vector3((float)v.x, (float)v.y, 0f);
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
