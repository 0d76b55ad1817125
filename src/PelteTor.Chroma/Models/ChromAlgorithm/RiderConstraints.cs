/*
 * Checks whether a proposed rider baseline fits beside a main peak. The constructor takes the raw
 * signal and the baseline segment under the main peak's apex from the model. It records which side
 * of the apex the rider lies on and asks InteractiveSkimming for the free time range. IsValid then
 * tests a RiderBaseline against that range, that side and the main baseline's slope.
 */
using System;
using PelteTor.DataDef;
using OxyPlot;
using OxyPlot.Series;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    internal class RiderConstraints
    {
        #region Private Fields
        private readonly double m_MinTime, m_MaxTime;
        #endregion Private Fields

        #region Public Properties
        private DataPointLine MainPeakBaseline
        {
            get; set;
        }

        public double MinTime { get { return m_MinTime; } }

        public double MaxTime { get { return m_MaxTime; } }

        public int RelationToMainPeak
        {
            get; private set;
        }

        public IDataPointList Signal
        {
            get; private set;
        }

        private double MainPeakBaselineSlope
        {
            get; set;
        }

        public bool AreSatisfiable { get; private set; }
        #endregion Public Properties

        #region Constructors/Destructors
        /// <summary>
        /// Throws when model or mainPeak is null, when startTime..endTime leaves the peak's
        /// begin..end times, or when no baseline segment contains the apex. AreSatisfiable becomes
        /// true only if GetFreeTimeRange succeeds; otherwise IsValid rejects every baseline.
        /// </summary>
        public RiderConstraints(IChromaAlgorithm model, PeakStruct mainPeak, double startTime, double endTime)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            this.Signal = new UniDataPointList(model.GetRawLine().Points);
            if (mainPeak == null)
            {
                throw new ArgumentNullException("mainPeak");
            }
            else if (mainPeak.beginTime > startTime || endTime > mainPeak.endTime)
            {
                throw new ArgumentException("Resources.TimeMustBeWithinPeak");
            }

            var baseLine = FindBaselineSegmentOfPeak(model, mainPeak);
            if (baseLine == null)
            {
                throw new ArgumentException("Resources.ErrorBaselineMissingForPeak");
            }

            MainPeakBaseline = (DataPointLine)baseLine;

            MainPeakBaselineSlope = MainPeakBaseline.Slope;

            // 1 means the rider starts after the apex; -1 means at or before it, so a startTime
            // equal to apexTime counts as -1.
            RelationToMainPeak = (mainPeak.apexTime < startTime) ? 1 : -1;

            if (InteractiveSkimming.GetFreeTimeRange(model, mainPeak, startTime, endTime, out m_MinTime, out m_MaxTime))
            {
                AreSatisfiable = true;
            }
        }
        #endregion Constructors/Destructors

        #region Private Methods
        /// <summary>
        /// Returns the segment of the model's baseline that contains the apex time, as found by
        /// DataPointLine.GetSegmentContaining.
        /// </summary>
        private static DataPointLine? FindBaselineSegmentOfPeak(IChromaAlgorithm model, PeakStruct mainPeak)
        {
            var baseline = new UniDataPointList(model.GetBaseLine().Points);
            if (baseline != null)
                return DataPointLine.GetSegmentContaining(baseline, mainPeak.apexTime);
            else
                return null;
        }
        #endregion Private Methods

        #region Validation
        /// <summary>
        /// Requires both end X values inside MinTime..MaxTime. sign is the sign of startY - endY: a
        /// rising baseline gives -1, a falling one 1 and a flat one 0, so a flat baseline never
        /// matches a side. A rider before the apex therefore needs a rising baseline whose
        /// StartSlope is at least the main baseline slope. A rider after it needs a falling
        /// baseline whose EndSlope is at most that slope. Example: with main slope 0, a rider after
        /// the apex from (10,5) to (12,3) passes only if EndSlope &lt;= 0.
        /// </summary>
        public bool IsValid(RiderBaseline baseline)
        {
            if ((baseline == null) || (baseline.IsValid == false) || !AreSatisfiable)
            {
                return false;
            }

            if (!ContainsTime(baseline.StartPoint.X) || !ContainsTime(baseline.EndPoint.X))
            {
                return false;
            }

            int sign = Math.Sign(baseline.StartPoint.Y - baseline.EndPoint.Y);
            bool hasRightSlope = (sign < 0) ?
                                    MainPeakBaselineSlope <= baseline.StartSlope :
                                    baseline.EndSlope <= MainPeakBaselineSlope;

            if ((RelationToMainPeak == sign) && hasRightSlope)
            {
                int leftPointIndex = Signal.IndexAtOrBefore(baseline.StartPoint.X);
                int rightPointIndex = Signal.IndexAtOrBefore(baseline.EndPoint.X);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public bool ContainsTime(double time)
        {
            return ((MinTime <= time) && (time <= MaxTime));
        }

        /// <summary>
        /// Accepts 0 through Signal.Count - 1.
        /// </summary>
        internal bool IsValidSignalIndex(int index)
        {
            return ((index >= 0) && (index < Signal.Count));
        }
        #endregion Validation
    }
}
