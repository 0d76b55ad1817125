/*
 * Estimates signal values between sampled points by drawing straight lines between them. The
 * static two-point SignalValue evaluates the line through a pair of points. InterpolateAt uses
 * IndexAtOrBefore to find the bracketing pair in any list and calls it. The instance SignalValue
 * does the same against the list given to the constructor, extending the first or last segment for
 * x outside the sampled range.
 */
using OxyPlot;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    public class LinearInterpolation : IDataPointInterpolation
    {
        private IDataPointList m_SourcePoints;

        public LinearInterpolation(IDataPointList sourcePoints)
        {
            m_SourcePoints = sourcePoints;
        }

        /// <summary>
        /// Points that share an X have no slope, so the average of their Y values is returned.
        /// Otherwise the result is point1.Y plus the slope times (x - point1.X); e.g. (0,0) and
        /// (2,4) at x=1 give 0 + 1*4/2 = 2.
        /// </summary>
        public static double SignalValue(double x, DataPoint point1, DataPoint point2)
        {
            if (point1.X == point2.X)
            {
                return ((point1.Y + point2.Y) / 2);
            }
            else if (x == point2.X)
            {
                return point2.Y;
            }
            else
            {
                double x21 = point2.X - point1.X;
                double y21 = point2.Y - point1.Y;
                return point1.Y + (x - point1.X) * y21 / x21;
            }
        }

        /// <summary>
        /// An empty list yields Y 0 and a single point gives a flat value. For x at or before the
        /// first X, index stays 0, so the first segment is extended. When IndexAtOrBefore returns
        /// the last index, it is stepped back so that index+1 stays in range and the last segment
        /// is extended.
        /// </summary>
        public static DataPoint InterpolateAt(double x, IDataPointList points)
        {
            if (points == null)
            {
                throw new System.ArgumentNullException("points");
            }

            int count = points.Count;
            if (count == 0)
            {
                return new DataPoint(x, 0);
            }
            else if (count == 1)
            {
                return new DataPoint(x, points[0].Y);
            }
            else
            {
                int index = 0;
                if (x > points[0].X)
                {
                    index = points.IndexAtOrBefore(x);
                    if (index == count - 1)
                    {
                        index--;
                    }
                }
                return new DataPoint(x, SignalValue(x, points[index], points[index + 1]));
            }
        }

        /// <summary>
        /// With one source point, every x gets that point's Y. Before the first point, the first
        /// segment is extended, and an exact hit on a stored X returns its Y unchanged. Past the
        /// last point, the last segment is extended, and the earlier point is passed first so the
        /// slope keeps its sign.
        /// </summary>
        public double SignalValue(double x)
        {
            double sourceSignalValue;
            if (m_SourcePoints.Count == 1)
            {
                sourceSignalValue = m_SourcePoints[0].Y;
            }
            else if (x < m_SourcePoints[0].X)
            {
                DataPoint point1 = m_SourcePoints[0];
                DataPoint point2 = m_SourcePoints[1];
                sourceSignalValue = LinearInterpolation.SignalValue(x, point1, point2);
            }
            else
            {
                int index = m_SourcePoints.IndexAtOrBefore(x);
                DataPoint point1 = m_SourcePoints[index];
                if (point1.X == x)
                {
                    sourceSignalValue = point1.Y;
                }
                else if (index < m_SourcePoints.Count - 1)
                {
                    DataPoint point2 = m_SourcePoints[index + 1];
                    sourceSignalValue = LinearInterpolation.SignalValue(x, point1, point2);
                }
                else
                {
                    DataPoint point2 = m_SourcePoints[index - 1];
                    sourceSignalValue = LinearInterpolation.SignalValue(x, point2, point1);
                }
            }

            return sourceSignalValue;
        }
    }
}
