namespace Convexify
{
    /// <summary>
    /// The three vertex indices of a mesh triangle.
    /// </summary>
    internal struct Triangle
    {
        public int mI0;
        public int mI1;
        public int mI2;

        public Triangle(int i0, int i1, int i2)
        {
            mI0 = i0;
            mI1 = i1;
            mI2 = i2;
        }
    }
}
