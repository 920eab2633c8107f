using System.Collections.Generic;

namespace Convexify
{
    /// <summary>
    ///   The convex hulls that a mesh was decomposed into.
    /// </summary>
    public class ConvexDecomposition
    {
        public ConvexDecomposition(List<ConvexHull> convexHulls)
        {
            ConvexHulls = convexHulls;
        }

        public List<ConvexHull> ConvexHulls { get; }
    }
}
