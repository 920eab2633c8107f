namespace Convexify
{
    /// <summary>
    /// Grid coordinates of one voxel of a Volume.
    /// </summary>
    internal struct Voxel
    {
        public int X;
        public int Y;
        public int Z;

        public Voxel(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public int this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;
    }
}
