// Stand-in for the game's fixed-point maths (namespace BoplFixedMath): Fix is a Q32.32 fixed-point
// number whose arithmetic is done on its raw integer, and Vec2 a vector of two of them.
using System;
using UnityEngine;

namespace BoplFixedMath
{
    public struct Fix : IComparable<Fix>
    {
        private const int Shift = 32;
        public long RawValue;

        private Fix(long raw) { RawValue = raw; }
        public static Fix FromRaw(long raw) => new Fix(raw);

        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(1L << Shift);
        public static readonly Fix Half = new Fix(1L << (Shift - 1));
        public static readonly Fix MaxValue = new Fix(long.MaxValue);
        public static readonly Fix MinValue = new Fix(long.MinValue);
        public static readonly Fix Pi = (Fix)Math.PI;
        public static readonly Fix PiTimes2 = (Fix)(2 * Math.PI);

        public static implicit operator Fix(long v) => new Fix(v << Shift);
        public static explicit operator Fix(double v) => new Fix((long)Math.Round(v * (1L << Shift)));
        public static implicit operator float(Fix f) => (float)ToDouble(f);
        private static double ToDouble(Fix f) => f.RawValue / (double)(1L << Shift);

        public static Fix operator +(Fix a, Fix b) => new Fix(a.RawValue + b.RawValue);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.RawValue - b.RawValue);
        public static Fix operator -(Fix a) => new Fix(-a.RawValue);
        public static Fix operator *(Fix a, Fix b) => new Fix((long)(((Int128)a.RawValue * b.RawValue) >> Shift));
        public static Fix operator /(Fix a, Fix b) => new Fix((long)(((Int128)a.RawValue << Shift) / b.RawValue));
        public static Fix operator %(Fix a, Fix b) => new Fix(a.RawValue % b.RawValue);
        public static bool operator ==(Fix a, Fix b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix a, Fix b) => a.RawValue != b.RawValue;
        public static bool operator <(Fix a, Fix b) => a.RawValue < b.RawValue;
        public static bool operator >(Fix a, Fix b) => a.RawValue > b.RawValue;
        public static bool operator <=(Fix a, Fix b) => a.RawValue <= b.RawValue;
        public static bool operator >=(Fix a, Fix b) => a.RawValue >= b.RawValue;

        public static Fix Abs(Fix a) => a.RawValue < 0 ? -a : a;
        public static Fix Sign(Fix a) => a.RawValue > 0 ? One : a.RawValue < 0 ? -One : Zero;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Clamp(Fix v, Fix min, Fix max) => v < min ? min : v > max ? max : v;
        public static Fix Clamp01(Fix v) => Clamp(v, Zero, One);

        /// <summary>The square root of the raw value shifted up, by integer Newton steps; negatives give zero.</summary>
        public static Fix Sqrt(Fix a)
        {
            if (a.RawValue <= 0) return Zero;
            UInt128 n = (UInt128)(ulong)a.RawValue << Shift, x = n, y = (x + 1) / 2;
            while (y < x) { x = y; y = (x + n / x) / 2; }
            return new Fix((long)x);
        }

        public static Fix Sin(Fix a) => (Fix)Math.Sin(ToDouble(a));
        public static Fix Cos(Fix a) => (Fix)Math.Cos(ToDouble(a));
        public static Fix Atan2(Fix y, Fix x) => (Fix)Math.Atan2(ToDouble(y), ToDouble(x));

        public int CompareTo(Fix other) => RawValue.CompareTo(other.RawValue);
        public override bool Equals(object o) => o is Fix f && f.RawValue == RawValue;
        public override int GetHashCode() => RawValue.GetHashCode();
        public override string ToString() => ToDouble(this).ToString("0.###");
    }

    public struct Vec2
    {
        public Fix x, y;

        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }

        /// <summary>The unit vector at this angle, in radians.</summary>
        public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

        public static readonly Vec2 zero = new Vec2(Fix.Zero, Fix.Zero);
        public static readonly Vec2 up = new Vec2(Fix.Zero, Fix.One);
        public static readonly Vec2 down = new Vec2(Fix.Zero, -Fix.One);
        public static readonly Vec2 right = new Vec2(Fix.One, Fix.Zero);
        public static readonly Vec2 left = new Vec2(-Fix.One, Fix.Zero);

        public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
        public static Fix SqrMagnitude(Vec2 a) => Dot(a, a);
        public static Fix Magnitude(Vec2 a) => Fix.Sqrt(SqrMagnitude(a));

        /// <summary>The unit vector along a, or zero for a vector too short to have a direction.</summary>
        public static Vec2 NormalizedSafe(Vec2 a)
        {
            Fix m = Magnitude(a);
            return m > Fix.FromRaw(1 << 8) ? a / m : zero;
        }

        /// <summary>The product as complex numbers: with a unit b, a turned by b's angle.</summary>
        public static Vec2 ComplexMul(Vec2 a, Vec2 b) => new Vec2(a.x * b.x - a.y * b.y, a.x * b.y + a.y * b.x);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix f) => new Vec2(a.x * f, a.y * f);
        public static Vec2 operator *(Fix f, Vec2 a) => new Vec2(a.x * f, a.y * f);
        public static Vec2 operator /(Vec2 a, Fix f) => new Vec2(a.x / f, a.y / f);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public static implicit operator Vector2(Vec2 v) => new Vector2((float)v.x, (float)v.y);
        public static implicit operator Vector3(Vec2 v) => new Vector3((float)v.x, (float)v.y, 0f);
        public static explicit operator Vec2(Vector2 v) => new Vec2((Fix)v.x, (Fix)v.y);

        public override bool Equals(object o) => o is Vec2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 1);
        public override string ToString() => $"({x}, {y})";
    }
}
