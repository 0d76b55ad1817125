/*
 * Keeps the undo and clear actions for manual peak adjustments, draws a compound's calibration
 * curve on an OxyPlot model, expands timed integration events into one value set per chromatogram
 * point, fits calibration curves and turns an area back into a concentration. The shared state is
 * the _manual list, the _calibs peak list and curve list, the _events list and the per-point
 * _eventIndexs list. CalcIntegrateEvents must fill _eventIndexs before any of the per-index event
 * accessors are called, because they read it by point index. CalcCalibCurve stores the fitted
 * coefficients in curve.Values, highest power first for the polynomial types and four values per
 * segment for polylines. The static CalcCalibRawCon reads Values in that same layout to invert the
 * curve.
 */
using System.Collections.Generic;
using PelteTor.DataDef;
using OxyPlot.Series;
using System;
using System.Linq;
using PelteTor.Logger;
using PelteTor.Common;
using OxyPlot;
using MathNet.Numerics;
using PelteTor.Chroma.Models;

namespace PelteTor.Chroma.Algorithm
{
    /// <summary>
    /// 色谱通用算法库
    /// </summary>
    public partial class ChromAlgorithm: IChromaAlgorithm
    {
        #region - 手动调峰 -
        /// <summary>
        /// 手动调峰回退
        /// </summary>
        public int ManualStepBack()
        {
            try
            {
                // Undo happens only when there is an entry: the last manual adjustment is removed
                // and Run(true) reprocesses with the shorter list, so an empty list causes no
                // rerun.
                if (_manual.List.Count > 0)
                {
                    _manual.List.RemoveAt(_manual.List.Count - 1);
                    Run(true);
                }
                // Returns the number of entries left, so 3 entries before the call give 2. If an
                // exception is logged, 0 is returned even when entries remain.
                return _manual.List.Count;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return 0;
        }
        /// <summary>
        /// 手动调峰清空
        /// </summary>
        public void ManualClear()
        {
            try
            {
                // The list is cleared and Run(true) is called only when entries exist. An
                // exception from Run is logged and not passed on.
                if (_manual.List.Count > 0)
                {
                    _manual.List.Clear();
                    Run(true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        public IntegManual ManualGetList()
        {
            // Returns the _manual field itself; no new object is built.
            return _manual;
        }

        #endregion

        /// <summary>
        /// 回归曲线绘图
        /// </summary>
        /// <param name="Model"></param>
        /// <param name="compound"></param>
        /// <param name="XAxisArea"></param>
        /// <param name="showFormula"></param>
        /// <returns></returns>
        public RespMsg RefreshCalibCurvePlot(PlotModel Model, string compound, bool XAxisArea, bool showFormula = false)
        {
            // Result is set true only at the end of the try. An early return or the catch leaves
            // the failure explained in Info.
            RespMsg msg = new RespMsg();
            try
            {
                LanguageDef language = PelteTorLocalizer.CurrentLanguage;

                if (string.IsNullOrEmpty(compound))
                {
                    msg.Info = "组分不能为空";
                    return msg;
                }
                // The curve is matched by exact name. If no curve has that name, the member access
                // below throws and the catch puts the exception message in Info.
                CalibCurve cc = _calibs.Curve.Find(a => a.Name == compound);
                string istd = "";
                string xTitle = cc.AttrType.GetDescription(language, true);
                string yTitle = XAxisType.Concentration.GetDescription(language, true);
                // Titles are chosen in this order. An ISTD compound that is itself the standard
                // only gets a tag. Other ISTD compounds plot the ratios A/Ai and C/Ci. Double-log
                // curves plot log10 values. Because ISTD is checked first, an ISTD double-log
                // curve gets the ratio titles.
                if (cc.MtdType == CalibMtdType.ISTD && cc.IsStd)
                {
                    istd = $"   [ISTD]   ";
                }
                else if (cc.MtdType == CalibMtdType.ISTD)
                {
                    xTitle = "A/Ai";
                    yTitle = "C/Ci";
                    istd = $"   [ISTD={cc.StdCpd}]  ";
                }
                else if (cc.Type == CalibCurveType.DoubleLog)
                {
                    xTitle = "Log(Area)";
                    yTitle = "Log(Amount)";
                }
                // The title carries the curve's R2 to four decimals, for example "(R2 =0.9987)".
                Model.Title = $"{compound} {istd} (R2 ={cc.R2.ToString("0.0000")})";
                Model.TitleFontSize = 13;
                Model.Legends.Clear();
                Model.Legends.Add(new OxyPlot.Legends.Legend()
                {
                    LegendPosition = OxyPlot.Legends.LegendPosition.TopLeft,
                    LegendFontSize = 12.5,
                    LegendLineSpacing = 5
                });
                Model.Annotations.Clear();
                Model.Series.Clear();
                // XAxisArea swaps which title goes on the bottom axis and which on the left. The
                // same swap is applied to every plotted point further down.
                string sAxTx = XAxisArea ? xTitle : yTitle;
                string sAyTx = XAxisArea ? yTitle : xTitle;
                // Axes are created only when missing, so a reused model keeps its axes. The titles
                // are still reassigned right after, so a change in the swap reaches existing axes.
                if (Model.Axes.Count < 1)
                {
                    Model.Axes.Add(new OxyPlot.Annotations.UniLinearAxis()
                    {
                        Position = OxyPlot.Axes.AxisPosition.Bottom,
                        Title = sAxTx,
                        TitlePosition = 0.8,
                        AbsoluteMinimum = 0,
                        TickStyle = OxyPlot.Axes.TickStyle.Inside
                    });
                }
                if (Model.Axes.Count < 2)
                {
                    Model.Axes.Add(new OxyPlot.Annotations.UniLinearAxis()
                    {
                        Position = OxyPlot.Axes.AxisPosition.Left,
                        Title = sAyTx,
                        TitlePosition = 0.9,
                        TickStyle = OxyPlot.Axes.TickStyle.Inside
                    });
                }
                Model.Axes[0].Title = sAxTx;
                Model.Axes[1].Title = sAyTx;

                // The fitted line comes from GetCalibCurveView and may be null. In that case no
                // line is drawn and no formula is written.
                LineSeries curve = GetCalibCurveView(compound, XAxisArea);
                if (curve != null)
                {
                    Model.Series.Add(curve);
                }

                // Each calibration peak of this compound becomes a red cross, with area-like
                // CalibValue as x and rawCon as y before any swap.
                foreach (var peak in _calibs.List)
                {
                    if (peak.name == compound)
                    {
                        double x = peak.CalibValue;
                        double y = peak.rawCon;
                        if (IsISTDMtd(peak.name))
                        {
                            // The internal standard partner must have the standard's name and the
                            // same level. Without it the point is skipped. For example, area 500
                            // against an ISTD area of 250 gives x = 2.
                            PeakStruct istdCpd = _calibs.List.Find(a => a.name == cc.StdCpd && a.level == peak.level);
                            if (istdCpd == null)
                            {
                                continue;
                            }
                            x = peak.CalibValue / istdCpd.CalibValue;
                            y = peak.rawCon / istdCpd.rawCon;
                        }
                        // The log is taken after the ratio, so ISTD double-log points show log10
                        // of the ratio.
                        if (cc.Type == CalibCurveType.DoubleLog)
                        {
                            x = Math.Log10(x);
                            y = Math.Log10(y);
                        }
                        double xPoint = XAxisArea ? x : y;
                        double yPoint = XAxisArea ? y : x;
                        // Only the vertical value is checked. A NaN, such as from a 0/0 ratio, is
                        // drawn at 0, while a NaN horizontal value is left as it is.
                        if (double.IsNaN(yPoint))
                        {
                            yPoint = 0;
                        }

                        Model.Annotations.Add(new OxyPlot.Annotations.PointAnnotation()
                        {
                            X = xPoint,
                            Y = yPoint,
                            Text = "",
                            Stroke = OxyColors.Red,
                            Shape = MarkerType.Cross,
                            StrokeThickness = 2
                        });
                    }
                }

                if (showFormula && curve != null)
                {
                    string title = "------------";
                    switch (cc.Type)
                    {
                        case CalibCurveType.Linear:
                        case CalibCurveType.DoubleLog:
                            // Values holds [slope, intercept] of area against concentration. When
                            // area is on the x axis the formula is inverted to concentration =
                            // area/slope − intercept/slope. For slope 2 and intercept −4,
                            // XAxisArea shows "y=0.5x + 2"; otherwise it shows "y=2x - 4".
                            if (cc.Values.Count > 1)
                            {
                                // Zero Off prints no intercept term, which matches the fit being
                                // pinned to the origin in CalcCurveNDegree.
                                if (cc.Zero == CalibCurveZero.Off)
                                {
                                    title = $"y={(XAxisArea ? (1 / cc.Values[0]).ToString("G5") : cc.Values[0].ToString("G5"))}x";
                                }
                                else
                                {
                                    // The sign of the intercept chooses between + and -, so a
                                    // negative term never prints as "+ -".
                                    if (cc.Values[1] < 0)
                                        title = XAxisArea ? $"y={(1 / cc.Values[0]).ToString("G5")}x + {(-cc.Values[1] / cc.Values[0]).ToString("G5")}" : $"y={cc.Values[0].ToString("G5")}x - {(-cc.Values[1]).ToString("G5")}";
                                    else
                                        title = XAxisArea ? $"y={(1 / cc.Values[0]).ToString("G5")}x - {(cc.Values[1] / cc.Values[0]).ToString("G5")}" : $"y={cc.Values[0].ToString("G5")}x + {cc.Values[1].ToString("G5")}";
                                }
                            }
                            break;
                        case CalibCurveType.Quadratic:
                            // Inserting each value at position 0 turns the highest-first Values
                            // into lowest-first order, which is what the MathNet Polynomial
                            // constructor takes. Zero Off then zeroes the constant term.
                            List<double> formulaList = new List<double>();
                            foreach (var item in cc.Values)
                            {
                                formulaList.Insert(0, item);
                            }
                            if (cc.Zero == CalibCurveZero.Off)
                            {
                                formulaList[0] = 0;
                            }

                            string result = new MathNet.Numerics.Polynomial(formulaList.ToArray()).ToString("G5");
                            // The quadratic is not inverted. With area on the x axis only the
                            // variable name is changed, so it reads as area written as a function
                            // of the concentration on the vertical axis.
                            title = XAxisArea ? $"x=" + result.Replace("x", "y") : $"y=" + result;
                            break;
                    }
                    // This becomes the legend text. It stays "------------" when the linear branch
                    // has fewer than two values or the type has no case here.
                    curve.Title = title;
                }

                // Resets all axes so they re-range around the new points and line.
                Model.ResetAllAxes();
                msg.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                msg.Info = ex.Message;
            }
            return msg;
        }

        /// <summary>
        /// Turns the time-ordered event list into one IEventIndex per chromatogram point. Later
        /// peak detection can then ask what holds at point i instead of at time t.
        /// </summary>
        private void CalcIntegrateEvents(LineSeries line)
        {
            // A null or empty series returns before the clear, so _eventIndexs keeps whatever the
            // previous call left in it.
            if (line == null || line.Points.Count == 0)
            {
                return;
            }

            _eventIndexs.Clear();

            //按时间顺序排序
            List<IntegEvent> SortEvents = _events.List.OrderBy(a => a.Time).ToList();
            // The sorted events are written back into _events.List. The single forward cursor
            // eventIndex below relies on this order. OrderBy is stable, so events at the same time
            // keep their order and the later one wins.
            _events.List.Clear();
            _events.List.AddRange(SortEvents);

            // Maps each define's ID text to its position in EventDefines. That position is both
            // the switch id and the slot in Values, so an event Name must match the ID text
            // exactly.
            var eventOrder = new Dictionary<string, int>();
            for (var i = 0; i < EventDefines.Count; i++)
            {
                eventOrder[EventDefines[i].ID.ToString()] = i;
            }
            //默认值数组
            string[] defaultValues = EventDefines.Select(a => a.DefaultValue).ToArray();

            // defaultValues acts as the running state. It starts from the defaults and is carried
            // from point to point, so an event value lasts from its time until another event with
            // the same id replaces it.
            int eventIndex = 0;
            for (int i = 0; i < line.Points.Count; i++)
            {
                // Negative times are clamped to 0 in the caller's series itself, which changes the
                // line passed in.
                if (line.Points[i].X < 0)
                {
                    line.Points[i] = new DataPoint(0, line.Points[i].Y);
                }

                // The BaselinePoint slot is reset to its default at every point. This makes it a
                // one-point marker rather than a lasting state.
                IEventIndex index = new IEventIndex();
                //baseline默认开启
                defaultValues[(int)IChromaEventID.BaselinePoint] = EventDefines[(int)IChromaEventID.BaselinePoint].DefaultValue;
                if (eventIndex < _events.List.Count)
                {
                    // Consumes every event with time ≤ this point's X, so all events before the
                    // first point apply at point 0. With points at 0.0, 0.1 and 0.2 and an
                    // Integration event at 0.15, points 0 and 1 keep the old value and point 2
                    // onward takes the new one.
                    while (_events.List[eventIndex].Time <= line.Points[i].X)
                    {
                        int id = 20;
                        // A name not found in the map falls back to 20, which lands in the default
                        // case. Such an event is ignored, but the cursor still moves past it.
                        if (!eventOrder.TryGetValue(_events.List[eventIndex].Name, out id))
                        {
                            id = 20;
                        }
                        switch (id)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 4:
                            case 5:
                            case 6:
                            case 7:
                            case 9:
                            case 10:
                            case 11:
                            case 12:
                            case 13:
                            case 14:
                            case 15:
                            case 16:
                            case 17:
                            case 18:
                            case 19:
                                // Each listed id copies the event's Value text into the running
                                // state for this point and all later ones.
                                defaultValues[id] = _events.List[eventIndex].Value;
                                break;
                            case (int)IChromaEventID.BaselinePoint:
                                // A baseline point is marked only on the point whose interval
                                // (previous X, this X] holds the event time, or on point 0. The
                                // define's ID text is stored as a non-empty marker.
                                if ((i > 0 && _events.List[eventIndex].Time > line.Points[i - 1].X)
                                    || i == 0)
                                {
                                    defaultValues[id] = EventDefines[id].ID.ToString();
                                }
                                break;
                            default:
                                break;
                        }
                        eventIndex++;
                        // Leaving the loop here keeps the while condition from reading past the
                        // last event.
                        if (eventIndex >= _events.List.Count)
                        {
                            break;
                        }
                    }
                }
                // Values are copied element by element. Later changes to the running array
                // therefore don't alter points already added.
                for (int j = 0; j < defaultValues.Length; j++)
                {
                    index.Values[j] = defaultValues[j];
                }
                _eventIndexs.Add(index);
            }
        }


        /// <summary>
        /// Parses the point's Integration text with Convert.ToBoolean. There is no clamping here,
        /// so the index must lie inside _eventIndexs.
        /// </summary>
        private bool BeginIntegration(int index)
        {
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.Integration]);
        }

        private bool IsBaselineValley(int index)
        {
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.BaselineValley]);
        }

        /// <summary>
        /// Finds the last point of the baseline segment that starts at beginIndex. A first pass
        /// stops at the end of integration or at a baseline-point marker. A second pass can end it
        /// earlier at a BaselineValley edge or at a valley apex.
        /// </summary>
        private int EndIndexOfBaseline(LineSeries line, int beginIndex)
        {
            var startTime = line.Points[beginIndex].X;
            //EXE等于False的地方结束
            int endIndex = line.Points.Count - 1;
            for (int i = beginIndex; i < _eventIndexs.Count; i++)
            {
                if (!Convert.ToBoolean(_eventIndexs[i].Values[(int)IChromaEventID.Integration]))
                {
                    endIndex = i - 1;
                    break;
                }
                // A baseline-point marker ends the segment only when it is at least two points
                // past beginIndex, and the end is the point before it. With begin 10, a marker at
                // 11 is ignored and a marker at 12 gives end 11.
                if (!string.IsNullOrEmpty(_eventIndexs[i].Values[(int)IChromaEventID.BaselinePoint])
                    && i != beginIndex && i - 1 != beginIndex)
                {
                    endIndex = i - 1;
                    break;
                }
            }
            //必须包含倒峰前才能算是有效
            bool containValleyBefore = false;
            // With no valleys, the result of the first pass is returned.
            if (_valleys.Count == 0)
            {
                return endIndex;
            }
            int valleyIndex = 0;
            int startIndex = _valleys[valleyIndex].apexIndex;
            // Points without the BaselineValley flag set containValleyBefore. The first flagged
            // point after such a run becomes the end. For example, begin 10, points 10–14
            // unflagged and point 15 flagged give end 15.
            for (int i = beginIndex; i < endIndex; i++)
            {
                bool isBaselineEdge = IsBaselineValley(i);
                if (!isBaselineEdge)
                {
                    containValleyBefore = true;
                    continue;
                }
                if (containValleyBefore)
                {
                    endIndex = i;
                    return endIndex;
                }
                // For flagged points with no unflagged run before them, valleyIndex moves to the
                // first valley whose apexIndex ≥ i, or stays on the last valley. The cursor only
                // moves forward because i only grows.
                while (_valleys[valleyIndex].apexIndex < i)
                {
                    if (++valleyIndex >= _valleys.Count)
                    {
                        valleyIndex = _valleys.Count - 1;
                        break;
                    }
                }
                // When a valley apex falls exactly on a flagged point the segment ends there. For
                // example, begin 10 flagged with an apex at 14 gives end 14.
                if (_valleys[valleyIndex].apexIndex == i)
                {
                    endIndex = i;
                    return endIndex;
                }
            }
            return endIndex;
        }

        /// <summary>
        /// In this and the clamped accessors below, an index past the end reads the last point's
        /// values. A baseline point counts as present when its slot text is non-empty.
        /// </summary>
        private bool IsBaselinePoint(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return !string.IsNullOrEmpty(_eventIndexs[index].Values[(int)IChromaEventID.BaselinePoint]);
        }

        private bool IsInNoiseWindow(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.NoiseWindow]);
        }

        private bool IsInDriftWindow(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.DriftWindow]);
        }

        private bool IsBaselineBack(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.BaselineBack]);
        }

        private bool IsBaselineHold(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.BaselineHold]);
        }

        private bool IsNegativePeak(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.NegativePeak]);
        }
        /// <summary>
        /// Rider handling is on only when RiderRatio parses above 0. Zero or a negative ratio turns
        /// it off.
        /// </summary>
        private bool NeedRider(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return _eventIndexs[index].Values[(int)IChromaEventID.RiderRatio].ToDouble() > 0;
        }

        /// <summary>
        /// ForwardSlope of Rider Peak
        /// </summary>
        private double RiderHeightCoef(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            // Returns the same RiderRatio slot that NeedRider tests, without any threshold.
            return _eventIndexs[index].Values[(int)IChromaEventID.RiderRatio].ToDouble();
        }

        /// <summary>
        /// ForwardSlope of Peak
        /// </summary>
        private double RiderSlope(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return _eventIndexs[index].Values[(int)IChromaEventID.RiderSlope].ToDouble();
        }

        private bool IsForcePeak(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.ForcePeak]);
        }

        private bool IsAreaCalc(int index)
        {
            if (_eventIndexs.Count <= index)
            {
                index = _eventIndexs.Count - 1;
            }
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.AreaSum]);
        }

        /// <summary>
        /// This getter and the ones below it have no clamping, so the index must lie inside
        /// _eventIndexs.
        /// </summary>
        private double GetSlopeThreshold(int index)
        {
            return _eventIndexs[index].Values[(int)IChromaEventID.SlopeThreshold].ToDouble();
        }

        /// <summary>
        /// ForwardHeight of Peak
        /// </summary>
        private double GetMinPeakHeight(int index)
        {
            return _eventIndexs[index].Values[(int)IChromaEventID.MinHeight].ToDouble();
        }

        private double GetMinPeakWidth(int index)
        {
            return _eventIndexs[index].Values[(int)IChromaEventID.MinWidth].ToDouble();
        }

        private double GetMinPeakArea(int index)
        {
            return _eventIndexs[index].Values[(int)IChromaEventID.MinArea].ToDouble();
        }

        private double GetSlopeBottom(int index)
        {
            return _eventIndexs[index].Values[(int)IChromaEventID.SlopeBottom].ToDouble();
        }
        private double GetSlopeCurve(int index)
        {
            return _eventIndexs[index].Values[(int)IChromaEventID.SlopeCurve].ToDouble();
        }

        /// <summary>
        /// Any failure, such as text that is not an integer or an index out of range, is caught and
        /// gives a window of 0.
        /// </summary>
        private int GetFilterWindow(int index)
        {
            try
            {
                return Convert.ToInt32(_eventIndexs[index].Values[(int)IChromaEventID.FilterWindow]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Parses FilterMergePeak as boolean text at this point, with no clamping.
        /// </summary>
        private bool NeedMerge(int index)
        {
            return Convert.ToBoolean(_eventIndexs[index].Values[(int)IChromaEventID.FilterMergePeak]);
        }

        /// <summary>
        /// Builds a piecewise linear curve. Values hold four numbers per segment: start CalibValue,
        /// end CalibValue, then the two coefficients from MatlabLib.MyCpolyfit. With n matching
        /// peaks plus the added point there are n segments and 4n values.
        /// </summary>
        private void CalcCurvePolyline(ref CalibCurve curve)
        {
            // The added point has zero rawCon, area, height and width, and it joins the sort with
            // the real peaks.
            List<PeakStruct> calibPoints = new List<PeakStruct>() {
                    new PeakStruct{ rawCon =0, area =0,height =0,width =0 }//原点
                };
            for (int i = 0; i < _calibs.List.Count; i++)
            {
                if (_calibs.List[i].name == curve.Name)
                {
                    calibPoints.Add(_calibs.List[i]);
                }
            }
            // At least one peak with this name is needed besides the added point. Otherwise Values
            // are left as they were.
            if (calibPoints.Count < 2)
            {
                return;
            }
            // Sorting by CalibValue makes neighbouring points form consecutive segments, which the
            // backward search in CalcCalibRawCon relies on.
            calibPoints.Sort((a, b) => { return a.CalibValue.CompareTo(b.CalibValue); });
            curve.Values.Clear();
            for (int i = 0; i < calibPoints.Count - 1; i++)
            {
                List<double> x = new List<double>();
                List<double> y = new List<double>();
                x.Add(calibPoints[i].CalibValue);
                double rawCon = calibPoints[i].rawCon;
                y.Add(rawCon);
                x.Add(calibPoints[i + 1].CalibValue);
                rawCon = calibPoints[i + 1].rawCon;
                y.Add(rawCon);

                double[] dx = new double[x.Count];
                double[] dy = new double[y.Count];
                double[] a = new double[2];
                for (int j = 0; j < x.Count && j < y.Count; j++)
                {
                    dx[j] = x[j];
                    dy[j] = y[j];
                }

                // Fits a first-degree line through exactly the two segment ends and writes the
                // coefficients into a.
                MatlabLib.MyCpolyfit(dx, dy, (x.Count < y.Count ? x.Count : y.Count), 1, ref a);

                double[,] val = new double[1, 2];

                for (int j = 0; j < 2; j++)
                {
                    val[0, j] = a[j];
                }
                // The segment start and end go first, and the two coefficients follow at offsets 2
                // and 3.
                curve.Values.Add(calibPoints[i].CalibValue);
                curve.Values.Add(calibPoints[i + 1].CalibValue);
                for (int j = 0; j < val.GetLength(1); j++)
                {
                    curve.Values.Add(val[0, j]);
                }
            }
        }

        /// <summary>
        /// Produces a single coefficient, sum(w·y)/sum(y) with w = y/√x. For example, one point
        /// with x 4 and y 2 gives w 1, wyt 2 and wsum 2, so the value is 1.
        /// </summary>
        private void CalcCurveSqrt(ref CalibCurve curve, int degree)
        {
            List<double> x = new List<double>();
            List<double> y = new List<double>();
            for (int i = 0; i < _calibs.List.Count; i++)
            {
                if (_calibs.List[i].name == curve.Name)
                {
                    x.Add(_calibs.List[i].CalibValue);
                    double rawCon = _calibs.List[i].rawCon;
                    // A rawCon of 0 is replaced by CalibValue × conFactor, which
                    // CalcCalibConFactor computes.
                    if (rawCon == 0)
                    {
                        rawCon = _calibs.List[i].CalibValue * _calibs.List[i].conFactor;
                    }
                    y.Add(rawCon);
                }
            }
            double[] weight = new double[x.Count];
            double wsum = 0;
            double wyt = 0;
            for (int i = 0; i < x.Count && i < y.Count; i++)
            {
                // Points with x ≤ 0 are left out of both sums. If every point is left out, 0/0
                // stores NaN.
                if (x[i] <= 0)
                {
                    weight[i] = 0;
                }
                else
                {
                    weight[i] = y[i] / Math.Sqrt(x[i]);
                    wyt += weight[i] * y[i];
                    wsum += y[i];
                }
            }

            curve.Values.Clear();
            curve.Values.Add(wyt / wsum);
        }

        /// <summary>
        /// Weighted least squares of CalibValue (area) against rawCon (concentration). Values are
        /// stored highest power first, so a linear fit gives [slope, intercept], as the static
        /// CalcCalibRawCon expects.
        /// </summary>
        private void CalcCurveNDegree(ref CalibCurve curve, int degree)
        {
            try
            {
                List<double> x = new List<double>();
                List<double> y = new List<double>();
                List<double> weight = new List<double>();
                // Zero On adds the origin with weight 1, which only pulls the fit toward it. Zero
                // Off adds it with double.MaxValue weight, which pins the fit to the origin. Any
                // other Zero value adds no origin point.
                if (curve.Zero == CalibCurveZero.On)
                {
                    x.Add(0);
                    y.Add(0);
                    weight.Add(1);
                }
                else if (curve.Zero == CalibCurveZero.Off)
                {
                    x.Add(0);
                    y.Add(0);
                    weight.Add(double.MaxValue);
                }
                for (int i = 0; i < _calibs.List.Count; i++)
                {
                    if (_calibs.List[i].name == curve.Name)
                    {
                        // ISTD curves fit the ratios of concentration and area to the same-level
                        // standard peak, with weight 1. Peaks without a matching standard are
                        // skipped.
                        if (IsISTDMtd(curve))
                        {
                            string istdCpd = curve.StdCpd;
                            PeakStruct istdPeak = _calibs.List.Find(a => a.name == istdCpd && a.level == _calibs.List[i].level);
                            if (istdPeak != null)
                            {
                                x.Add(_calibs.List[i].rawCon / istdPeak.rawCon);
                                y.Add(_calibs.List[i].CalibValue / istdPeak.CalibValue);
                                weight.Add(1);
                            }
                        }
                        else
                        {
                            x.Add(_calibs.List[i].rawCon);
                            y.Add(_calibs.List[i].CalibValue);
                            weight.Add(_calibs.List[i].calibWeight);
                        }
                    }
                }
                // With only one point, a second origin point is added so the fit has two samples.
                if (x.Count == 1)
                {
                    x.Add(0);
                    y.Add(0);
                    weight.Add(1);
                }
                // For a quadratic with two points, the point off the origin is mirrored to −x.
                // From (0,0) and (5,200) this adds (−5,200), and the fit becomes 8x², i.e. Values
                // [8, 0, 0].
                if (x.Count == 2 && degree == 2)
                {
                    int real = x[0] == 0 ? 1 : 0;
                    x.Add(-x[real]);
                    y.Add(y[real]);
                    weight.Add(1);
                }

                double[] yy = MathNet.Numerics.Fit.PolynomialWeighted(x.ToArray(), y.ToArray(), weight.ToArray(), degree);
                curve.Values.Clear();
                // PolynomialWeighted returns lowest order first, so reading it backwards gives the
                // highest-first order.
                for (int i = yy.Length - 1; i >= 0; i--)//倒序输出
                {
                    curve.Values.Add(yy[i]);
                }
            }
            catch
            {
                // Any failure leaves degree+1 zeros. The linear inverse then returns 0 because of
                // its Values[0] != 0 check.
                curve.Values.Clear();
                while (curve.Values.Count <= degree)
                {
                    curve.Values.Add(0);
                }
            }
        }

        /// <summary>
        /// Fits log10(area) against log10(concentration) with degree 1, leaving Values as [slope,
        /// intercept] in log space.
        /// </summary>
        private void CalcCurveDoubleLog(ref CalibCurve curve)
        {
            try
            {
                List<double> x = new List<double>();
                List<double> y = new List<double>();
                List<double> weight = new List<double>();
                // The added (0,0) lies in log space, which stands for a raw value of 1 on both
                // axes, not for zero.
                if (curve.Zero == CalibCurveZero.On)
                {
                    x.Add(0);
                    y.Add(0);
                    weight.Add(1);
                }
                else if (curve.Zero == CalibCurveZero.Off)
                {
                    x.Add(0);
                    y.Add(0);
                    weight.Add(double.MaxValue);
                }
                for (int i = 0; i < _calibs.List.Count; i++)
                {
                    if (_calibs.List[i].name == curve.Name)
                    {
                        if (IsISTDMtd(curve))
                        {
                            string istdCpd = curve.StdCpd;
                            PeakStruct istdPeak = _calibs.List.Find(a => a.name == istdCpd && a.level == _calibs.List[i].level);
                            if (istdPeak != null)
                            {
                                // Math.Log10 gives −Infinity for a zero ratio and NaN for a
                                // negative one. Such a sample then goes into the fit as it is.
                                x.Add(Math.Log10(_calibs.List[i].rawCon / istdPeak.rawCon));
                                y.Add(Math.Log10(_calibs.List[i].CalibValue / istdPeak.CalibValue));
                                weight.Add(1);
                            }
                        }
                        else
                        {
                            x.Add(Math.Log10(_calibs.List[i].rawCon));
                            y.Add(Math.Log10(_calibs.List[i].CalibValue));
                            weight.Add(_calibs.List[i].calibWeight);
                        }
                    }
                }
                if (x.Count == 1)
                {
                    x.Add(0);
                    y.Add(0);
                    weight.Add(1);
                }
                double[] yy = MathNet.Numerics.Fit.PolynomialWeighted(x.ToArray(), y.ToArray(), weight.ToArray(), 1);
                curve.Values.Clear();
                for (int i = yy.Length - 1; i >= 0; i--)//倒序输出
                {
                    curve.Values.Add(yy[i]);
                }
            }
            catch
            {
                // On failure two zeros are stored, so the double-log inverse returns 0.
                curve.Values.Clear();
                while (curve.Values.Count <= 1)
                {
                    curve.Values.Add(0);
                }
            }
        }

        /// <summary>
        /// If no curve has this name, a new curve with default settings is created and added to
        /// _calibs.Curve. The curve is refitted on every call.
        /// </summary>
        public CalibCurve CalcCalibCurve(string name)
        {
            CalibCurve curve = _calibs.Curve.Find(a => a.Name == name);
            if (curve == null)
            {
                curve = new CalibCurve();
                curve.Name = name;
                _calibs.Curve.Add(curve);
            }
            // Each calibration peak of this compound takes the curve's AttrType before fitting.
            var group = _calibs.List.Where(a => a.name == name);
            foreach (var a in group)
            {
                a.AttrType = curve.AttrType;
            }
            // A curve type with no case here keeps its previous Values, but R2 is still
            // recalculated.
            switch (curve.Type)
            {
                case CalibCurveType.Linear:
                    CalcCurveNDegree(ref curve, 1);
                    break;
                case CalibCurveType.Quadratic:
                    CalcCurveNDegree(ref curve, 2);
                    break;
                case CalibCurveType.Polyline:
                    CalcCurvePolyline(ref curve);
                    break;
                case CalibCurveType.DoubleLog:
                    CalcCurveDoubleLog(ref curve);
                    break;
            }
            curve.R2 = CalcR2(name);
            return curve;
        }

        /// <summary>
        /// 根据曲线计算浓度
        /// </summary>
        public static double CalcCalibRawCon(CalibCurve curve, double area)
        {
            double rawCon = 0;
            // Inverts the fitted curve to get a concentration from an area, reading Values in the
            // layout the fitting methods write.
            switch (curve.Type)
            {
                case CalibCurveType.Linear:
                    // Linear example: Values [2, −4] and area 10 give (10 + 4) / 2 = 7.
                    if (curve.Values.Count > 1 && curve.Values[0] != 0)
                    {
                        rawCon = (area - curve.Values[1]) / curve.Values[0];
                    }
                    else
                    {
                        rawCon = 0;
                    }
                    break;
                case CalibCurveType.Quadratic:
                    // Solves a·x² + b·x + (c − area) = 0 for the root with +√d. With Values [8, 0,
                    // 0] and area 200, d = 6400, √d = 80, and the result is 80/16 = 5. A negative
                    // discriminant gives 0.
                    double a = curve.Values[0], b = curve.Values[1], c = curve.Values[2] - area;
                    double d = b * b - 4 * a * c;
                    if (d < 0)
                    {
                        rawCon = 0;
                    }
                    else
                    {
                        rawCon = (Math.Sqrt(d) - b) / (2 * a);
                    }
                    break;
                case CalibCurveType.Polyline:
                    // Searches segments from the last one backwards and uses the first whose start
                    // ≤ area. With segments starting at 0 and 100, an area of 150 uses the second.
                    // An area below every start, or a Values count that isn't a multiple of 4,
                    // gives 0.
                    if (curve.Values.Count > 1 && curve.Values.Count % 4 == 0)
                    {
                        rawCon = 0;
                        for (int i = curve.Values.Count - 4; i >= 0; i -= 4)
                        {
                            if (area >= curve.Values[i])
                            {
                                rawCon = curve.Values[i + 2] * area + curve.Values[i + 3];
                                break;
                            }
                        }
                    }
                    break;
                case CalibCurveType.DoubleLog:
                    if (curve.Values.Count > 1 && curve.Values[0] != 0)
                    {
                        // Double-log example: slope 1, intercept 2 and area 1000 give 10^(3 − 2) =
                        // 10.
                        rawCon = Math.Pow(10, (Math.Log10(area) - curve.Values[1]) / curve.Values[0]);
                    }
                    else
                    {
                        rawCon = 0;
                    }
                    break;
            }
            return rawCon;
        }

        public double CalcCalibRawCon(PeakStruct peak)
        {
            double rawCon = 0;
            try
            {
                string name = peak.name;
                // This refits the compound's curve on every conversion and copies the curve's
                // AttrType onto the peak.
                CalibCurve curve = CalcCalibCurve(name);
                peak.AttrType = curve.AttrType;

                double area = peak.CalibValue;
                if (curve.MtdType == CalibMtdType.ISTD)
                {
                    // An ISTD peak with zero area returns 0 straight away.
                    if (area == 0)
                    {
                        return 0;
                    }
                    // The standard compound itself returns the rawCon of its own level-1
                    // calibration entry, if there is one.
                    if (curve.IsStd)
                    {
                        PeakStruct istd = _calibs.List.Find(a => a.name == name && a.level == 1);
                        if (istd != null)
                        {
                            return istd.rawCon;
                        }
                    }
                    var stdPeak = GetISTDResult(curve);
                    // Other ISTD compounds convert the area ratio through the curve and scale by
                    // the standard's rawCon. For example, area 600 over a standard area of 300
                    // reads the curve at 2, and that result is multiplied by the standard's
                    // rawCon.
                    if (stdPeak != null && stdPeak.area != 0)
                    {
                        return CalcCalibRawCon(curve, area / stdPeak.area) * stdPeak.rawCon;
                    }
                }
                // Non-ISTD peaks land here, and so do ISTD peaks without a usable standard result.
                // They use the plain area. A logged exception returns 0.
                rawCon = CalcCalibRawCon(curve, area);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return rawCon;
        }

        /// <summary>
        /// 根据曲线计算浓度
        /// </summary>
        [Obsolete("Replaced by CalcCalibRawCon(PeakStruct peak)")]
        public double CalcCalibRawCon(string name, double area)
        {
            double rawCon = 0;
            try
            {
                CalibCurve curve = CalcCalibCurve(name);
                // Same flow as the PeakStruct overload, except that there is no zero-area check
                // and no peak's AttrType is updated.
                if (curve.MtdType == CalibMtdType.ISTD)
                {
                    if (curve.IsStd)
                    {
                        PeakStruct istd = _calibs.List.Find(a => a.name == name && a.level == 1);
                        if (istd != null)
                        {
                            return istd.rawCon;
                        }
                    }
                    var stdPeak = GetISTDResult(curve);
                    if (stdPeak != null && stdPeak.area != 0)
                    {
                        return CalcCalibRawCon(curve, area / stdPeak.area) * stdPeak.rawCon;
                    }
                }
                rawCon = CalcCalibRawCon(curve, area);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return rawCon;
        }

        private void CalcCalibFormula()
        {
            try
            {
                for (int i = 0; i < _calibs.List.Count; i++)
                {
                    // Levels below 1 are raised to 1, so the lookups above that match on level 1
                    // or on the same level find these peaks.
                    if (_calibs.List[i].level < 1)
                    {
                        _calibs.List[i].level = 1;
                    }
                    // Only formulas that contain "[" and no "~" are evaluated, and the result
                    // replaces the peak's area. An exception stops the loop at that peak and is
                    // logged.
                    if (!string.IsNullOrEmpty(_calibs.List[i].formula) && _calibs.List[i].formula.Contains("[") && !_calibs.List[i].formula.Contains("~"))
                    {
                        _calibs.List[i].area = CalcPeakAreaFormula(_calibs.List, _calibs.List[i]);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        private void CalcCalibConFactor()
        {
            try
            {
                for (int i = 0; i < _calibs.List.Count; i++)
                {
                    if (_calibs.List[i].CalibValue != 0)
                    {
                        // conFactor is concentration per unit of CalibValue. For example, rawCon 5
                        // over CalibValue 200 gives 0.025, and a zero CalibValue gives 0.
                        _calibs.List[i].conFactor = _calibs.List[i].rawCon / _calibs.List[i].CalibValue;
                    }
                    else
                    {
                        _calibs.List[i].conFactor = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
    }
}
