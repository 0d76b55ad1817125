/*
 * Post-processes integration results for one chromatogram. CalcRealPeaks names and completes a
 * peak list against calibration entries in a fixed sequence of passes. CalcPeakPostValues derives
 * per-peak figures such as tailing, signal-to-noise, resolution, plate count and capacity factor.
 * The manual handlers apply user events (drawn baselines, splits, erasures, shoulder and rider
 * cuts) to the shared `_result.List`. They read `lineRaw`, `lineBase` and the slope line, and
 * first build the integration events when `_eventIndexs` is empty. CalcManualIntegration applies
 * events in list order, so each event sees the peaks left by the ones before it.
 */
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTor.Chroma.Models.ChromAlgorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma.Algorithm
{
    public partial class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        /// 是否添加0峰,必须在消除干扰峰後执行
        /// </summary>
        /// <param name="peaks"></param>
        public void AddZeroPeak(ref List<PeakStruct> peaks, PeakStruct cPeak)
        {
            // Matching is by name only: if any peak already carries the calibration name, nothing
            // is added. Otherwise a placeholder with zero concentration and the calibration's apex
            // time is appended. An exception is logged and the list is left as it was.
            try
            {
                //未找到对应峰则添加0值峰
                PeakStruct P = peaks.Find(a => a.name == cPeak.name);
                if (P != null) return;

                P = new PeakStruct();
                P.name = cPeak.name;
                P.rawCon = 0;
                P.unit = cPeak.unit;
                P.unitFactor = cPeak.unitFactor;
                P.apexTime = cPeak.apexTime;
                // The NotFound type marks the placeholder. CalcRealPeaks calls this only after its
                // RemoveAll of NotFound peaks, so placeholders survive into the final list.
                P.peakType = PeakType.NotFound;
                peaks.Add(P);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return;
            }
        }

        #region MainCalc

        /// <summary>
        /// The passes run in this order: clear names, match plain and '@' entries, drop unmatched
        /// peaks, sort by index, apply '@' factor formulas, qualify unknowns, build virtual peaks,
        /// add zero peaks, compute external raw concentrations, compute the sample coefficient,
        /// sort by time and clamp negatives. A null calib or peaks list returns without touching
        /// anything.
        /// </summary>
        public void CalcRealPeaks(IntegCalibs calib, List<PeakStruct> peaks)
        {
            if (calib == null) return;
            if (peaks == null) return;

            foreach (PeakStruct a in peaks)
            {
                // Every peak starts unnamed, so the lookups that follow can tell an already
                // assigned peak from one not yet queried.
                a.name = "";//这个地方将其设置为空，表示没有去查询过名字，这样便于后面相同保留长度峰的名字的查询和正名
            }

            // 计算无公式或含有@的公式
            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct C = calib.List[i];
                // An entry whose formula contains '@' goes through this loop and also through the
                // factor loop below. The factor loop runs only after unmatched peaks are removed
                // and the list is sorted by apexIndex.
                if (string.IsNullOrEmpty(C.formula) || C.formula.Contains("@"))
                    CalcRealPeak(ref peaks, C); //查找峰

            }

            peaks.RemoveAll(a => a.peakType == PeakType.NotFound);//删除类型为空（未找到校准配置）的峰
            // The comparator subtracts indices, so the list ends up in ascending apexIndex order.
            peaks.Sort((a, b) => a.apexIndex - b.apexIndex); //根据位置排序所有峰

            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct C = calib.List[i];
                if (!string.IsNullOrEmpty(C.formula) && C.formula.Contains("@"))
                    CalcRealPeakWithFactor(ref peaks, C); //根据公式查找
            }

            // The wrapper's List is the same list object as peaks. CalcUnknownCpd and
            // CalcSampleCoef therefore act directly on the peaks being built here.
            List<IntegResult> fakeresult = new List<IntegResult> { new IntegResult { List = peaks } };
            //计算未知物定性配置
            CalcUnknownCpd(calib.UnkownCpdCfg, fakeresult, calib.List);

            //计算虚拟峰 按保留时间 公式上含义是 {name}
            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct c = calib.List[i];
                // Only level 1 or lower entries produce virtual peaks. The four marker characters
                // '{', '[', '<' and '$' are checked in separate passes. A formula holding several
                // markers is processed by each matching pass, in that order.
                if (!string.IsNullOrEmpty(c.formula) && c.formula.Contains("{") && c.level <= 1)
                {
                    CalcVirtualPeakWithRT(ref peaks, c);
                }
            }
            //计算虚拟峰 按峰面积 公式上含义是 level [{name}]
            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct c = calib.List[i];
                if (!string.IsNullOrEmpty(c.formula) && c.formula.Contains("[") && c.level <= 1)
                {
                    CalcVirtualPeakWithArea(ref peaks, c);
                }
            }
            //计算虚拟峰 按浓度 未考虑浓度相同的情况下 公式上含义是 level <{name}>
            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct c = calib.List[i];
                if (!string.IsNullOrEmpty(c.formula) && c.formula.Contains("<") && c.level <= 1)
                {
                    CalcVirtualPeakWithCon(ref peaks, c);
                }
            }
            //计算虚拟峰 按常数 公式上含义是 $
            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct c = calib.List[i];
                if (!string.IsNullOrEmpty(c.formula) && c.formula.Contains("$") && c.level <= 1)
                {
                    CalcVirtualPeakWithConstant(ref peaks, c);
                }
            }

            // Each calibration entry with no same-named peak gets a zero placeholder here. After
            // this loop, every calibration name appears in the list unless AddZeroPeak threw.
            for (int i = 0; i < calib.List.Count; i++)
            {
                PeakStruct c = calib.List[i];
                AddZeroPeak(ref peaks, c); //添加0值峰
            }

            //先计算目标物质的面积，再计算标定物质的浓度和计量系数
            // 计算标定物质的浓度
            for (int i = 0; i < calib.Curve.Count; i++)
            {
                // Only External-method curves are handled. Virtual peaks are skipped, and only the
                // first real peak with the curve's name is updated.
                if (calib.Curve[i].MtdType == CalibMtdType.External)
                {
                    PeakStruct p = peaks.Find(a => a.name == calib.Curve[i].Name && a.peakType != PeakType.TypeVirtual);
                    if (p != null)
                    {
                        p.rawCon = CalcCalibRawCon(p);
                    }
                }
            }

            // 计算SampleCoef
            CalcSampleCoef(calib, fakeresult);

            // The earlier sort was by index. The final order is by apex time, and the negative
            // clamp below runs on that final list.
            peaks.Sort((a, b) => a.apexTime.CompareTo(b.apexTime)); //根据时间排序所有峰
            foreach (var peak in peaks)
            {
                if (peak.rawCon < 0)
                    peak.rawCon = 0; //计算出的浓度为负值时，这里将负数修改为0
            }
        }

        /// <summary>
        /// 计算色谱柱的死时间
        /// </summary>
        /// <param name="col"></param>
        /// <returns>单位：分钟</returns>
        public static double CalcT0(MColumnStatus col)
        {
            try
            {
                var config = col.Status.Config;
                // `Diam / 20000.0` is half the diameter divided by 10000, i.e. a radius. The
                // result is π·r²·Length divided by flow. Example: Length 30, Diam 250 gives r =
                // 0.0125, π·30·0.00015625 ≈ 0.0147, and a flow of 1 returns about 0.0147. Any
                // exception, such as a null status, is logged and 0 is returned.
                return Math.PI * config.Length * (config.Diam / 20000.0)
                            * (config.Diam / 20000.0) / col.Status.Desired_Column_Flow;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return 0;
        }


        /// <summary>
        /// Calc Each Real Peak information Base on the result List
        /// </summary>
        /// <param name="calib"></param>
        /// <param name="result"></param>
        private void CalcPeakPostValues(IntegCalibs calib, IntegResult result)
        {
            try
            {
                // Resolution is measured against the previous non-NotFound peak in list order. The
                // list order therefore decides which pairs of peaks are compared.
                PeakStruct lastPeak = null;
                double t0 = 0;
                // t0 here is the apex time of the first found peak with positive time and area,
                // not the value from CalcT0. Example: t0 1.0 and an apex at 3.0 give K = (3 − 1) /
                // 1 = 2.
                PeakStruct p = result.List.Find(a => a.apexTime > 0 && a.peakType != PeakType.NotFound && a.area > 0);
                if (p != null)
                {
                    t0 = p.apexTime;
                }

                foreach (PeakStruct peak in result.List)
                {
                    if (peak.peakType != PeakType.NotFound)
                    {
                        // 根据历史拖尾因子信息计算(仅用于计算数据更新历史拖尾因子)
                        PeakStruct item = calib.List.Find(a => a.name == peak.name && a.level == 1);
                        if (item == null)
                        {
                            item = new PeakStruct() { tailingFactor = 0 };
                        }
                        peak.tailingFactor = CalcTailFactor(peak, item, lineRaw);
                        if (result.BaseNoise > 0) // base噪声不为零
                        {
                            peak.SNR = peak.height / result.BaseNoise; // 信噪比
                        }

                        if (lastPeak != null) // 计算分离度
                        {
                            if (peak.width + lastPeak.width > 0)
                            {
                                // Example: widths 0.2 and 0.4 give w = 0.3. If the earlier peak's
                                // apex-to-end is 0.05 and the later peak's begin-to-apex is 0.1,
                                // then wCalc = 0.15. When the peaks are more than 0.01 apart, w
                                // becomes 0.15, and apexes 0.5 apart give resolution 3.33.
                                double w = (peak.width + lastPeak.width) / 2;
                                double wCalc = (lastPeak.endTime - lastPeak.apexTime) + (peak.apexTime - peak.beginTime);
                                // 峰的形状很接近三角形时，w值就很接近两峰基线宽度之和。
                                // 如果两峰宽变化较大，用平均峰宽辨别率就会发生较大偏离
                                // 对较早出峰一侧的峰降低辨别率
                                // 后面峰降低宽度使辨别率提高
                                if (Math.Abs(peak.beginTime - lastPeak.endTime) > 0.01 && w > wCalc)
                                {
                                    w = wCalc;
                                }
                                peak.resolution = (peak.apexTime - lastPeak.apexTime) / w;
                            }
                            else
                            {
                                peak.resolution = 0;
                            }
                        }
                        // The tailing calculation is repeated on clones with a tailing factor of
                        // 0.5 to obtain the half-height width. This leaves the real peak's tailing
                        // factor and its calibration entry untouched.
                        PeakStruct tmpPeak = mConfig.Clone<PeakStruct>(peak);
                        PeakStruct tmpItem = mConfig.Clone<PeakStruct>(item);
                        tmpItem.tailingFactor = 0.5;
                        CalcTailFactor(tmpPeak, tmpItem, lineRaw);
                        if (tmpPeak.halfWidth != 0)
                        {
                            // Plate count is 5.54·(tR / W½)². Example: apex 5.0 and half width
                            // 0.05 give a ratio of 100 and Neff 55400. NeffMeter scales this by
                            // 100 / column length and is 0 when the length is not positive.
                            peak.Neff = Convert.ToInt32(5.54 * (peak.apexTime / tmpPeak.halfWidth) * (peak.apexTime / tmpPeak.halfWidth));
                            peak.NeffMeter = (_colStatus.Status.Config.Length) > 0 ? peak.Neff * 100 / (_colStatus.Status.Config.Length) : 0;  //色谱柱长度为 0 的情况
                        }
                        peak.K = t0 == 0 ?
                            0 : (peak.apexTime - t0) / t0;

                        lastPeak = peak;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop. Peaks already visited keep their new values and
                // later peaks keep their old ones.
                Log.Error(ex);
            }
        }
        #endregion

        #region ManualIntegration

        private void CalcRawValleys(LineSeries line, LineSeries lineDiff, ref List<PeakStruct> valleys)
        {
            // The output list is cleared first, so an empty or missing series yields no valleys
            // rather than stale ones.
            valleys.Clear();
            if (line == null || line.Points.Count == 0)
                return;
            if (lineDiff == null || lineDiff.Points.Count == 0)
                return;
            int Window = GetFilterWindow(0);
            for (int i = 0; i < lineDiff.Points.Count - 1; i++)
            {
                if (!BeginIntegration(i))
                    continue;
                double SlopeThreshold = GetSlopeThreshold(i);
                // A valley candidate is a rise in the sign of the derivative between i and i+1
                // (for example, negative to positive) whose jump exceeds the local slope
                // threshold. Indices where integration is off are skipped.
                if (Math.Sign(lineDiff.Points[i].Y) < Math.Sign(lineDiff.Points[i + 1].Y)
                    && lineDiff.Points[i + 1].Y - lineDiff.Points[i].Y > SlopeThreshold)
                {
                    PeakStruct P = new PeakStruct();
                    // 防止越界
                    int start = i - Window > 0 ? i - Window : 0;
                    // The search window is clamped to the series bounds. The inner loop's upper
                    // bound is exclusive, so index `end` itself is not examined.
                    int end = i + Window < lineDiff.Points.Count ?
                                i + Window : lineDiff.Points.Count - 1;

                    int Index = i;
                    for (int j = start; j < end; j++)
                    {
                        if (line.Points[j].Y < line.Points[Index].Y)
                            Index = j;  //保证谷点处于最低点
                    }
                    P.apexIndex = Index;
                    // The time is read from lineDiff at an index found on line, which relies on
                    // both series sharing the same point indexing.
                    P.apexTime = lineDiff.Points[Index].X;
                    valleys.Add(P);
                }
            }
        }

        private PeakStruct CalcPeakFromManualEvent(ManualEvent e)
        {
            // Values holds begin time, begin baseline, end time and end baseline. Fewer than four
            // values, a span under 0.01, or a time not found on lineRaw yields null.
            if (e.Values.Count < 4)
                return null;
            if (_eventIndexs.Count == 0)
                CalcIntegrateEvents(lineRaw);
            PeakStruct P = new PeakStruct();
            P.beginTime = e.Values[0];
            P.beginBase = e.Values[1];
            P.endTime = e.Values[2];
            P.endBase = e.Values[3];
            if (P.endTime - P.beginTime < 0.01)
                return null;
            P.beginIndex = PeakListHelper.GetIndex(lineRaw, P.beginTime);
            P.endIndex = PeakListHelper.GetIndex(lineRaw, P.endTime);
            // The apex is set to the midpoint only as a placeholder. CalcPeakInfo recomputes the
            // peak's details from the raw line.
            P.apexIndex = (P.beginIndex + P.endIndex) / 2;
            P.apexTime = (P.beginTime + P.endTime) / 2;

            if (P.beginIndex == -1 || P.endIndex == -1)
                return null;
            return P;
        }

        private bool CalcManualBaseline(ManualEvent e)
        {
            PeakStruct P = CalcPeakFromManualEvent(e);
            if (P == null)
                return false;
            // The manual range is rejected if it straddles an existing peak's start or end, or
            // lies strictly inside a peak. Example: with a peak at 2.0–3.0, a range of 2.5–3.5 is
            // refused but 3.1–3.4 is accepted. A range that encloses a whole peak is also refused,
            // because it crosses that peak's start.
            for (int i = 0; i < _result.List.Count; i++)
            {
                if (P.beginTime < _result.List[i].beginTime && P.endTime > _result.List[i].beginTime)//横跨峰
                    return false;
                if (P.beginTime < _result.List[i].endTime && P.endTime > _result.List[i].endTime)//横跨峰
                    return false;
                if (P.beginTime > _result.List[i].beginTime && P.endTime < _result.List[i].endTime)//落在现有峰里
                    return false;
            }
            P.beginType = EdgeType.Baseline;
            P.endType = EdgeType.Baseline;
            CalcPeakInfo(lineRaw, ref lineBase, ref P, true);
            // The new peak is appended rather than inserted, so _result.List is not kept in time
            // order.
            _result.List.Add(P);
            return true;
        }

        private bool CalcManualBaseline3Point(ManualEvent e)
        {
            if (e.Values.Count < 4)
                return false;
            double beginTime = e.Values[0];
            double beginBase = e.Values[1];
            double endTime = e.Values[2];
            double endBase = e.Values[3];

            // The peak containing the midpoint is erased first. Example: 2.0 and 4.0 erase the
            // peak spanning 3.0. If no peak spans it, nothing is drawn. If the erase succeeds but
            // the baseline is rejected, the erase still stands.
            double t = (beginTime + endTime) / 2;

            ManualEvent erase = new ManualEvent()
            {
                EventType = ManualEventType.ErasePeak,
                Values = new List<double>() { t }
            };

            if (!CalcManualErasePeak(erase))
                return false;

            ManualEvent basline = new ManualEvent()
            {
                EventType = ManualEventType.Baseline,
                Values = new List<double>() { beginTime, beginBase, endTime, endBase }
            };
            return CalcManualBaseline(basline);
        }

        private void RemovePeak(int index)
        {
            PeakStruct P = _result.List[index];
            _result.List.RemoveAt(index);
            // A removed rider's main peak is recalculated against the remaining list, so its
            // figures no longer account for the rider.
            if (PeakListHelper.ContainType(P, PeakType.ShapeRider) == true)
            {
                PeakStruct Main = PeakListHelper.GetMainPeak(_result.List, P);
                CalcPeakInfo(lineRaw, ref lineBase, ref Main, false);
            }
        }

        private bool CalcManualSplitPeak(ManualEvent e)
        {
            if (e.Values.Count < 1)
                return false;
            if (_eventIndexs.Count == 0)
                CalcIntegrateEvents(lineRaw);
            double peakTime = e.Values[0];
            bool success = false;
            for (int i = 0; i < _result.List.Count; i++)
            {
                // Only the first peak strictly containing the time is split. The peak SplitPeak
                // returns is appended to the end of the list.
                if (_result.List[i].beginTime < peakTime && _result.List[i].endTime > peakTime)
                {
                    _result.List.Add(SplitPeak(_result.List[i], lineRaw, peakTime));
                    success = true;
                    break;
                }
            }
            return success;
        }

        private bool CalcManualErasePeak(ManualEvent e)
        {
            if (e.Values.Count < 1)
                return false;
            if (_eventIndexs.Count == 0)
                CalcIntegrateEvents(lineRaw);
            double peakTime = e.Values[0];
            bool success = false;
            for (int i = 0; i < _result.List.Count; i++)
            {
                // Peak boundaries are exclusive, so a time exactly on a begin or end erases
                // nothing. Only the first containing peak is removed.
                if (_result.List[i].beginTime < peakTime && _result.List[i].endTime > peakTime)
                {
                    RemovePeak(i);
                    success = true;
                    break;
                }

            }
            return success;
        }

        private bool CalcManualErasePeaks(ManualEvent e)
        {
            if (e.Values.Count < 2)
                return false;
            if (_eventIndexs.Count == 0)
                CalcIntegrateEvents(lineRaw);
            double beginTime = e.Values[0];
            double endTime = e.Values[1];
            bool success = false;
            for (int i = 0; i < _result.List.Count; i++)
            {
                // Selection is by apex strictly inside the range. `i--` revisits the slot that
                // shifted down after a removal. RemovePeak only recalculates the main peak and
                // never removes it, so the indices stay consistent.
                if (_result.List[i].apexTime > beginTime && _result.List[i].apexTime < endTime)
                {
                    RemovePeak(i);
                    i--;
                    success = true;
                }
            }
            return success;
        }

        private void CalcManualIntegration()
        {
            for (int i = 0; i < _manual.List.Count; i++)
            {
                // Return values are ignored, so a rejected event is skipped silently and the next
                // one still runs. Unknown event types are ignored.
                switch (_manual.List[i].EventType)
                {
                    case ManualEventType.Baseline:
                        CalcManualBaseline(_manual.List[i]);
                        break;
                    case ManualEventType.Baseline3Point:
                        CalcManualBaseline3Point(_manual.List[i]);
                        break;
                    case ManualEventType.SplitPeak:
                        CalcManualSplitPeak(_manual.List[i]);
                        break;
                    case ManualEventType.ErasePeak:
                        CalcManualErasePeak(_manual.List[i]);
                        break;
                    case ManualEventType.ErasePeaks:
                        CalcManualErasePeaks(_manual.List[i]);
                        break;
                    case ManualEventType.ShapeShoulder:
                        CalcManualShapeShoulder(_manual.List[i]);
                        break;
                    case ManualEventType.Rider:
                        CalcManualRider(_manual.List[i]);
                        break;
                    default:
                        break;
                }
            }
        }
        #endregion

        #region ManualRider

        /// <summary>
        /// 只计算骑峰的范围，不在乎该范围是否存在积分峰
        /// </summary>
        /// <param name="peak"></param>
        /// <returns></returns>
        private bool CalcRiderInfo(PeakStruct peak)
        {
            PeakRider riderInfo = peak.RiderInfo;
            // The slope threshold is taken at the start index and also serves to trim the end.
            double threshold = RiderSlope(riderInfo.CalcStartIndex);

            //计算结束位置
            for (int i = riderInfo.CalcEndIndex; i >= peak.apexIndex; i--) // apexIndex 理论来说应该不为0
            {
                if (Math.Abs(GetSlopeLine().Points[i].Y) > threshold) //在没有外加骑峰设置时 找结束点
                {
                    riderInfo.CalcEndIndex = i;
                    riderInfo.EndSlope = GetSlopeLine().Points[i].Y;
                    break;
                }
            }

            //计算骑峰实际范围
            int calcBeginIndex = riderInfo.CalcStartIndex;

            int calcEndIndex = riderInfo.CalcEndIndex;

            double beginSlope = riderInfo.StartSlope;
            double endSlope = riderInfo.EndSlope;

            //计算骑峰线
            RiderLineSeries riderline = new RiderLineSeries
            {
                Decimator = Decimator.Decimate,
                StrokeThickness = 1,
                Color = OxyColors.Red
            }; //骑峰线
            RiderBaseline baseline = new RiderBaseline(riderInfo.BaselineType, lineRaw.Points[calcBeginIndex], beginSlope,
                lineRaw.Points[calcEndIndex], endSlope);
            // 骑峰判断
            for (int i = calcBeginIndex; i <= calcEndIndex; i++) // 骑峰线上取点
            {
                double x = lineRaw.Points[i].X;
                double baselineValue = baseline.SignalValue(x);
                if (baselineValue > lineRaw.Points[i].Y) // 小峰与线相交  
                {
                    break;
                }
                if (baselineValue < lineBase.Points[i].Y) // 与背景相交 如果背景比原始数据还大 理论上是不应该出现的 哪个时候说明计算的小峰没意义
                {
                    break;
                }
                riderline.Points.Add(new DataPoint(x, baselineValue));
            }
            riderInfo.Baseline = riderline;
            // The stored slopes are replaced with the slope line's values at the final start and
            // end indices.
            riderInfo.StartSlope = GetSlopeLine().Points[calcBeginIndex].Y;
            riderInfo.EndSlope = GetSlopeLine().Points[calcEndIndex].Y;

            //更新骑峰范围
            if (PeakListHelper.ContainType(peak, PeakType.ShapeRider))//代表是骑峰
            {
                // Only peaks flagged ShapeRider take their edges from the rider's real indices.
                // Every exit of this method returns true.
                peak.beginIndex = riderInfo.RealStartIndex;
                peak.endIndex = riderInfo.RealEndIndex;
                peak.beginTime = lineRaw.Points[peak.beginIndex].X;
                peak.endTime = lineRaw.Points[peak.endIndex].X;
                peak.beginBase = lineRaw.Points[peak.beginIndex].Y;
                peak.endBase = lineRaw.Points[peak.endIndex].Y;
            }
            return true;
        }

        public bool CalcManualShapeShoulder(ManualEvent e)
        {
            try
            {
                double time = e.Values[0];

                // The first peak covering the time, with inclusive bounds, becomes the main peak.
                // A time before its apex makes the shoulder span from the main peak's start to the
                // time. Otherwise the shoulder spans from the time to the main peak's end.
                PeakStruct mainpeak = _result.List.Find(a => a.beginTime <= time && a.endTime >= time);

                if (mainpeak == null)
                    return false;

                int indexStart = mainpeak.beginIndex;
                int indexEnd = mainpeak.endIndex;

                if (time < mainpeak.apexTime)  //向前找肩峰
                {
                    indexEnd = IndexAtOrBefore(lineRaw.Points, time); //采用 time 所在的时间点
                    mainpeak.peakType |= PeakType.Shoulder;
                }
                else
                {
                    indexStart = IndexAtOrBefore(lineRaw.Points, time);
                    mainpeak.peakType |= PeakType.Shoulder;
                }

                double startSlope = GetSlopeLine().Points[indexStart].Y;
                double endSlope = GetSlopeLine().Points[indexEnd].Y;

                var rider = new PeakRider()
                {
                    BaselineType = RiderBaselineType.Skimming,
                    CalcStartIndex = indexStart,
                    CalcEndIndex = indexEnd,
                    StartSlope = startSlope,
                    EndSlope = endSlope
                };

                mainpeak.RiderInfo = rider;

                if (!CalcRiderInfo(mainpeak))
                    return false;

                indexStart = mainpeak.RiderInfo.RealStartIndex;
                indexEnd = mainpeak.RiderInfo.RealEndIndex;

                // Existing riders overlapping the new shoulder's real range are dropped before the
                // shoulder is added, so two riders never share that span.
                _result.List.RemoveAll(a =>
                {
                    if ((a.peakType & PeakType.ShapeRider) > 0)
                    {
                        if ((a.beginIndex < indexEnd && a.beginIndex > indexStart) ||
                            (indexStart < a.endIndex && indexStart > a.beginIndex) ||
                            (indexEnd < a.endIndex && indexEnd > a.beginIndex))
                        {
                            return true;
                        }
                    }
                    return false;
                });

                RiderLineSeries riderline = new RiderLineSeries();
                {
                    riderline.Decimator = Decimator.Decimate;
                    riderline.StrokeThickness = 1;
                    riderline.Color = OxyColors.Red;
                }
                // The shoulder receives its own series holding a copy of the main peak's rider
                // line points.
                riderline.Points.AddRange(mainpeak.RiderInfo.Baseline.Points.ToArray());

                PeakStruct shoulder = new PeakStruct()
                {
                    beginTime = lineRaw.Points[indexStart].X,
                    beginBase = lineRaw.Points[indexStart].Y,
                    beginIndex = indexStart,
                    beginType = EdgeType.Shoulder,
                    endTime = lineRaw.Points[indexEnd].X,
                    endBase = lineRaw.Points[indexEnd].Y,
                    endIndex = indexEnd,
                    peakType = PeakType.ShapeRider,
                    endType = EdgeType.Shoulder
                };
                shoulder.RiderInfo = mConfig.Clone<PeakRider>(mainpeak.RiderInfo);
                shoulder.RiderInfo.Baseline = riderline;

                // The loop runs backward so RemoveAt does not skip entries. Any peak whose apex
                // lies strictly inside the shoulder range is removed.
                for (int i = _result.List.Count - 1; i >= 0; i--)
                {
                    //判断定性峰是否在骑峰内部
                    if (_result.List[i].apexIndex > indexStart && _result.List[i].apexIndex < indexEnd)
                    {
                        _result.List.RemoveAt(i);
                    }
                }

                _result.List.Add(shoulder);
                // The main peak is recomputed before the shoulder, with the flag set to true, once
                // the shoulder is in the list.
                CalcPeakInfo(lineRaw, ref lineBase, ref mainpeak, true);
                CalcPeakInfo(lineRaw, ref lineBase, ref shoulder, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        private bool ChangeToRider(PeakStruct peak, RiderSkimming skimming)
        {
            // Any peak for which IsRider is false makes the method return false, whatever its
            // shoulder flag. No change is made to such a peak.
            if (!peak.IsRider)//不能对定性峰使用
            {
                if (PeakListHelper.ContainType(peak, PeakType.ShapeShoulder))
                {
                    PeakListHelper.ContainType(peak, PeakType.Rider);
                    return false;
                }
                else
                    return false;
            }
            PeakStruct Main = PeakListHelper.GetMainPeak(_result.List, peak);
            List<PeakStruct> pkList = PeakListHelper.GetRiders(_result.List, Main);


            // 判断骑峰是否与当前骑峰共用骑峰线
            List<PeakStruct> left = pkList.FindAll(a => a.endIndex <= peak.apexIndex && a.RiderInfo.Baseline == peak.RiderInfo.Baseline);

            List<PeakStruct> right = pkList.FindAll(a => a.beginIndex >= peak.apexIndex && a.RiderInfo.Baseline == peak.RiderInfo.Baseline);

            int calcBeginIndex = peak.beginIndex;
            int calcEndIndex = peak.endIndex;
            double beginSlope = GetSlopeLine().Points[calcBeginIndex].Y;
            double endSlope = GetSlopeLine().Points[calcEndIndex].Y;

            peak.peakType |= PeakType.ShapeRider;
            // Skim selects a skimming baseline and any other value selects slope-to-slope. The
            // start and end slopes come from the slope line at the peak's current edges.
            peak.RiderInfo = new PeakRider()
            {
                BaselineType = skimming == RiderSkimming.Skim ?
                                RiderBaselineType.Skimming : RiderBaselineType.SlopeToSlope,
                CalcStartIndex = calcBeginIndex,
                CalcEndIndex = calcEndIndex,
                StartSlope = beginSlope,
                EndSlope = endSlope
            };
            if (!CalcRiderInfo(peak)) // 计算出骑峰
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 骑峰，骑峰不允许拆分，不考虑拆分后出现没有积分结果的骑峰
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public bool CalcManualRider(ManualEvent e)
        {
            try
            {
                // Values[0] and Values[2] are clamped by GetSafeTimeRangeOfPeak and written back
                // into the event itself. Values must still hold four entries for
                // CalcPeakFromManualEvent to succeed.
                double time1 = e.Values[0];
                double time2 = e.Values[2];
                ChromatogramEditor.GetSafeTimeRangeOfPeak(this, null, new PeakStruct() { beginTime = time1, endTime = time2 },
                                false, out time1, out time2);

                e.Values[0] = time1;
                e.Values[2] = time2;
                PeakStruct peak = CalcPeakFromManualEvent(e); //获取骑峰信息

                if (peak == null)
                {
                    return false;
                }

                peak.peakType |= PeakType.ShapeRider;
                PeakStruct Main = PeakListHelper.GetMainPeak(_result.List, peak);
                List<PeakStruct> pkList = PeakListHelper.GetRiders(_result.List, Main);

                // 判断骑峰是否在前一个骑峰内部
                List<PeakStruct> left = pkList.FindAll(a => a.endIndex <= peak.apexIndex);
                List<PeakStruct> right = pkList.FindAll(a => a.beginIndex >= peak.apexIndex);
                int l = peak.beginIndex;
                int r = peak.endIndex;
                // The rider is squeezed between neighbours of the same main peak. Example: manual
                // indices 100–200 with apex 150, a rider ending at 120 and another starting at 180
                // give l = 120 and r = 180. The span must exceed 10 points or the event is
                // refused.
                foreach (PeakStruct a in left)
                {
                    l = Math.Max(l, a.endIndex);
                }
                foreach (PeakStruct a in right)
                {
                    r = Math.Min(r, a.beginIndex);
                }
                if (l + 10 >= r) // 如果切入范围太小 理论上是无法积分了
                {
                    return false;
                }
                // 定义真实骑峰左边界和右边界
                peak.beginIndex = l;
                peak.beginBase = lineRaw.Points[l].Y;
                peak.beginTime = lineRaw.Points[l].X;
                peak.endIndex = r;
                peak.endBase = lineRaw.Points[r].Y;
                peak.endTime = lineRaw.Points[r].X;

                // 以左右边界范围为界进行交界线计算
                if (!ChangeToRider(peak, RiderSkimming.Skim)) // 骑峰线隔绝拖尾 
                {
                    return false;
                }
                // The main peak is marked Shoulder only after the rider baseline is built. It is
                // then recomputed before the new rider.
                Main.peakType |= PeakType.Shoulder; // 标记切骑峰的主峰
                _result.List.Add(peak);
                CalcPeakInfo(lineRaw, ref lineBase, ref Main, false); // 在切骑峰完成后 计算基线和定性峰区域
                CalcPeakInfo(lineRaw, ref lineBase, ref peak, false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        #endregion

        //判断是否为内标法
        public bool IsISTDMtd(string name)
        {
            // Only the first curve with this name is examined. An unknown name counts as not
            // internal-standard.
            var c = _calibs.Curve.Find(a => a.Name == name);
            if (c == null) return false;
            return IsISTDMtd(c);
        }

        public bool IsISTDMtd(CalibCurve curve)
        {
            // A curve qualifies only if it uses the ISTD method, is not itself a standard, and
            // names a non-blank standard compound.
            return curve.MtdType == CalibMtdType.ISTD && curve.IsStd == false && !string.IsNullOrWhiteSpace(curve.StdCpd);
        }

        /// <summary>
        /// 获取内标物质的标定结果
        /// </summary>
        /// <param name="curve"></param>
        public PeakStruct GetISTDCalib(CalibCurve curve, PeakStruct calib)
        {
            try
            {
                // This check uses IsNullOrEmpty, so a whitespace-only StdCpd passes here although
                // IsISTDMtd rejects it.
                if (curve.MtdType != CalibMtdType.ISTD || curve.IsStd || string.IsNullOrEmpty(curve.StdCpd))
                {
                    return null;
                }
                // The standard's calibration entry must have the same level as the calibration
                // passed in. A missing entry is logged and returns null.
                PeakStruct calibstd = _calibs.List.Find(a => a.name == curve.StdCpd && a.level == calib.level); //检查内标物质等级

                if (calibstd == null)
                {
                    Log.Error("未找到内标物质[" + curve.StdCpd + "]的标定信息");
                    return null;
                }
                return calibstd;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }


        /// <summary>
        /// 获取内标物质的实验结果
        /// </summary>
        /// <param name="curve"></param>
        public PeakStruct GetISTDResult(CalibCurve curve)
        {
            try
            {
                if (curve.MtdType != CalibMtdType.ISTD || curve.IsStd || string.IsNullOrEmpty(curve.StdCpd))
                {
                    return null;
                }
                // Unlike GetISTDCalib, the standard's calibration is always taken at level 1.
                PeakStruct calibstd = _calibs.List.Find(a => a.name == curve.StdCpd && a.level == 1); //检查内标物质等级

                if (calibstd == null)
                {
                    Log.Error("未找到内标物质[" + curve.StdCpd + "]的标定信息");
                    return null;
                }

                // A missing result peak returns null without logging. A zero CalibValue on either
                // the result or the calibration is logged and also returns null.
                PeakStruct resultstd = _result.List.Find(a => a.name == curve.StdCpd);
                if (resultstd == null)
                {
                    return null;
                }

                if (resultstd.CalibValue == 0 || calibstd.CalibValue == 0)
                {
                    Log.Error("内标物质[" + curve.StdCpd + "]的数据结果或标定内容有问题");
                    return null;
                }
                return resultstd;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return null;
        }

    }
}
