/*
 * Turns a line into limits for baseline end points. A point can start a baseline only at or after
 * the line's start time, and end one only at or before its end time. When the vertical limit
 * applies, the point must also lie on the side of the line chosen by sign. Segments taken from a
 * time range keep the same inclusion rule for points on the line.
 */
using OxyPlot;

using PelteTor.DataDef;

namespace PelteTor.Chroma.Models.ChromAlgorithm {
    /// <summary>
    /// Limits for the baseline, defined by a line.
    /// </summary>
    internal class BaselineLimits {
        private DataPointLine m_Line;

        public BaselineLimits(DataPointLine line, bool arePointsOnLineIncluded) {
            m_Line = line;
            StartTime = line.Start.X;
            EndTime = line.End.X;
            var startHV = line.Start.Y;
            var endHV = line.End.Y;
            // An end Y at or below -5e11 turns off the vertical check. FromTimeRange builds its
            // line at -1e12, so those limits bound by time only.
            HasVerticalLimit = endHV > -5e11;
            ArePointsOnLineIncluded = arePointsOnLineIncluded;
        }

        public double StartTime { get; private set; }

        public double EndTime { get; private set; }

        public DataPointLine Line {
            get { return m_Line; }
        }

        private bool HasVerticalLimit { get; set; }

        public bool ArePointsOnLineIncluded { get; private set; }

        public double VerticalDistance(DataPoint pt) => m_Line.VerticalDistance(pt);

        public bool CanBeStartPoint(double sign, DataPoint point) {
            return
                IsVerticalConstraintSatisfied(sign, point) &&
                Accuracy.GreaterOrEqual(point.X, StartTime);
        }

        public bool CanBeEndPoint(double sign, DataPoint point) {
            return
                IsVerticalConstraintSatisfied(sign, point) &&
                Accuracy.LessOrEqual(point.X, EndTime);
        }

        private bool IsVerticalConstraintSatisfied(double sign, DataPoint point) {
            if (!HasVerticalLimit) {
                return true;
            }

            if (ArePointsOnLineIncluded) {
                // With sign +1 the point must be on or above the line, within Epsilon; with -1 it
                // must be on or below. The strict branch below rejects points lying exactly on the
                // line.
                return Accuracy.GreaterOrEqual(sign * VerticalDistance(point), 0);
            }

            return sign * VerticalDistance(point) > 0;
        }

        public BaselineLimits GetSegmentFromTimeRange(double minTime, double maxTime) {
            return new BaselineLimits(this.m_Line.GetSegmentFromXRange(minTime, maxTime), ArePointsOnLineIncluded);
        }

        public static BaselineLimits FromTimeRange(double minTime, double maxTime) {
            return new BaselineLimits(new DataPointLine(minTime, -1e12, maxTime, -1e12), arePointsOnLineIncluded: false);
        }
    }
}
