/*
 * Keeps the shared state of a chromatogram analysis object: the raw signal copied into lineRaw,
 * the integration events, the calibration table, the manual edit list and the integration result.
 * Calibration setup normalises the table, then recomputes curves, formulas and concentration
 * factors in a fixed order. The Manual* methods each build a ManualEvent and apply it through a
 * Calc* routine. Only an event that applies successfully is appended to _manual.List, and then
 * CalcRealPeaks recomputes the peaks. Failures in file output, statistics and manual edits are
 * caught and logged, and the caller gets NaN, 0 or false instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using PelteTor.DataDef;
using PelteTor.Logger;

using OxyPlot;
using OxyPlot.Series;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using PelteTor.Chroma.Models;


namespace PelteTor.Chroma.Algorithm
{
    /// <summary>
    /// 该类用于解析色谱数据
    /// </summary>
    public partial class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        /// Static table of integration parameters, shared by every instance, that defines each
        /// event's value type, default and display format. Defaults are kept as strings and are
        /// meant to be read through ValueType (for example "5" as int, "True" as bool). Format is a
        /// .NET numeric format string, so "0.000" shows three decimals. FilterWindow is the only
        /// entry marked not changeable. SetIntegEventTable builds a default event list from this
        /// table in this order.
        /// </summary>
        public static List<IntegEventDef> EventDefines =
        [
            new IntegEventDef { ID = IChromaEventID.FilterWindow, ValueType = typeof(int), DefaultValue = "5", Format = "0", Changeable = false },
            new IntegEventDef { ID = IChromaEventID.Integration, ValueType = typeof(bool), DefaultValue = "True", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.SlopeThreshold, ValueType = typeof(double), DefaultValue = "0.5", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.MinArea, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.MinHeight, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.MinWidth, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.FilterMergePeak, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.BaselineValley, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.BaselinePoint, ValueType = typeof(string), DefaultValue = "", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.SlopeBottom, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.SlopeCurve, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.NoiseWindow, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.BaselineHold, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.BaselineBack, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.NegativePeak, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.ForcePeak, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.AreaSum, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.RiderRatio, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.DriftWindow, ValueType = typeof(bool), DefaultValue = "False", Changeable = true },
            new IntegEventDef { ID = IChromaEventID.RiderSlope, ValueType = typeof(double), DefaultValue = "0", Format = "0.000", Changeable = true },
        ];

        #region 设置参数
        /// <summary>
        /// Skips a null line and skips the line already held as lineRaw. Without that check,
        /// clearing first would empty the very source being copied. Otherwise it calls ClearAllLine
        /// and appends a new DataPoint for each source point, so later changes to the caller's
        /// series do not reach lineRaw.
        /// </summary>
        public void SetRawData(LineSeries l)
        {
            if (l!=null && l!=lineRaw)
            {
                ClearAllLine();
                for (int i = 0; i < l.Points.Count; i++)
                {
                    lineRaw.Points.Add(new DataPoint(l.Points[i].X, l.Points[i].Y));
                }
            }
        }

        /// <summary>
        /// Writes one "X&lt;TAB&gt;Y" line per raw point and overwrites any existing file. Numbers
        /// use the current culture's default ToString. I/O errors are logged and not rethrown.
        /// </summary>
        public void SaveRawData2Txt(string fileName)
        {
            StreamWriter st = null;
            try
            {
                st = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);

                for (int i = 0; i < lineRaw.Points.Count; i++)
                {
                    st.WriteLine(lineRaw.Points[i].X.ToString() + "\t" + lineRaw.Points[i].Y.ToString());
                }
                // Setting st to null after Close keeps the catch block from closing the writer a
                // second time if anything after this point throws.
                st.Close();
                st = null;
            }
            catch (Exception ex)
            {
                if (st != null)
                {
                    st.Close();
                }
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return;
            }
        }

        /// <summary>
        /// Writes the raw points between two identical dashed marker lines. Each row holds the
        /// point index right-aligned in 6 columns, then X and Y, each in 13 columns with 8
        /// decimals. When withDate is set, each row is prefixed with injectTime plus X minutes, so
        /// an X of 1.5 stamps the row 90 seconds after injectTime.
        /// </summary>
        public void SaveRawData2Txt2(string fileName, DateTime injectTime, bool withDate = false)
        {
            StreamWriter st = null;
            try
            {
                st = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);
                st.WriteLine("--------------- Data ---------------");
                for (int i = 0; i < lineRaw.Points.Count; i++)
                {
                    if (withDate)
                    {
                        st.WriteLine($"{injectTime.AddMinutes(lineRaw.Points[i].X):yyyy-MM-dd HH:mm:ss} |{i, 6}|{lineRaw.Points[i].X, 13:0.00000000}|{lineRaw.Points[i].Y, 13:0.00000000}");
                    }
                    else
                    {
                        st.WriteLine($"{i, 6}|{lineRaw.Points[i].X, 13:0.00000000}|{lineRaw.Points[i].Y, 13:0.00000000}");
                    }
                }
                st.WriteLine("--------------- Data ---------------");
                st.Close();
                st = null;
            }
            catch (Exception ex)
            {
                if (st != null)
                {
                    st.Close();
                }
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return;
            }
        }

        /// <summary>
        /// A txtType of 0 selects the plain tab-separated format and 1 the formatted one; any other
        /// value writes no file. For type 1 it passes DateTime.Now with withDate false, so the
        /// timestamp is never written.
        /// </summary>
        public void SaveRawData2Txt(string fileName, int txtType)
        {
            if (txtType == 0)
            {
                SaveRawData2Txt(fileName);
            }
            else if (txtType == 1)
            {
                SaveRawData2Txt2(fileName, DateTime.Now, false);
            }
        }

        /// <summary>
        /// Works like the two-argument overload, but the caller supplies the injection time and
        /// chooses whether rows carry a timestamp. Both are used only when txtType is 1.
        /// </summary>
        public void SaveRawData2Txt(string fileName, int txtType, DateTime injectTime, bool withDate)
        {
            if (txtType == 0)
            {
                SaveRawData2Txt(fileName);
            }
            else if (txtType == 1)
            {
                SaveRawData2Txt2(fileName, injectTime, withDate);
            }
        }

        /// <summary>
        /// Writes each raw X with the raw Y minus the baseline Y at the same index, which gives the
        /// baseline-corrected signal.
        /// </summary>
        public void SaveRawDataWithoutBase2Txt(string fileName)
        {
            StreamWriter st = null;
            try
            {
                st = new StreamWriter(fileName, false, System.Text.Encoding.UTF8);

                // Pairs points by index, not by X, and stops at the shorter of the two lines. With
                // 500 raw points and 480 baseline points, only 480 rows are written.
                for (int i = 0; i < lineRaw.Points.Count && i < lineBase.Points.Count; i++)
                {
                    st.WriteLine(lineRaw.Points[i].X.ToString() + "\t" + (lineRaw.Points[i].Y - lineBase.Points[i].Y).ToString());
                }
                st.Close();
                st = null;
            }
            catch (Exception ex)
            {
                if (st != null)
                {
                    st.Close();
                }
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return;
            }
        }

        /// <summary>
        /// When the caller passes null, a default event list is built from EventDefines and handed
        /// back through the ref parameter. Each event takes the enum name as Name, the full type
        /// name (for example "System.Double") as Type, the default string as Value and a time of 0.
        /// </summary>
        public void SetIntegEventTable(ref IntegEvents e)
        {
            if (e == null)
            {
                e = new IntegEvents();
                e.List = EventDefines.Select(a => new IntegEvent() {Name = a.ID.ToString(), Type = a.ValueType.ToString(), Value = a.DefaultValue, Time = 0 }).ToList();
            }
            // The table is stored by reference, so later edits the caller makes to it are seen by
            // this object. The events are recomputed against lineRaw at once, which means the raw
            // data is normally set before this call.
            this._events = e;
            //重新计算事件
            this.CalcIntegrateEvents(lineRaw);
        }

        /// <summary>
        /// Installs a calibration table, creating an empty one for a null argument. It then tidies
        /// the table in a fixed order: sync levels, fit curves, drop orphan curves, sort, then
        /// derive formulas and concentration factors.
        /// </summary>
        public void SetIntegCalibTable(ref IntegCalibs c)
        {
            if (c == null)
            {
                c = new IntegCalibs();
            }
            this._calibs = c;
            // Walks the list backwards. An entry above level 1 takes the apex time of the level-1
            // entry with the same name. Each level-1 entry has its curve fitted by CalcCalibCurve.
            // This fitting runs before SortCalibList renames or removes entries.
            for (int i = this._calibs.List.Count - 1; i >= 0; i--)
            {
                if (this._calibs.List[i].level > 1)
                { 
                    PeakStruct p = this._calibs.List.Find(a => a.name == this._calibs.List[i].name && a.level == 1);
                    if (p != null)
                    {
                        this._calibs.List[i].apexTime = p.apexTime;
                    }
                }
                else
                {
                    CalcCalibCurve(this._calibs.List[i].name);
                }
            }
            // Removes each curve whose name no longer matches any list entry. The i-- after
            // RemoveAt makes the loop check the element that moved down into the freed slot, which
            // would otherwise be skipped.
            for (int i = 0; i < this._calibs.Curve.Count; i++)
            {
                if (this._calibs.List.Find(p=>p.name == this._calibs.Curve[i].Name) ==null)
                {
                    this._calibs.Curve.RemoveAt(i);
                    i--;
                }
            }
            SortCalibList(this._calibs);

            // Orders the curves by the position of the first list entry with the same name.
            // Because the list is now sorted by apex time, the curves end up in elution order. A
            // curve with no entry would get index -1 and sort first, but the pruning above has
            // already removed those.
            _calibs.Curve.Sort((a, b) =>
            {
                int aPos = _calibs.List.FindIndex(p => p.name == a.Name);
                int bPos = _calibs.List.FindIndex(p => p.name == b.Name);
                return aPos.CompareTo(bPos);
            });

            // Formulas are computed before concentration factors, and both run only after the list
            // and curves have been sorted.
            CalcCalibFormula();

            CalcCalibConFactor();
        }

        /// <summary>
        /// Makes every higher-level entry agree with its level-1 entry and then sorts the list. The
        /// loop runs from the end so that RemoveAt does not shift entries that have not been
        /// visited yet.
        /// </summary>
        public static void SortCalibList(IntegCalibs calibs)
        {
            for (int i = calibs.List.Count - 1; i >= 0; i--)
            {
                if (calibs.List[i].level > 1)
                {
                    PeakStruct rawP = calibs.List.Find(a => a.name == calibs.List[i].name && a.level == 1);
                    if (rawP == null)
                    {
                        // A higher-level entry with no level-1 entry of the same name is matched
                        // by exact apex time instead and renamed to that entry's name. If nothing
                        // matches it is removed. A renamed entry does not receive the copied
                        // properties in this pass.
                        PeakStruct n = calibs.List.Find(a => a.apexTime == calibs.List[i].apexTime && a.level == 1);
                        if (n != null)
                        {
                            calibs.List[i].name = n.name;
                        }
                        else
                        {
                            calibs.List.RemoveAt(i);
                        }
                    }
                    else
                    {
                        // Copies apex time, concentration factor, tailing factor, retention
                        // offset, unit, unit factor and formula from the level-1 entry. This way
                        // every level of a compound shares one peak identity and differs only in
                        // its measured values.
                        calibs.List[i].apexTime = rawP.apexTime;
                        calibs.List[i].conFactor = rawP.conFactor;
                        calibs.List[i].tailingFactor = rawP.tailingFactor;
                        calibs.List[i].RToffset = rawP.RToffset;
                        calibs.List[i].unit = rawP.unit;
                        calibs.List[i].unitFactor = rawP.unitFactor;
                        calibs.List[i].formula = rawP.formula;
                    }
                }
            }

            // Sorts by apex time, then by level when times are equal. For example, A level 2 at
            // 2.60 is first given A level 1's 2.50, so it lands right after A level 1 and before a
            // peak at 3.10.
            calibs.List.Sort((a, b) =>
            {
                int aPos = a.apexTime.CompareTo(b.apexTime);
                if (aPos == 0)
                {
                    aPos = a.level.CompareTo(b.level);
                }
                return aPos;
            });
        }

        /// <summary>
        /// Stores the caller's object by reference. A null argument is replaced by a new instance,
        /// which goes back to the caller through ref so both sides hold the same object.
        /// </summary>
        public void SetColumnStatus(ref MColumnStatus c)
        {
            if (c == null)
            {
                c = new MColumnStatus();
            }
            _colStatus = c;
        }
        /// <summary>
        /// Works like SetColumnStatus. The manual edit list is shared with the caller, and the
        /// Manual* methods below append their events to it.
        /// </summary>
        public void SetIntegManualTable(ref IntegManual m)
        {
            if (m == null)
            {
                m = new IntegManual();
            }
            this._manual = m;
        }
        /// <summary>
        /// A null argument becomes a new result that is returned through ref. Passing the current
        /// result does nothing. Otherwise the old result's peak list is cleared before the swap, so
        /// a holder of the old object sees no peaks.
        /// </summary>
        public void SetIntegResult(ref IntegResult r)
        {
            if (r == null)
            {
                r = new IntegResult();
            }
            if (_result == r)
            {
                return;
            }
            if (_result.List != null)
            {
                _result.List.Clear();
            }
            _result = r;
        }

        /// <summary>
        /// Updates only the first calibration entry with this name in list order, and silently
        /// ignores unknown names. SortCalibList copies the formula from the level-1 entry to the
        /// other levels when it next runs.
        /// </summary>
        public void SetPeakFormula(string name, string formula)
        {
            PeakStruct calib = _calibs.List.Find(a => a.name == name);
            if (calib != null)
            {
                calib.formula = formula;
            }
        }

        /// <summary>
        /// Returns the formula of the first entry with this name, or an empty string when no entry
        /// has that name.
        /// </summary>
        public string GetPeakFormula(string name)
        {
            var calib = _calibs.List.Find(a => a.name == name);
            if (calib != null)
            {
                return calib.formula;
            }
            return "";
        }
        #endregion

        #region 获取参数

        /// <summary>
        /// The getters below return the live series and result objects, so changing them changes
        /// this object's state.
        /// </summary>
        public LineSeries GetRawLine()
        {
            return lineRaw;
        }
        public LineSeries GetBaseLine()
        {
            return lineBase;
        }

        public LineSeries GetRMSLine()
        {
            return lineRMS;
        }
        public LineSeries GetSmoothLine()
        {
            return lineSmooth;
        }
        /// <summary>
        /// On the first call it smooths lineRaw, differentiates it, smooths that derivative and
        /// differentiates again. It returns the smoothed first derivative. The second derivative is
        /// left in LineSecDiff. Both smoothing passes use GetFilterWindow(0).
        /// </summary>
        public LineSeries GetSlopeLine()
        {
            // HasRedeal caches the derived lines. Later calls return the stored series without
            // recomputing until something resets the flag.
            if (!HasRedeal)
            {
                CalcGaussianSmooth(lineRaw, ref lineSmooth, GetFilterWindow(0));
                CalcDerivate(lineSmooth, ref LineFstDiff);
                CalcGaussianSmooth(LineFstDiff, ref LineFstFilterDiff, GetFilterWindow(0));
                CalcDerivate(LineFstFilterDiff, ref LineSecDiff);

                HasRedeal = true;
            }
            return LineFstFilterDiff;
        }

        public double GetBaseNoise()
        {
            return _result.BaseNoise;
        }

        public double GetBaseDrift()
        {
            return _result.BaseDrift;
        }

        /// <summary>
        /// Returns the result's own list, so adding or removing peaks through it changes the result
        /// held here.
        /// </summary>
        public List<PeakStruct> GetPeaks()
        {
            return _result.List;
        }
        public IntegResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Copies the values into an array for MatlabLib.MyCalcRSD. If the calculation throws, the
        /// error is logged and NaN is returned.
        /// </summary>
        public static double GetRSD(List<double> values)
        {
            double rsd = double.NaN;
            try
            {
                double[] v = new double[values.Count];
                for (int i = 0; i < values.Count; i++)
                {
                    v[i] = values[i];
                }

                rsd = MatlabLib.MyCalcRSD(v, values.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return rsd;
        }


        /// <summary>
        /// Fits calibration values against concentration and returns the R² of that polynomial fit,
        /// or NaN if the fit throws.
        /// </summary>
        public static double GetPeaksR2(List<PeakStruct> peaks)
        {
            double r2 = double.NaN;
            try
            {
                double[] x = new double[peaks.Count];
                double[] y = new double[peaks.Count];
                for (int i = 0; i < peaks.Count; i++)
                {
                    // The x value is the raw concentration scaled by the unit factor, so a rawCon
                    // of 2 with a unitFactor of 1000 enters the fit as 2000.
                    x[i] = peaks[i].rawCon * peaks[i].unitFactor;
                    y[i] = peaks[i].CalibValue;
                }

                r2 = MatlabLib.MyCpolyfitR2(x, y, peaks.Count);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return r2;
        }

        /// <summary>
        /// Computes R² as the square of the weighted Pearson correlation between the values
        /// predicted by the stored curve coefficients and the measured calibration values. The
        /// result is 1 for a List curve, and 0 when no curve has this name or when an exception is
        /// thrown.
        /// </summary>
        public double CalcR2(string cpdName)
        {
            try
            {
                CalibCurve nearCalibCurve = null;
                foreach (CalibCurve cc in this._calibs.Curve)
                {
                    if (cc.Name == cpdName)
                    {
                        if (cc.Type == CalibCurveType.List)
                        {
                            return 1;
                        }
                        nearCalibCurve = cc;
                        break;
                    }
                }
                if (nearCalibCurve == null)
                {
                    return 0;
                }
                List<double> x = new List<double>();
                List<double> yCalc = new List<double>();
                List<double> yY = new List<double>();
                List<double> yWeight = new List<double>();

                // For a Log curve, both concentration and calibration value are taken as base-10
                // logarithms before the comparison, so the stored coefficients act as a straight
                // line in log space.
                foreach (PeakStruct p in this._calibs.List)
                {
                    if (p.name == cpdName)
                    {
                        if (nearCalibCurve.Type == CalibCurveType.Log)
                        {
                            yY.Add(Math.Log10(p.CalibValue));
                            x.Add(Math.Log10(p.rawCon));
                            yWeight.Add(1);
                        }
                        else
                        {
                            yY.Add(p.CalibValue);
                            x.Add(p.rawCon);
                            yWeight.Add(1);
                        }
                    }
                }
                // A single point, or a curve forced through the origin, gets an extra (0, 0) point
                // of weight 1. Because the single-point test comes first, a ZLINE curve with one
                // point also gets weight 1. With more points, ZLINE adds (0, 0) with weight 1000,
                // which makes the origin dominate the correlation.
                if (x.Count == 1 || nearCalibCurve.Zero == CalibCurveZero.ZORIGION)
                {
                    x.Add(0);
                    yY.Add(0);
                    yWeight.Add(1);
                }
                else if (nearCalibCurve.Zero == CalibCurveZero.ZLINE)
                {
                    x.Add(0);
                    yY.Add(0);
                    yWeight.Add(1000);
                }

                // Evaluates the curve at each x. Linear and Log use Values[0]·x + Values[1], and
                // Quadratic uses Values[0]·x² + Values[1]·x + Values[2]. With Values [2, 1] and x
                // = 3, the predicted value is 7. Missing coefficients give a prediction of 0.
                foreach (double x1 in x)
                {
                    if (nearCalibCurve.Type == CalibCurveType.Linear && nearCalibCurve.Values.Count > 1)
                    {
                        yCalc.Add(nearCalibCurve.Values[0] * x1 + nearCalibCurve.Values[1]);
                    }
                    else if (nearCalibCurve.Type == CalibCurveType.Quadratic && nearCalibCurve.Values.Count > 2)
                    {
                        yCalc.Add(nearCalibCurve.Values[0] * x1 * x1 + nearCalibCurve.Values[1] * x1 + nearCalibCurve.Values[2]);
                    }
                    else if (nearCalibCurve.Type == CalibCurveType.Log && nearCalibCurve.Values.Count > 1)
                    {
                        yCalc.Add(nearCalibCurve.Values[0] * x1 + nearCalibCurve.Values[1]);
                    }
                    else
                    {
                        yCalc.Add(0);
                    }
                }

                double pearsonVal = MathNet.Numerics.Statistics.Correlation.WeightedPearson(yCalc.ToArray(), yY.ToArray(), yWeight.ToArray());

                return pearsonVal * pearsonVal;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// Returns the first index whose X is at or above x, or -1 when no point qualifies. On
        /// points sorted by X this is the first point at or after x.
        /// </summary>
        public int IndexAtOrAfter(List<DataPoint> points, double x)
        {
            return points.FindIndex(a => a.X >= x);
        }

        /// <summary>
        /// On points sorted by X, returns the last index whose X is at or below x. With X values 0,
        /// 1, 2: x = 1.5 gives 1, x = 5 gives 2, and x = -1 gives -1. An empty list also gives -1.
        /// </summary>
        public int IndexAtOrBefore(List<DataPoint> points, double x)
        {
            int i = points.FindIndex(a => a.X > x);
            if (i >= 0)
            {
                i--;
            }
            else
            {
                i = points.Count - 1;
            }
            return i;
        }

        public IntegCalibs GetIntegCalibs()
        {
            return this._calibs;
        }

        public IntegEvents GetIntegEvents()
        {
            return _events;
        }

        /// <summary>
        /// Builds the plotted view of a compound's calibration curve. xAxesArea is passed straight
        /// to CalcCalibCurveView.
        /// </summary>
        public LineSeries GetCalibCurveView(string name, bool xAxesArea = true)
        {
            return this.CalcCalibCurveView(name, xAxesArea);
        }

        /// <summary>
        /// Sets the fit type on every existing curve and refits each one. Curves are not added for
        /// compounds that have none yet.
        /// </summary>
        public void SetCalibCurveAll(CalibCurveType type)
        {
            for (int i = 0; i < _calibs.Curve.Count; i++)
            {
                this._calibs.Curve[i].Type = type;
                CalcCalibCurve(this._calibs.Curve[i].Name);
            }
        }

        /// <summary>
        /// Changes the fit type of the first curve with this name. If there is none, it adds a new
        /// curve with the name and type, then refits it.
        /// </summary>
        public void SetCalibCurve(string name, CalibCurveType type)
        {
            CalibCurve calibCurve = null;
            for (int i = 0; i < _calibs.Curve.Count; i++)
            {
                if (_calibs.Curve[i].Name == name)
                {
                    _calibs.Curve[i].Type = type;
                    calibCurve = _calibs.Curve[i];
                    break;
                }
            }
            if (calibCurve == null)
            {
                calibCurve = new CalibCurve();
                calibCurve.Name = name;
                calibCurve.Type = type;
                _calibs.Curve.Add(calibCurve);
            }
            CalcCalibCurve(name);
        }

        /// <summary>
        /// Applies one zero-point rule to every existing curve and refits each one.
        /// </summary>
        public void SetCalibCurveAll(CalibCurveZero zero)
        {
            for (int i = 0; i < _calibs.Curve.Count; i++)
            {
                this._calibs.Curve[i].Zero = zero;
                CalcCalibCurve(this._calibs.Curve[i].Name);
            }
        }

        /// <summary>
        /// Changes the zero-point rule of the first curve with this name. If there is none, it adds
        /// a new curve with that name, then refits it.
        /// </summary>
        public void SetCalibCurve(string name, CalibCurveZero zero)
        {
            CalibCurve calibCurve = null;
            for (int i = 0; i < _calibs.Curve.Count; i++)
            {
                if (_calibs.Curve[i].Name == name)
                {
                    _calibs.Curve[i].Zero = zero;
                    calibCurve = _calibs.Curve[i];
                    break;
                }
            }
            if (calibCurve == null)
            {
                calibCurve = new CalibCurve();
                calibCurve.Name = name;
                calibCurve.Zero = zero;
                _calibs.Curve.Add(calibCurve);
            }
            CalcCalibCurve(name);
        }

        /// <summary>
        /// Applies the attribute type to every existing curve and refits each one.
        /// </summary>
        public void SetCalibCurveAll(CalibAttrType value)
        {
            for (int i = 0; i < _calibs.Curve.Count; i++)
            {
                this._calibs.Curve[i].AttrType = value;
                CalcCalibCurve(this._calibs.Curve[i].Name);
            }
        }

        /// <summary>
        /// Changes the attribute type of the first curve with this name. If there is none, it adds
        /// a new curve with that name, then refits it.
        /// </summary>
        public void SetCalibCurve(string name, CalibAttrType value)
        {
            CalibCurve calibCurve = null;
            for (int i = 0; i < _calibs.Curve.Count; i++)
            {
                if (_calibs.Curve[i].Name == name)
                {
                    _calibs.Curve[i].AttrType = value;
                    calibCurve = _calibs.Curve[i];
                    break;
                }
            }
            if (calibCurve == null)
            {
                calibCurve = new CalibCurve();
                calibCurve.Name = name;
                calibCurve.AttrType = value;
                _calibs.Curve.Add(calibCurve);
            }
            CalcCalibCurve(name);
        }

        #endregion

        #region 手动积分

        /// <summary>
        /// 手动解析峰高度，始终保持峰的不变
        /// </summary>
        /// <param name="name">成分名称</param>
        /// <param name="conc">成分浓度</param>
        /// <param name="offset">成分浓度偏差</param>
        /// <returns>如果成分浓度已在偏差范围内则返回True，反之返回False</returns>
        public bool ManualChange2Conc(string name, double conc, double offset)
        {
            try
            {
                // Acts on the first result peak with this name. A missing peak returns false, as
                // does every path that does not already hit the target range, including the path
                // that reshapes the peak.
                PeakStruct peak = this._result.List.Find(a => a.name == name);
                if (peak == null)
                {
                    return false;
                }
                // The range test is strict. With conc 10 and offset 0.1, only a raw concentration
                // strictly between 9 and 11 counts as a hit and leaves the peak untouched.
                if (peak.rawCon > conc * (1 - offset) && peak.rawCon < conc * (1 + offset))
                {
                    //未生成新的手工解析事件
                    return true;
                }
                // Narrows the tolerance to 90% and pulls each bound inward by up to a further 1%
                // of conc at random. With conc 10 and offset 0.1, iLow falls in [9.1, 9.2) and
                // iUpper in (10.8, 10.9], so the reshaped peak lands inside the original range.
                offset = offset * 0.9;
                Random rand = new Random();
                double iLow = conc * (1 - offset + rand.NextDouble() * 0.01);
                double iUpper = conc * (1 + offset - rand.NextDouble() * 0.01);
                double aLow = 0;
                double aUpper = 0;
                // Converts the concentration bounds into target areas through the freshly fitted
                // curve. With linear Values [2, 1], iLow 9.1 becomes an area of 19.2. A leading
                // coefficient of 0, or an unlisted curve type, makes the concentration bounds
                // serve directly as area bounds.
                CalibCurve curve = this.CalcCalibCurve(peak.name);
                switch (curve.Type)
                {
                    case CalibCurveType.Linear:
                        if (curve.Values[0] == 0)
                        {
                            aLow = iLow;
                            aUpper = iUpper;
                        }
                        else
                        {
                            aLow = curve.Values[0] * iLow + curve.Values[1];
                            aUpper = curve.Values[0] * iUpper + curve.Values[1];
                        }
                        break;
                    case CalibCurveType.Quadratic:
                        if (curve.Values[0] == 0)
                        {
                            aLow = iLow;
                            aUpper = iUpper;
                        }
                        else
                        {
                            aLow = curve.Values[0] * iLow * iLow + curve.Values[1] * iLow + curve.Values[2];
                            aUpper = curve.Values[0] * iUpper * iUpper + curve.Values[1] * iUpper + curve.Values[2];
                        }
                        break;
                    case CalibCurveType.Log:
                        if (curve.Values[0] == 0)
                        {
                            aLow = iLow;
                            aUpper = iUpper;
                        }
                        else
                        {
                            aLow = curve.Values[0] * iLow + curve.Values[1];
                            aUpper = curve.Values[0] * iUpper + curve.Values[1];
                        }
                        break;
                    default:
                        aLow = iLow;
                        aUpper = iUpper;
                        break;
                }

                // Counts the passes of each reshaping loop, which stops after 1000 passes even if
                // the target area has not been reached.
                int dead = 0;

                //根据物质的浓度对峰面积进行缩小放大
                if (peak.area > aUpper)
                {
                    // Shrinks the peak until its area fits under aUpper or the end index reaches
                    // the apex. Each pass changes one edge, rebuilds the baseline and recomputes
                    // the area.
                    while (peak.area > aUpper && peak.endIndex > peak.apexIndex && dead < 1000)
                    {
                        dead++;
                        // An edge shared with a neighbouring peak is reset to UNKNOWN, so it can
                        // be moved like a dropped edge in this pass.
                        if (_result.List.Find(a => a.beginIndex == peak.endIndex) != null)
                        {
                            peak.endType = EdgeType.UNKNOWN;
                        }
                        if (_result.List.Find(a => a.endIndex == peak.beginIndex) != null)
                        {
                            peak.beginType = EdgeType.UNKNOWN;
                        }
                        // Raises the lower baseline end by 0.03. If it passes the raw signal at
                        // that point, the edge steps one point inward and is marked MANUAL.
                        // Otherwise it stays in place and is marked DROP. For edges of any other
                        // type, the boundary index itself moves inward along lineBase.
                        if (peak.beginBase <= peak.endBase && (peak.beginType == EdgeType.DROP || peak.beginType == EdgeType.UNKNOWN))
                        {
                            peak.beginBase += 0.03;
                            if (peak.beginBase > lineRaw.Points[peak.beginIndex].Y)
                            {
                                peak.beginIndex++;
                                peak.beginType = EdgeType.MANUAL;
                            }
                            else
                            {
                                peak.beginType = EdgeType.DROP;
                            }
                        }
                        else if (peak.beginBase >= peak.endBase && (peak.endType == EdgeType.DROP || peak.endType == EdgeType.UNKNOWN))
                        {
                            peak.endBase += 0.03;
                            if (peak.endBase > lineRaw.Points[peak.endIndex].Y)
                            {
                                peak.endIndex--;
                                peak.endType = EdgeType.MANUAL;
                            }
                            else
                            {
                                peak.endType = EdgeType.DROP;
                            }
                        }
                        else if (peak.beginBase < peak.endBase)
                        {
                            peak.beginIndex += 1;
                            peak.beginTime = lineBase.Points[peak.beginIndex].X;
                            peak.beginBase = lineBase.Points[peak.beginIndex].Y;
                        }
                        else
                        {
                            peak.endIndex -= 1;
                            peak.endTime = lineBase.Points[peak.endIndex].X;
                            peak.endBase = lineBase.Points[peak.endIndex].Y;
                        }
                        // The baseline must be rebuilt before the area is recomputed, because
                        // CalcPeakArea measures the area between lineRaw and the updated lineBase.
                        CalcPeakBaseline(lineRaw, ref this.lineBase, peak);
                        peak.area = CalcPeakArea(this.lineRaw, this.lineBase, peak);
                    }
                }
                else if (peak.area < aLow)
                {
                    // Limits how far the end can grow: it may move past its start by as many
                    // points as lie between apex and end. With apex 100 and end 120, the end may
                    // reach 140.
                    double maxPointX = 2 * peak.endIndex - peak.apexIndex;
                    while (peak.area < aLow && peak.endIndex < maxPointX && dead < 1000)
                    {
                        dead++;
                        if (_result.List.Find(a => a.beginIndex == peak.endIndex) != null)
                        {
                            peak.endType = EdgeType.UNKNOWN;
                        }
                        if (_result.List.Find(a => a.endIndex == peak.beginIndex) != null)
                        {
                            peak.beginType = EdgeType.UNKNOWN;
                        }
                        // Lowers a dropped or unknown edge by 0.03 per pass, with the begin edge
                        // tried first. Once the begin edge is DROP, every later pass takes this
                        // branch, so the end edge and the indices change only when the begin edge
                        // is some other type.
                        if (peak.beginType == EdgeType.DROP || peak.beginType == EdgeType.UNKNOWN)
                        {
                            peak.beginBase -= 0.03;
                            peak.beginType = EdgeType.DROP;
                        }
                        else if (peak.endType == EdgeType.DROP || peak.endType == EdgeType.UNKNOWN)
                        {
                            peak.endBase -= 0.03;
                            peak.endType = EdgeType.DROP;
                        }
                        else if (peak.beginBase > peak.endBase)
                        {
                            peak.beginIndex -= 1;
                            peak.beginTime = lineBase.Points[peak.beginIndex].X;
                            peak.beginBase = lineBase.Points[peak.beginIndex].Y;
                        }
                        else
                        {
                            peak.endIndex += 1;
                            peak.endTime = lineBase.Points[peak.endIndex].X;
                            peak.endBase = lineBase.Points[peak.endIndex].Y;
                        }
                        CalcPeakBaseline(this.lineRaw, ref this.lineBase, peak);
                        peak.area = CalcPeakArea(this.lineRaw, this.lineBase, peak);
                    }
                }

                //生成手动积分事件
                ManualEvent e = new ManualEvent();
                // Records the apex time and the raw signal height at the apex. This apex event is
                // appended without any check.
                e.EventType = ManualEventType.CORR_APEX;
                e.Values.Add(peak.apexTime);
                e.Values.Add(lineRaw.Points[peak.apexIndex].Y);
                this._manual.List.Add(e);

                // Records the final edges as a baseline correction. It is appended only if
                // CalcManualBaseline accepts it.
                e = new ManualEvent();
                e.EventType = ManualEventType.CORR_BASE;
                e.Values.Add(peak.beginTime);
                e.Values.Add(peak.beginBase);
                e.Values.Add(peak.endTime);
                e.Values.Add(peak.endBase);
                if (this.CalcManualBaseline(e))
                {
                    this._manual.List.Add(e);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Applies a baseline drawn between the peak's begin and end points. On success it records
        /// the event, drops named peaks left with zero area (unnamed zero-area peaks stay), and
        /// recomputes the real peaks against the calibration table.
        /// </summary>
        public bool ManualAddPeak(PeakStruct peak)
        {
            try
            {
                ManualEvent e = new ManualEvent();
                e.EventType = ManualEventType.CORR_BASE;
                e.Values.Add(peak.beginTime);
                e.Values.Add(peak.beginBase);
                e.Values.Add(peak.endTime);
                e.Values.Add(peak.endBase);
                bool r = this.CalcManualBaseline(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    this._result.List.RemoveAll(a => !string.IsNullOrEmpty(a.name) && a.area == 0);
                    CalcRealPeaks(_calibs, this._result.List);
                }

                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Applies the begin and end points through CalcManualBaseline3Point as a CORR_2BASE event.
        /// It records the event and recomputes the peaks only if the application succeeds.
        /// </summary>
        public bool ManualChangePeak(PeakStruct peak)
        {
            try
            {
                ManualEvent e = new ManualEvent();
                e.EventType = ManualEventType.CORR_2BASE;
                e.Values.Add(peak.beginTime);
                e.Values.Add(peak.beginBase);
                e.Values.Add(peak.endTime);
                e.Values.Add(peak.endBase);
                bool r = this.CalcManualBaseline3Point(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    CalcRealPeaks(_calibs, this._result.List);
                }
                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Splits a peak at the given time. The event goes into the manual list, and the peaks are
        /// recomputed, only when CalcManualSplitPeak succeeds.
        /// </summary>
        public bool ManualSplitPeak(double time)
        {
            try
            {
                ManualEvent e = new ManualEvent();
                e.EventType = ManualEventType.CORR_SPLIT;
                e.Values.Add(time);
                bool r = this.CalcManualSplitPeak(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    CalcRealPeaks(_calibs, this._result.List);
                }
                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Marks a shoulder peak at the given time. The event is recorded, and the peaks
        /// recomputed, only when CalcManualShapeShoulder succeeds.
        /// </summary>
        public bool ManualShoulderPeak(double time)
        {
            try
            {
                ManualEvent e = new ManualEvent();
                e.EventType = ManualEventType.CORR_SHOULDER;
                e.Values.Add(time);
                bool r = this.CalcManualShapeShoulder(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    CalcRealPeaks(_calibs, this._result.List);
                }
                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Defines a rider peak by its begin and end times and base values. The event is recorded,
        /// and the peaks recomputed, only when CalcManualRider succeeds.
        /// </summary>
        public bool ManualRiderPeak(PeakStruct p)
        {
            try
            {
                ManualEvent e = new ManualEvent()
                {
                    EventType = ManualEventType.CORR_SHOULDER_RIDE,
                    Values = new List<double> { p.beginTime, p.beginBase, p.endTime, p.endBase }
                };

                bool r = this.CalcManualRider(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    CalcRealPeaks(_calibs, this._result.List);
                }
                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Erases the peak at the given time. It reuses the CORR_APEX event type with a single time
        /// value, whereas ManualChange2Conc stores an apex time and a height under that same type.
        /// </summary>
        public bool ManualErasePeak(double time)
        {
            try
            {
                ManualEvent e = new ManualEvent();
                e.EventType = ManualEventType.CORR_APEX;
                e.Values.Add(time);
                bool r = this.CalcManualErasePeak(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    CalcRealPeaks(_calibs, this._result.List);
                }
                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Erases the peaks between the two times as one CORR_APEX2 event. The event is recorded,
        /// and the peaks recomputed, only when CalcManualErasePeaks succeeds.
        /// </summary>
        public bool ManualErasePeaks(double begintime, double endtime)
        {
            try
            {
                ManualEvent e = new ManualEvent();
                e.EventType = ManualEventType.CORR_APEX2;
                e.Values.Add(begintime);
                e.Values.Add(endtime);
                bool r = this.CalcManualErasePeaks(e);
                if (r)
                {
                    this._manual.List.Add(e);
                    CalcRealPeaks(_calibs, this._result.List);
                }
                return r;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Appends a text annotation to the manual table without any validation. It returns false
        /// only if the append throws, for example when Texts is null.
        /// </summary>
        public bool ManualAddText(TextEvent text)
        {
            try
            {
                this._manual.Texts.Add(text);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        #endregion

    }
}
