/*
 * A three-component vector of Googol values that converts implicitly to and from Unity's Vector3
 * and supports componentwise addition, subtraction and negation. It has two notions of equality:
 * the == operator is tolerance-based, while Equals compares each component with Googol's own ==,
 * so the two can disagree.
 */
using UnityEngine;

namespace Convexify
{
    internal struct Vector3Googol
    {
        #region Constants
        /// <summary>
        /// This is a distance tolerance for ==: its square, 1e-10, is the bound on squared
        /// distance.
        /// </summary>
        public const double kEpsilon = 1e-5;
        #endregion

        #region Instance Fields
        public Googol x;
        public Googol y;
        public Googol z;
        #endregion

        // Constructors

        public Vector3Googol(Googol x, Googol y, Googol z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        #region C#-Required Boilerplate Code
        // Implicit cast operations

        public static implicit operator Vector3Googol(Vector3 v)
        {
            return new Vector3Googol(new Googol(v.x), new Googol(v.y), new Googol(v.z));
        }


        /// <summary>
        /// Each component goes through Googol's float conversion, so precision beyond float can be
        /// dropped.
        /// </summary>
        public static implicit operator Vector3(Vector3Googol v)
        {
            return new Vector3((float)v.x, (float)v.y, (float)v.z);
        }

        // More math
        public static Vector3Googol operator +(Vector3Googol a, Vector3Googol b)
        {
            return new Vector3Googol(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3Googol operator -(Vector3Googol a, Vector3Googol b)
        {
            return new Vector3Googol(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3Googol operator -(Vector3Googol a)
        {
            return new Vector3Googol(-a.x, -a.y, -a.z);
        }

        // Equality and inequality, based on UnityEngine.Vector3's implementation.

        public static bool operator ==(Vector3Googol lhs, Vector3Googol rhs)
        {
            Googol dx = lhs.x - rhs.x;
            Googol dy = lhs.y - rhs.y;
            Googol dz = lhs.z - rhs.z;
            // Squaring both sides avoids a square root. Example: differences (3e-6, 4e-6, 0) give
            // a squared distance of 2.5e-11, which is below 1e-10, so the vectors compare equal.
            return (double)(dx * dx + dy * dy + dz * dz) < kEpsilon * kEpsilon;
        }

        public static bool operator !=(Vector3Googol lhs, Vector3Googol rhs)
        {
            return !(lhs == rhs);
        }

        public override int GetHashCode()
        {
            // The hash uses exact components, as Equals does, so vectors equal under == may still
            // hash differently.
            return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        }

        public override bool Equals(object other)
        {
            // Null or any other type returns false before unboxing.
            if (!(other is Vector3Googol)) return false;
            return Equals((Vector3Googol)other);
        }

        public bool Equals(Vector3Googol other)
        {
            return x == other.x && y == other.y && z == other.z;
        }

        public override string ToString()
        {
            return string.Format("({0}, {1}, {2})", x.ToString(), y.ToString(), z.ToString());
        }
        #endregion
    }
}
