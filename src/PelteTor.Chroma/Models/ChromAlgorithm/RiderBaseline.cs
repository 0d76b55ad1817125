/*
 * Models a baseline segment between two points for rider peaks: either a straight chord or an
 * exponential curve fitted to given start and end slopes. SignalValue and GetArea share one case
 * split. The curve is used only for the Exponential type when the chord slope lies strictly
 * between StartSlope and EndSlope; otherwise both fall back to the chord. GetSubSegment,
 * WithOffset and Clone derive new baselines from an existing one. ComputeIntersection hands this
 * object, as an interpolation, to a shared intersection routine.
 */
using System;
using OxyPlot;
using PelteTor.DataDef;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    public class RiderBaseline : IRiderBaseline, IDataPointInterpolation, System.ICloneable
    {
        #region Private fields

        private RiderBaselineType m_BaselineType;
        private DataPoint m_StartPoint;
        private DataPoint m_EndPoint;
        private double m_StartSlope;
        private double m_EndSlope;
        #endregion

        #region Public properties
        public RiderBaselineType BaselineType
        {
            get { return m_BaselineType; }
            set { m_BaselineType = value; }
        }

        public DataPoint StartPoint
        {
            get { return m_StartPoint; }
            set { m_StartPoint = value; }
        }

        public DataPoint EndPoint
        {
            get { return m_EndPoint; }
            set { m_EndPoint = value; }
        }

        public double StartSlope
        {
            get { return m_StartSlope; }
            set { m_StartSlope = value; }
        }

        public double EndSlope
        {
            get { return m_EndSlope; }
            set { m_EndSlope = value; }
        }

        /// <summary>
        /// An instance counts as uninitialized only when its type is None and both points lie at
        /// (0,0) within Accuracy's epsilon. Any set type or non-zero coordinate counts as
        /// initialized.
        /// </summary>
        internal bool IsInitialized
        {
            get
            {
                return !((this.BaselineType == RiderBaselineType.None) &&
                    Accuracy.IsEpsilonZero(this.StartPoint.X) &&
                    Accuracy.IsEpsilonZero(this.StartPoint.Y) &&
                    Accuracy.IsEpsilonZero(this.EndPoint.X) &&
                    Accuracy.IsEpsilonZero(this.EndPoint.Y));
            }
        }
        #endregion

        #region Constructors, Destructor
        public RiderBaseline()
        {
        }

        /// <summary>
        /// Copy constructor behind Clone. A null source leaves every field at its default.
        /// DataPoint is a struct, so the points are copied by value.
        /// </summary>
        private RiderBaseline(RiderBaseline source)
        {
            if (source == null) { return; }
            m_BaselineType = source.m_BaselineType;
            m_EndPoint = source.EndPoint;
            m_EndSlope = source.EndSlope;
            m_StartPoint = source.StartPoint;
            m_StartSlope = source.StartSlope;
        }

        /// <summary>
        /// Both slopes are set to the chord slope; e.g. (0,1) to (2,5) gives 2. Equal X values make
        /// the division non-finite.
        /// </summary>
        public RiderBaseline(DataPoint start, DataPoint end)
        {
            m_BaselineType = RiderBaselineType.Linear;
            m_StartPoint = start;
            m_EndPoint = end;
            m_StartSlope = m_EndSlope = (end.Y - start.Y) / (end.X - start.X);
        }

        public RiderBaseline(RiderBaselineType type, DataPoint start, double startSlope, DataPoint end, double endSlope)
        {
            m_BaselineType = type;
            m_StartPoint = start;
            m_StartSlope = startSlope;
            m_EndPoint = end;
            m_EndSlope = endSlope;
        }

        /// <summary>
        /// Same result as the five-argument constructor with the Exponential type, built through an
        /// initializer on the private fields.
        /// </summary>
        public static RiderBaseline CreateExponential(DataPoint start, double startSlope, DataPoint end, double endSlope)
        {
            return new RiderBaseline()
            {
                m_BaselineType = RiderBaselineType.Exponential,
                m_StartPoint = start,
                m_StartSlope = startSlope,
                m_EndPoint = end,
                m_EndSlope = endSlope
            };
        }
        #endregion

        #region Signal Value
        /// <summary>
        /// Linear evaluates the chord. For Exponential, m is the chord slope, and the chord is
        /// still used unless m1 &lt; m &lt; m2. When |m1| &lt; |m2|, the curve is anchored at the
        /// start point with exponent p = (m2-m)/(m-m1). It meets y2 at x2 and has slopes m1 and m2
        /// at the two ends. Example: (0,0) to (2,2) with m1=0 and m2=3 gives m=1 and p=2, so at
        /// time 1 the value is 1*(0 + 1*0.5^2) = 0.25. In the other case the same form is mirrored
        /// from the end point.
        /// </summary>
        public double SignalValue(double time)
        {
            double x1 = StartPoint.X;
            double y1 = StartPoint.Y;
            double x2 = EndPoint.X;
            double y2 = EndPoint.Y;

            double result;
            if (BaselineType == RiderBaselineType.Linear)
            {
                result = y1 + (time - x1) * (y2 - y1) / (x2 - x1);
            }
            else
            {
                double m1 = StartSlope, m2 = EndSlope;
                double m = (y2 - y1) / (x2 - x1);
                bool shallEndCurveBend = Math.Abs(m1) < Math.Abs(m2);

                if ((m1 >= m) || (m >= m2))
                {
                    result = y1 + (time - x1) * (y2 - y1) / (x2 - x1);
                }
                else
                {
                    if (shallEndCurveBend)
                    {
                        double baseY = m - m1;
                        double exponent = (m2 - m) / (m - m1);
                        result = y1 + (time - x1) * (m1 + baseY * Math.Pow((time - x1) / (x2-x1), exponent));
                    }
                    else
                    {
                        double baseY = m - m2;
                        double exponent = (m1 - m) / (m - m2);
                        result = y2 - (x2 - time) * (m2 + baseY * Math.Pow((x2 - time) / (x2 - x1), exponent));
                     }
                }
            }

            return result;
        }
        #endregion Signal Value

        #region FindAreaUnderBaseline
        /// <summary>
        /// Integrates the same curve SignalValue evaluates, between startTime and endTime. The
        /// chord cases use the trapezoid rule. The curve cases subtract the closed-form
        /// antiderivative y1*t + t^2*(m1/2 + baseY/(p+2)*(t/w)^p) at the two bounds, where t is
        /// measured from x1 (or from x2 when mirrored). With the example from SignalValue, 0..2
        /// gives 4*(0 + 1/4) = 1. Times are not clamped to the baseline's own range.
        /// </summary>
        public double GetArea(double startTime, double endTime)
        {
            double x1 = StartPoint.X;
            double y1 = StartPoint.Y;
            double x2 = EndPoint.X;
            double y2 = EndPoint.Y;

            if (BaselineType == RiderBaselineType.Linear)
            {
                double a = (y2 - y1) / (x2 - x1);
                double y_start = y1 + (startTime - x1) * a;
                double y_end = y1 + (endTime - x1) * a;
                return (((endTime - startTime) * (y_start + y_end)) / 2);
            }

            // Exponential
            {
                double m1 = StartSlope, m2 = EndSlope;
                double m = (y2 - y1) / (x2 - x1);
                if ((m1 >= m) || (m >= m2))
                {
                    double a = (y2 - y1) / (x2 - x1);
                    double y_start = y1 + (startTime - x1) * a;
                    double y_end = y1 + (endTime - x1) * a;

                    return (((endTime - startTime) * (y_start + y_end)) / 2);
                }

                bool IsEndCurveBend = Math.Abs(m1) < Math.Abs(m2);
                if (IsEndCurveBend)
                {
                    double baseY = m - m1;
                    double exponent = (m2 - m) / (m - m1);
                    return
                      y1 * (endTime - startTime) + Math.Pow(endTime - x1, 2.0) *
                      (m1 / 2.0 + baseY / (exponent + 2.0) * Math.Pow((endTime - x1) / (x2 - x1), exponent)) -
                      Math.Pow(startTime - x1, 2.0) *
                      (m1 / 2.0 + baseY / (exponent + 2.0) * Math.Pow((startTime - x1) / (x2 - x1), exponent));
                }
                else
                {
                    double baseY = m - m2;
                    double exponent = (m1 - m) / (m - m2);
                    return
                      y2 * (endTime - startTime) + Math.Pow(x2 - endTime, 2.0) *
                      (m2 / 2.0 + baseY / (exponent + 2.0) * Math.Pow((x2 - endTime) / (x2 - x1), exponent)) -
                      Math.Pow(x2 - startTime, 2.0) *
                      (m2 / 2.0 + baseY / (exponent + 2.0) * Math.Pow((x2 - startTime) / (x2 - x1), exponent));

                }
            }
        }
        #endregion FindAreaUnderBaseline

        #region Find intersection with signal
        /// <summary>
        /// Looks for a crossing of the signal segment dp1–dp2 with this baseline, only between the
        /// baseline's start and end X, using a tolerance of 1e-12.
        /// </summary>
        public DataPoint? ComputeIntersection(DataPoint dp1, DataPoint dp2)
        {
            double epsilon = 1e-12;
            return  DataPointListUtilities.GetIntersection(this, this.m_StartPoint.X, this.m_EndPoint.X,
                        dp1, dp2, epsilon);
        }
        #endregion Find intersection with signal

        #region Misc

        public object Clone()
        {
            return new RiderBaseline(this);
        }

        /// <summary>
        /// Because of the tolerance, a point lying exactly on the baseline also returns true.
        /// </summary>
        public bool IsAbovePoint(DataPoint point)
        {
            // border by tolerance epsilon for interpolation issues
            return SignalValue(point.X) > (point.Y - 1e-12);
        }
        /// <summary>
        /// Rejects the range when Accuracy.GreaterOrEqual reports start &gt;= end. The new end
        /// points are read from this baseline's SignalValue. Linear keeps the slopes as they are.
        /// Exponential estimates each slope by a finite difference over ±1e-8 around the new end,
        /// clamped to this baseline's range, so the estimate is one-sided at the original ends.
        /// </summary>
        public RiderBaseline GetSubSegment(double startTime, double endTime)
        {
            if (Accuracy.GreaterOrEqual( startTime,endTime)) 
                throw new ArgumentException("Resources.ErrorStartTimeMustBeLessOrEqualEndTime");

            var result = new RiderBaseline();
            double startSignalValue  = SignalValue(startTime);
            double endSignalValue = SignalValue(endTime);

            result.BaselineType = this.BaselineType;
            result.StartPoint = new DataPoint(startTime, startSignalValue);
            result.EndPoint = new DataPoint(endTime, endSignalValue);

            if (BaselineType == RiderBaselineType.Linear)
            {
                result.StartSlope = this.StartSlope;
                result.EndSlope = this.EndSlope;
            }
            else
            {
                //Exponential
                double epsilon = 0.00000001;
                double leftX1 = Math.Max(StartPoint.X, startTime - epsilon);
                double leftX2 = Math.Min(EndPoint.X, startTime + epsilon);
                double rightX1 = Math.Max(StartPoint.X, endTime - epsilon);
                double rightX2 = Math.Min(EndPoint.X, endTime + epsilon);
                result.StartSlope = (SignalValue(leftX2) - SignalValue(leftX1)) / (leftX2 - leftX1);
                result.EndSlope = (SignalValue(rightX2) - SignalValue(rightX1)) / (rightX2 - rightX1);
            }

            return result;
        }

        /// <summary>
        /// An Exponential baseline is valid when the chord slope lies between StartSlope and
        /// EndSlope inclusive. SignalValue bends the curve only when this holds strictly, so at
        /// equality it draws the chord. Any type other than None is otherwise valid.
        /// </summary>
        public bool IsValid
        {
            get 
            {
                if (BaselineType == RiderBaselineType.Exponential)
                {
                    var line = new DataPointLine(StartPoint, EndPoint);
                    var avgSlope = line.Slope;
                    return ((StartSlope <= avgSlope) && (avgSlope <= EndSlope));
                }

                return (BaselineType != RiderBaselineType.None); 
            }
        } 

        /// <summary>Creates a deep copy of this RiderBaseline with added offset.</summary>
        public RiderBaseline WithOffset(double deltaX, double deltaY)
        {
            // Both points are shifted by the same delta, so the slopes carry over unchanged.
            var result = new RiderBaseline() { BaselineType = this.BaselineType };
            result.StartPoint = new DataPoint(StartPoint.X + deltaX, StartPoint.Y + deltaY);
            result.StartSlope = this.StartSlope;

            result.EndPoint = new DataPoint(EndPoint.X + deltaX, EndPoint.Y + deltaY);
            result.EndSlope = this.EndSlope;

            return result;
        }
        #endregion
    }
}
