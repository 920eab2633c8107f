using System;

namespace Convexify
{
    /// <summary>
    /// Extended-precision number: sign, binary exponent and a 256-bit mantissa in four limbs, limb 0
    /// the most significant. A normalized mantissa has its top bit at bit 61 of limb 0, and the value
    /// is (-1)^sign * mantissa * 2^(exponent - 254), so a double converts without loss and sums and
    /// products of a few doubles stay exact.
    /// </summary>
    internal struct Googol
    {
        public int _sign;
        public int _exponent;
        public ulong[] _mantissa;

        public Googol(double value)
        {
            _sign = value < 0.0 ? 1 : 0;
            _exponent = 0;
            _mantissa = new ulong[4];

            long bits = BitConverter.DoubleToInt64Bits(value);
            int exponentField = (int)((bits >> 52) & 0x7ff);
            ulong fraction = (ulong)bits & 0xfffffffffffffUL;
            if (exponentField == 0 && fraction == 0)
            {
                return;
            }

            // The 53-bit significand goes to bits 9..61 of limb 0; a subnormal is normalized after.
            ulong significand = exponentField == 0 ? fraction : fraction | (1UL << 52);
            _mantissa[0] = significand << 9;
            _exponent = Math.Max(exponentField, 1) - 1022;
            _exponent += GoogolExtensions.NormalizeMantissa(_mantissa);
        }

        private bool IsZero => _mantissa[0] == 0 && _mantissa[1] == 0 && _mantissa[2] == 0 && _mantissa[3] == 0;

        public static Googol operator +(Googol a, Googol b)
        {
            if (a.IsZero)
            {
                return b;
            }

            if (b.IsZero)
            {
                return a;
            }

            a.CopySignedMantissa(out var sum);
            b.CopySignedMantissa(out var other);

            // The operand with the smaller exponent is shifted down to the larger one.
            int exponent = a._exponent;
            if (a._exponent > b._exponent)
            {
                GoogolExtensions.ShiftRightMantissa(other, a._exponent - b._exponent);
            }
            else if (b._exponent > a._exponent)
            {
                GoogolExtensions.ShiftRightMantissa(sum, b._exponent - a._exponent);
                exponent = b._exponent;
            }

            AddLimbs(sum, other);
            return FromSignedMantissa(sum, exponent);
        }

        public static Googol operator -(Googol a, Googol b)
        {
            return a + (-b);
        }

        public static Googol operator -(Googol a)
        {
            var negated = a;
            negated._sign = a.IsZero ? 0 : a._sign ^ 1;
            return negated;
        }

        public static Googol operator *(Googol a, Googol b)
        {
            if (a.IsZero || b.IsZero)
            {
                return new Googol(0.0);
            }

            // Schoolbook product of the two 4-limb mantissas into 8 limbs; limb i of b scales a into
            // slots i..i+4.
            var product = new ulong[8];
            var scaled = new ulong[8];
            for (var i = 3; i >= 0; i--)
            {
                if (b._mantissa[i] == 0)
                {
                    continue;
                }

                Array.Clear(scaled, 0, scaled.Length);
                a.ScaleMantissa(scaled, b._mantissa[i], i);
                AddLimbs(product, scaled);
            }

            // Both factors lie in [2^253, 2^254), so the top four limbs carry all but the last bits
            // of a product in [2^506, 2^508).
            var mantissa = new ulong[4];
            Array.Copy(product, mantissa, 4);
            var result = new Googol
            {
                _sign = a._sign ^ b._sign,
                _exponent = a._exponent + b._exponent + 2,
                _mantissa = mantissa,
            };
            result._exponent += GoogolExtensions.NormalizeMantissa(mantissa);
            return result;
        }

        public static explicit operator double(Googol value)
        {
            if (value.IsZero)
            {
                return 0.0;
            }

            double magnitude = value._mantissa[0] * Math.Pow(2.0, value._exponent - 62) +
                               value._mantissa[1] * Math.Pow(2.0, value._exponent - 126);
            return value._sign != 0 ? -magnitude : magnitude;
        }

        public static bool operator ==(Googol a, Googol b)
        {
            if (a.IsZero || b.IsZero)
            {
                return a.IsZero && b.IsZero;
            }

            return a._sign == b._sign && a._exponent == b._exponent && a._mantissa[0] == b._mantissa[0] &&
                   a._mantissa[1] == b._mantissa[1] && a._mantissa[2] == b._mantissa[2] &&
                   a._mantissa[3] == b._mantissa[3];
        }

        public static bool operator !=(Googol a, Googol b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Googol other && this == other;
        }

        public override int GetHashCode()
        {
            return ((double)this).GetHashCode();
        }

        public override string ToString()
        {
            return ((double)this).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds addend to sum limb by limb, the carry moving from the last limb to the first.
        /// </summary>
        private static void AddLimbs(ulong[] sum, ulong[] addend)
        {
            ulong carrier = 0;
            for (var i = sum.Length - 1; i >= 0; i--)
            {
                ulong partial = sum[i] + addend[i];
                ulong nextCarrier = GoogolExtensions.CheckCarrier(sum[i], addend[i]);
                sum[i] = partial + carrier;
                carrier = nextCarrier + GoogolExtensions.CheckCarrier(partial, carrier);
            }
        }

        /// <summary>
        /// Builds the result of a sum from its two's-complement mantissa.
        /// </summary>
        private static Googol FromSignedMantissa(ulong[] mantissa, int exponent)
        {
            var result = new Googol { _mantissa = mantissa, _exponent = exponent };
            if ((long)mantissa[0] < 0)
            {
                result._sign = 1;
                GoogolExtensions.NegateMantissa(mantissa);
            }

            result._exponent += GoogolExtensions.NormalizeMantissa(mantissa);
            if (result.IsZero)
            {
                result._sign = 0;
                result._exponent = 0;
            }

            return result;
        }
    }
}
