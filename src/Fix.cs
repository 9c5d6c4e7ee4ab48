/*
 * Implements deterministic 16.16 fixed-point math on a single long: arithmetic, comparison,
 * rounding, square root and trigonometry. Raw values combine as integers only. Doubles appear
 * solely in F, ToFloat and ToString. Sin, Cos and Atan2 reduce their input into a small range and
 * then evaluate a polynomial, with Cos delegating to Sin. Hypot and vector lengths elsewhere rest
 * on Sqrt.
 */
using System;

namespace FluxWar.Sim
{
    /// <summary>16.16 fixed-point number: the same bits on every machine.</summary>
    public readonly struct Fix : IComparable<Fix>, IEquatable<Fix>
    {
        public const int Shift = 16;
        /// <summary>
        /// The low 16 bits hold the fraction, so 1.0 is raw 65536 and 2.5 is raw 163840.
        /// </summary>
        public const long OneRaw = 1L << Shift;

        /// <summary>
        /// Raw is the whole state: equality, hashing and ordering all compare it directly.
        /// </summary>
        public readonly long Raw;

        Fix(long raw) { Raw = raw; }

        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(OneRaw);
        public static readonly Fix Half = new Fix(OneRaw / 2);
        public static readonly Fix Pi = new Fix(205887);
        public static readonly Fix TwoPi = new Fix(411775);
        public static readonly Fix HalfPi = new Fix(102944);
        /// <summary>
        /// Entity uses this as a "larger than anything" starting value.
        /// </summary>
        public static readonly Fix MaxValue = new Fix(long.MaxValue >> 2);

        public static Fix FromRaw(long raw) { return new Fix(raw); }
        /// <summary>
        /// The numerator is shifted before dividing so the fraction survives; Ratio(1, 6) gives raw
        /// 10922, truncated toward zero.
        /// </summary>
        public static Fix Ratio(long num, long den) { return new Fix((num << Shift) / den); }
        /// <summary>
        /// Rounds to the nearest raw step.
        /// </summary>
        public static Fix F(double d) { return new Fix((long)Math.Round(d * OneRaw)); }
        public static Fix I(int v) { return v; }

        /// <summary>
        /// Widening to long before the shift keeps values above 32767 from overflowing 32 bits.
        /// </summary>
        public static implicit operator Fix(int v) { return new Fix((long)v << Shift); }

        public static Fix operator +(Fix a, Fix b) { return new Fix(a.Raw + b.Raw); }
        public static Fix operator -(Fix a, Fix b) { return new Fix(a.Raw - b.Raw); }
        public static Fix operator -(Fix a) { return new Fix(-a.Raw); }
        /// <summary>
        /// The raw product carries 32 fraction bits and is shifted back by 16, so 1.5 * 2 is 98304
        /// * 131072 &gt;&gt; 16 = 196608, which is 3.0.
        /// </summary>
        public static Fix operator *(Fix a, Fix b) { return new Fix((a.Raw * b.Raw) >> Shift); }
        /// <summary>
        /// The dividend is pre-shifted to keep 16 fraction bits; the result truncates toward zero,
        /// and a zero divisor throws DivideByZeroException.
        /// </summary>
        public static Fix operator /(Fix a, Fix b) { return new Fix((a.Raw << Shift) / b.Raw); }
        /// <summary>
        /// An int factor scales the raw value directly and needs no shift.
        /// </summary>
        public static Fix operator *(Fix a, int b) { return new Fix(a.Raw * b); }
        public static Fix operator /(Fix a, int b) { return new Fix(a.Raw / b); }

        public static bool operator <(Fix a, Fix b) { return a.Raw < b.Raw; }
        public static bool operator >(Fix a, Fix b) { return a.Raw > b.Raw; }
        public static bool operator <=(Fix a, Fix b) { return a.Raw <= b.Raw; }
        public static bool operator >=(Fix a, Fix b) { return a.Raw >= b.Raw; }
        public static bool operator ==(Fix a, Fix b) { return a.Raw == b.Raw; }
        public static bool operator !=(Fix a, Fix b) { return a.Raw != b.Raw; }

        public int CompareTo(Fix other) { return Raw.CompareTo(other.Raw); }
        public bool Equals(Fix other) { return Raw == other.Raw; }
        public override bool Equals(object obj) { return obj is Fix f && f.Raw == Raw; }
        public override int GetHashCode() { return Raw.GetHashCode(); }

        public float ToFloat() { return Raw / (float)OneRaw; }
        public override string ToString() { return ToFloat().ToString("0.###"); }

        /// <summary>
        /// An arithmetic shift floors toward negative infinity, so -1.5 gives -2.
        /// </summary>
        public int FloorToInt() { return (int)(Raw >> Shift); }
        /// <summary>
        /// Ties round upward: 2.5 gives 3 and -2.5 gives -2.
        /// </summary>
        public int RoundToInt() { return (int)((Raw + OneRaw / 2) >> Shift); }
        public Fix Floor() { return new Fix(Raw & ~(OneRaw - 1)); }
        /// <summary>
        /// Stays in [0, 1) even for negatives: -1.25 has Floor -2 and Frac 0.75.
        /// </summary>
        public Fix Frac() { return new Fix(Raw & (OneRaw - 1)); }

        public static Fix Abs(Fix a) { return a.Raw < 0 ? new Fix(-a.Raw) : a; }
        public static Fix Min(Fix a, Fix b) { return a.Raw < b.Raw ? a : b; }
        public static Fix Max(Fix a, Fix b) { return a.Raw > b.Raw ? a : b; }
        public static Fix Clamp(Fix v, Fix lo, Fix hi) { return v.Raw < lo.Raw ? lo : v.Raw > hi.Raw ? hi : v; }
        public static Fix Clamp01(Fix v) { return Clamp(v, Zero, One); }
        /// <summary>
        /// t is not clamped, so values outside [0, 1] extrapolate.
        /// </summary>
        public static Fix Lerp(Fix a, Fix b, Fix t) { return a + (b - a) * t; }
        public static int Sign(Fix a) { return a.Raw > 0 ? 1 : a.Raw < 0 ? -1 : 0; }

        /// <summary>Bitwise integer square root of the raw value, widened by one shift.</summary>
        public static Fix Sqrt(Fix a)
        {
            // Zero and negative inputs both return Zero.
            if (a.Raw <= 0) return Zero;
            // Pre-shifting by Shift makes the integer root come out already in 16.16: Sqrt(4)
            // roots 4·2^32 and gives raw 131072, which is 2.0.
            ulong rem = (ulong)(a.Raw << Shift), root = 0, bit = 1UL << 62;
            while (bit > rem) bit >>= 2;
            // Digit-by-digit root: each pass settles one bit of root, two bits of rem at a time.
            while (bit != 0)
            {
                if (rem >= root + bit) { rem -= root + bit; root = (root >> 1) + bit; }
                else root >>= 1;
                bit >>= 2;
            }
            return new Fix((long)root);
        }

        public static Fix Hypot(Fix x, Fix y) { return Sqrt(x * x + y * y); }

        /// <summary>Brings an angle into [-Pi, Pi].</summary>
        public static Fix WrapAngle(Fix a)
        {
            // % keeps the dividend's sign, so r lands in (-TwoPi, TwoPi), and one correction
            // brings it into range.
            long r = a.Raw % TwoPi.Raw;
            if (r > Pi.Raw) r -= TwoPi.Raw;
            else if (r < -Pi.Raw) r += TwoPi.Raw;
            return new Fix(r);
        }

        /// <summary>Taylor series, folded into [-Pi/2, Pi/2].</summary>
        public static Fix Sin(Fix a)
        {
            Fix x = WrapAngle(a);
            // Folds through sin(Pi - x) = sin(x), so the series only sees |x| ≤ HalfPi, where it
            // is most accurate.
            if (x > HalfPi) x = Pi - x;
            else if (x < -HalfPi) x = -Pi - x;
            Fix x2 = x * x;
            // Horner form of x - x³/6 + x⁵/120 - x⁷/5040.
            return x * (One - x2 * (Ratio(1, 6) - x2 * (Ratio(1, 120) - x2 * Ratio(1, 5040))));
        }

        public static Fix Cos(Fix a) { return Sin(a + HalfPi); }

        /// <summary>Polynomial arctangent for |z| ≤ 1.</summary>
        static Fix AtanUnit(Fix z)
        {
            Fix z2 = z * z;
            return z * (F(0.999866) + z2 * (F(-0.3302995) + z2 * (F(0.180141) + z2 * (F(-0.085133) + z2 * F(0.0208351)))));
        }

        public static Fix Atan2(Fix y, Fix x)
        {
            // Returns 0 for the origin instead of dividing by zero below.
            if (x.Raw == 0 && y.Raw == 0) return Zero;
            Fix ax = Abs(x), ay = Abs(y);
            // Divides the smaller magnitude by the larger so AtanUnit always gets a ratio within
            // [0, 1].
            Fix angle = ax >= ay ? AtanUnit(ay / ax) : HalfPi - AtanUnit(ax / ay);
            // Mirrors into the left half-plane: Atan2(1, -1) gives Pi - Pi/4 = 3Pi/4, and a
            // negative y then flips the sign.
            if (x.Raw < 0) angle = Pi - angle;
            return y.Raw < 0 ? -angle : angle;
        }
    }
}
