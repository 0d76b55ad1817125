/*
 * Turns a sampled chromatogram and its first-derivative series into a list of integrated peaks,
 * then resolves named components against those peaks. CalcRawPeaks scans the derivative for sign
 * changes and widens each accepted maximum to a begin and an end edge. It then runs fixed passes
 * over the shared peak list in order: baseline correction of shared edges, a common straight
 * baseline for tailing chains, re-anchoring of edges where the baseline cuts the signal, removal
 * or merging of small peaks, and rider handling. The other methods run after detection: they match
 * calibrated components to peaks by retention time, or build virtual peaks whose area or
 * concentration comes from a formula string. The peak objects are reference types, so each pass
 * edits the list entries in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using PelteTor.Logger;
using PelteTor.Common;
using MathNet.Numerics.LinearRegression;
using OxyPlot.Series;
using OxyPlot.Axes;
using MathNet.Numerics;
using System.Text.RegularExpressions;
using PelteTor.DataDef;

namespace PelteTor.Chroma.Algorithm
{
    public partial class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        /// Fills res.List with peaks found on line, using lineDiff as its slope. Both series are
        /// read by the same index, and the baseline series lineBase is read at those indices too.
        /// Each index i is first tested by the event checks (negative, forced and area regions) and
        /// then as a possible maximum. The forced and area branches move i to the end of their
        /// region, so the scan resumes past it.
        /// </summary>
        private void CalcRawPeaks(OxyPlot.Series.LineSeries line, OxyPlot.Series.LineSeries lineDiff, ref IntegResult res)
        {
            List<PeakStruct> peaks = res.List;

            // The list is cleared first, so an empty or missing input series leaves res with no
            // peaks rather than stale ones.
            peaks.Clear();
            if (line == null || line.Points.Count == 0)
            {
                return;
            }

            if (lineDiff == null || lineDiff.Points.Count == 0)
            {
                return;
            }


            // Stops one short of the end because every test compares point i with point i+1.
            for (int i = 0; i < lineDiff.Points.Count - 1; i++)
            {
                if (BeginIntegration(i))
                {
                    // This slope threshold gates both the apex drop test and the edge tests below.
                    double dThreshold = GetSlopeThreshold(i);

                    bool bWith = false;
                    // A maximum is where the derivative's sign falls between i and i+1. For
                    // example, 0.5 then -0.2 gives signs 1 and -1, and 1 > -1, so bWith is set;
                    // 0.5 then 0 also counts.
                    if (Math.Sign(lineDiff.Points[i].Y) > Math.Sign(lineDiff.Points[i + 1].Y))      //存在波峰
                    {
                        bWith = true;
                    }
                    else
                    {
                        bWith = false;
                    }

                    if (IsNegativePeak(i))
                    {
                        // Inside a negative-peak region only a rising sign, a minimum of the
                        // signal, is handed to CalcNegativePeaks. The maximum test below still
                        // runs for the same index.
                        if (Math.Sign(lineDiff.Points[i].Y) < Math.Sign(lineDiff.Points[i + 1].Y))  //存在波谷
                        {
                            CalcNegativePeaks(line, lineDiff, ref peaks, i);
                        }

                    }

                    // A forced peak spans the run of indices for which IsForcePeak holds. Its
                    // edges are the first indices outside that run on each side, and both are
                    // typed as baseline edges.
                    if (IsForcePeak(i))
                    {
                        PeakStruct peak = new PeakStruct();

                        // Walks back only to index 1, so a run reaching index 0 leaves beginIndex
                        // and beginTime at whatever the new peak starts with.
                        for (int k = i; k > 0; k--)
                        {

                            if (!IsForcePeak(k))
                            {
                                peak.beginIndex = k;
                                peak.beginTime = line.Points[k].X;
                                peak.beginType = EdgeType.EdgeTypeBase;

                                break;
                            }
                        }

                        for (int k = i; k < line.Points.Count - 1 && k < lineBase.Points.Count - 1; k++)
                        {
                            if (!IsForcePeak(k))
                            {
                                peak.endIndex = k;
                                // Moving i to the end of the run makes the outer loop continue
                                // after the forced region instead of finding it again at every
                                // inner index.
                                i = k;
                                peak.endTime = line.Points[k].X;
                                peak.endType = EdgeType.EdgeTypeBase;

                                break;
                            }
                        }


                        // The peak is measured and stored even if one of the two edge searches
                        // found no boundary.
                        CalcPeakInfo(line, ref lineBase, ref peak, true);

                        peaks.Add(peak);
                    }

                    // An area-calculation region is not turned into a peak here. Its two edges
                    // become a manual baseline event whose values are pairs of time and 0.
                    if (IsAreaCalc(i))
                    {
                        ManualEvent sce = new ManualEvent();
                        sce.EventType = ManualEventType.ManualEventTypeBaseline;

                        for (int k = i; k > 0; k--)
                        {
                            if (!IsAreaCalc(k))
                            {
                                sce.Values.Add(line.Points[k].X);
                                sce.Values.Add(0);

                                break;
                            }
                        }

                        for (int k = i; k < line.Points.Count - 1 && k < lineBase.Points.Count - 1; k++)
                        {
                            if (!IsAreaCalc(k))
                            {
                                i = k;

                                sce.Values.Add(line.Points[k].X);
                                sce.Values.Add(0);


                                break;
                            }
                        }

                        // The baseline is applied and the rest of this index skipped only when
                        // both edges were found, giving two pairs or four values. With one edge
                        // missing, the code falls through to the maximum test.
                        if (sce.Values.Count == 4)
                        {
                            CalcManualBaseline(sce);
                            continue;
                        }
                    }

                    if (bWith)                      //极大值
                    {
                        // The derivative must drop across the crossing by more than the threshold.
                        // With 0.5 and -0.2 the drop is 0.7, so a threshold of 0.3 accepts the
                        // apex and 1.0 rejects it.
                        if (lineDiff.Points[i].Y - lineDiff.Points[i + 1].Y > dThreshold)   //存在超出波峰阈值的峰顶
                        {
                            PeakStruct peak = new PeakStruct();
                            int beginIndex = i, endIndex = i;
                            bool bBeginSlope = false;
                            // Searches back from the apex for the begin edge. k stays at least 1
                            // because the tests read both k-1 and k+1.
                            for (int k = i; k > 0; k--)
                            {
                                bool bWithBegin = false;
                                // bWithBegin marks a derivative minimum whose rise to k+1 exceeds
                                // the threshold, meaning a neighbouring peak shares this edge.
                                // Such edges become time-based.
                                if (Math.Sign(lineDiff.Points[k].Y) < Math.Sign(lineDiff.Points[k + 1].Y))      //存在波谷
                                {
                                    bWithBegin = true;
                                }

                                if (bWithBegin)
                                {
                                    if (lineDiff.Points[k + 1].Y - lineDiff.Points[k].Y > dThreshold)   //存在超出波峰阈值的峰顶
                                    {
                                        bWithBegin = true;
                                    }
                                    else
                                    {
                                        bWithBegin = false;
                                    }
                                }

                                // Remembers the latest flat point as a fallback begin without
                                // stopping the search.
                                if (lineDiff.Points[k].Y < dThreshold * (lineDiff.Points[k].X - lineDiff.Points[k - 1].X))    //判断一阶导数是否小于某个阈值
                                {
                                    beginIndex = k;
                                }

                                // The search has two phases. Once the derivative has risen above
                                // the slope bottom, the first later point back below it ends the
                                // search. That point becomes a baseline edge, or, when a shared
                                // minimum was seen, a time-based edge moved to the valley from
                                // GetRealValleyIndex.
                                if (lineDiff.Points[k].Y > GetSlopeBottom(k))  //谷顶上升，寻找新谷底
                                {
                                    bBeginSlope = true;
                                }
                                else
                                {
                                    if (bBeginSlope)
                                    {
                                        if (lineDiff.Points[k].Y < GetSlopeBottom(k)) //找到峰底
                                        {
                                            peak.beginTime = line.Points[k].X;
                                            beginIndex = k;
                                            if (bWithBegin)
                                            {
                                                peak.beginType = EdgeType.EdgeTypeTimeBased;
                                                beginIndex = GetRealValleyIndex(k, line, false);
                                                peak.beginTime = line.Points[beginIndex].X;
                                            }
                                            else
                                            {
                                                peak.beginType = EdgeType.EdgeTypeBase;
                                            }


                                            break;
                                        }
                                    }
                                }

                                // Otherwise the search stops at k if any of these holds: the
                                // signal is at or under the baseline, a shared minimum was found,
                                // the derivative falls below the threshold scaled by the negative
                                // step X[k]-X[k+1], or index 1 is reached.
                                if (!(line.Points[k].Y - lineBase.Points[k].Y <= 0 || bWithBegin) && !((lineDiff.Points[k].Y < dThreshold * (lineDiff.Points[k].X - lineDiff.Points[k + 1].X)) || k == 1))
                                {
                                    continue;
                                }
                                peak.beginTime = line.Points[k].X;
                                beginIndex = k;
                                if (bWithBegin)
                                {
                                    // On this path a time-based begin keeps k as it is, without
                                    // the valley refinement used in the slope branch.
                                    peak.beginType = EdgeType.EdgeTypeTimeBased;
                                    break;
                                }
                                peak.beginType = EdgeType.EdgeTypeValley;

                                break;

                            }

                            // The flag is reused for the end search, so it is reset after the
                            // begin search.
                            bBeginSlope = false;

                            // Mirrors the begin search going forward. The slope bottom is negated
                            // because the derivative is negative after the apex, and both series
                            // bound k so that k+1 stays valid.
                            for (int k = i; k < line.Points.Count - 1 && k < lineBase.Points.Count - 1; k++)
                            {
                                bool bWithEnd = false;
                                if (Math.Sign(lineDiff.Points[k].Y) < Math.Sign(lineDiff.Points[k + 1].Y))      //存在波谷
                                {
                                    bWithEnd = true;
                                }

                                if (bWithEnd)
                                {
                                    if (lineDiff.Points[k + 1].Y - lineDiff.Points[k].Y > dThreshold)   //存在超出波峰阈值的峰顶
                                    {
                                        bWithEnd = true;
                                    }
                                    else
                                    {
                                        bWithEnd = false;
                                    }
                                }

                                if (lineDiff.Points[k].Y < -GetSlopeBottom(k))  //谷顶上升，寻找新谷底
                                {
                                    bBeginSlope = true;
                                }
                                else
                                {
                                    if (bBeginSlope)
                                    {
                                        if (lineDiff.Points[k].Y > -GetSlopeBottom(k)) //找到峰底
                                        {
                                            peak.endTime = line.Points[k].X;
                                            endIndex = k;
                                            peak.endType = EdgeType.EdgeTypeBase;
                                            break;
                                        }
                                    }
                                }
                                // The end search stops at or under the baseline, at a shared
                                // minimum, once the next derivative exceeds the threshold scaled
                                // by the forward step, or at the last index that still has a
                                // successor in either series.
                                if (!(line.Points[k].Y - lineBase.Points[k].Y <= 0 || bWithEnd) && !((lineDiff.Points[k + 1].Y > dThreshold * (lineDiff.Points[k + 1].X - lineDiff.Points[k].X)) || k == line.Points.Count - 2 || k == lineBase.Points.Count - 2))
                                {
                                    continue;
                                }

                                peak.endTime = line.Points[k].X;
                                endIndex = k;
                                // A shared end is moved to the valley that GetRealValleyIndex
                                // returns near k.
                                if (bWithEnd)
                                {
                                    peak.endType = EdgeType.EdgeTypeTimeBased;
                                    endIndex = GetRealValleyIndex(k, line, false);
                                    peak.endTime = line.Points[endIndex].X;
                                    break;
                                }
                                peak.endType = EdgeType.EdgeTypeValley;

                                break;
                            }
                            // A peak whose begin and end searches met at the same index has no
                            // width and is dropped.
                            if (beginIndex != endIndex)
                            {
                                peak.beginIndex = beginIndex;
                                peak.endIndex = endIndex;

                                // When the baseline is held from the begin, the end moves to the
                                // first point after the apex whose signal is below the signal at
                                // the begin, or to the last point. The begin is kept.
                                if (IsBaselineHold(peak.beginIndex))
                                {
                                    peak.apexIndex = CalcPeakApexIndex(line, lineBase, peak);
                                    for (int k = peak.apexIndex; k < line.Points.Count; k++)
                                    {
                                        if (line.Points[k].Y < line.Points[peak.beginIndex].Y || k == line.Points.Count - 1)
                                        {
                                            peak.endTime = line.Points[k].X;
                                            peak.endType = EdgeType.EdgeTypeValley;
                                            peak.endIndex = k;
                                            break;
                                        }
                                    }
                                }
                                else if (IsBaselineBack(peak.endIndex))
                                {
                                    // When the baseline is carried back from the end, the begin
                                    // moves instead: to the first point before the apex that lies
                                    // below the end signal, or to index 1.
                                    peak.apexIndex = CalcPeakApexIndex(line, lineBase, peak);
                                    for (int k = peak.apexIndex; k > 0; k--)
                                    {
                                        if (line.Points[k].Y < line.Points[peak.endIndex].Y || k == 1)
                                        {
                                            peak.beginTime = line.Points[k].X;
                                            peak.beginType = EdgeType.EdgeTypeValley;
                                            peak.beginIndex = k;
                                            break;
                                        }
                                    }
                                }

                                // CalcPeakInfo runs on the final edges before the peak is stored.
                                CalcPeakInfo(line, ref lineBase, ref peak, true);

                                peaks.Add(peak);
                            }
                        }
                    }
                }
            }

            //基线线性校正
            for (int i = 0; i < peaks.Count; i++)
            {
                // peak refers to the list entry, so edits here change peaks[i] directly.
                PeakStruct peak = peaks[i];
                // Negative peaks are skipped by this pass and the two passes after it.
                if (IsNegativePeak(peak.apexIndex) == false)
                {
                    try
                    {
                        bool bRecal = false;
                        // A time-based begin stays shared only if the previous peak ends
                        // time-based within the minimum width. Otherwise it becomes a baseline
                        // edge whose base is the signal value at beginIndex: this covers the first
                        // peak, a previous edge that is not time-based, and a gap wider than the
                        // minimum width.
                        if (peak.beginType == EdgeType.EdgeTypeTimeBased)
                        {
                            bool bCorrect = false;
                            if (i == 0)
                            {
                                bCorrect = true;
                            }
                            else if (peaks[i - 1].endType != EdgeType.EdgeTypeTimeBased)        //前峰不是尖峰
                            {
                                bCorrect = true;
                            }
                            else if (Math.Abs(peaks[i - 1].endTime - peak.beginTime) > GetMinPeakWidth(peak.beginIndex))                //前峰前后峰宽很大
                            {
                                bCorrect = true;
                            }
                            if (bCorrect)
                            {
                                peak.beginType = EdgeType.EdgeTypeBase;
                                peak.beginBase = line.Points[peak.beginIndex].Y;
                            }
                            bRecal |= bCorrect;
                        }
                        // Applies the same rule to the end, checked against the next peak's begin.
                        // The width limit is still taken at this peak's beginIndex.
                        if (peak.endType == EdgeType.EdgeTypeTimeBased)
                        {
                            bool bCorrect = false;
                            if (i == peaks.Count - 1)
                            {
                                bCorrect = true;
                            }
                            else if (peaks[i + 1].beginType != EdgeType.EdgeTypeTimeBased)        //后峰不是尖峰
                            {
                                bCorrect = true;
                            }
                            else if (Math.Abs(peaks[i + 1].beginTime - peak.endTime) > GetMinPeakWidth(peak.beginIndex))                //后峰前后峰宽很大
                            {
                                bCorrect = true;
                            }
                            if (bCorrect)
                            {
                                peak.endBase = line.Points[peak.endIndex].Y;
                                peak.endType = EdgeType.EdgeTypeBase;
                            }
                            bRecal |= bCorrect;
                        }

                        // Derived values are recomputed only if an edge type changed.
                        if (bRecal)
                        {
                            CalcPeakInfo(line, ref lineBase, ref peak, true);
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception on one peak is logged, and the pass moves on to the next
                        // peak.
                        Log.Error(e);
                    }
                }
            }


            //拖尾峰，基线水平校正
            int m = 0, n = 0;
            for (int i = 0; i < peaks.Count; i++)
            {
                PeakStruct peak = peaks[i];
                if (IsNegativePeak(peak.apexIndex) == false)
                {
                    // A tailing chain starts at a peak whose end is time-based. It extends while
                    // each next peak begins time-based within the minimum width taken at the first
                    // peak's begin, and n is the last member. For example, if peaks 2, 3 and 4
                    // link and peak 4 ends on a baseline edge, n is 4.
                    if (peak.endType == EdgeType.EdgeTypeTimeBased)
                    {
                        n = i;
                        for (m = i; m < peaks.Count - 1; m++)
                        {
                            PeakStruct nextPeak = peaks[m + 1];
                            if (nextPeak.beginType != EdgeType.EdgeTypeTimeBased || Math.Abs(nextPeak.beginTime - peaks[m].endTime) > GetMinPeakWidth(peak.beginIndex))  //峰形不连续
                            {
                                break;
                            }
                            n = m + 1;
                            // A member whose end is not time-based closes the chain after being
                            // included.
                            if (nextPeak.endType != EdgeType.EdgeTypeTimeBased)
                            {
                                break;
                            }
                        }

                        int s = peak.beginIndex;
                        int e = peaks[n].endIndex;
                        // One straight baseline joins the first member's begin base to the last
                        // member's end base, and every member is then recomputed against it.
                        StraightBaseline(s, peak.beginBase, e, peaks[n].endBase);

                        for (int j = i; j <= n; j++)
                        {

                            PeakStruct cpk = peaks[j];
                            CalcPeakInfo(line, ref lineBase, ref cpk, true);
                        }

                        // Skips the members already handled, and the loop increment then moves
                        // past the chain. With no link n equals i, and the single peak still gets
                        // its own straight baseline.
                        i = n;

                    }
                }
            }

            //u校正垂线型峰
            for (int i = 0; i < peaks.Count; i++)
            {
                PeakStruct peak = peaks[i];
                if (IsNegativePeak(peak.apexIndex) == false)
                {
                    // Area-calculation regions keep their manual baseline and are not adjusted
                    // here.
                    if (!IsAreaCalc(peak.apexIndex))
                    {
                        try
                        {
                            // The current edges as two (time, base) points.
                            double[] dArrayX = { peak.beginTime, peak.endTime };
                            double[] dArrayY = { peak.beginBase, peak.endBase };



                            // A degree-1 fit through exactly two points gives the line through
                            // them: par[0] is the intercept and par[1] the slope in time. For
                            // example, (1.0, 2) and (3.0, 4) give par = {1, 1}, so the baseline at
                            // time 2.0 is 3.
                            double[] par = Fit.Polynomial(dArrayX, dArrayY, 1, DirectRegressionMethod.QR);

                            // dir is true when the baseline at the apex lies above the signal. In
                            // that case both edges are only re-synced to their indices and marked
                            // as baseline edges.
                            bool dir = par[0] + par[1] * peak.apexTime > line.Points[peak.apexIndex].Y;//true-raised
                            bool bFind = false;
                            if (dir)
                            {
                                peak.beginTime = line.Points[peak.beginIndex].X;
                                peak.beginType = EdgeType.EdgeTypeBase;
                                peak.endTime = line.Points[peak.endIndex].X;
                                peak.endType = EdgeType.EdgeTypeBase;

                                bFind = true;
                            }
                            else
                            {
                                // For a normal peak, walks from the apex toward the begin and
                                // stops at the first point at or under the baseline. The begin is
                                // then replaced through FindStartBasePoint, over the range from
                                // the old begin to the point just inside the crossing.
                                for (int k = peak.apexIndex - 1; k > peak.beginIndex; k--)
                                {
                                    DataPoint pt = line.Points[k];
                                    bool bdir = (par[0] + par[1] * pt.X) >= pt.Y;//true-raised
                                    if (bdir != dir)
                                    {
                                        peak.beginIndex = FindStartBasePoint(line, peak, dir, peak.beginIndex, k + 1);
                                        peak.beginTime = line.Points[peak.beginIndex].X;
                                        peak.beginType = EdgeType.EdgeTypeBase;

                                        bFind = true;
                                        break;
                                    }
                                }

                                // Does the same toward the end with FindEndBasePoint, from the
                                // point just inside the crossing up to the old end.
                                for (int k = peak.apexIndex + 1; k < peak.endIndex; k++)
                                {
                                    DataPoint pt = line.Points[k];
                                    bool bdir = (par[0] + par[1] * pt.X) >= pt.Y;//true-raised
                                    if (bdir != dir)
                                    {
                                        peak.endIndex = FindEndBasePoint(line, peak, dir, k - 1, peak.endIndex);
                                        peak.endTime = line.Points[peak.endIndex].X;
                                        peak.endType = EdgeType.EdgeTypeBase;

                                        bFind = true;
                                        break;
                                    }
                                }
                            }


                            // Only a peak whose edges changed is recomputed. An error is logged
                            // and leaves the peak as it was at that moment.
                            if (bFind)
                            {
                                CalcPeakInfo(line, ref lineBase, ref peak, true);
                            }


                        }
                        catch (Exception e)
                        {
                            Log.Error(e);
                        }
                    }
                }
            }

            //去除无效峰（当前为包含尖峰之内的有效峰，起止时间区间外的尖峰认为无效
            for (int i = 0; i < peaks.Count;)
            {
                // A peak fails when its height, its width in time or its absolute area is below
                // the minimum for its apex. A failing peak that shares a time-based edge at
                // exactly the same time with a neighbour is merged into it, trying the earlier
                // neighbour first. Otherwise it is dropped.
                if (peaks[i].height < GetMinPeakHeight(peaks[i].apexIndex) || peaks[i].endTime - peaks[i].beginTime < GetMinPeakWidth(peaks[i].apexIndex) || Math.Abs(peaks[i].area) < GetMinPeakArea(peaks[i].apexIndex))
                {
                    if (i > 0 && peaks[i].beginType == EdgeType.EdgeTypeTimeBased && peaks[i - 1].endType == EdgeType.EdgeTypeTimeBased &&
                        peaks[i].beginTime == peaks[i - 1].endTime)
                    {
                        // MergePeak's result replaces the earlier entry before the later one is
                        // removed.
                        peaks[i - 1] = MergePeak(peaks[i - 1], peaks[i], line);
                        peaks.RemoveAt(i);

                        // The i-- here, together with the i++ at the end of the loop, makes the
                        // merged peak at i-1 the next one checked.
                        i--;
                    }
                    else if (i < peaks.Count - 1 && peaks[i].endType == EdgeType.EdgeTypeTimeBased && peaks[i + 1].beginType == EdgeType.EdgeTypeTimeBased &&
                        peaks[i].endTime == peaks[i + 1].beginTime)
                    {
                        peaks[i] = MergePeak(peaks[i], peaks[i + 1], line);
                        peaks.RemoveAt(i + 1);
                        // Index i is checked again with the merged peak in place.
                        i--;
                    }
                    else
                    {

                        peaks.RemoveAt(i);

                        i--;
                    }
                }
                else if (peaks[i].height > _events.MaxHeight)           //峰高太高，认为是积分错误
                {
                    // A peak taller than _events.MaxHeight is removed outright, without merging.
                    peaks.RemoveAt(i);

                    i--;
                }
                else if (NeedMerge(peaks[i].apexIndex) && i < peaks.Count - 1 && NeedMerge(peaks[i + 1].apexIndex))
                {
                    // Two neighbours that are both in a merge region are merged, unless an event
                    // named FilterMergePeak with the value "False" lies strictly between their
                    // apex times. Index i is then checked again, so the merged peak can absorb the
                    // following one as well.
                    IntegEvent evnt = _events.List.Find(a =>
                    {
                        if (a.Time > peaks[i].apexTime && a.Time < peaks[i + 1].apexTime)
                        {
                            if (a.Name == IChromaEventID.FilterMergePeak.ToString())
                            {
                                return a.Value == false.ToString();
                            }
                        }
                        return false;
                    });

                    if (evnt == null)
                    {
                        peaks[i] = MergePeak(peaks[i], peaks[i + 1], line);
                        peaks.RemoveAt(i + 1);

                        i--;
                    }
                }

                // This is the only increment of i. Each removal path first steps i back so that no
                // entry is skipped.
                i++;
            }

            //资源循峰计算
            for (int i = 0; i < peaks.Count; i++)
            {
                if (NeedRider(peaks[i].apexIndex) && i < peaks.Count - 1 && NeedRider(peaks[i + 1].apexIndex))
                {
                    // Each peak in a rider region whose predecessor is also in one is passed to
                    // SetPeakRider by index.
                    SetPeakRider(peaks, i + 1, line);
                }
            }
        }


        /// <summary>
        /// Moves the begin point back from endInex toward startIndex. It continues while the
        /// straight line from each candidate to the fixed end point (peak.endTime, peak.endBase)
        /// keeps the point just after the candidate on the side given by side, where true means the
        /// line is strictly above it. It returns the earliest candidate that passed, or endInex if
        /// none did. Because ii+1 is read, endInex+1 must be a valid index; a failed fit or index
        /// is logged and the last good index is returned.
        /// </summary>
        int FindStartBasePoint(OxyPlot.Series.LineSeries line, PeakStruct peak, bool side, int startIndex, int endInex)
        {
            int lastBeginIndex = endInex;
            try
            {
                double[] dArrayX = { peak.beginTime, peak.endTime };
                double[] dArrayY = { peak.beginBase, peak.endBase };

                // Candidates run from endInex down to startIndex inclusive, and only the first
                // point of the fit pair changes.
                for (int ii = endInex; ii >= startIndex; ii--)
                {
                    dArrayX[0] = line.Points[ii].X;
                    dArrayY[0] = line.Points[ii].Y;
                    double[] parL = Fit.Polynomial(dArrayX, dArrayY, 1, DirectRegressionMethod.QR);

                    // Example with side false: candidate (1, 1), end (5, 1) and next point (2,
                    // 1.5) give a line value of 1 at time 2. That is not above 1.5, so bdirL is
                    // false and the candidate is accepted.
                    bool bdirL = (parL[0] + parL[1] * line.Points[ii + 1].X) > line.Points[ii + 1].Y;//true-raised

                    if (bdirL != side)
                    {
                        break;
                    }
                    lastBeginIndex = ii;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return lastBeginIndex;
        }

        /// <summary>
        /// Mirrors FindStartBasePoint: the first point (peak.beginTime, peak.beginBase) stays
        /// fixed. The end moves forward from startIndex to endInex while the point just before each
        /// candidate stays on the given side of the line. It returns the last candidate that
        /// passed, or startIndex; because ii-1 is read, startIndex must be at least 1.
        /// </summary>
        int FindEndBasePoint(OxyPlot.Series.LineSeries line, PeakStruct peak, bool side, int startIndex, int endInex)
        {
            int lastEndIndex = startIndex;
            try
            {
                double[] dArrayX = { peak.beginTime, peak.endTime };
                double[] dArrayY = { peak.beginBase, peak.endBase };

                // Candidates run forward, and only the second point of the fit pair changes.
                for (int ii = startIndex; ii <= endInex; ii++)
                {
                    dArrayX[1] = line.Points[ii].X;
                    dArrayY[1] = line.Points[ii].Y;
                    double[] parL = Fit.Polynomial(dArrayX, dArrayY, 1, DirectRegressionMethod.QR);

                    bool bdirL = (parL[0] + parL[1] * line.Points[ii - 1].X) > line.Points[ii - 1].Y;//true-raised

                    if (bdirL != side)
                    {
                        break;
                    }

                    lastEndIndex = ii;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return lastEndIndex;
        }


        //外标法
        public void CalcRealPeak(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            if (peaks == null)
            {
                return;
            }

            double aimV = double.MaxValue;
            PeakStruct std_cp = null;
            // Only components with level 1 are matched.
            if (cPeak.level != 1)
            {
                return;
            }

            // Picks the peak whose apex is closest to the component's expected time. A peak that
            // already has a name is eligible only when its stored |RToffset| is not smaller than
            // this distance, so another component can take over a named peak only if it is at
            // least as close as the current match.
            for (int i = 0; i < peaks.Count; i++)
            {
                if (aimV > Math.Abs(peaks[i].apexTime - cPeak.apexTime))
                {
                    if (string.IsNullOrEmpty(peaks[i].name) || !(Math.Abs(peaks[i].RToffset) < Math.Abs(peaks[i].apexTime - cPeak.apexTime)))
                    {
                        // aimV holds the smallest accepted distance. It starts at double.MaxValue
                        // so that the first eligible peak at a finite distance is taken.
                        aimV = Math.Abs(peaks[i].apexTime - cPeak.apexTime);
                        std_cp = peaks[i];
                    }
                }
            }
            if (std_cp == null)
            {
                return;
            }
            // The accepted distance is cPeak.RToffset percent of the expected time. With apexTime
            // 5.0 and RToffset 2 the window is 0.1, so a peak at 5.06 is matched and one at 5.2 is
            // not.
            if (aimV > (cPeak.RToffset * cPeak.apexTime) / 100)
            {
                return;
            }

            // std_cp is the list entry itself, so the assignments below label the detected peak in
            // place.
            std_cp.name = cPeak.name;
            std_cp.level = cPeak.level;
            std_cp.AttrType = cPeak.AttrType;
            // On the matched peak, RToffset becomes the signed time offset from the expected apex
            // (0.06 in the example above) rather than a percentage.
            std_cp.RToffset = std_cp.apexTime - cPeak.apexTime;
            std_cp.rawCon = CalcCalibRawCon(std_cp);
            // A negative calibrated concentration is clamped to 0. conFactor is set to 0 when
            // CalibValue is 0 instead of dividing by it.
            if (std_cp.rawCon < 0)
            {
                std_cp.rawCon = 0;
            }
            std_cp.conFactor = std_cp.CalibValue == 0 ? 0 : std_cp.rawCon / std_cp.CalibValue;
            std_cp.unit = cPeak.unit;
            std_cp.unitFactor = cPeak.unitFactor;
            std_cp.group = cPeak.group;
        }

        //虚拟峰，峰面积叠加
        public void CalcVirtualPeakWithRT(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            double area = 0;


            try
            {
                // A component whose name already appears in the list is left alone, so a repeated
                // call adds no second virtual peak.
                PeakStruct found = peaks.Find(a => a.name == cPeak.name);
                if (found != null)
                {
                    return;
                }

                // Formulas without a brace do nothing. With braces, exactly two {...} groups give
                // the start and end of a time window.
                if (cPeak.formula.Contains("{") == true)
                {
                    string regexStr = @"\{.*?\}";
                    string txt = cPeak.formula;
                    Regex r = new Regex(regexStr, RegexOptions.IgnoreCase);//用正则搜索出所有的用{}包起来的内容  

                    MatchCollection mc = r.Matches(txt);
                    if (mc.Count != 2)  //找出三个的话例如{63}end+{}end的串无法处理，可以扩展findStdPeakByName的参数
                    {
                        return;
                    }

                    double dBegin = 0;
                    string strBegin = mc[0].Value.Trim(new char[] { '{', '}' });
                    try
                    {
                        // Each bound is first parsed as an invariant-culture number. If that fails
                        // it is taken as a peak name, and a name that matches no peak leaves the
                        // bound at 0.
                        dBegin = Convert.ToDouble(strBegin, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        PeakStruct ps = peaks.Find(a => a.name == strBegin);
                        if (ps != null)
                        {
                            // The begin bound is nudged just after the named peak's apex and the
                            // end bound just before, so named boundary peaks fall outside the
                            // window while numeric bounds are inclusive. For example, names at
                            // apex 1.0 and 3.0 give the window 1.0001 to 2.9999.
                            dBegin = ps.apexTime + 0.0001;
                        }
                    }

                    double dEnd = 0;
                    string strEnd = mc[1].Value.Trim(new char[] { '{', '}' });
                    try
                    {
                        dEnd = Convert.ToDouble(strEnd, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    catch
                    {
                        PeakStruct ps = peaks.Find(a => a.name == strEnd);
                        if (ps != null)
                        {
                            dEnd = ps.apexTime - 0.0001;
                        }
                    }

                    // Sums the area of every list entry whose apex lies in the window.
                    foreach (PeakStruct cp in peaks)
                    {
                        if (cp.apexTime >= dBegin && cp.apexTime <= dEnd)
                        {
                            area += cp.area;
                        }
                    }

                    // The result is appended as a new virtual peak. It carries the summed area, a
                    // zero retention offset, and the component's unit, group and formula.
                    PeakStruct std_cp = new PeakStruct();
                    std_cp.name = cPeak.name;
                    std_cp.AttrType = cPeak.AttrType;
                    std_cp.peakType = PeakType.TypeVirtual;
                    std_cp.RToffset = 0;
                    std_cp.area = area;
                    std_cp.rawCon = CalcCalibRawCon(std_cp);
                    if (std_cp.rawCon < 0)
                    {
                        std_cp.rawCon = 0;
                    }
                    std_cp.conFactor = std_cp.CalibValue == 0 ? 0 : std_cp.rawCon / std_cp.CalibValue;
                    std_cp.unit = cPeak.unit;
                    std_cp.unitFactor = cPeak.unitFactor;
                    std_cp.group = cPeak.group;
                    std_cp.formula = cPeak.formula;

                    peaks.Add(std_cp);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

        }

        //相对响应系数法
        public void CalcVirtualPeakWithArea(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            double area = 0;
            try
            {
                PeakStruct found = peaks.Find(a => a.name == cPeak.name);
                if (found != null)
                {
                    return;
                }

                // Only formulas containing "[" are handled. CalcPeakAreaFormula supplies the area,
                // and the peak is then built like the time-window virtual peak.
                if (cPeak.formula.Contains("[") == true)
                {
                    area = CalcPeakAreaFormula(peaks, cPeak);

                    PeakStruct std_cp = new PeakStruct();
                    std_cp.name = cPeak.name;
                    std_cp.AttrType = cPeak.AttrType;
                    std_cp.peakType = PeakType.TypeVirtual;
                    std_cp.RToffset = 0;
                    std_cp.area = area;
                    std_cp.rawCon = CalcCalibRawCon(std_cp);
                    if (std_cp.rawCon < 0)
                    {
                        std_cp.rawCon = 0;
                    }
                    std_cp.conFactor = std_cp.CalibValue == 0 ? 0 : std_cp.rawCon / std_cp.CalibValue;
                    std_cp.unit = cPeak.unit;
                    std_cp.unitFactor = cPeak.unitFactor;
                    std_cp.group = cPeak.group;
                    std_cp.formula = cPeak.formula;
                    peaks.Add(std_cp);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        //虚拟常数
        void CalcVirtualPeakWithConstant(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            double con = 0;
            try
            {

                // The formula with every "$" removed is parsed as an invariant-culture number. If
                // parsing fails, TryParse leaves con at 0.
                double.TryParse(cPeak.formula.Replace("$", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out con);

                // Unlike the area-based virtual peaks, an existing entry with the same name is
                // reused and overwritten. A new entry is added only when none exists.
                PeakStruct std_cp = peaks.Find(a => a.name == cPeak.name);
                if (std_cp == null)
                {
                    std_cp = new PeakStruct() { name = cPeak.name };
                    peaks.Add(std_cp);
                }

                std_cp.AttrType = cPeak.AttrType;
                std_cp.peakType = PeakType.TypeVirtual;
                std_cp.RToffset = 0;
                // The concentration is the constant itself, and area is set to 0. Any exception in
                // this method is swallowed without logging.
                std_cp.area = 0;
                std_cp.rawCon = con;
                if (std_cp.rawCon < 0)
                {
                    std_cp.rawCon = 0;
                }
                std_cp.conFactor = std_cp.CalibValue == 0 ? 0 : std_cp.rawCon / std_cp.CalibValue;
                std_cp.unit = cPeak.unit;
                std_cp.unitFactor = cPeak.unitFactor;
                std_cp.group = cPeak.group;
                std_cp.formula = cPeak.formula;

            }
            catch
            {
            }
        }


        //外标相对响应系数法
        void CalcRealPeakWithFactor(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            try
            {
                // Works only on a peak already matched by name; if no such peak exists, the call
                // ends.
                PeakStruct std_cp = peaks.Find(a => a.name == cPeak.name);
                if (std_cp == null)
                {
                    return;
                }

                if (cPeak.formula.Contains("@") == true)
                {
                    // The text with leading and trailing "@" removed names a curve in
                    // _calibs.Curve, which is used with this peak's CalibValue. When no curve has
                    // that name, rawCon keeps its earlier value and is only clamped and turned
                    // into conFactor again.
                    string refName = cPeak.formula.Trim('@');
                    if (std_cp != null)
                    {
                        CalibCurve clb = _calibs.Curve.FirstOrDefault(a => a.Name == refName);
                        if (clb != null)
                        {
                            std_cp.rawCon = CalcCalibRawCon(clb, std_cp.CalibValue);
                        }

                        if (std_cp.rawCon < 0)
                        {
                            std_cp.rawCon = 0;
                        }
                        std_cp.conFactor = std_cp.CalibValue == 0 ? 0 : std_cp.rawCon / std_cp.CalibValue;
                        std_cp.formula = cPeak.formula;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Gathers the peaks of all channels into one list so that a concentration formula can
        /// refer to peaks from any channel. The list holds the same peak objects, so entries found
        /// by name are also updated in the channel results. Components are processed in cPeaks
        /// order, and only those with a "&lt;" formula and a level of at most 1.
        /// </summary>
        public void CalcVirtualPeakWithConForAllChans(List<IntegResult> results, List<PeakStruct> cPeaks)
        {
            IntegResult res = new IntegResult();

            for (int p = 0; p < results.Count; p++)
            {
                res.List.AddRange(results[p].List);
            }

            List<PeakStruct> allPeaks = res.List;

            for (int i = 0; i < cPeaks.Count; i++)
            {
                PeakStruct cPeak = cPeaks[i];

                if (!string.IsNullOrEmpty(cPeak.formula) && cPeak.formula.Contains("<") && cPeak.level <= 1)
                {
                    CalcVirtualPeakWithCon(ref allPeaks, cPeak);
                }
            }
        }

        //虚拟浓度
        public void CalcVirtualPeakWithCon(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            double con = 0;
            try
            {
                if (cPeak.formula.Contains("<") == true)
                {
                    // The concentration comes from CalcPeakRawConFormula over the whole list. It
                    // is stored directly as rawCon, with area 0.
                    con = CalcPeakRawConFormula(peaks, cPeak);

                    // An existing peak with this name is reused. Otherwise a new one is added,
                    // taking the component's expected apex time.
                    PeakStruct std_cp = peaks.Find(a => a.name == cPeak.name);
                    if (std_cp == null)
                    {
                        std_cp = new PeakStruct() { name = cPeak.name, apexTime = cPeak.apexTime };
                        peaks.Add(std_cp);
                    }

                    std_cp.AttrType = cPeak.AttrType;
                    std_cp.peakType = PeakType.TypeVirtual;
                    std_cp.RToffset = 0;
                    std_cp.area = 0;
                    std_cp.rawCon = con;
                    if (std_cp.rawCon < 0)
                    {
                        std_cp.rawCon = 0;
                    }
                    std_cp.conFactor = std_cp.CalibValue == 0 ? 0 : std_cp.rawCon / std_cp.CalibValue;
                    std_cp.unit = cPeak.unit;
                    std_cp.unitFactor = cPeak.unitFactor;
                    std_cp.group = cPeak.group;
                    std_cp.formula = cPeak.formula;
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
