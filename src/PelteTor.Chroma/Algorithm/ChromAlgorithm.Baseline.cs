/*
 * Measures chromatogram peaks (apex, width, baseline under the peak, area, height) and builds
 * baseline series for the whole signal. CalcBaseline3 fills lineBase segment by segment, while
 * CalcBaselineFromPeak rebuilds it from the stored edge baselines of known peaks. CalcPeakInfo and
 * CalcNegativePeakInfo run a fixed sequence per peak: find the apex, estimate the width against
 * the current baseline, redraw a straight baseline under the peak, then integrate the area and
 * take the height. CalcNegativePeaks scans the derivative series to find the edges of dips before
 * handing them to CalcNegativePeakInfo. The methods share instance state: the lineBase, lineRaw,
 * lineRMS and LineSecDiff series, the peak list in _result and the _events settings.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma.Algorithm
{
    public partial class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        /// Integrates with one rectangle per sample: the height at index i times the X step to i+1,
        /// scaled by 60, with negative slices dropped. For example, Y=5, baseline 1 and step 0.01
        /// give 4*0.01*60 = 2.4. Shoulder peaks and rider-carrying peaks adjust the height so the
        /// two areas do not overlap.
        /// </summary>
        private double CalcPeakArea(LineSeries line, LineSeries lineBase, PeakStruct peak)
        {
            double lPeakAreaTemp = 0;
            // riders stays null unless the peak carries the Rider flag, and only the Rider branch
            // below reads it.
            List<PeakStruct> riders = null;
            if (Models.ChromAlgorithm.PeakListHelper.ContainType(peak, PeakType.Rider))
            {
                riders = Models.ChromAlgorithm.PeakListHelper.GetRiders(_result.List, peak);
            }
            // The loop stops one short of endIndex because each slice reads point i+1.
            for (int i = peak.beginIndex; i < peak.endIndex; i++)
            {
                double w = line.Points[i].Y - lineBase.Points[i].Y;
                // Inside the shoulder's own range, the height is taken above the higher of the
                // rider baseline and the main baseline. The rider baseline is indexed from
                // RealStartIndex. This branch wins when a peak has both flags.
                if (Models.ChromAlgorithm.PeakListHelper.ContainType(peak, PeakType.Shoulder) && i >= peak.RiderInfo.RealStartIndex && i < peak.RiderInfo.RealEndIndex)
                {
                    w = line.Points[i].Y - Math.Max(peak.RiderInfo.Baseline.Points[i- peak.RiderInfo.RealStartIndex].Y, lineBase.Points[i].Y);
                }
                else if (Models.ChromAlgorithm.PeakListHelper.ContainType(peak, PeakType.Rider))
                {
                    // The strict bounds leave a rider's first and last points on the main
                    // baseline. Find returns the first rider that covers i.
                    PeakStruct rider = riders.Find(a => i > a.RiderInfo.RealStartIndex && i < a.RiderInfo.RealEndIndex);
                    if (rider != null)
                    {
                        // The signal is capped at the rider's baseline, so the parent peak gets
                        // only the part below the rider.
                        w = Math.Min(line.Points[i].Y, rider.RiderInfo.Baseline.Points[i- rider.RiderInfo.RealStartIndex].Y) - lineBase.Points[i].Y;
                    }
                }

                double dt = w * (line.Points[i + 1].X - line.Points[i].X);
                dt *= 60;
                if (dt < 0) { dt = 0; }
                lPeakAreaTemp += dt;
            }

            return lPeakAreaTemp;
        }

        /// <summary>
        /// Estimates width from the tangents at the first points, walking in from each edge toward
        /// the apex, where the second-derivative series LineSecDiff is not positive. Each tangent
        /// is cut with the straight chord between the baseline values at beginIndex and endIndex.
        /// The X distance between the two cuts is multiplied by 0.85. An edge whose slope stays 0
        /// keeps its original point.
        /// </summary>
        private double CalcPeakWidth(LineSeries line, LineSeries lineBase, PeakStruct peak)
        {
            try
            {
                // Non-positive edge times or a zero-length peak give width 0, which also keeps the
                // chord slope from dividing by zero.
                if (peak.endTime <= 0 || peak.beginTime <= 0 || peak.endIndex == peak.beginIndex)
                    return 0;
                DataPoint pxy1 = line.Points[peak.beginIndex];
                double pxy1_slope = 0;
                DataPoint pxy2 = line.Points[peak.endIndex];
                double pxy2_slope = 0;

                // ベースライン
                double base_y1 = lineBase.Points[peak.beginIndex].Y;
                double base_x1 = lineBase.Points[peak.beginIndex].X;
                double base_y2 = lineBase.Points[peak.endIndex].Y;
                double base_x2 = lineBase.Points[peak.endIndex].X;
                // The chord through the two baseline edge points is held as slope and intercept so
                // it can be intersected with each tangent.
                double base_slope = (base_y1 - base_y2) / (base_x1 - base_x2);
                double base_intercept = (base_y1 - base_slope * base_x1);
                // GetSlopeLine runs before the loops below read LineSecDiff.
                GetSlopeLine();
                for (int i = peak.beginIndex; i < peak.apexIndex; i++)
                {
                    if (LineSecDiff.Points[i].Y <= 0)
                    {
                        pxy1 = line.Points[i];
                        // The slope comes from the neighbours i-1 and i+1. The extra division by 2
                        // gives half their difference quotient.
                        pxy1_slope = (line.Points[i + 1].Y - line.Points[i - 1].Y) / 2 / (line.Points[i + 1].X - line.Points[i - 1].X);
                        break;
                    }
                }

                for (int i = peak.endIndex; i > peak.apexIndex; i--)
                {
                    if (LineSecDiff.Points[i].Y <= 0)
                    {
                        pxy2 = line.Points[i];
                        pxy2_slope = (line.Points[i + 1].Y - line.Points[i - 1].Y) / 2 / (line.Points[i + 1].X - line.Points[i - 1].X);
                        break;
                    }
                }

                if (pxy1_slope != 0)
                {
                    double pxy1_intercept = pxy1.Y - pxy1_slope * pxy1.X;
                    double pxy1_x = base_x1;
                    double pxy1_y = base_y1;
                    // If the tangent is parallel to the chord there is no crossing, so the chord's
                    // start point is kept.
                    if (pxy1_slope != base_slope)
                    {
                        // The crossing is x = (tangent intercept - chord intercept)/(chord slope -
                        // tangent slope). With chord y=0 and a tangent of slope 4 through (2,4), x
                        // = (-4-0)/(0-4) = 1. The result is clamped so it never lies before the
                        // peak's baseline start.
                        pxy1_x = (pxy1_intercept - base_intercept) / (base_slope - pxy1_slope);
                        if (pxy1_x < base_x1)
                        {
                            pxy1_x = base_x1;
                        }
                        pxy1_y = base_slope * pxy1_x + base_intercept;
                    }
                    pxy1 = new DataPoint(pxy1_x, pxy1_y);
                }

                if (pxy2_slope != 0)
                {
                    double pxy2_intercept = pxy2.Y - pxy2_slope * pxy2.X;
                    double pxy2_x = base_x2;
                    double pxy2_y = base_y2;
                    if (pxy2_slope != base_slope)
                    {
                        // This mirrors the leading edge, but the crossing is clamped so it never
                        // lies past the baseline end.
                        pxy2_x = (pxy2_intercept - base_intercept) / (base_slope - pxy2_slope);
                        if (pxy2_x > base_x2)
                        {
                            pxy2_x = base_x2;
                        }
                        pxy2_y = base_slope * pxy2_x + base_intercept;
                    }
                    pxy2 = new DataPoint(pxy2_x, pxy2_y);
                }

                return (pxy2.X - pxy1.X) * 0.85;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            // If anything above throws, the error is logged and the width falls back to the
            // edge-time span scaled by the same 0.85.
            return (peak.endTime - peak.beginTime) * 0.85;
        }

        /// <summary>
        /// Picks a baseline height for each edge from its EdgeType, then draws a straight line
        /// between them. A Normal edge that is not a baseline valley, or a Baseline edge, keeps the
        /// current baseline value. A Touchdown edge uses the stored beginBase or endBase. Every
        /// other case pins the baseline to the signal itself. Out-of-range indices or null series
        /// leave the baseline untouched.
        /// </summary>
        private void CalcPeakBaseline(LineSeries line, ref LineSeries lineBase, PeakStruct peak)
        {
            if (line == null || lineBase == null)
                return;
            if (lineBase.Points.Count <= peak.beginIndex || lineBase.Points.Count <= peak.endIndex)
                return;
            double beginValue = line.Points[peak.beginIndex].Y;
            if (peak.beginType == EdgeType.Normal && !IsBaselineValley(peak.beginIndex))
            {
                beginValue = lineBase.Points[peak.beginIndex].Y;
            }
            else if (peak.beginType == EdgeType.Baseline)
            {
                beginValue = lineBase.Points[peak.beginIndex].Y;
            }
            else if (peak.beginType == EdgeType.Touchdown)
            {
                beginValue = peak.beginBase;
            }
            double endValue = line.Points[peak.endIndex].Y;
            if (peak.endType == EdgeType.Normal && !IsBaselineValley(peak.endIndex))
            {
                endValue = lineBase.Points[peak.endIndex].Y;
            }
            else if (peak.endType == EdgeType.Baseline)
            {
                endValue = lineBase.Points[peak.endIndex].Y;
            }
            else if (peak.endType == EdgeType.Touchdown)
            {
                endValue = peak.endBase;
            }
            // A NaN from the stored or current baseline falls back to the signal value, so the
            // line is always drawn between real numbers.
            if (double.IsNaN(beginValue))
            {
                beginValue = line.Points[peak.beginIndex].Y;
            }
            if (double.IsNaN(endValue))
            {
                endValue = line.Points[peak.endIndex].Y;
            }
            StraightBaseline(peak.beginIndex, beginValue, peak.endIndex, endValue);
        }

        /// <summary>
        /// Overwrites the Y values of the instance lineBase from beginIndex to endIndex inclusive,
        /// interpolating by index rather than by X, and keeps each X. For example, begin 10 at 2
        /// and end 20 at 7 give index 14 the value 5*4/10+2 = 4. An end index at or before the
        /// begin index leaves the baseline unchanged.
        /// </summary>
        private void StraightBaseline(int beginIndex, double beginValue, int endIndex, double endValue)
        {
            double total = endValue - beginValue;
            double count = endIndex - beginIndex;
            if (count < 1)
                return;
            for (int i = beginIndex; i <= endIndex; i++)
            {
                lineBase.Points[i] = new DataPoint(lineBase.Points[i].X, total * (i - beginIndex) / count + beginValue);
            }
        }

        /// <summary>
        /// The order matters. Width is measured before the baseline is redrawn. Area and height use
        /// the redrawn baseline. With reCalcBaseline false, both the existing baseline and the
        /// stored beginBase and endBase are kept.
        /// </summary>
        private void CalcPeakInfo(LineSeries line, ref LineSeries lineBase, ref PeakStruct peak, bool reCalcBaseline = true)
        {
            // The unit is overwritten only when a default unit is configured. Otherwise the peak
            // keeps its own unit.
            if (!string.IsNullOrEmpty(_defaultUnit))
            {
                peak.unit = _defaultUnit;
            }
            peak.apexIndex = CalcPeakApexIndex(line, lineBase, peak);
            peak.apexTime = line.Points[peak.apexIndex].X;
            peak.width = CalcPeakWidth(line, lineBase, peak);
            if (reCalcBaseline)
            {
                CalcPeakBaseline(line, ref lineBase, peak);
                // The new edge baseline values are stored on the peak so CalcBaselineFromPeak and
                // Touchdown edges can reuse them.
                peak.beginBase = lineBase.Points[peak.beginIndex].Y;
                peak.endBase = lineBase.Points[peak.endIndex].Y;
            }
            peak.area = CalcPeakArea(line, lineBase, peak);
            // For a shoulder whose apex lies inside its rider range, the height is measured from
            // the rider's own baseline at that index. Math.Abs keeps both height forms
            // non-negative.
            if (peak.IsRider && (peak.peakType & PeakType.Shoulder) > 0 && peak.apexIndex >= peak.RiderInfo.RealStartIndex && peak.apexIndex <= peak.RiderInfo.RealEndIndex)
            {
                peak.height = Math.Abs(line.Points[peak.apexIndex].Y - peak.RiderInfo.Baseline.Points[peak.apexIndex - peak.RiderInfo.RealStartIndex].Y);
            }
            else
            {
                peak.height = Math.Abs(line.Points[peak.apexIndex].Y - lineBase.Points[peak.apexIndex].Y);
            }
        }

        /// <summary>
        /// Returns the lowest point in [beginIndex, endIndex). The strict comparison keeps the
        /// earliest of equal minima, and endIndex itself is not examined.
        /// </summary>
        private int CalcNegativePeakApexIndex(LineSeries line, LineSeries lineBase, PeakStruct peak)
        {
            int index = peak.beginIndex;
            for (int i = peak.beginIndex; i < peak.endIndex; i++)
            {
                if (line.Points[i].Y < line.Points[index].Y)
                {
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// This mirrors CalcPeakArea for dips: slices above the baseline are zeroed, so the total
        /// is zero or negative.
        /// </summary>
        private double CalcNegativePeakArea(LineSeries line, LineSeries lineBase, PeakStruct peak)
        {
            double lPeakAreaTemp = 0;
            for (int i = peak.beginIndex; i < peak.endIndex; i++)
            {
                double dt = (line.Points[i].Y - lineBase.Points[i].Y) * (line.Points[i + 1].X - line.Points[i].X);
                dt *= 60;
                if (dt > 0) { dt = 0; }
                lPeakAreaTemp += dt;
            }

            return lPeakAreaTemp;
        }

        /// <summary>
        /// Follows the same sequence as CalcPeakInfo, but the baseline under the peak is always
        /// redrawn.
        /// </summary>
        private void CalcNegativePeakInfo(LineSeries line, ref LineSeries lineBase, ref PeakStruct peak)
        {
            peak.apexIndex = CalcNegativePeakApexIndex(line, lineBase, peak);
            peak.apexTime = line.Points[peak.apexIndex].X;
            peak.width = CalcPeakWidth(line, lineBase, peak);
            CalcPeakBaseline(line, ref lineBase, peak);
            peak.beginBase = lineBase.Points[peak.beginIndex].Y;
            peak.endBase = lineBase.Points[peak.endIndex].Y;
            peak.area = CalcNegativePeakArea(line, lineBase, peak);
            peak.height = Math.Abs(line.Points[peak.apexIndex].Y - lineBase.Points[peak.apexIndex].Y);
        }

        /// <summary>
        /// Walks the signal once. Where BeginIntegration is false, the baseline equals the signal.
        /// At the start of an integration segment, it finds the segment end and fits a baseline
        /// over the whole segment. It then pins the baseline's ends, appends it and skips past the
        /// segment. A failure at one index is logged and the walk continues.
        /// </summary>
        private void CalcBaseline3(LineSeries lineRaw, LineSeries line, ref LineSeries lineBase)
        {
            double lIncOffset = 1000000;
            double lSlope = 0.00001;
            int winSigma = 200;

            if (line == null || lineBase == null)
                return;
            // Points are only appended after this, in index order, so the baseline X values follow
            // the signal's.
            lineBase.Points.Clear();
            for (int i = 0; i < line.Points.Count; i++)
            {
                try
                {
                    // lSlope is replaced at every index. Only its value at a segment start is
                    // passed to the fitters.
                    lSlope = GetSlopeCurve(i);
                    if (!BeginIntegration(i))
                    {
                        lineBase.Points.Add(new DataPoint(line.Points[i].X, line.Points[i].Y));
                    }
                    else
                    {
                        int istart;
                        int iend;
                        istart = i;
                        iend = EndIndexOfBaseline(line, i + 1);
                        double[,] tm = new double[iend - istart + 1, 1];
                        double[,] ch = new double[iend - istart + 1, 1];

                        // isAllZero picks the all-zero case below. For such a segment, the
                        // zero-filled baseline array already matches the signal.
                        bool isAllZero = true;
                        for (int j = istart; j <= iend; j++)
                        {
                            tm[j - istart, 0] = line.Points[j].X;
                            ch[j - istart, 0] = line.Points[j].Y;
                            if (line.Points[j].Y != 0)
                                isAllZero = false;
                        }
                        if (iend == istart)
                            continue;
                        //Y_data_array filter
                        double[] sig = new double[iend - istart + 1];
                        for (int j = istart; j <= iend; j++)
                        {
                            sig[j - istart] = line.Points[j].Y;
                        }

                        double[] baseline = new double[iend - istart + 1];
                        int DSRate = 1;
                        // The downsampling rate is segment length/1200, clamped to 1..16. For
                        // example, 800 points give 1, 6000 give 5 and 30000 give 16. winSigma is
                        // length/8 capped at 200, so 800 points give 100 and 6000 give 200.
                        DSRate = (iend - istart + 1) / 1200;

                        DSRate = DSRate < 1 ? 1 : DSRate > 16 ? 16 : DSRate;
                        winSigma = (iend - istart + 1) / 8;
                        if (winSigma > 200)
                        {
                            winSigma = 200;
                        }

                        // Fewer than 200 data points get a linear curve
                        if (iend - istart + 1 < 200)
                        {
                            // Short segments get a straight line from the first to the last
                            // sample. j=0 yields sig[0] and the last j yields the final sample.
                            for (int j = 0; j < iend - istart + 1; j++)
                                baseline[j] = (sig[iend - istart] - sig[0]) * j / (iend - istart) + sig[0];
                        }
                        else
                        {
                            if (isAllZero)
                            {
                                // an all-zero segment is its own baseline
                            }
                            else if (_events == null || _events.AlgorithmType == IntegAlgorithmType.Normal)
                            {
                                // The offset is divided by DSRate cubed and the slope multiplied
                                // by DSRate. With DSRate 2, the fitter gets 125000 and 0.00002.
                                MatlabLib.MyBaseline(sig, iend - istart + 1, lIncOffset / DSRate / DSRate / DSRate, lSlope * DSRate, winSigma, ref baseline, DSRate);
                            }
                            else
                            {
                                // Any other algorithm type fits the segment from the raw and RMS
                                // series, starting at istart.
                                CalcBaselineRMS(lineRaw, lineRMS, ref baseline, istart, iend -istart + 1, lSlope);
                            }
                        }

                        double[,] DCH = new double[iend - istart + 1, 1];

                        for (int j = 0; j < iend - istart + 1; j++)
                        {
                            DCH[j, 0] = baseline[j];
                        }

                        double first_value = DCH[0, 0];
                        double last_value = DCH[iend - istart, 0];
                        double beginV = first_value;
                        double endV = last_value;
                        // A segment edge that is a baseline point takes the raw signal value
                        // there. Otherwise the fitted value is kept. The end test looks at the
                        // point just after the segment.
                        if (IsBaselinePoint(istart))
                        {
                            beginV = lineRaw.Points[istart].Y;
                        }
                        if (IsBaselinePoint(iend+1))
                        {
                            endV = lineRaw.Points[iend].Y;
                        }
                        for (int j = istart; j <= iend; j++)
                        {
                            // The weight runs from 1 at istart to 0 at iend. Each edge's offset is
                            // removed fully at its own end and fades across the segment, so the
                            // line ends exactly on beginV and endV. For example, fitted start 3
                            // and target 2 lower the start by 1 and the midpoint by 0.5.
                            double weight = Convert.ToDouble(iend - j) / Convert.ToDouble(iend - istart);
                            double baseValue = DCH[j - istart, 0] - (first_value - beginV) * weight - (last_value - endV) * (1-weight);

                            lineBase.Points.Add(new DataPoint(line.Points[j].X, baseValue));
                        }
                        // Setting i to iend lets the loop's increment resume just after the
                        // segment.
                        i = iend;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// 根据峰信息计算基线
        /// </summary>
        public void CalcBaselineFromPeak(LineSeries line, List<PeakStruct> peaks, ref LineSeries lineBase)
        {
            // Starts from a copy of the signal. It then lays a straight line, by X, from each
            // non-shoulder peak's stored beginBase to its endBase. Rider details are refreshed
            // afterwards. The caller's list is left sorted by apex time.
            try
            {
                if (line == null || line.Points.Count == 0)
                    return;
                lineBase.Points.Clear();
                // Sorting by start index lets a later peak overwrite any overlap with an earlier
                // one.
                peaks.Sort((a, b) => a.beginIndex.CompareTo(b.beginIndex));
                for (int i = 0; i < line.Points.Count; i++)
                {
                    lineBase.Points.Add(line.Points[i]);
                }
                for (int i = 0; i < peaks.Count; i++)
                {
                    PeakStruct peak = peaks[i];
                    // Shoulders are skipped here. Their baseline comes from RiderInfo instead.
                    if ((peak.peakType & PeakType.Shoulder) <= 0)
                    {
                        double beginX = line.Points[peak.beginIndex].X;
                        double endX = line.Points[peak.endIndex].X;
                        double beginBase = peak.beginBase;
                        double endBase = peak.endBase;
                        // The endIndex point itself is not rewritten, so it keeps the signal value
                        // unless another peak covers it. For example, X from 1 to 3 with bases 2
                        // and 6 gives 4 at X=2.
                        for (int j = peak.beginIndex; j < peak.endIndex; j++)
                        {
                            double ti = (lineBase.Points[j].X - beginX) * (endBase - beginBase) / (endX - beginX) + beginBase;
                            lineBase.Points[j] = new DataPoint(lineBase.Points[j].X, ti);
				        }
                    }
                }
                foreach (PeakStruct riderPeak in peaks.FindAll(peak => peak.IsRider))
                {
                    this.CalcRiderInfo(riderPeak);
                }

                peaks.Sort((a, b) => a.apexTime.CompareTo(b.apexTime));
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// Fills a shaded area for one peak over beginIndex..endIndex inclusive, bounded by the
        /// series lengths. Points is the lower edge: the main baseline, or the rider baseline
        /// inside a shoulder's range. Points2 is the upper edge: the raw signal, replaced by a
        /// covering rider's baseline point.
        /// </summary>
        public void CalcPeakAreaSeries(ref AreaSeries area, PeakStruct peak)
        {
            try
            {
                area.Points.Clear();
                area.Points2.Clear();
                List<PeakStruct> riders = new List<PeakStruct>();
                if (Models.ChromAlgorithm.PeakListHelper.ContainType(peak, PeakType.Rider))
                {
                    riders = Models.ChromAlgorithm.PeakListHelper.GetRiders(_result.List, peak);
                }
                // The shoulder bounds here are inclusive, while CalcPeakArea excludes
                // RealEndIndex.
                for (int i = peak.beginIndex; i <= peak.endIndex && i < lineBase.Points.Count; i++)
                {
                    if (Models.ChromAlgorithm.PeakListHelper.ContainType(peak, PeakType.Shoulder) && i >= peak.RiderInfo.RealStartIndex && i <= peak.RiderInfo.RealEndIndex)
                    {
                        area.Points.Add(peak.RiderInfo.Baseline.Points[i - peak.RiderInfo.RealStartIndex]);
                    }
                    else
                    {
                        area.Points.Add(lineBase.Points[i]);
                    }
                }
                for (int i = peak.beginIndex; i <= peak.endIndex && i < lineRaw.Points.Count; i++)
                {
                    DataPoint point = lineRaw.Points[i];
                    if (Models.ChromAlgorithm.PeakListHelper.ContainType(peak, PeakType.Rider))
                    {
                        PeakStruct rider = riders.Find(a => i > a.RiderInfo.RealStartIndex && i < a.RiderInfo.RealEndIndex);
                        if (rider != null)
                        {
                            point = rider.RiderInfo.Baseline.Points[i- rider.RiderInfo.RealStartIndex];
                        }
                    }
                    area.Points2.Add(point);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Triggers at scan index i when the derivative at i+1 exceeds that at i by more than the
        /// slope threshold. It walks back for the start and forward for the end, then adjusts for
        /// baseline hold and adds the peak. It returns the index the caller should continue from,
        /// or i when nothing triggered.
        /// </summary>
        private int CalcNegativePeaks(LineSeries line, LineSeries lineDiff, ref List<PeakStruct> peaks, int i)
        {
            double slopeThreshold = GetSlopeThreshold(i);
            if (lineDiff.Points[i].Y - lineDiff.Points[i + 1].Y < -slopeThreshold)
            {
                PeakStruct peak = new PeakStruct();

                // Both edges start at i. If neither walk moves them, the peak has zero width and
                // is discarded.
                int beginIndex = i;
                int endIndex = i;
                bool lastIsLower = false;
                for (int j = i; j > 0; j--)
                {
                    bool curIsGreater = false;
                    // curIsGreater marks a point where the derivative's sign falls toward j+1. It
                    // stays set only if the drop also exceeds the threshold.
                    if (Math.Sign(lineDiff.Points[j].Y) > Math.Sign(lineDiff.Points[j + 1].Y))
                    {
                        curIsGreater = true;
                    }

                    // >> 判定起點終點時域與峰值影片時域不太一樣
                    if (curIsGreater && lineDiff.Points[j].Y - lineDiff.Points[j + 1].Y > slopeThreshold)
                    {
                        curIsGreater = true;
                    }
                    else
                    {
                        curIsGreater = false;
                    }
                    // << 判定起點終點時域與峰值影片時域不太一樣

                    if (lineDiff.Points[j].Y < -GetSlopeBottom(j))
                    {
                        lastIsLower = true;
                    }
                    else if (lastIsLower)
                    {
                        if (lineDiff.Points[j].Y > -GetSlopeBottom(j))
                        {
                            peak.beginTime = line.Points[j].X;
                            beginIndex = j;
                            if (curIsGreater)
                            {
                                peak.beginType = EdgeType.Normal;
                                break;
                            }
                            peak.beginType = EdgeType.Valley;
                            break;
                        }
                    }
                    // Otherwise the walk stops at a strong sign drop, at a derivative above
                    // threshold times the X step, or at index 1. That gives a Normal start on a
                    // sign drop and a Cascade start otherwise.
                    if (!curIsGreater
                        && !(lineDiff.Points[j].Y > (-slopeThreshold * (lineDiff.Points[j].X - lineDiff.Points[j + 1].X)))
                        && j != 1)
                        continue;

                    peak.beginTime = line.Points[j].X;
                    beginIndex = j;
                    if (curIsGreater)
                    {
                        peak.beginType = EdgeType.Normal;
                        break;
                    }
                    peak.beginType = EdgeType.Cascade;
                    break;
                }

                lastIsLower = false;
                // The forward walk mirrors the backward one with inverted derivative tests. It is
                // bounded by both the signal and baseline lengths and also stops at their last
                // pair.
                for (int j = i; j < line.Points.Count - 1 && j < lineBase.Points.Count - 1; j++)
                {
                    bool curIsGreater = false;
                    if (Math.Sign(lineDiff.Points[j].Y) > Math.Sign(lineDiff.Points[j + 1].Y))
                    {
                        curIsGreater = true;
                    }

                    // >> 判定起點終點時域與峰值影片時域不太一樣
                    if (curIsGreater)
                    {
                        if (lineDiff.Points[j].Y - lineDiff.Points[j + 1].Y > slopeThreshold)
                        {
                            curIsGreater = true;
                        }
                        else
                        {
                            curIsGreater = false;
                        }
                    }
                    // << 判定起點終點時域與峰值影片時域不太一樣

                    if (lineDiff.Points[j].Y > GetSlopeBottom(j))
                    {
                        lastIsLower = true;
                    }
                    else if (lastIsLower)
                    {
                        if (lineDiff.Points[j].Y < GetSlopeBottom(j))
                        {
                            peak.endTime = line.Points[j].X;
                            endIndex = j;
                            peak.endType = EdgeType.Valley;
                            break;
                        }
                    }
                    if (!curIsGreater
                        && !(lineDiff.Points[j + 1].Y < -slopeThreshold * (lineDiff.Points[j + 1].X - lineDiff.Points[j].X))
                        && j != line.Points.Count - 2
                        && j != lineBase.Points.Count - 2)
                        continue;
                    peak.endTime = line.Points[j].X;
                    endIndex = j;
                    if (curIsGreater)
                    {
                        peak.endType = EdgeType.Normal;
                        break;
                    }
                    peak.endType = EdgeType.Cascade;
                    break;
                }

                if (beginIndex == endIndex)
                {
                    return endIndex;
                }
                peak.beginIndex = beginIndex;
                peak.endIndex = endIndex;
                // A baseline hold at the start pushes the end forward from the apex to the first
                // point above the start level, or the last point. A baseline return at the end
                // moves the start back from the apex to the first point above the end level, or
                // index 1. Either way the moved edge becomes Cascade.
                if (IsBaselineHold(peak.beginIndex))
                {
                    // 結尾貌似 Baseline Hold
                    peak.apexIndex = CalcNegativePeakApexIndex(line, lineBase, peak);
                    for (int j = peak.apexIndex; j < line.Points.Count; j++)
                    {
                        if (line.Points[j].Y > line.Points[peak.beginIndex].Y || j == line.Points.Count - 1)
                        {
                            peak.endTime = line.Points[j].X;
                            peak.endType = EdgeType.Cascade;
                            peak.endIndex = j;
                            break;
                        }
                    }
                }
                else if (IsBaselineBack(peak.endIndex))
                {
                    // 開始貌似 Baseline Hold
                    peak.apexIndex = CalcNegativePeakApexIndex(line, lineBase, peak);
                    for (int j = peak.apexIndex; j > 0; j--)
                    {
                        if (line.Points[j].Y > line.Points[peak.endIndex].Y || j == 1)
                        {
                            peak.beginTime = line.Points[j].X;
                            peak.beginType = EdgeType.Cascade;
                            peak.beginIndex = j;
                            break;
                        }
                    }
                }
                // Apex, width, baseline, area and height are filled before the peak is stored.
                // Returning its end index makes the caller skip the samples already used.
                CalcNegativePeakInfo(line, ref lineBase, ref peak);
                peaks.Add(peak);
                return peak.endIndex;
            }
            return i;
        }
    }
}
