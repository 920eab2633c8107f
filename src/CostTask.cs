/*
 * Holds two hulls, a concavity value and an associated task.
 */
using System.Threading.Tasks;

namespace Convexify
{
    internal class CostTask
    {
        public ConvexHull _hullA;
        public ConvexHull _hullB;
        public double _concavity;
        public Task _task;
    }
}
