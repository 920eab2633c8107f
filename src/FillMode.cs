namespace Convexify
{
    /// <summary>
    /// How the voxels inside the mesh's surface are found.
    /// </summary>
    public enum FillMode
    {
        /// <summary>
        /// What the grid's border reaches without crossing the surface is outside, the rest inside.
        /// </summary>
        FloodFill,

        /// <summary>
        /// Only the surface voxels: the mesh is taken as a hollow skin.
        /// </summary>
        SurfaceOnly,

        /// <summary>
        /// A voxel is inside when its axis rays hit the surface from inside.
        /// </summary>
        RaycastFill
    }
}
