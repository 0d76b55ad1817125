using System;
using System.Collections.Generic;

using OxyPlot;

namespace PelteTor.Chroma.Models.ChromAlgorithm {
    /// <summary>
    /// Index searches assume points are sorted by ascending x. Adding points does not enforce this;
    /// VerifyPointsAreSortedAscending checks it.
    /// </summary>
    public class UniDataPointList : List<DataPoint>, IDataPointList {
        /// <summary>
        /// Search tolerance: an x within 1e-12 of a point's x is treated as landing on that point.
        /// </summary>
        public const double IndexSearchEpsilon = 1e-12;

        public UniDataPointList() : base() {
            // no op
        }

        public UniDataPointList(IEnumerable<DataPoint> collection) : base(collection) {
            // does nothing
        }

        public UniDataPointList(int capacity) : base(capacity) {
            // does nothing
        }

        /// <summary>
        /// Gets the last data point in the list.
        /// </summary>
        public DataPoint Last {
            get {
                int count = this.Count;
                if (count <= 0) {
                    throw new InvalidOperationException("Resources.ErrorNoDataPoints");
                }

                return this[count - 1];
            }
        }

        /// <summary>
        /// Returns the maximum index of a data point in the list with the x-coordinate less than or equal to x.
        /// </summary>
        /// <param name="x">X-coordinate for the lookup.</param>
        /// <remarks>
        /// If <paramref name="x"/> is smaller than the x-coordinate of the first data point,
        /// the return value is 0. If <paramref name="x"/> is greater than or equal to the
        /// the x-coordinate of the last data point, the return value is the index of the last
        /// data point.
        /// </remarks>
        /// <returns>
        /// The index (count - 1 if x is greater than or equal to the x-coordinate of the last data point).
        /// </returns>
        public int IndexAtOrBefore(double x) {
            return GetIndexAtOrBefore(this, x);
        }

        /// <summary>
        /// Returns the minimum index of a data point in the list with the x-coordinate greater than or equal to x.
        /// </summary>
        /// <param name="x">X-coordinate for the lookup.</param>
        /// <remarks>
        /// If <paramref name="x"/> is greater than the x-coordinate of the last data point,
        /// the return value is count - 1. If <paramref name="x"/> is smaller than or equal to the
        /// the x-coordinate of the first data point, the return value is 0.
        /// </remarks>
        /// <returns>
        /// The index (0 if <paramref name="x"/> is smaller than or equal to the x-coordinate of the first data point).
        /// </returns>
        public int IndexAtOrAfter(double x) {
            return GetIndexAtOrAfter(this, x);
        }

        /// <summary>
        /// Verifies that index is a valid index into this data point list.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Index was out of range.</exception>
        public void VerifyIndexIsValid(int index) {
            if (index < 0 || index >= this.Count) {
                throw new ArgumentOutOfRangeException("Resources.ErrorIndexOutOfRangeFormat");
            }
        }

        /// <summary>
        /// Verifies that the data points are ordered by ascending x-coordinate.
        /// </summary>
        /// <param name="points">List of data points.</param>
        /// <exception cref="ArgumentException">The data points are not sorted in strictly ascending order.</exception>
        public static void VerifyPointsAreSortedAscending(IDataPointList points) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }

            int count = points.Count;
            if (count < 2) {
                return;
            }

            double prevX = points[0].X;
            for (int i = 1; i < count; i++) {
                double x = points[i].X;
                // Equal x values are rejected as well, because strictly ascending order is
                // required. An exact duplicate point gets its own message.
                if (x <= prevX) {
                    if (x == prevX) {
                        double y = points[i].Y;
                        double prevY = points[i - 1].Y;
                        if (y == prevY) {
                            throw new ArgumentException("Resources.ErrorDuplicateDataPoints");
                        }
                    }

                    throw new ArgumentException("Resources.ErrorDataPointsNotSorted");
                }

                prevX = x;
            }
        }

        /// <summary>
        /// Verifies that the data points are ordered by ascending x-coordinate.
        /// </summary>
        public void VerifyPointsAreSortedAscending() {
            VerifyPointsAreSortedAscending(this);
        }

        public static int GetIndexAtOrBefore(IDataPointList list, double x) {
            int count = list.Count;
            if (count <= 0) {
                throw new InvalidOperationException("Resources.ErrorNoDataPoints");
            }

            // Shifting x up lets a value slightly below a point's x still return that point.
            x += IndexSearchEpsilon;
            double x1 = list[0].X;
            double xN = list[count - 1].X;
            // An x more than the tolerance before the first point throws rather than returning 0.
            if (x < x1) {
                throw new InvalidOperationException("Resources.ErrorXValueBeforeStartFormat");
            }

            if (x >= xN) {
                return count - 1;
            }

            int index1 = 0;
            int indexN = count - 1;
            // Loop invariant: list[index1].X <= x < list[indexN].X. The loop stops when the two
            // indices are neighbours.
            while (indexN - index1 > 1) {
                int indexM = (index1 + indexN) / 2;
                if (list[indexM].X <= x) {
                    index1 = indexM;
                } else {
                    indexN = indexM;
                }
            }

            // Example: x values 0, 1, 2, 3 with x = 1.5 return 1.
            return index1;
        }

        public static int GetIndexAtOrAfter(IDataPointList list, double x) {
            int count = list.Count;
            if (count <= 0) {
                throw new InvalidOperationException("Resources.ErrorNoDataPoints");
            }

            // Shifting x down lets a value slightly above a point's x still return that point.
            x -= IndexSearchEpsilon;
            double x1 = list[0].X;
            double xN = list[count - 1].X;
            if (x > xN) {
                throw new InvalidOperationException("Resources.ErrorXValueAfterEndFormat");
            }

            if (x <= x1) {
                return 0;
            }

            int index1 = 0;
            int indexN = count - 1;
            while (indexN - index1 > 1) {
                int indexM = (index1 + indexN) / 2;
                if (list[indexM].X <= x) {
                    index1 = indexM;
                } else {
                    indexN = indexM;
                }
            }

            // indexN is the first point beyond the shifted x. With x values 0, 1, 2, 3, both x =
            // 1.5 and x = 2 return 2.
            return indexN;
        }
    }
}
