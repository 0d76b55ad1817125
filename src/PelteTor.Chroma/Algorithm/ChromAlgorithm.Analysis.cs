/*
 * Turns an acquired chromatogram signal into smoothed, differentiated and noise-measured series,
 * and supplies the peak-level helpers that later stages use: tailing factor, split, merge, rider
 * merging, apex and valley search, formula peaks and the calibration curve plot. DataAnalyze
 * drives the pipeline and fills shared fields such as lineSmooth, lineSmooth51, LineFstDiff,
 * LineFstFilterDiff, LineSecDiff, lineBase and _result in a fixed order, because each later step
 * reads series written by an earlier one. The peak helpers read lineRaw and lineBase, and they
 * recompute peak figures through CalcPeakInfo after changing a peak's bounds. Several methods
 * catch and log exceptions instead of rethrowing, so a failure shows up as a zero, an unchanged
 * output or a partly updated state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using OpenCvSharp;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using MathNet.Numerics.Statistics;
using PelteTor.Modules;

namespace PelteTor.Chroma.Algorithm
{
    public partial class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        ///  根据标样计算峰的拖尾因子（对称性）
        /// </summary>
        private double CalcTailFactor(PeakStruct peak, PeakStruct calib, LineSeries rawline)
        {
            // Measures the peak's width at a fraction of its height, taken from the standard's
            // tailingFactor. The threshold is beginBase plus that fraction of the height. The
            // front edge is the first point from beginIndex that rises above it, and the back edge
            // is the first such point walking backward from endIndex. The result is (a + b) /
            // (2a), where a is the apex-to-front time and b the back-to-apex time; for example a =
            // 2 and b = 3 give 1.25, while a symmetric peak gives 1. The front-to-back width is
            // also stored in halfWidth.
            try
            {
                // A non-positive fraction in the standard disables the calculation, and the factor
                // is reported as 0.
                if (calib.tailingFactor <= 0)
                {
                    return 0;
                }
                // Example: a height of 100 with tailingFactor 0.05 puts the threshold 5 above the
                // peak's begin baseline.
                double height = peak.height * calib.tailingFactor;
                double td = peak.beginBase + height;
                double beginY = peak.endBase;
                int beginx = peak.beginIndex;
                int endx = peak.endIndex;
                // If no point crosses the threshold, the edge stays at the peak's own begin or end
                // index.
                for (int i = beginx; i < peak.apexIndex; i++)
                {
                    if (rawline.Points[i].Y > td)
                    {
                        beginx = i;
                        break;
                    }
                }
                for (int i = endx; i > peak.apexIndex; i--)
                {
                    if (rawline.Points[i].Y > td)
                    {
                        endx = i;
                        break;
                    }
                }
                double a = rawline.Points[peak.apexIndex].X - rawline.Points[beginx].X;
                double b = rawline.Points[endx].X - rawline.Points[peak.apexIndex].X;
                double tailfactor = (a + b) / (2 * a);
                peak.halfWidth = rawline.Points[endx].X - rawline.Points[beginx].X;
                return tailfactor;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return 0;
        }
        /// <summary>
        /// 校准曲线视图
        /// </summary>
        private LineSeries CalcCalibCurveView(string name, bool xAxesArea)
        {
            // Builds the plotted calibration curve for one component. It uses the stored curve
            // with that name, or fits one with CalcCalibCurve, and finds the largest calibration
            // value; for an internal-standard method that value is the ratio to the internal
            // standard's value. It then extends the range by 30% and samples it in 100 equal steps
            // from 0 through CalcCalibRawCon. Without calibrations an empty black series is
            // returned.
            LineSeries line = new LineSeries() { StrokeThickness = 1, Color = OxyColors.Black };
            if (_calibs == null)
            {
                return line;
            }
            CalibCurve? curve = null;
            for (int j = 0; j < _calibs.Curve.Count; j++)
            {
                if (_calibs.Curve[j].Name == name)
                {
                    curve = _calibs.Curve[j];
                    break;
                }
            }
            if (curve == null)
            {
                curve = CalcCalibCurve(name);
            }
            bool isIStd = IsISTDMtd(name);
            // Entries for other components, and internal-standard entries whose standard is
            // missing or zero, contribute 0 to the maximum.
            double max = _calibs.List.Max(a =>
            {
                if (a.name == name && isIStd)
                {
                    var istdCalib = GetISTDCalib(curve, a);
                    if (istdCalib != null && istdCalib.CalibValue != 0)
                    {
                        return a.CalibValue / istdCalib.CalibValue;
                    }
                    else
                    {
                        return 0;
                    }
                }
                else if (a.name == name)
                {
                    return a.CalibValue;
                }

                return 0;
            });
            // For a logarithmic curve the x range is in log10 units, so each sample i is turned
            // back with 10^i before evaluation and the result is plotted as log10 too.
            if (curve.Type == CalibCurveType.Logarithmic)
            {
                max = Math.Log10(max);
            }
            // Example: a largest value of 10 gives max 13 and a step of 0.13, about 100 points. If
            // max is 0, the loop body never runs and the series stays empty.
            max = max * 1.3;
            for (double i = 0; i < max; i += max / 100)
            {
                if (curve.Type == CalibCurveType.Logarithmic)
                {
                    line.Points.Add(new DataPoint(i, Math.Log10(CalcCalibRawCon(curve, Math.Pow(10, i)))));
                }
                else
                {
                    line.Points.Add(new DataPoint(i, CalcCalibRawCon(curve, i)));
                }

            }
            // When xAxesArea is false, the axes are exchanged by copying each point into a new
            // series with X and Y swapped.
            if (!xAxesArea)
            {
                LineSeries line1 = new LineSeries() { StrokeThickness = 1, Color = OxyColors.Black };
                foreach (DataPoint p in line.Points)
                {
                    line1.Points.Add(new DataPoint(p.Y, p.X));
                }
                return line1;
            }
            return line;
        }

        /// <summary>
        /// Standard normal density, e^(-t²/2)/√(2π); at t = 0 it is about 0.3989.
        /// </summary>
        public static double Gaussian(double t)
        {
            double value = Math.Exp(-t * t / 2) / Math.Pow(2 * Math.PI, 0.5);
            return value;
        }
        /// <summary>
        /// Produces a symmetric kernel of 2·range+1 weights after range is made odd. The argument t
        /// runs from 3 down to 0 and back to 3 in steps of 3/range, so the kernel spans ±3 standard
        /// deviations. Example: range 4 becomes 5, giving weights for t = 3, 2.4, 1.8, 1.2, 0.6, 0
        /// and back up to 3, eleven in all.
        /// </summary>
        public static List<double> GenGaussianTable(int range)
        {
            List<double> weightGaussian = new List<double>();
            //创建高斯分布数据
            if (range % 2 == 0)
            {
                range += 1;
            }
            weightGaussian.Clear();
            for (int i = range; i >= 0; i--)
            {
                double weight = Gaussian((double)i * 3 / range);
                weightGaussian.Add(weight);
            }
            for (int i = 1; i <= range; i++)
            {
                double weight = Gaussian((double)i * 3 / range);
                weightGaussian.Add(weight);
            }

            return weightGaussian;

        }

        /// <summary>
        ///  拆分峰
        /// </summary>
        private PeakStruct? SplitPeak(PeakStruct oldPeak, LineSeries line, double time)
        {
            // Cuts a peak in two at the given time. The new peak starts at the first baseline
            // point whose X exceeds time and takes over the old peak's end, while the old peak is
            // shortened to end there. Both lose their names, get EdgeType.None at the cut and are
            // recomputed by CalcPeakInfo. A time on or outside the peak's bounds returns null and
            // leaves the old peak unchanged.
            PeakStruct newPeak = new PeakStruct();
            if (time <= oldPeak.beginTime || time >= oldPeak.endTime)
            {
                return null;
            }
            // The split time is snapped to an actual sample so that begin index and time agree.
            // The index found in lineBase is also used as a point index for line, so both series
            // are assumed to share their sampling.
            int ii = lineBase.Points.FindIndex(a =>
            {
                if (a.X > time)
                {
                    return true;
                }
                return false;
            });
            time = lineBase.Points[ii].X;
            newPeak.name = "";
            newPeak.beginTime = time;
            newPeak.beginType = EdgeType.None;
            newPeak.beginIndex = ii;
            newPeak.endTime = oldPeak.endTime;
            newPeak.endType = oldPeak.endType;
            newPeak.endBase = oldPeak.endBase;
            newPeak.endIndex = oldPeak.endIndex;

            oldPeak.name = "";
            oldPeak.endType = EdgeType.None;
            oldPeak.endTime = time;
            oldPeak.endIndex = newPeak.beginIndex;
            // Both halves are recomputed only after their bounds are final, so their derived
            // values match the new limits.
            CalcPeakInfo(line, ref lineBase, ref oldPeak, true);
            CalcPeakInfo(line, ref lineBase, ref newPeak, true);
            return newPeak;
        }
        /// <summary>
        ///  合并峰，将两个峰将合并为一个峰，常用于粒间峰被视为两个峰
        /// </summary>
        private PeakStruct MergePeak(PeakStruct beginPeak, PeakStruct endPeak, LineSeries line)
        {
            // Combines two peaks into one that spans from beginPeak's start to endPeak's end,
            // keeps the first non-empty name and is recomputed with CalcPeakInfo. The
            // concentration factor is the plain mean of the two factors (2.0 and 3.0 give 2.5),
            // and rawCon is that factor times the merged peak's CalibValue.
            var peak = new PeakStruct();
            peak.name = string.IsNullOrEmpty(beginPeak.name) ? endPeak.name : beginPeak.name;
            peak.beginTime = beginPeak.beginTime;
            peak.beginBase = beginPeak.beginBase;
            peak.beginType = beginPeak.beginType;
            peak.beginIndex = beginPeak.beginIndex;
            peak.endTime = endPeak.endTime;
            peak.endBase = endPeak.endBase;
            peak.endType = endPeak.endType;
            peak.endIndex = endPeak.endIndex;
            CalcPeakInfo(line, ref lineBase, ref peak, true);
            peak.conFactor = (beginPeak.conFactor + endPeak.conFactor) / 2;
            peak.rawCon = peak.conFactor * peak.CalibValue;
            return peak;
        }
        /// <summary>
        /// 合并骑峰
        /// </summary>
        private void SetPeakRider(List<PeakStruct> peaks, int childIndex, LineSeries line)
        {
            // Folds a small child peak into the last non-rider peak whose apex lies before the
            // child's apex. The parent must be at least riderCoef times taller, and its end must
            // lie within 20 points of the child's start; a parent of height 100 over a child of 10
            // passes when RiderHeightCoef returns 10 or less. The merged peak replaces the parent
            // and is flagged MergeRequired, while the child stays in the list flagged Rider and is
            // handed to ChangeToRider with Descend skimming.
            int parentIndex = peaks.FindLastIndex(a =>
            {
                if (PelteTor.Chroma.Models.ChromAlgorithm.PeakListHelper.ContainType(a, PeakType.Rider))
                {
                    return false;
                }
                if (a.apexIndex >= peaks[childIndex].apexIndex)
                {
                    return false;
                }
                return true;
            });
            // With no earlier non-rider peak there is nothing to merge into, so the list is left
            // as it is.
            if (parentIndex < 0)
            {
                return;
            }
            PeakStruct parent = peaks[parentIndex];
            //将骑峰进行合并
            double riderCoef = RiderHeightCoef(peaks[childIndex].apexIndex);
            if (parent.height / peaks[childIndex].height < riderCoef)
            {
                return;
            }
            if (Math.Abs(parent.endIndex - peaks[childIndex].beginIndex) > 20)
            {
                return;
            }
            peaks[parentIndex] = MergePeak(parent, peaks[childIndex], line);
            peaks[parentIndex].peakType |= PeakType.MergeRequired;
            peaks[childIndex].peakType |= PeakType.Rider;
            //前推骑峰的开始时间，允许真峰的起始时间略小于骑峰的起始时间
            if (childIndex > parentIndex)
            {
                peaks[childIndex].beginIndex = Math.Max(0, peaks[childIndex].beginIndex - 10);
                peaks[childIndex].beginTime = lineRaw.Points[peaks[childIndex].beginIndex].X;
                peaks[childIndex].beginBase = lineBase.Points[peaks[childIndex].beginIndex].Y;
            }
            ChangeToRider(peaks[childIndex], RiderSkimming.Descend);//骑峰拆分标记
        }
        /// <summary>
        /// Searches around index within ±GetFilterWindow(index) points, with the upper end
        /// exclusive, for the lowest point, or the highest when negative is set, and returns its
        /// index. Ties keep the first point found, and points outside the series are skipped.
        /// Example: a window of 3 at index 10 checks points 7 through 12.
        /// </summary>
        private int GetRealValleyIndex(int index, LineSeries line, bool negative = false)
        {
            int ii = index;
            try
            {
                for (int i = index - GetFilterWindow(index); i < index + GetFilterWindow(index); i++)
                {
                    if (i >= 0 && i < line.Points.Count)
                    {
                        if (!negative && line.Points[i].Y < line.Points[ii].Y)
                        {
                            ii = i;
                            continue;
                        }
                        if (negative && line.Points[i].Y > line.Points[ii].Y)
                        {
                            ii = i;
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return ii;
        }

        /// <summary>
        /// 数据分析
        /// </summary>
        private void DataAnalyze(bool reDeal)
        {
            // Runs the full analysis when reDeal is set; otherwise it only rebuilds lineBase from
            // the existing peak list. The order matters: smoothing comes first, and noise and
            // drift compare lineRaw with the 51-point smoothing. The first derivative of
            // lineSmooth is smoothed again and then differentiated for the second derivative.
            // Valleys and peaks are found from the smoothed first derivative, and calibration
            // results are applied only after CalcManualIntegration has run.
            try
            {
                HasRedeal = reDeal;
                if (reDeal)
                {
                    // With no signal, the previous results and baseline are cleared so that stale
                    // peaks are not reported.
                    if (lineRaw == null || lineRaw.Points.Count == 0)
                    {
                        Log.Error("Chroma Aolgorithm Module:" + _chanInfo.Name + " no signal acquired.");
                        _result.List.Clear();
                        lineBase.Points.Clear();
                        return;
                    }
                    // lineSmooth uses the filter window returned for index 0, while lineSmooth51
                    // always uses width 51.
                    var SmoothWindow = GetFilterWindow(0);
                    CalcIntegrateEvents(lineRaw);
                    CalcGaussianSmooth(lineRaw, ref lineSmooth, SmoothWindow);
                    CalcGaussianSmooth(lineRaw, ref lineSmooth51, 51);
                    // lineRMS is refreshed only for the RMS integration algorithm; for other types
                    // it keeps whatever it held before.
                    if (_events.AlgorithmType == IntegAlgorithmType.RMS)
                    {
                        CalcRMS(lineSmooth, ref lineRMS);
                    }
                    CalcBaseNoise(lineRaw, lineSmooth51, ref _result);
                    CalcBaseDrift(lineRaw, lineSmooth51, ref _result);
                    CalcDerivate(lineSmooth, ref LineFstDiff);
                    CalcGaussianSmooth(LineFstDiff, ref LineFstFilterDiff, SmoothWindow);
                    CalcDerivate(LineFstFilterDiff, ref LineSecDiff);
                    CalcRawValleys(lineRaw, LineFstFilterDiff, ref _valleys);

                    CalcBaseline3(lineRaw, lineRaw, ref lineBase);


                    CalcRawPeaks(lineRaw, LineFstFilterDiff, ref _result);

                    CalcManualIntegration();

                    CalcRealPeaks(_calibs, _result.List);
                    CalcPeakPostValues(_calibs, _result);

                }
                else
                {
                    CalcBaselineFromPeak(lineRaw, _result.List, ref lineBase);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

        }

        /// <summary>
        /// Gaussian-smooths the Y values while keeping every X. With OpenCV the kernel is
        /// 2·SmoothWidth+1 points wide, with sigma 16 and reflected borders. Otherwise the
        /// GenGaussianTable weights are convolved by hand and divided by their sum. lineOut is
        /// cleared first and must not be null.
        /// </summary>
        public static void CalcGaussianSmooth(LineSeries lineIn, ref LineSeries lineOut, int SmoothWidth = 51)
        {
            lineOut.Points.Clear();
            if (ProChromCfg.GetInstance().UsrCfg.OpenCVInstalled)
            {
                using Mat origin = Mat.FromPixelData(1, lineIn.Points.Count, MatType.CV_64FC1, lineIn.Points.Select(a => a.Y).ToArray());
                using Mat output = new Mat();
                // Example: width 51 gives a 103 × 1 kernel, the same length as the 103-weight
                // table the manual path builds for that width.
                Cv2.GaussianBlur(origin, output, new OpenCvSharp.Size(SmoothWidth * 2 + 1, 1), 16, 0, BorderTypes.Reflect101);
                double[] data = new double[lineIn.Points.Count];
                output.GetArray(out data);
                lineOut.Points.Clear();
                for (int i = 0; i < lineIn.Points.Count; i++)
                {
                    lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, data[i]));
                }
            }
            else
            {
                // Widths below 2 copy the input unchanged.
                if (SmoothWidth < 2)
                {
                    for (int i = 0; i < lineIn.Points.Count; i++)
                    {
                        lineOut.Points.Add(new OxyPlot.DataPoint(lineIn.Points[i].X, lineIn.Points[i].Y));
                    }
                    return;
                }
                List<double> wgs = GenGaussianTable(SmoothWidth);
                //高斯平滑
                double ws = 0;
                for (int i = 0; i < wgs.Count; i++)
                {
                    ws += wgs[i];
                }
                for (int i = 0; i < lineIn.Points.Count; i++)
                {

                    double yy = 0;
                    for (int j = 0; j < wgs.Count; j++)
                    {
                        // A tap that falls outside the series is mirrored around the current
                        // point, using i - offset instead of i + offset. At i = 0 with half-width
                        // 51, the tap at -51 becomes point 51. If the mirrored tap is outside too,
                        // which happens when the series is shorter than the kernel, the point
                        // keeps its raw value.
                        if (i + j - wgs.Count / 2 >= 0 && i + j - wgs.Count / 2 < lineIn.Points.Count)
                        {
                            yy += lineIn.Points[i + j - wgs.Count / 2].Y * wgs[j];
                        }
                        else if (i - j + wgs.Count / 2 >= 0 && i - j + wgs.Count / 2 < lineIn.Points.Count)
                        {
                            yy += lineIn.Points[i - j + wgs.Count / 2].Y * wgs[j];
                        }
                        else
                        {
                            yy = lineIn.Points[i].Y * ws;
                            break;
                        }
                    }
                    yy /= ws;
                    lineOut.Points.Add(new OxyPlot.DataPoint(lineIn.Points[i].X, yy));
                }
            }
        }
        /// <summary>
        /// 快速平滑，直接在原数据中扣除远处数据，加入新数据，数据点数无用
        /// </summary>
        private void CalcFastSmooth(LineSeries lineIn, ref LineSeries lineOut, int SmoothWidth = 51)
        {
            // Moving average of SmoothWidth points, kept as a running sum. Each step writes the
            // current mean to the window's centre, subtracts the point leaving on the left and
            // adds the one entering on the right. With width 5, the mean of points 0–4 goes to
            // index 2. Points near both ends keep their raw values, and the input must hold at
            // least SmoothWidth points.
            lineOut.Points.Clear();
            for (int i = 0; i < lineIn.Points.Count; i++)
            {
                lineOut.Points.Add(new OxyPlot.DataPoint(lineIn.Points[i].X, lineIn.Points[i].Y));
            }
            double JZZ = 0;
            for (int i = 0; i < SmoothWidth; i++)
            {
                JZZ += lineIn.Points[i].Y;
            }
            int halfwidth = (SmoothWidth + 1) / 2;
            for (int i = 0; i < lineIn.Points.Count - SmoothWidth; i++)
            {
                lineOut.Points[i + halfwidth - 1] = new DataPoint(lineOut.Points[i + halfwidth - 1].X, JZZ / SmoothWidth);
                JZZ -= lineIn.Points[i].Y; //减去左边
                JZZ += lineIn.Points[i + SmoothWidth].Y;
            }
        }
        /// <summary>
        ///  数据求一阶导数
        /// </summary>
        private void CalcDerivate(LineSeries lineIn, ref LineSeries lineOut)
        {
            // Differentiates Y with respect to X, using a forward difference at the first point,
            // central differences inside and a backward difference at the last. Example: (0,0),
            // (1,2), (2,6) give 2, 3 and 4. Inputs with fewer than two points, or a null output,
            // leave lineOut untouched.
            try
            {
                if (lineIn == null || lineIn.Points.Count < 2)
                {
                    return;
                }
                if (lineOut == null)
                {
                    return;
                }
                lineOut.Points.Clear();
                int i = 0;
                lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, (lineIn.Points[i + 1].Y - lineIn.Points[i].Y) / (lineIn.Points[i + 1].X - lineIn.Points[i].X)));
                // The interior loop is bounded by lineRaw's length, so lineIn is expected to have
                // as many points as lineRaw; with matching lengths the output has one point per
                // input X.
                for (i = 1; i < lineRaw.Points.Count - 1; i++)
                {
                    double y = (lineIn.Points[i + 1].Y - lineIn.Points[i - 1].Y) / (lineIn.Points[i + 1].X - lineIn.Points[i - 1].X);
                    lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, y));
                }
                i = lineIn.Points.Count - 1;
                lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, (lineIn.Points[i].Y - lineIn.Points[i - 1].Y) / (lineIn.Points[i].X - lineIn.Points[i - 1].X)));

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// 求均方差，中间不加平滑
        /// </summary>
        private void CalcRMS(LineSeries lineIn, ref LineSeries lineOut)
        {
            // For each point, takes the GetFilterWindow(0)-point window starting window/2 before
            // it. It stores the square root of the summed squared deviations from the window mean,
            // without dividing by the count. Example: values 1, 2, 3, 4 have mean 2.5 and squared
            // deviations summing to 5, giving about 2.236. The first window/2 points and the last
            // window points are set to 0.
            int window = GetFilterWindow(0);
            lineOut.Points.Clear();

            for (int i = 0; i < window / 2; i++)
            {
                lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, 0));
            }
            for (int i = window / 2; i < lineIn.Points.Count - window; i++)
            {
                double mean = 0;
                for (int j = 0; j < window; j++)
                {
                    mean += lineIn.Points[i + j - window / 2].Y;
                }
                mean = mean / window;
                double sumrms = 0;
                for (int j = 0; j < window; j++)
                {
                    sumrms += (lineIn.Points[i + j - window / 2].Y - mean) * (lineIn.Points[i + j - window / 2].Y - mean);
                }
                sumrms = Math.Pow(sumrms, 0.5);
                lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, sumrms));
            }
            for (int i = lineIn.Points.Count - window; i < lineIn.Points.Count; i++)
            {
                lineOut.Points.Add(new DataPoint(lineIn.Points[i].X, 0));
            }
        }

        /// <summary>
        /// Copies output.Length points of lineIn, starting at index, into output, then replaces
        /// stretches where rms is high with a straight line. The threshold is 0.5 + 0.1·log10(p),
        /// floored at 0.01: p = 1 gives 0.5 and p = 0.01 gives 0.3.
        /// </summary>
        private void CalcBaselineRMS(LineSeries lineIn, LineSeries rms, ref double[] output, int index, int count, double p)
        {
            double limit = 0.5 + Math.Log10(p) * 0.1;
            if (limit < 0.01)
            {
                limit = 0.01;
            }
            int firstindex = -1;
            //检查基线的噪声水平
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = lineIn.Points[i + index].Y;
            }
            for (int j = 0; j < output.Length - 1; j++)
            {

                if (firstindex == -1)
                {
                    // A stretch opens at the first point where rms reaches the limit and is still
                    // rising. It closes where rms drops below the limit, or at the second-to-last
                    // point.
                    if (rms.Points[j + index].Y >= limit)
                    {
                        if (rms.Points[j + index + 1].Y > rms.Points[j + index].Y)
                        {
                            firstindex = j;
                            continue;
                        }
                    }
                }
                if (firstindex != -1)
                {
                    if (rms.Points[j + index].Y < limit || j == output.Length - 2)
                    {
                        // Linear interpolation from output[firstindex] at k = firstindex to
                        // output[j] at k = j. With firstindex 2 and j 6, k = 4 gets the midpoint
                        // of the two values.
                        for (int k = firstindex; k < j; k++)
                        {
                            output[k] = output[j] + (output[firstindex] - output[j]) * (j - k) / (j - firstindex);
                        }
                        firstindex = -1;
                    }
                }
            }
        }
        /// <summary>
        /// 计算基线噪声
        /// </summary>
        private void CalcBaseNoise(LineSeries lineIn, LineSeries linesmooth, ref IntegResult res)
        {
            // Each contiguous run of points inside a noise window yields twice the largest
            // absolute gap between the raw and smoothed signal. The smallest of these run values
            // becomes BaseNoise. For example, runs whose largest gaps are 0.1 and 0.3 give 0.2 and
            // 0.6, so BaseNoise is 0.2. With no noise window the noise is 0.
            try
            {
                List<double> noiseRegions = new List<double>();
                double noiseMax = 0;
                bool needAdd = false;
                //计算噪声区域
                for (int i = 0; i < lineIn.Points.Count; i++)
                {
                    // A run still open at the last point is closed there so that it is counted.
                    if (i >= lineIn.Points.Count - 1 && needAdd)
                    {
                        noiseRegions.Add(noiseMax);
                        noiseMax = 0;
                        needAdd = false;
                    }
                    else if (IsInNoiseWindow(i) && !needAdd)
                    {
                        // The first point of a run only opens it and is not measured itself.
                        needAdd = true;
                        noiseMax = 0;
                    }
                    else if (IsInNoiseWindow(i))
                    {
                        if (noiseMax < 2 * Math.Abs(lineIn.Points[i].Y - linesmooth.Points[i].Y))
                        {
                            noiseMax = 2 * Math.Abs(lineIn.Points[i].Y - linesmooth.Points[i].Y);
                        }
                    }
                    else if (!IsInNoiseWindow(i) && needAdd)
                    {
                        noiseRegions.Add(noiseMax);
                        noiseMax = 0;
                        needAdd = false;
                    }
                }
                if (noiseRegions.Count == 0)
                {
                    res.BaseNoise = 0;
                    return;
                }
                //选取几段噪声中的较小值
                double minnoise = double.MaxValue;
                foreach (var noise in noiseRegions)
                {
                    if (minnoise > noise)
                    {
                        minnoise = noise;
                    }
                }
                res.BaseNoise = minnoise;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// Uses only the first contiguous drift window. Its start is the first point inside the
        /// window and its end the first point after it, and CalcLineNoise over that span gives
        /// BaseDrift. If no drift window exists, or it runs to the end of the data without closing,
        /// BaseDrift stays 0.
        /// </summary>
        private void CalcBaseDrift(LineSeries lineIn, LineSeries linesmooth, ref IntegResult res)
        {
            try
            {
                int indexBegin = -1;
                int indexEnd = -1;
                res.BaseDrift = 0;
                for (int i = 0; i < lineIn.Points.Count; i++)
                {
                    if (indexBegin == -1 && IsInDriftWindow(i))
                    {
                        indexBegin = i;
                        continue;
                    }
                    if (IsInDriftWindow(i) == false && indexBegin > -1 && indexEnd == -1)
                    {
                        indexEnd = i;
                        res.BaseDrift = OxyPlotAccessory.CalcLineNoise(lineIn, indexBegin, indexEnd);
                        return;


                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        ///  计算峰公式值
        /// </summary>
        private double CalcPeakAreaFormula(List<PeakStruct> peaks, PeakStruct peakF)
        {
            // Computes a formula peak's area from other peaks. A formula containing "~" is a range
            // with exactly two bracketed bounds, and the areas of all peaks whose apex falls
            // inside are summed. Each bound is either a number parsed with the invariant culture
            // or a peak name; a named bound's apex time is moved 0.0001 inward, so that peak is
            // left out. Otherwise each [name] is replaced by the area of the same-level peak with
            // that name, written with six decimals and 0 when absent, and the text is evaluated by
            // DataTable.Compute. Negative results become 0.
            double area = 0;
            try
            {
                string pattern = @"\[.*?\]";
                string formula = peakF.formula;
                Regex rgx = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection matchs = rgx.Matches(formula);
                if (peakF.formula.Contains("~"))
                {
                    if (matchs.Count != 2)
                    {
                        return 0;
                    }
                    double xmin = 0;
                    // Example: "[1.5]~[3.2]" sums every peak with an apex between 1.5 and 3.2; a
                    // bound that is neither a number nor a known peak stays 0.
                    string strBegin = matchs[0].Value.Trim(new char[] { '[', ']' });
                    try
                    {
                        xmin = (Convert.ToDouble(strBegin, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        var p = peaks.Find(a => a.name == strBegin);
                        if (p != null)
                        {
                            xmin = p.apexTime + 0.0001;
                        }
                    }
                    double xmax = 0;
                    string strEnd = matchs[1].Value.Trim(new char[] { '[', ']' });
                    try
                    {
                        xmax = (Convert.ToDouble(strEnd, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        var p = peaks.Find(a => a.name == strEnd);
                        if (p != null)
                        {
                            xmax = p.apexTime - 0.0001;
                        }
                    }

                    foreach (var p in peaks)
                    {
                        if (p.apexTime >= xmin && p.apexTime <= xmax)
                        {
                            area += p.area;
                        }
                    }
                }
                else
                {
                    foreach (Match item in matchs)
                    {
                        string? name = item.Value.Trim(new char[] { '[', ']' });
                        double tt = 0;
                        var p = peaks.Find(a => a.name == name && a.level == peakF.level);
                        if (p != null)
                        {
                            tt = p.area;
                        }
                        // Example: "[A]+[B]" with areas 10 and 5 becomes "10.000000+5.000000",
                        // which evaluates to 15.
                        formula = formula.Replace("[" + name + "]", tt.ToString("0.000000", CultureInfo.InvariantCulture));
                    }
                    area = Convert.ToDouble(new DataTable().Compute(formula, ""));
                }

                if (area < 0)
                {
                    area = 0;
                }
            }
            catch (Exception ex)
            {
                // On an error the exception is logged and the area reached so far is returned.
                Log.Error(ex);
            }
            return area;
        }

        /// <summary>
        /// Applies the same scheme as CalcPeakAreaFormula to raw concentration, with peak names in
        /// angle brackets. In the range form, a peak already in the list under the formula peak's
        /// own name short-circuits the calculation, and its rawCon is returned. Name lookups in the
        /// substitution form match on name alone, without the level check used for areas.
        /// </summary>
        private static double CalcPeakRawConFormula(List<PeakStruct> peaks, PeakStruct peakF)
        {
            double con = 0;
            try
            {
                string pattern = @"\<.*?\>";
                string formula = peakF.formula;
                Regex rgx = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection matchs = rgx.Matches(formula);
                if (peakF.formula.Contains("~"))
                {
                    var p = peaks.Find(a => a.name == peakF.name);
                    if (p != null)
                    {
                        return p.rawCon;
                    }
                    if (matchs.Count != 2)
                    {
                        return 0;
                    }
                    double xmin = 0;
                    string strBegin = matchs[0].Value.Trim(new char[] { '<', '>' });
                    try
                    {
                        xmin = (Convert.ToDouble(strBegin, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        p = peaks.Find(a => a.name == strBegin);
                        if (p != null)
                        {
                            xmin = p.apexTime + 0.0001;
                        }
                    }
                    double xmax = 0;
                    string strEnd = matchs[1].Value.Trim(new char[] { '<', '>' });
                    try
                    {
                        xmax = (Convert.ToDouble(strEnd, CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        p = peaks.Find(a => a.name == strEnd);
                        if (p != null)
                        {
                            xmax = p.apexTime - 0.0001;
                        }
                    }

                    foreach (var pp in peaks)
                    {
                        if (pp.apexTime >= xmin && pp.apexTime <= xmax)
                        {
                            con += pp.rawCon;
                        }
                    }
                }
                else
                {
                    foreach (Match item in matchs)
                    {
                        string? name = item.Value.Trim(new char[] { '<', '>' });
                        double tt = 0;
                        var p = peaks.Find(a => a.name == name);
                        if (p != null)
                        {
                            tt = p.rawCon;
                        }
                        formula = formula.Replace("<" + name + ">", tt.ToString("0.000000", CultureInfo.InvariantCulture));
                    }
                    con = Convert.ToDouble(new DataTable().Compute(formula, ""));
                }

                if (con < 0)
                {
                    con = 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return con;
        }
        /// <summary>
        /// 计算峰里的最高点
        /// </summary>
        private int CalcPeakApexIndex(LineSeries line, LineSeries lineBase, PeakStruct peak)
        {
            // Returns the index of the highest Y from beginIndex up to, but not including,
            // endIndex. Ties keep the earliest point, and an empty range returns beginIndex.
            int apexbegin = peak.beginIndex;
            for (int i = peak.beginIndex; i < peak.endIndex; i++)
            {
                if (line.Points[i].Y > line.Points[apexbegin].Y)
                {
                    apexbegin = i;
                }
            }
            return apexbegin;
        }
    }
}
