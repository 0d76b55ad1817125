using System;

using OxyPlot;

namespace PelteTor.Chroma.Models.ChromAlgorithm {

    /// <summary>
    /// Represents a line through two data points.
    /// </summary>
    internal struct DataPointLine : IDataPointInterpolation {

        /// <summary>
        /// Gets or sets the start point of the line.
        /// </summary>
        public DataPoint Start { get; set; }

        /// <summary>
        /// Gets or sets the end point of the line.
        /// </summary>
        public DataPoint End { get; set; }

        /// <summary>
        /// Gets the difference of the x coordinate (run).
        /// </summary>
        public double Dx {
            get { return this.End.X - this.Start.X; }
        }

        /// <summary>
        /// Gets the difference of the y coordinate (rise).
        /// </summary>
        public double Dy {
            get { return this.End.Y - this.Start.Y; }
        }

        /// <summary>
        /// Gets the slope.
        /// </summary>
        public double Slope {
            // A vertical line (Dx = 0) gives an infinite slope and a zero-length line gives NaN.
            // Double division does not throw.
            get { return Dy / Dx; }
        }

        /// <summary>
        /// Gets the length of the line.
        /// </summary>
        public double Length {
            get {
                var dx = this.Dx;
                var dy = this.Dy;
                // Euclidean length; for example, (0,0) to (3,4) gives 5.
                return Math.Sqrt((dx * dx) + (dy * dy));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPointLine"/> struct.
        /// </summary>
        /// <param name="x1">
        /// The x coordinate of the start point.
        /// </param>
        /// <param name="y1">
        /// The y coordinate of the start point.
        /// </param>
        /// <param name="x2">
        /// The x coordinate of the end point.
        /// </param>
        /// <param name="y2">
        /// The y coordinate of the end point.
        /// </param>
        public DataPointLine(double x1, double y1, double x2, double y2)
            : this() {
            this.Start = new DataPoint(x1, y1);
            this.End = new DataPoint(x2, y2);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPointLine"/> struct.
        /// </summary>
        /// <param name="start">The start point.</param>
        /// <param name="end">The end point.</param>
        public DataPointLine(DataPoint start, DataPoint end)
            : this() {
            this.Start = start;
            this.End = end;
        }

        /// <summary>
        /// Computes the intersection of two lines.
        /// </summary>
        /// <param name="line1">First line.</param>
        /// <param name="line2">Second line.</param>
        /// <returns>
        /// The intersection point, unless the lines are parallel in which case null is returned.
        /// </returns>
        /// <see cref="http://stackoverflow.com/questions/2316490/the-algorithm-to-find-the-point-of-intersection-of-two-3d-line-segment"/>
        public static DataPoint? Intersect(DataPointLine line1, DataPointLine line2) {
            // The divisor is the cross product of both direction vectors. Near zero means the
            // lines are parallel or degenerate, and that is reported as null.
            var divisor = (line2.Dy * line1.Dx) - (line1.Dy * line2.Dx);
            if (!Accuracy.EpsilonEquals(divisor, 0.0)) {
                // lambda is the position along line2 and is not clamped, so the result can lie
                // outside both segments. Example: (0,0)-(2,2) against (0,2)-(2,0) gives divisor
                // -8, lambda 0.5 and point (1,1).
                var lambda = ((line1.Dy * (line2.Start.X - line1.Start.X)) + (line1.Dx * (line1.Start.Y - line2.Start.Y))) / divisor;
                return line2.Interpolate(lambda);
            }

            return null;
        }

        /// <summary>
        /// Interpolates the line at the specified fraction.
        /// </summary>
        /// <param name="lambda">
        /// The fraction (0 for <see cref="Start"/> and 1 for <see cref="End"/>).
        /// </param>
        /// <returns>An interpolation of the line.</returns>
        public DataPoint Interpolate(double lambda) {
            // A lambda outside 0..1 extrapolates beyond Start or End.
            double x = this.Start.X + (lambda * (this.End.X - this.Start.X));
            double y = this.Start.Y + (lambda * (this.End.Y - this.Start.Y));
            return new DataPoint(x, y);
        }

        /// <summary>
        /// Computes the value of the line at x.
        /// </summary>
        /// <param name="x">
        /// The x value to compute the y value for.
        /// </param>
        /// <returns>
        /// The computed y value of x is outside the scope of the line the value will be extrapolated.
        /// </returns>
        public double GetYOfX(double x) {
            // If Start.X equals End.X, lambda becomes infinite or NaN.
            var lambda = (x - this.Start.X) / (this.End.X - this.Start.X);
            return (1 - lambda) * this.Start.Y + lambda * this.End.Y;
        }

        /// <summary>
        /// Computes the x value of the line at y.
        /// </summary>
        /// <param name="y">
        /// The y value to compute the x value for.
        /// </param>
        /// <returns>
        /// The computed x value of y is outside the scope of the line the value will be extrapolated.
        /// </returns>
        public double GetXOfY(double y) {
            // Needs Start.Y to differ from End.Y, for the same reason as GetYOfX.
            var lambda = (y - this.Start.Y) / (this.End.Y - this.Start.Y);
            return (1 - lambda) * this.Start.X + lambda * this.End.X;
        }

        /// <summary>
        /// The difference is measured along y, not perpendicular to the line. It is positive when
        /// the point lies above the line.
        /// </summary>
        public double VerticalDistance(DataPoint point) {
            var x = point.X;
            var y = point.Y;
            var yOfX = this.GetYOfX(x);
            return y - yOfX;
        }

        /// <summary>
        /// Returns the signed orthogonal distance between <paramref name="point" /> and
        /// this line.
        /// </summary>
        /// <param name="point">The test point.</param>
        /// <returns>The signed orthogonal distance.</returns>
        public double SignedDistance(DataPoint point) {
            // returns positive values for points above the line (when running from X1 to X2),
            // and negative values for points below the line.

            var dx = Dx;
            var dy = Dy;
            // A zero-length line divides by zero here and yields NaN or infinity.
            var length = Math.Sqrt((dx * dx) + (dy * dy));

            double distance =
                (-dy * (point.X - Start.X) + dx * (point.Y - Start.Y)) / length;

            return distance;
        }

        /// <summary>
        /// The new endpoints are evaluated on the infinite line, so a range wider than this segment
        /// extrapolates.
        /// </summary>
        public DataPointLine GetSegmentFromXRange(double minX, double maxX) {
            DataPoint new_start = new DataPoint(minX, GetYOfX(minX));
            DataPoint new_end = new DataPoint(maxX, GetYOfX(maxX));
            return new DataPointLine(new_start, new_end);
        }

        /// <summary>
        /// Returns the line connecting list[index] and list[index + 1].
        /// </summary>
        /// <param name="list">List that the data points are obtained from.</param>
        /// <param name="index">List index of the start data point.</param>
        /// <returns>The line.</returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// If index or index + 1 are not a valid index for the given list.
        /// </exception>
        public static DataPointLine GetSegment(IDataPointList list, int index) {
            if (list == null) {
                throw new ArgumentNullException("list");
            }

            // index + 1 must be valid too, so the last usable index is Count - 2.
            return new DataPointLine(list[index], list[index + 1]);
        }

        /// <summary>
        /// Returns the line in the list that contains x.
        /// </summary>
        /// <param name="list">List that the data points are obtained from.</param>
        /// <param name="x">X-coordinate for the lookup.</param>
        /// <returns>The line or null if x is outside the range of the list.</returns>
        public static DataPointLine? GetSegmentContaining(IDataPointList list, double x) {
            if (list == null) {
                throw new ArgumentNullException("list");
            }

            int count = list.Count;
            // Assumes the list is sorted by ascending x. An x exactly on either end point counts
            // as inside.
            if (x < list[0].X || x > list[count - 1].X) {
                return null;
            }

            // IndexAtOrBefore returns count - 1 when x is on the last point, and capping at count
            // - 2 keeps a full segment. With x values 0, 1, 2 and x = 2 this yields the segment
            // from index 1 to 2.
            var index = Math.Min(count - 2, list.IndexAtOrBefore(x));
            return GetSegment(list, index);
        }

        public bool ContainsX(double x) {
            // Accepts segments running in either x direction, with inclusive bounds.
            if (Start.X <= End.X) {
                return Start.X <= x && x <= End.X;
            } else {
                return End.X <= x && x <= Start.X;
            }
        }

        public override string ToString() {
            return "DataPointLine(" + Start.ToString() + "; " + End.ToString() + ")";
        }

        public double SignalValue(double x) => GetYOfX(x);

        public override bool Equals(object obj) {
            return obj is DataPointLine && DataPointLine.Equals(this, (DataPointLine)obj);
        }

        public static bool Equals(DataPointLine a, DataPointLine b) {
            return DataPointLine.Equals(a.Start, b.Start) && DataPointLine.Equals(a.End, b.End);
        }

        /// <summary>
        /// Exact comparison with no epsilon, which GetHashCode below matches.
        /// </summary>
        private static bool Equals(DataPoint pt1, DataPoint pt2) {
            return pt1.X == pt2.X && pt1.Y == pt2.Y;
        }

        public override int GetHashCode() {
            return Start.X.GetHashCode() ^ Start.Y.GetHashCode() ^ End.X.GetHashCode() ^ End.Y.GetHashCode();
        }
    }
}
