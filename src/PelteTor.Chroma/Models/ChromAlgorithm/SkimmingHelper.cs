/*
 * Builds one side of the convex hull of a run of points using a single monotone-chain pass. Points
 * are taken in index order, so the result is a hull only when X increases with index. IsBelow uses
 * DataPointLine.VerticalDistance to decide which hull points are dropped.
 */
using System;
using System.Linq;
using OxyPlot;
using PelteTor.DataDef;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    public static class SkimmingHelper
    {
        private static bool IsBelow(DataPoint[] hullPoints, int index, DataPoint point)
        {
            var line = new DataPointLine(hullPoints[index - 1], hullPoints[index]);
            return line.VerticalDistance(point) <= 0;
        }

        /// <summary>Note: Inclusive of start and end indices.</summary>
        public static UniDataPointList ConvexHull(IDataPointList points, int startIndex, int endIndex)
        {
            // Equal indices are allowed and give a one-point list.
            if (startIndex > endIndex)
            {
                throw new ArgumentException("Resources.ErrorStartIndexMustBeLessThanEndIndex");
            }

            // The array is sized for the case where every point stays on the hull; Take(k) trims
            // it to the points actually kept.
            DataPoint[] convexHull = new DataPoint[(endIndex - startIndex) + 1];
            convexHull[0] = points[startIndex];

            int k = 1;

            for (int i = startIndex + 1; i <= endIndex; i++)
            {
                var point = points[i];

                // Removes the last hull point while the new point passes IsBelow against the last
                // hull edge. k > 1 keeps the first point, so the start point is always part of the
                // result.
                while ((k > 1) && (IsBelow(convexHull, k - 1, point)))
                {
                    k--;
                }

                convexHull[k] = point;
                k++;
            }

            return new UniDataPointList(convexHull.Take(k).ToList());
        }
    }
}
