namespace Convexify.Utils
{
    internal static class BitUtils
    {
        /// <summary>
        /// v with its log2(size) low bits in reverse order; size is a power of two.
        /// </summary>
        public static int BitReversal(int v, int size)
        {
            int result = 0;
            for (int bit = 1; bit < size; bit <<= 1)
            {
                result = (result << 1) | (v & 1);
                v >>= 1;
            }

            return result;
        }
    }
}
