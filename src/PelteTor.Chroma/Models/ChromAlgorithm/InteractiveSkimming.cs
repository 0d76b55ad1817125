using System;
using System.Collections.Generic;
using System.Linq;

using OxyPlot;

using PelteTor.DataDef;
using PelteTor.Common;

namespace PelteTor.Chroma.Models.ChromAlgorithm {
    internal static class InteractiveSkimming {
        /// <summary>
        /// With Either, a null result from the requested mode falls back to Vertical skimming.
        /// Other modes return their result unchanged, null included.
        /// </summary>
        internal static RiderBaseline SafeSkimRider(IChromaAlgorithm model, PeakStruct mainPeak, RiderSkimming skimming, double start, double end) {
            var baseline = SkimRider(model, mainPeak, skimming, start, end);
            if (baseline == null && skimming == RiderSkimming.Either) {
                baseline = SkimRider(model, mainPeak, RiderSkimming.Vertical, start, end);
            }

            return baseline;
        }

        /// <summary>
        /// Returns a baseline for a <paramref name="skimmingMode"/> extending from 
        /// <paramref name="startTime"/> to <paramref name="endTime"/> that does not overlap 
        /// with any eventually existing peaks.
        /// </summary>
        /// <param name="model">
        /// </param>
        /// <param name="mainPeak">
        /// The main peak.
        /// </param>
        /// <param name="skimmingMode">
        /// The skimming mode used for skewing.
        /// </param>
        /// <param name="startTime">
        /// The start time.
        /// </param>
        /// <param name="endTime">
        /// The end time.
        /// </param>
        /// <returns>
        /// A baseline.
        /// </returns>
        internal static RiderBaseline SkimRider(IChromaAlgorithm model, PeakStruct mainPeak, RiderSkimming skimmingMode, double startTime, double endTime) {
            // Infinite defaults mean no neighbouring rider limits that side.
            double xmin = double.NegativeInfinity;
            double xmax = double.PositiveInfinity;

            // determine the region that we can safely operate in (no overlap with other peaks)
            var peaks = new List<PeakStruct>(PeakListHelper.GetRiders(model.GetResult().List, mainPeak));

            // The first rider, in list order, that begins at or after endTime caps the right side.
            var rightPeak = peaks.FirstOrDefault(p => Accuracy.LessOrEqual(endTime, p.beginTime));
            if (rightPeak != null) {
                xmax = Math.Min(xmax, rightPeak.beginTime);
            }

            // The last rider, in list order, that ends at or before startTime raises the left
            // side.
            var leftPeak = peaks.LastOrDefault(p => Accuracy.LessOrEqual(p.endTime, startTime));
            if (leftPeak != null) {
                xmin = Math.Max(xmin, leftPeak.endTime);
            }

            // A rider after the apex is confined to the main peak's tail, between the apex and the
            // main peak's end.
            if (Accuracy.LessOrEqual(mainPeak.apexTime, startTime)) {
                // main peak is in front of peak
                xmin = Math.Max(mainPeak.apexTime, xmin);
                xmax = Math.Min(mainPeak.endTime, xmax);

                if (skimmingMode == RiderSkimming.Free) {
                    var dataSeries = new UniDataPointList(model.GetRawLine().Points);
                    int index;
                    // In Free mode, the lowest raw sample between the apex and startTime becomes
                    // the left bound, unless that minimum lies at startTime itself.
                    if (DataPointListUtilities.TryGetIndexOfMinimum(dataSeries, mainPeak.apexTime, startTime, out index)) {
                        double timeValue = dataSeries[index].X;
                        if (!Accuracy.EpsilonEquals(timeValue, startTime)) {
                            xmin = timeValue;
                        }
                    }
                }
            } else {
                // rider is before main peak
                xmin = Math.Max(mainPeak.beginTime, xmin);
                xmax = Math.Min(mainPeak.apexTime, xmax);

                if (skimmingMode == RiderSkimming.Free) {
                    var dataSeries = new UniDataPointList(model.GetRawLine().Points);
                    int index;
                    // In Free mode, the lowest raw sample between endTime and the apex becomes the
                    // right bound, unless it lies at endTime itself.
                    if (DataPointListUtilities.TryGetIndexOfMinimum(dataSeries, endTime, mainPeak.apexTime, out index)) {
                        double timeValue = dataSeries[index].X;
                        if (!Accuracy.EpsilonEquals(timeValue, endTime)) {
                            xmax = timeValue;
                        }
                    }
                }
            }

            var line = model.GetSlopeLine();
            var s = new UniDataPointList(line.Points);

            return null;
        }

        /// <summary>
        /// Samples run from the first at or after the line start up to, but excluding, the first at
        /// or after the line end. An empty span returns NegativeInfinity.
        /// </summary>
        private static double GetMaxSignalDeviation(IDataPointList points, DataPointLine line) {
            // get point indices for the bounds
            int startIndex = points.IndexAtOrAfter(line.Start.X);
            int endIndex = points.IndexAtOrAfter(line.End.X);

            double deviation = double.NegativeInfinity;
            for (int i = startIndex; i < endIndex; ++i) {
                deviation = Math.Max(deviation, line.VerticalDistance(points[i]));
            }

            return deviation;
        }

        /// <summary>
        /// Guesses the time range of a peak that has been tagged but doesn't
        /// have its peak range properties properly set.
        /// </summary>
        /// <param name="model">
        /// The model containing the peaks.
        /// </param>
        /// <param name="mainPeak">
        /// The peak to work on.
        /// </param>
        /// <param name="searchStart">
        /// The search start.
        /// </param>
        /// <param name="searchEnd">
        /// The search end.
        /// </param>
        /// <param name="min">
        /// The start time of the peak.
        /// </param>
        /// <param name="max">
        /// The end time of the peak.
        /// </param>
        internal static void GuessTimeRangeOfPeak(IChromaAlgorithm model, PeakStruct mainPeak, double searchStart, double searchEnd, out double min, out double max) {
            var dataPoints = new UniDataPointList(model.GetRawLine().Points);
            var endIndex = dataPoints.IndexAtOrAfter(Math.Min(searchStart, searchEnd));
            var startIndex = dataPoints.IndexAtOrBefore(Math.Max(searchStart, searchEnd));

            // If no sample falls between the bounds, the at-or-after index can exceed the
            // at-or-before one. Ordering them keeps the hull range ascending.
            var minIndex = Math.Min(endIndex, startIndex);
            var maxIndex = Math.Max(endIndex, startIndex);

            // compute baseline using convex hull
            var convexHull = SkimmingHelper.ConvexHull(dataPoints, minIndex, maxIndex);

            double deviation = 0.0;
            // This requires at least one hull point. The chord from the first to the last hull
            // point is kept when no segment has a positive deviation.
            DataPointLine bestLine = new DataPointLine(convexHull[0], convexHull[convexHull.Count - 1]);

            // Each consecutive pair of hull points is a candidate. The segment with the largest
            // positive distance to the signal wins, and on ties the earlier segment stays.
            for (int i = 1; i < convexHull.Count; ++i) {
                var line = DataPointLine.GetSegment(convexHull, i - 1);
                var curDeviation = GetMaxSignalDeviation(dataPoints, line);
                if (curDeviation > deviation) {
                    bestLine = line;
                    deviation = curDeviation;
                }
            }

            min = bestLine.Start.X;
            max = bestLine.End.X;
        }

        /// <summary>
        /// Returns the free time range for a peak with given time range.
        /// </summary>
        /// <param name="model">
        /// </param>
        /// <param name="mainPeak">
        /// </param>
        /// <param name="startTime">
        /// </param>
        /// <param name="endTime">
        /// </param>
        /// <param name="minTime">
        /// </param>
        /// <param name="maxTime">
        /// </param>
        /// <returns>
        /// <c>false</c> if the selected range is already occupied.
        /// </returns>
        public static bool GetFreeTimeRange(IChromaAlgorithm model, PeakStruct mainPeak, double startTime, double endTime, out double minTime, out double maxTime) {
            // Every failure path zeroes both outputs before returning false.
            if (startTime > endTime) {
                minTime = maxTime = 0;
                return false;
            }

            // our region begins with the start and ends with the end of the peak
            minTime = mainPeak.beginTime;
            maxTime = mainPeak.endTime;

            // The requested range must lie within the main peak.
            if (minTime > startTime || endTime > maxTime) {
                minTime = maxTime = 0;
                return false;
            }

            // do not continue if the apex of the main peak lies within the range
            double apex = mainPeak.apexTime;
            // The apex counts as inside the range even when it lies exactly on a bound.
            if (startTime <= apex && apex <= endTime) {
                minTime = maxTime = 0;
                return false;
            }

            // priority for the outside
            if (mainPeak.apexTime < startTime) {
                minTime = mainPeak.apexTime;
            } else {
                maxTime = mainPeak.apexTime;
            }

            // fit in between the end of the left next riderPeak and the start of the right next riderPeak
            var peaks = new List<PeakStruct>(PeakListHelper.GetRiders(model.GetResult().List, mainPeak));

            var rightPeak = peaks.FirstOrDefault(p => Accuracy.LessOrEqual(endTime, p.beginTime));
            if (rightPeak != null) {
                maxTime = Math.Min(maxTime, rightPeak.beginTime);
            }

            var leftPeak = peaks.LastOrDefault(p => Accuracy.LessOrEqual(p.endTime, startTime));
            if (leftPeak != null) {
                minTime = Math.Max(minTime, leftPeak.endTime);
            }

            // Neighbouring riders can shrink the range to nothing, which is reported as occupied.
            if (minTime < maxTime) {
                return true;
            }

            minTime = maxTime = 0;
            return false;
        }
    }
}
