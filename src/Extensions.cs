using System.Collections.Generic;
using UnityEngine;

namespace Convexify.Utils
{
    internal static class Extensions
    {
        public static void Swap<T>(this T[] array, int i, int j)
        {
            T temp = array[i];
            array[i] = array[j];
            array[j] = temp;
        }

        /// <summary>
        /// Component-wise product.
        /// </summary>
        public static Vector3 CWiseMul(this Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        /// <summary>
        /// 0, 1 or 2 for the largest component; ties go to the lower axis.
        /// </summary>
        public static int LongestAxis(this Vector3 v)
        {
            if (v.x >= v.y)
            {
                return v.x >= v.z ? 0 : 2;
            }

            return v.y >= v.z ? 1 : 2;
        }

        /// <summary>
        /// Dot product of the two normals.
        /// </summary>
        public static float Dot(this Plane a, Plane b)
        {
            return Vector3.Dot(a.normal, b.normal);
        }

        /// <summary>
        /// Normal and distance scaled together, without renormalizing.
        /// </summary>
        public static Plane Scale(this Plane plane, float s)
        {
            return new Plane { normal = plane.normal * s, distance = plane.distance * s };
        }

        /// <summary>
        /// Orders list[first..last] (last inclusive) so that list[nth] holds what a full sort would
        /// put there, nothing before it greater and nothing after it smaller.
        /// </summary>
        public static void nth_element(this List<int> list, int first, int nth, int last, IComparer<int> comparer)
        {
            while (first < last)
            {
                int pivot = list[(first + last) / 2];
                int i = first;
                int j = last;
                while (i <= j)
                {
                    while (comparer.Compare(list[i], pivot) < 0)
                    {
                        i++;
                    }

                    while (comparer.Compare(list[j], pivot) > 0)
                    {
                        j--;
                    }

                    if (i <= j)
                    {
                        int temp = list[i];
                        list[i] = list[j];
                        list[j] = temp;
                        i++;
                        j--;
                    }
                }

                // Now list[first..j] <= pivot <= list[i..last], and anything between equals the pivot.
                if (nth <= j)
                {
                    last = j;
                }
                else if (nth >= i)
                {
                    first = i;
                }
                else
                {
                    return;
                }
            }
        }
    }
}
