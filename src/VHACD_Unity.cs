/*
 * Provides word-level arithmetic for Googol mantissas, a settings class for convex decomposition,
 * a pair of hull indices, and a k-d tree of vertices. The Googol helpers treat a mantissa as four
 * ulong words in two's complement form, with word 0 most significant. Negation, normalization,
 * arithmetic right shifts and scaling by a 64-bit factor are built on a carry test and a 128-bit
 * product. KdTree appends each added vertex to a list and inserts a node holding that vertex's
 * list index, so vertices near a point can be found by radius.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Plane = UnityEngine.Plane;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

#pragma warning disable CS0660, CS0661, CS1718

namespace Convexify
{
    internal static class GoogolExtensions
    {
        /// <summary>
        /// Negates in place as two's complement by inverting each word from the least significant
        /// end and adding 1. The carry moves to the next word only when the sum wraps to zero,
        /// which happens only where the word was 0.
        /// </summary>
        internal static void NegateMantissa(ulong[] mantissa) {
            ulong carrier = 1;
            for (var i = mantissa.Length - 1; i >= 0; i--)
            {
                var temp = ~mantissa[i] + carrier;
                if (temp != 0)
                    carrier = 0;
                mantissa[i] = temp;
            }
        }

        /// <summary>
        /// Clones A's mantissa so A itself stays unchanged, then negates the copy when A's sign
        /// field is nonzero.
        /// </summary>
        internal static void CopySignedMantissa(this Googol A, out ulong[] mantissa)
        {
            mantissa = (ulong[]) A._mantissa.Clone();
            if (A._sign != 0)
                NegateMantissa(mantissa);
        }

        /// <summary>
        /// Shifts the words in place until a positive value's top set bit sits at bit 61 of word 0,
        /// and returns the net shift as an exponent: positive for a right shift, negative for a
        /// left shift. Example: word 0 = 1 gives zeros = 63 - 2 = 61, a left shift by 61 and a
        /// return of -61.
        /// </summary>
        internal static int NormalizeMantissa(ulong[] mantissa) {
            var exponent = 0;

            // Bit 62 is set, so one arithmetic right shift is enough.
            if ((long) (mantissa[0] << 1) < 0)
            {
                exponent = 1;
                ShiftRightMantissa(mantissa, 1);
            }
            else
            {
                // After four whole-word moves the value is all zero, and the exponent stops at
                // -256, which also skips the bit shift below.
                while (mantissa[0] == 0 && exponent > -256)
                {
                    for (var i = 1; i < 4; i++)
                    {
                        mantissa[i - 1] = mantissa[i];
                    }

                    mantissa[3] = 0;
                    exponent -= 64;
                }

                if (exponent > -256)
                {
                    // LeadingZeros never gets zero here, because word 0 is nonzero once the loop
                    // ends.
                    var zeros = LeadingZeros(mantissa[0]) - 2;
                    if (zeros > 0)
                    {
                        // Left shift: each word's top bits carry into the word above, so words are
                        // visited from the least significant end.
                        ulong carrier = 0;
                        for (var i = 3; i >= 0; i--)
                        {
                            var m = mantissa[i];
                            mantissa[i] = (m << zeros) | carrier;
                            carrier = m >> (64 - zeros);
                        }

                        exponent -= zeros;
                    }
                    else if (zeros < 0)
                    {
                        // Reached only when bit 63 is set and bit 62 is clear, so the remainder is
                        // 2: a logical right shift that raises the exponent by 2.
                        ulong carrier = 0;
                        var remainder = -zeros;
                        for (var i = 0; i < 4; i++)
                        {
                            var m = mantissa[i];
                            mantissa[i] = (m >> remainder) | carrier;
                            carrier = m << (64 - remainder);
                        }

                        exponent -= zeros;
                    }
                }
            }

            return exponent;
        }

        /// <summary>
        /// Arithmetic right shift in place by any nonnegative count; vacated top bits copy word 0's
        /// sign bit. A shift of 256 or more leaves all zeros or all ones.
        /// </summary>
        internal static void ShiftRightMantissa(ulong[] mantissa, int bits) {
            ulong carrier = 0;
            if ((long) mantissa[0] < 0)
            {
                carrier = ulong.MaxValue;
            }

            while (bits >= 64)
            {
                for (var i = 2; i >= 0; i--)
                {
                    mantissa[i + 1] = mantissa[i];
                }

                mantissa[0] = carrier;
                bits -= 64;
            }

            if (bits > 0)
            {
                // Keeps only the top 'bits' sign bits as the fill for word 0; after that, each
                // word's dropped low bits become the next word's top bits.
                carrier <<= (64 - bits);
                for (var i = 0; i < 4; i++)
                {
                    var m = mantissa[i];
                    mantissa[i] = (m >> bits) | carrier;
                    carrier = m << (64 - bits);
                }
            }
        }

        /// <summary>
        /// Returns 1 when a + b would wrap past 64 bits, tested without overflowing. Example: a =
        /// MaxValue and b = 1 give MaxValue - 1 &lt; MaxValue, so the result is 1.
        /// </summary>
        internal static ulong CheckCarrier(ulong a, ulong b) {
            return ulong.MaxValue - b < a ? 1ul : 0;
        }

        /// <summary>
        /// One binary-search step: if the mask catches a set bit, keep those bits and add nothing;
        /// otherwise keep the other bits and count 'add' more leading zeros.
        /// </summary>
        private static void CountBit(ulong mask, int add, ref ulong a, ref int n) {
            var b = a & mask;
            n += b > 0 ? 0 : add;
            a = b > 0 ? b : a & ~mask;
        }

        /// <summary>
        /// Example: for a = 1 every mask misses, so the count is 32+16+8+4+2+1 = 63. An input of 0
        /// also returns 63.
        /// </summary>
        internal static int LeadingZeros(ulong a) {
            var n = 0;
            CountBit(0xffffffff00000000, 32, ref a, ref n);
            CountBit(0xffff0000ffff0000, 16, ref a, ref n);
            CountBit(0xff00ff00ff00ff00, 8, ref a, ref n);
            CountBit(0xf0f0f0f0f0f0f0f0, 4, ref a, ref n);
            CountBit(0xcccccccccccccccc, 2, ref a, ref n);
            CountBit(0xaaaaaaaaaaaaaaaa, 1, ref a, ref n);
            return n;
        }

        /// <summary>
        /// Builds the 128-bit product from four 32-by-32 partial products, each of which fits in 64
        /// bits. The carry from adding the cross terms goes to bit 32 of high, and the carry from
        /// adding mn's low half into low is added to high.
        /// </summary>
        internal static void ExtendedMultiply(ulong a, ulong b, out ulong high, out ulong low)
        {
            var bL = b & 0xffffffff;
            var bH = b >> 32;
            var aL = a & 0xffffffff;
            var aH = a >> 32;
            var l = bL * aL;
            var m = bH * aL;
            var n = bL * aH;
            var mnCarrier = CheckCarrier(m, n);
            var mn = m + n;
            var mnl = mn << 32;
            var mnh = mnCarrier << 32 | (mn >> 32);
            var h = (bH * aH) + mnh;
            low = l + mnl;
            high = h + CheckCarrier(l, mnl);
        }

        /// <summary>
        /// Writes the five-word product of A's mantissa and scale to dst[baseIndex] through
        /// dst[baseIndex + 4], most significant first, so dst needs at least baseIndex + 5 entries.
        /// </summary>
        internal static void ScaleMantissa(this Googol A, ulong[] dst, ulong scale, int baseIndex)
        {
            ulong carrier = 0;
            for (var i = 3; i >= 0; i--)
            {
                if (A._mantissa[i] != 0)
                {
                    // The high half of a 64-by-64 product is at most 2^64 - 2, so adding the
                    // one-bit carry to it cannot wrap.
                    ExtendedMultiply(scale, A._mantissa[i], out var hi, out var low);
                    var temp = low + carrier;
                    carrier = CheckCarrier(low, carrier);
                    carrier += hi;
                    dst[baseIndex + i + 1] = temp;
                }
                else
                {
                    // A zero word contributes only the incoming carry, which is then used up.
                    dst[baseIndex + i + 1] = carrier;
                    carrier = 0;
                }
            }

            dst[baseIndex] = carrier;
        }
    }


    internal struct HullPair {
        public uint _hullA;
        public uint _hullB;
        
        public HullPair(uint hullA, uint hullB) {
            this._hullA = hullA;
            this._hullB = hullB;
        }
    }
    
    /// <summary>
    /// Contains set parameters from which to base the convex hull decomposition.
    /// </summary>
    [System.Serializable]
    public class Parameters {
        /// <summary>
        /// SerializeField keeps these internal fields in Unity serialization and HideInInspector
        /// hides them from the default Inspector; the public properties read and write them
        /// directly.
        /// </summary>
        [UnityEngine.SerializeField] [UnityEngine.HideInInspector]
        internal FillMode _fillMode;
        [UnityEngine.SerializeField] [UnityEngine.HideInInspector]
        internal bool _findBestPlane = false;
        
        public int MaxConvexHulls {
            get => _maxConvexHulls;
            set => _maxConvexHulls = value;
        }

        public int Resolution {
            get => _resolution;
            set => _resolution = value;
        }

        public float MinimumVolumePercentErrorAllowed {
            get => _minimumVolumePercentErrorAllowed;
            set => _minimumVolumePercentErrorAllowed = value;
        }

        public int MaxRecursionDepth {
            get => _maxRecursionDepth;
            set => _maxRecursionDepth = value;
        }

        public bool ShrinkWrap {
            get => _shrinkWrap;
            set => _shrinkWrap = value;
        }

        public FillMode FillMode {
            get => _fillMode;
            set => _fillMode = value;
        }

        public int MaxNumVerticesPerCH {
            get => _maxNumVerticesPerCH;
            set => _maxNumVerticesPerCH = value;
        }

        public int MinEdgeLength {
            get => _minEdgeLength;
            set => _minEdgeLength = value;
        }

        public bool FindBestPlane {
            get => _findBestPlane;
            set => _findBestPlane = value;
        }

        /// <summary>
        /// Range sets only Inspector slider bounds, and the setters do not clamp, so out-of-range
        /// values are stored as given.
        /// </summary>
        [UnityEngine.SerializeField, UnityEngine.HideInInspector, UnityEngine.Range(1, 1024)]
        internal int _maxConvexHulls = 64;
        [UnityEngine.SerializeField, UnityEngine.HideInInspector, UnityEngine.Range(16, 256)]
        internal int _resolution = 32;
        [UnityEngine.SerializeField, UnityEngine.HideInInspector, UnityEngine.Range(0.001f, 100)]
        internal float _minimumVolumePercentErrorAllowed = 1.0f;
        [UnityEngine.SerializeField, UnityEngine.HideInInspector, UnityEngine.Range(1, 15)]
        internal int _maxRecursionDepth = 10;
        [UnityEngine.SerializeField, UnityEngine.HideInInspector]
        internal bool _shrinkWrap = true;

        [UnityEngine.SerializeField, UnityEngine.HideInInspector, UnityEngine.Range(8,512)]
        internal int _maxNumVerticesPerCH = 64;
        [UnityEngine.SerializeField, UnityEngine.HideInInspector]
        internal int _minEdgeLength = 2;
    }

    internal class KdTree {
        private List<Vector3> _vertices = new List<Vector3>();
        private KdTreeNode _root;

        public Vector3 GetPosition(int index) {
            return _vertices[index];
        }

        /// <summary>
        /// An empty tree returns 0 and leaves found and distance unchanged; otherwise the root
        /// search starts on the X axis.
        /// </summary>
        public int Search(Vector3 pos, double radius, int maxObjects, ref KdTreeNode found, ref double distance) {
            if (_root == null)
                return 0;

            int count = 0;
            _root.Search(Axes.X, pos, radius, ref count, maxObjects, ref found, ref distance, this);
            return count;
        }

        /// <summary>
        /// The index is the count before appending, so indices follow insertion order from 0. Equal
        /// positions are not merged, and the first vertex becomes the root.
        /// </summary>
        public int Add(Vector3 v) {
            int index = _vertices.Count;
            _vertices.Add(v);
            KdTreeNode node = GetNewNode(index);
            if (_root != null)
                _root.Add(node, Axes.X, this);
            else
                _root = node;
            return index;
        }

        public KdTreeNode GetNewNode(int index) {
            return new KdTreeNode(index);
        }

        /// <summary>
        /// Index 0 is also a valid vertex, so callers must check found: when no vertex is within
        /// radius, the method returns 0 with found false.
        /// </summary>
        public int GetNearest(Vector3 pos, double radius, out bool found) {
            int index = 0;
            found = false;
            KdTreeNode node = null;
            double distance = 0;
            if (Search(pos, radius, 1, ref node, ref distance) != 0) {
                index = node.GetIndex();
                found = true;
            }

            return index;
        }

        /// <summary>
        /// Returns the tree's own list rather than a copy, so changes made through it are seen by
        /// GetPosition and GetVCount.
        /// </summary>
        public List<Vector3> GetVertices() {
            return _vertices;
        }

        public int GetVCount() {
            return _vertices.Count;
        }
    }
}
