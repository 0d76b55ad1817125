using System;

using OxyPlot;

namespace PelteTor.Chroma.Models.ChromAlgorithm {
	public static class DataPointListUtilities {

        /// <summary>
        /// Requires a non-empty list. If the range lies wholly outside the points, from can end up
        /// greater than to.
        /// </summary>
        private static void ClampToPointList(IDataPointList points, ref double from, ref double to) {
            double xMin = points[0].X;
            double xMax = points[points.Count - 1].X;
            from = Math.Max(xMin, from);
            to = Math.Min(xMax, to);
        }

        private static void AssertValidIndex(IDataPointList points, int index, string argumentName) {
            if (index < 0 || index >= points.Count) {
                throw new ArgumentOutOfRangeException(
                    argumentName + " " + index + " is not a valid index in point-list with " +
                    points.Count + " elements");
            }
        }

        /// <summary>
        /// Takes the first point at or after start and the last at or before end, so only points
        /// inside [start, end] count. With x values 0, 1, 2 and range 0.2 to 0.8 this gives
        /// startIndex 1 and endIndex 0, meaning no point lies inside.
        /// </summary>
        private static void GetIndices(IDataPointList points, double start, double end, out int startIndex, out int endIndex) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }

            if (start > end) {
                throw new ArgumentException("Resources.ErrorStartMustBeLessOrEqualEnd");
            }

            ClampToPointList(points, ref start, ref end);

            startIndex = points.IndexAtOrAfter(start);
            endIndex = points.IndexAtOrBefore(end);
        }

        private static DataPoint First(this IDataPointList points) {
            return points[0];
        }

        private static DataPoint Last(this IDataPointList points) {
            return points[points.Count - 1];
        }

		/// <summary>
		/// Computes the integral with the trapeziodal rule.
		/// </summary>
        /// <param name="points">The data point points list that bound the area of integration</param>
        /// <param name="start">The integral's start x-coordinate.</param>
        /// <param name="end">The integral's end x-coordinate.</param>
		public static double Integrate(IDataPointList points, double start, double end) {
			if (points == null) {
				throw new ArgumentNullException ("points");
			}
			if (start > end) {
				throw new ArgumentException ("Resources.ErrorStartMustBeLessOrEqualEnd");
			}

			int count = points.Count;
			if (count == 0) {
				// the empty sum is zero.
				return 0.0;
			}
            
			// clamp x-values to the data point bounds
			start = Math.Max (start, points [0].X);
			end = Math.Min (end, points [count - 1].X);
			if (start > end) {
				// the interval lies beyond the data points
				return 0.0;
			}

			// get point indices for the bounds
			int startIndex = points.IndexAtOrBefore (start);
			int endIndex = points.IndexAtOrAfter (end);

			double integral = 0.0;
			// get the first data point
			DataPoint previousPoint = points [startIndex];
			// The first point lies before start, so it is replaced by a point at x = start, with y
			// from LinearInterpolation between it and the next point.
			if (previousPoint.X < start) {
				// interpolate start point
				var nextPoint = points [startIndex + 1];
				previousPoint = new DataPoint (start, LinearInterpolation.SignalValue (start, previousPoint, nextPoint));
			}

			// When start equals end the loop adds nothing or only a zero-width trapezoid, so the
			// result is 0.
			for (int i = startIndex + 1; i <= endIndex; i++) {
				var nextPoint = points [i];
				if (i == endIndex && nextPoint.X > end) {
					// interpolate end point
					nextPoint = new DataPoint (end, LinearInterpolation.SignalValue (end, previousPoint, nextPoint));
				}

				// Trapezoid area is signed, so y below zero reduces the integral. Example: (0,0)
				// to (2,2) adds 2 * (0 + 2) / 2 = 2.
				integral += (nextPoint.X - previousPoint.X) * (nextPoint.Y + previousPoint.Y) / 2.0;
				previousPoint = nextPoint;
			}

			return integral;
		}

		/// <summary>
		/// Clamps the specified value to the bounds of the chromatogram.
		/// </summary>
		/// <param name="points">The data point points.</param>
		/// <param name="value">The value to clamp.</param>
		/// <returns>
		/// The x value clamped to the data point x bounds.
		/// </returns>
		/// <exception cref="ArgumentNullException"><paramref name="points"/> is null.</exception>
		/// <exception cref="ArgumentException">The data point series contain no points.</exception>
		public static double ClampToPointList(IDataPointList points, double value) {
			if (points == null) {
				throw new ArgumentNullException ("points");
			}
			if (points.Count == 0) {
				throw new ArgumentException ("Resources.ErrorNoDataPoints");
			}

			double xMin = points.First ().X;
			double xMax = points.Last ().X;
			return Math.Max (xMin, Math.Min (xMax, value));
		}

		public static bool TryGetMaximum(IDataPointList points, double start, double end, out DataPoint maximum) {
	        int index;
	        if (TryGetIndexOfMaximum(points, start, end, out index)) {
	            maximum = points[index];
	            return true;
	        }

	        maximum = new DataPoint();
	        return false;
		}

		public static DataPoint GetMaximumInIndexRange(IDataPointList points, int startIndex, int endIndex) {
		    int index = GetIndexOfMaximumInIndexRange(points, startIndex, endIndex);
		    return points[index];
		}

		public static bool TryGetIndexOfMaximum(IDataPointList points, double start, double end, out int index) {
	        if (points == null) {
	            throw new ArgumentNullException("points");
	        }
	        
			if (start > end) {
				throw new ArgumentException("Resources.ErrorStartMustBeLessOrEqualEnd");
			}

		    index = -1;
		    if (points.Count > 0) {
		        // check if interval x-extents overlap with the list x-extents
		        if (end >= points.First().X && points.Last().X >= start) {
		            int startIndex;
		            int endIndex;
		            GetIndices(points, start, end, out startIndex, out endIndex);
                    
		            // startIndex > endIndex means no point lies within [start, end], and the
		            // result is then false.
		            if (startIndex <= endIndex) {
		                index = GetIndexOfMaximumInIndexRange(points, startIndex, endIndex);	
		            }
		        }
		    }

		    return index != -1;
		}

		public static int GetIndexOfMaximumInIndexRange(IDataPointList points, int startIndex, int endIndex) {
			if (points == null) {
				throw new ArgumentNullException ("points");
			}
			if (startIndex > endIndex) {
				throw new ArgumentException ("Resources.ErrorStartMustBeLessOrEqualEnd");
			}

			AssertValidIndex (points, startIndex, "startIndex");
			AssertValidIndex (points, endIndex, "endIndex");

            double maxValue = double.NegativeInfinity;
            // maxIndex stays below startIndex only if no Y beats negative infinity, for example
            // when all values are NaN. The strict comparison keeps the first of equal maxima.
            int maxIndex = startIndex - 1;
            for (int i = startIndex; i <= endIndex; i++) {
                double curValue = points[i].Y;
		        if (curValue > maxValue) {
		            maxValue = curValue;
		            maxIndex = i;
		        }
		    }

            if (maxIndex < startIndex) {
                throw new InvalidOperationException("Invalid peak start/end data points");
            }

            return maxIndex;
		}

        public static bool TryGetMinimum(IDataPointList points, double start, double end, out DataPoint minimum) {
            int index;
            if (TryGetIndexOfMinimum(points, start, end, out index)) {
                minimum = points[index];
                return true;
            }

            minimum = new DataPoint();
            return false;
        }

        public static DataPoint GetMinimumInIndexRange(IDataPointList points, int startIndex, int endIndex) {
            int index = GetIndexOfMinimumInIndexRange(points, startIndex, endIndex);
            return points[index];
        }

        public static bool TryGetIndexOfMinimum(IDataPointList points, double start, double end, out int index) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }
            
            if (start > end) {
                throw new ArgumentException("Resources.ErrorStartMustBeLessOrEqualEnd");
            }

            index = -1;
            if (points.Count > 0) {
                // check if interval x-extents overlap with the list x-extents
                if (end >= points.First().X && points.Last().X >= start) {
                    int startIndex;
                    int endIndex;
                    GetIndices(points, start, end, out startIndex, out endIndex);
                    
                    if (startIndex <= endIndex) {
                        index = GetIndexOfMinimumInIndexRange(points, startIndex, endIndex); 
                    }
                }
            }

            return index != -1;
        }

        public static int GetIndexOfMinimumInIndexRange(IDataPointList points, int startIndex, int endIndex) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }
            if (startIndex > endIndex) {
                throw new ArgumentException("Resources.ErrorStartMustBeLessOrEqualEnd");
            }

            AssertValidIndex(points, startIndex, "startIndex");
            AssertValidIndex(points, endIndex, "endIndex");

            double minValue = double.PositiveInfinity;
            // Same rule as the maximum search: ties keep the first index, and all-NaN values
            // throw.
            int minIndex = startIndex - 1;
            for (int i = startIndex; i <= endIndex; i++) {
                double curValue = points[i].Y;
                if (curValue < minValue) {
                    minValue = curValue;
                    minIndex = i;
                }
            }

            if (minIndex < startIndex) {
                throw new InvalidOperationException("Invalid peak start/end data points");
            }

            return minIndex;
        }

		public static double GetAverage(IDataPointList points, double from, double to) {
			int startIndex, endIndex;
            // No emptiness check here. An interval holding no data point throws, either in
            // GetIndices or in the call below.
            GetIndices(points, from, to, out startIndex, out endIndex);

			return GetAverageInIndexRange(points, startIndex, endIndex);
		}

		public static double GetAverageInIndexRange(IDataPointList points, int startIndex, int endIndex) {
			if (points == null) {
				throw new ArgumentNullException ("points");
			}
			if (startIndex > endIndex) {
				throw new ArgumentException ("Resources.ErrorStartMustBeLessOrEqualEnd");
			}

			AssertValidIndex (points, startIndex, "startIndex");
			AssertValidIndex (points, endIndex, "endIndex");

			double sum = 0.0;
			for (int i = startIndex; i <= endIndex; i++) {
				sum += points [i].Y;
			}

			// The range is inclusive, so the divisor counts both end points. When startIndex
			// equals endIndex, that single Y is returned.
			return sum / (1 + endIndex - startIndex);
		}

        public static double GetAverageStep(IDataPointList points, int startIndex, int endIndex) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }
            if (startIndex > endIndex) {
                throw new ArgumentException("Resources.ErrorStartMustBeLessOrEqualEnd");
            }

            AssertValidIndex(points, startIndex, "startIndex");
            AssertValidIndex(points, endIndex, "endIndex");

		    // Mean x spacing; for example, x values 0, 1, 3 over indices 0..2 give 1.5. Equal
		    // indices give 0 / 0, which is NaN in double arithmetic.
		    return (points[endIndex].X - points[startIndex].X)/(endIndex - startIndex);
        }

        /// <summary>
        /// Returns the average number of data points per second between two indices.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        public static double GetAverageRate(IDataPointList points, int startIndex, int endIndex) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }
            if (startIndex > endIndex) {
                throw new ArgumentException("Resources.ErrorStartMustBeLessOrEqualEnd");
            }

            AssertValidIndex(points, startIndex, "startIndex");
            AssertValidIndex(points, endIndex, "endIndex");

            // Averages the per-step rates 1 / dx rather than total count over span, and skips
            // steps with dx <= 0. If every step is skipped, the result is 0 / 0, which is NaN.
            // Example: x values 0, 0.5, 1.5 give (2 + 1) / 2 = 1.5.
            double averageRate = 0.0;
            int rateCount = 0;
            
            DataPoint lastPoint = points[startIndex];
            for (int i = startIndex + 1; i <= endIndex; ++i) {
                DataPoint currentPoint = points[i];
                
                double dx = currentPoint.X - lastPoint.X;
                if (dx > 0) {
                    averageRate += 1 / dx;
                    ++rateCount;
                }

                lastPoint = currentPoint;
            }

            return averageRate / rateCount;
        }

	    /// <summary>
	    /// Detects the first zero crossing of a closed polygon that is defined by points[1..N] - points[0],
	    /// beginning at index <paramref name="startIndex"/> and ending at <paramref name="endIndex"/> (inclusive).
	    /// </summary>
	    /// <param name="points">The list of data points.</param>
	    /// <param name="startIndex">The start index.</param>
	    /// <param name="endIndex">The end index (inclusive).</param>
	    /// <returns>
	    /// The index of the first data point after the zero crossing.
	    /// </returns>
        public static int? DetectZeroCrossing(IDataPointList points, int startIndex, int endIndex) {
	        if (points == null) {
	            throw new ArgumentNullException("points");
	        }

            AssertValidIndex(points, startIndex, "startIndex");
            AssertValidIndex(points, endIndex, "endIndex");

            // find the direction in which we need to proceed
            var sgn = Math.Sign(endIndex - startIndex);
            // The scan can run backwards when endIndex < startIndex. Equal indices return null.
            if (sgn != 0) {
                // compute the index one step beyond endIndex: the loop stops there before reading it
                var nextIndex = endIndex + sgn;

                var index = startIndex;   // start at the beginning
                // prev is never updated, so every point is compared with the start value, not its
                // neighbour. A zero Y never counts as a crossing, and a zero start value finds
                // none. The returned index is one step back from the first point of opposite sign;
                // for example, Y values 1, 2, -1, -3 scanned from 0 to 3 return 1.
                var prev = points[index].Y;
                
                // iterate until we've reached nextIndex
                while (index != nextIndex) {
                    // check for a zero crossing
                    if (prev * points[index].Y < 0.0) {
                        // found it!
                        return index - sgn;
                    }

                    index += sgn;
                }
            }

            // no zero crossing
            return null;
	    }

	    /// <summary>
	    /// The difference between f and the line through dp1 and dp2. Its root is where they
	    /// intersect.
	    /// </summary>
	    private static OxyPlot.DataPoint EvaluateIntersectionFunction(IDataPointInterpolation f, double x, double slope, double offset) {
	        return new DataPoint(x, f.SignalValue(x) - (slope*x + offset));
	    }

        public static DataPoint? GetIntersection(IDataPointInterpolation f, double start, double end, DataPoint dp1, DataPoint dp2, double epsilon) {
            var dx = dp2.X - dp1.X;
            // When dp1 and dp2 share an x, the result is f at dp1.X, without checking that it lies
            // between start and end.
            if (Math.Abs(dx) < Accuracy.Epsilon) {
                return new DataPoint(dp1.X, f.SignalValue(dp1.X));
            }

            var slope = (dp2.Y - dp1.Y) / dx;
            var offset = dp1.Y - (slope*dp1.X);

            var s1 = EvaluateIntersectionFunction(f, start, slope, offset);
            var s2 = EvaluateIntersectionFunction(f, end, slope, offset);

            // Bisection needs a sign change over [start, end]. An exact zero at either end still
            // proceeds.
            if (s1.Y*s2.Y > 0.0) {
                // the sign at the interval end points is equal
                return null;
            }

            // epsilon must be positive. Once the halves reach adjacent doubles the width stops
            // shrinking, and the loop only ends when the width is at most epsilon.
            do {
                var midpoint = EvaluateIntersectionFunction(f, (s1.X + s2.X) / 2.0, slope, offset);
                // With s1 and s2 of opposite sign, this holds exactly when the midpoint shares the
                // sign of s2. A zero midpoint replaces s1.
                if (midpoint.Y * s2.Y > midpoint.Y * s1.Y) {
                    // the sign of the midpoint is equal to the sign of y(end)
                    s2 = midpoint;
                } else {
                    // the sign of the midpoint is equal to the sign of y(start)
                    s1 = midpoint;
                }
            } while (s2.X - s1.X > epsilon);

            var x = (s1.X + s2.X)/2;
            // y comes from f, not from the line, so it can differ from the line by the residual
            // left within epsilon.
            return new DataPoint(x, f.SignalValue(x));
        }

        /// <summary>
        /// Gets the index of the nearest data point along the x-axis.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="x">The x-coordinate to test.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"><paramref name="points"/> is <c>null</c>.</exception>
        public static int IndexOfNearestPointAlongX(IDataPointList points, double x) {
            if (points == null) {
                throw new ArgumentNullException("points");
            }

            if (points.Count == 0) {
                throw new ArgumentException("Resources.ErrorNoDataPoints");
            }

            if (x < points[0].X) {
                // x is before the first point
                return 0;
            }

            // find index of neighbor
            var index = points.IndexAtOrBefore(x);
            if (index == points.Count - 1) {
                // x is after the last point
                return index;
            }

            // let's see which is closer
            var before = points[index];
            var after = points[index + 1];

            // Equal distances pick the later point.
            if (Math.Abs(before.X - x) < Math.Abs(after.X - x)) {
                return index;
            } else {
                return index + 1;
            }
        }
    }
}
