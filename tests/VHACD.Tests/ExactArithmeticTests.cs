using System;
using UnityEngine;
using Xunit;

namespace Convexify.Tests
{
    public class ExactArithmeticTests
    {
        [Fact]
        public void Googol_IsExactWhereDoubleIsNotAndLeavesItsOperandsAlone()
        {
            var big = new Googol(1e17);
            var one = new Googol(1.0);
            Assert.Equal(0.0, 1e17 + 1.0 - 1e17);
            Assert.Equal(1.0, (double)(big + one - big));

            var negative = new Googol(-3.0);
            Assert.Equal(-2.0, (double)(negative + one));
            Assert.Equal(-3.0, (double)negative);
            Assert.Equal(4.0, (double)(one - negative));
            Assert.Equal(-3.0, (double)negative);
            Assert.True(-negative == new Googol(3.0));

            // x^4 with x = 1 + 2^-52 has terms down to 2^-208; x * x spans two limbs, so the last
            // product scales by a limb past the first.
            var x = new Googol(1.0 + Math.Pow(2, -52));
            var x2 = x * x;
            var rest = x2 * x2 - one - new Googol(4 * Math.Pow(2, -52)) - new Googol(6 * Math.Pow(2, -104)) -
                       new Googol(4 * Math.Pow(2, -156));
            Assert.Equal(Math.Pow(2, -208), (double)rest);
            Assert.Equal(-6.0, (double)(new Googol(2.0) * negative));
        }

        [Fact]
        public void Evalue_GivesTheExactSideOfNearlyCoplanarPoints()
        {
            // The plane z = x + y, its normal Cross(p1 - p0, p2 - p0) along (-1, -1, 1).
            var points = new[] { Vector3.zero, new Vector3(2f, 0f, 2f), new Vector3(0f, 2f, 2f), Vector3.zero };
            var face = new ConvexHullFace { _index0 = 0, _index1 = 1, _index2 = 2 };

            Assert.Equal(0.0, face.Evalue(points, new Vector3(0.5f, 0.25f, 0.75f)));
            var random = new System.Random(3);
            int above = 0, below = 0;
            for (int i = 0; i < 200; i++)
            {
                float px = (float)random.NextDouble();
                float py = (float)random.NextDouble();
                float pz = px + py;
                // The float sum rounds; in double the rounding is exact, and it sets the side.
                double side = (double)pz - ((double)px + py);
                double e = face.Evalue(points, new Vector3(px, py, pz));
                Assert.Equal(-Math.Sign(side), Math.Sign(e));
                above += side > 0 ? 1 : 0;
                below += side < 0 ? 1 : 0;
            }

            Assert.True(above > 0 && below > 0);
        }
    }
}
