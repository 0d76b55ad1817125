/*
 * Loads a chromatogram, shapes the plotted traces and runs the quantitation steps on integrated
 * peaks. The static methods work on shared PeakStruct lists and calibration tables and change
 * peaks in place: unknown-compound concentrations, sample and internal-standard coefficients, and
 * normalisation. An instance carries one channel. SetRawDataPath loads the raw trace, minus a
 * stored reference baseline when one exists. RefreshData copies a ChannelDataPackage's tables in
 * through the Set* methods, runs DataAnalyze, then writes the raw and base lines back into the
 * package. Event-name lookups all search EventDefines by enum ID string or by description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelteTor.DataDef;
using PelteTor.Logger;
using OxyPlot.Series;
using OxyPlot;
using PelteTor.Common;
using PelteTor.Modules;
using System.IO;
using System.Xml.Serialization;

namespace PelteTor.Chroma.Algorithm
{
    public partial class ChromAlgorithm : IChromaAlgorithm
    {
        /// <summary>
        /// Read in the constructor from a language XML file named after the runtime type. If the
        /// read throws, this field stays null.
        /// </summary>
        protected ViewState _viewCfg;
        // 存在原始数据的文件路径名
        private string _rawdatapath = "";        
        /// <summary>
        /// Set only by SetRawDataPath. It is true when a reference baseline file was found next to
        /// the raw data and held at least one point.
        /// </summary>
        private bool _useRefBaseline = false;

        #region 内在数据
        /// <summary>
        /// 集成事件表
        /// </summary>
        IntegEvents _events = new IntegEvents();
        /// <summary>
        /// 定标表
        /// </summary>
        IntegCalibs _calibs = new IntegCalibs();
        /// <summary>
        /// 手动集成表
        /// </summary>
        IntegManual _manual = new IntegManual();
        /// <summary>
        /// 集成结果表
        /// </summary>
        IntegResult _result = new IntegResult();
        /// <summary>
        /// 柱塞泵，初始状态及运行过程中状态变化
        /// </summary>
        MColumnStatus _colStatus = new MColumnStatus();
        /// <summary>
        /// 重新处理的标记
        /// </summary>
        bool HasRedeal { get; set; } = false;
        /// <summary>
        /// 通道信息
        /// </summary>
        ChannelInfo _chanInfo = new ChannelInfo();
        #endregion

        #region 过程信号线
        /// <summary>
        /// 原始数据线
        /// </summary>
        LineSeries lineRaw = new LineSeries();
        /// <summary>
        /// 经过去噪的原始数据线
        /// </summary>
        LineSeries lineRMS = new LineSeries();
        /// <summary>
        /// 平滑后的数据线
        /// </summary>
        LineSeries lineSmooth = new LineSeries();
        /// <summary>
        /// 五次中心点平滑后数据线
        /// </summary>
        LineSeries lineSmooth51 = new LineSeries();
        /// <summary>
        /// 基线数据
        /// </summary>
        LineSeries lineBase = new LineSeries();
        /// <summary>
        /// 一阶差分或二阶中心点差分
        /// </summary>
        LineSeries LineFstDiff = new LineSeries();
        /// <summary>
        /// 一阶滤波后的差分，或二阶差分
        /// </summary>
        LineSeries LineFstFilterDiff = new LineSeries();
        /// <summary>
        /// 二阶差分，或差分滤波后的二阶中心点差分
        /// </summary>
        LineSeries LineSecDiff = new LineSeries();
        /// <summary>
        /// 波谷
        /// </summary>
        List<PeakStruct> _valleys = new List<PeakStruct>();
        /// <summary>
        /// 事件点索引 （必须是按时间排序的）
        /// </summary>
        List<IEventIndex> _eventIndexs = new List<IEventIndex>();
        /// <summary>
        /// 时间单位
        /// </summary>
        string _defaultUnit = "";
        #endregion

        #region 系统构建
        /// <summary>
        /// A failure here is logged rather than thrown, so the object is always constructed,
        /// possibly without view configuration.
        /// </summary>
        public ChromAlgorithm()
        {
            try
            {
                // GetType() with no arguments resolves to object.GetType, not to the static
                // GetType(string) below. It yields the namespace-qualified name of the actual
                // (possibly derived) class.
                string vstName = GetType().ToString();
                _viewCfg = mConfig.XmlRead<ViewState>(mConfig.GetRootPath() + "/SysCfg/Language/" + vstName + ".xml", false);

                // Runs after the XML read. If that read throws, InitLines is skipped and the
                // series keep OxyPlot's default styling.
                InitLines();
            }
            catch(Exception e)
            {
                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
            }
        }
        #endregion

        #region 定标计算及定标算法
        /// <summary>
        /// Gives every unnamed peak with CalibValue &gt; 0 a concentration from one coefficient and
        /// copies units from a reference peak. The coefficient and reference peak are chosen by
        /// cfg.CalibType or cfg.CpdName.
        /// </summary>
        public static bool CalcUnknownCpd(CalibUnkownCpdCfg cfg, List<IntegResult> results, List<PeakStruct> calibs)
        {
            try
            {
                bool ret = false;
                // The merged list is used only to search for a reference peak. The assignment loop
                // below walks the original results, so the same peak objects get updated.
                IntegResult resultBranch = new IntegResult();
                // 合并
                for (int m = 0; m < results.Count; m++)
                {
                    resultBranch.List.AddRange(results[m].List);
                }
                // 获得系数
                double coef = 0;
                PeakStruct caliber = null;
                // Left mode uses coefficient 0, so matching peaks end with rawCon 0. The first
                // named peak still supplies the unit.
                if (cfg.CalibType == UnknownCpdCalibType.Left)
                {
                    coef = 0;
                    caliber = resultBranch.List.Find(a =>
                    {
                        return !string.IsNullOrWhiteSpace(a.name);
                    });
                }
                else if (cfg.CalibType == UnknownCpdCalibType.Right)
                {
                    // Right mode uses cfg.Factor. The unit source is the first named result peak,
                    // or else the first calibration entry if any exist.
                    caliber = resultBranch.List.Find(a =>
                    {
                        return !string.IsNullOrWhiteSpace(a.name);
                    });
                    if (caliber == null)
                    {
                         if(calibs.Count > 0)
                        {
                            caliber = calibs[0];
                        }
                    }
                    coef = cfg.Factor;
                }
                else if(string.IsNullOrEmpty(cfg.CpdName) == false)
                {
                    caliber = resultBranch.List.Find(a =>
                    {
                        return a.name == cfg.CpdName;
                    });
                    if (caliber != null)
                    {
                        coef = caliber.conFactor;
                    }
                }
                // 赋值
                foreach (IntegResult res in results)
                {
                    foreach (PeakStruct peak in res.List)
                    {
                        if (string.IsNullOrEmpty(peak.name) && peak.CalibValue > 0)
                        {
                            // Example: CalibValue 1200 with coef 0.005 gives rawCon 6 and
                            // conFactor 0.005.
                            peak.rawCon = peak.CalibValue * coef;
                            peak.conFactor = coef;

                            if (caliber != null)
                            {
                                peak.unitFactor = caliber.unitFactor;
                                peak.unit = caliber.unit;
                            }
                            else if (string.IsNullOrEmpty(cfg.CpdName) == false)
                            {
                                PeakStruct calib = calibs.Find(a =>
                                {
                                    return a.name == cfg.CpdName;
                                });
                                if (calib != null)
                                {
                                    peak.unitFactor = calib.unitFactor;
                                    peak.unit = calib.unit;
                                }
                            }
                        }
                    }
                }
                // True means the pass completed, not that any peak was changed.
                ret = true;

                return ret;
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// Builds a two-letter code: the first letter is from beginType, the second from endType.
        /// DrawDrop or Inverted gives "V" and anything else gives "B". Example: begin Normal, end
        /// DrawDrop gives "BV".
        /// </summary>
        public static string ConvertPeakType(PeakStruct peak)
        {
            try
            {
                string str = "";
                switch (peak.beginType)
                {
                    case EdgeType.DrawDrop:
                    case EdgeType.Inverted:
                        str += "V";
                        break;
                    case EdgeType.Normal:
                    default:
                        str += "B";
                        break;
                }
                switch (peak.endType)
                {
                    case EdgeType.DrawDrop:
                    case EdgeType.Inverted:
                        str += "V";
                        break;
                    case EdgeType.Normal:
                    default:
                        str += "B";
                        break;
                }
                return str;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            // Reached only when the switch throws, for example on a null peak.
            return "BB";
        }
        /// <summary>
        /// 填充标样配置
        /// </summary>
        /// <param name="info"></param>
        /// <param name="calib"></param>
        /// <returns></returns>
        public static bool InitSampleCoefCfg(DataInfo info, IntegCalibs calib)
        {
            // Fills the missing parts of the sample configuration. It fills in the bound sequence
            // item, the coefficient config and the internal-standard list, but never overwrites
            // any that already exist.
            try
            {
                if (calib == null)
                {
                    return false;
                }

                //1. item
                if(info.BindSeqItem == null)
                {
                    // A placeholder item is stored back on info, so later calls and callers see
                    // the same "Unknown" entry.
                    info.BindSeqItem = new SeqItem()
                    {
                        SampleName = "Unknown",
                        MtdName = "Unknown",
                        ProcessMtd = "Unknown",
                    };
                }
                SeqItem item = info.BindSeqItem;
                //2. table
                if (calib.SampleCoefCfg == null)
                {
                    // Volume, weight and dilution are copied from the sequence item only when the
                    // config is first created. Later item changes do not flow in here.
                    calib.SampleCoefCfg = new CalibSampleCoefCfg()
                    {
                        Volume = item.Volume,
                        Weight = item.Weight,
                        DilutionRatio = item.Dilution,
                    };
                }
                // The internal-standard list is built once. Later additions and removals go
                // through RefreshSampleInstds.
                if(calib.SampleCoefCfg.IntStds == null)
                {
                    calib.SampleCoefCfg.IntStds = new List<PeakStruct>();
                    // The first curve flagged IsStd acts as the primary internal standard that the
                    // other standards are scaled against.
                    CalibCurve curveInstd = calib.Curve.FirstOrDefault(a =>
                    {
                        return a.IsStd;
                    });
                    if (curveInstd != null)
                    {
                        PeakStruct peakInstd = calib.List.FirstOrDefault(a =>
                        {
                            return a.name == curveInstd.Name && a.level == 1;
                        });
                        if (peakInstd != null)
                        {
                            // An item IntStd of 0 is treated as unset. It is then filled from the
                            // level-1 calibration amount, which changes the bound sequence item.
                            if (item.IntStd == 0)
                            {
                                item.IntStd = peakInstd.rawCon;
                            }
                            calib.SampleCoefCfg.IntStds.Add(new PeakStruct()
                            {
                                name = curveInstd.Name,
                                rawCon = item.IntStd,//已经是级别1的强度
                            });
                            double fInstd = peakInstd == null ? 1 : peakInstd.rawCon;
                            // The other standards get the sample amount scaled by their level-1
                            // ratio to the primary standard. Example: item IntStd 50, primary
                            // level-1 rawCon 10 and other level-1 rawCon 20 give 50 * 20 / 10 =
                            // 100.
                            List<CalibCurve> stds = calib.Curve.FindAll(a =>
                            {
                                return a.IsStd && a.Name != curveInstd.Name;
                            });
                            if (stds != null)
                            {
                                foreach (CalibCurve curve in stds)
                                {
                                    PeakStruct peak = calib.List.FirstOrDefault(a =>
                                    {
                                        return a.name == curve.Name && a.level == 1;
                                    });
                                    // A standard with no level-1 calibration peak is treated as
                                    // having amount 1 in this ratio.
                                    double f = peak == null ? 1 : peak.rawCon;
                                    calib.SampleCoefCfg.IntStds.Add(new PeakStruct()
                                    {
                                        name = curve.Name,
                                        rawCon = item.IntStd * f / fInstd,//已经是级别1的强度
                                    });
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;

        }
        /// <summary>
        /// 标样内标系数
        /// </summary>
        /// <param name="calib"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static double GetSampleInstdCoef(IntegCalibs calib, string name)
        {
            // Returns the sample internal-standard amount divided by the level-1 calibration
            // amount of the compound's standard. It falls back to 1 when no coefficient applies.
            try
            {
                CalibCurve curve = calib.Curve.FirstOrDefault(a =>
                {
                    return a.Name == name;
                });
                if (curve == null)
                {
                    return 1;
                }
                // Only curves of type MainStdCurve are corrected. All other curve types get a
                // neutral factor of 1.
                if (curve.MtdType != CalibMtdType.MainStdCurve)
                {
                    return 1;
                }
                // A standard curve is referenced to itself, and any other curve to its StdCpd.
                string stdname = curve.IsStd ? curve.Name : curve.StdCpd;
                PeakStruct peakStd = calib.List.FirstOrDefault(a =>
                {
                    return a.name == stdname && a.level == 1;
                });
                PeakStruct peakSampleInstd = calib.SampleCoefCfg.IntStds.FirstOrDefault(a =>
                {
                    return a.name == stdname;
                });
                if(peakStd != null && peakSampleInstd != null)
                {
                    // Example: sample standard 60 over calibration standard 40 gives 1.5. If
                    // SampleCoefCfg is null, the thrown exception is logged and 1 is returned.
                    return peakSampleInstd.rawCon / peakStd.rawCon;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return 1;

        }
        /// <summary>
        /// 刷新标样内标
        /// </summary>
        /// <param name="calib"></param>
        /// <returns></returns>
        public static bool RefreshSampleInstds(IntegCalibs calib)
        {
            try
            {
                //1. now clean
                CalibSampleCoefCfg cfg = calib.SampleCoefCfg;
                // Iterates backwards so that RemoveAt does not shift unvisited entries and skip
                // any.
                for (int i = cfg.IntStds.Count - 1; i >= 0; i--)
                {
                    // Drops entries whose name no longer matches a curve flagged IsStd.
                    CalibCurve curveInstd = calib.Curve.Find(a =>
                    {
                        return a.Name == cfg.IntStds[i].name && a.IsStd;
                    });
                    if (curveInstd == null)
                    {
                        cfg.IntStds.RemoveAt(i);
                    }
                }
                //2. plus not include
                foreach (CalibCurve curve in calib.Curve)
                {
                    // Adds each IsStd curve not yet listed, defaulting its amount to the level-1
                    // calibration rawCon. Standards with no level-1 peak are skipped.
                    if (curve.IsStd)
                    {
                        PeakStruct peakInListStd = cfg.IntStds.Find(a =>
                        {
                            return a.name == curve.Name; 
                        });
                        if (peakInListStd == null)
                        {
                            PeakStruct peakCalib = calib.List.FirstOrDefault(a =>
                            {
                                return a.name == curve.Name && a.level == 1;
                            });
                            if (peakCalib == null)
                            {
                                continue;
                            }
                            calib.SampleCoefCfg.IntStds.Add(new PeakStruct()
                            {
                                name = peakCalib.name,
                                rawCon = peakCalib.rawCon, 
                            });
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// 标样计算
        /// </summary>
        /// <param name="calib"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public static bool CalcSampleCoef(IntegCalibs calib, List<IntegResult> results)
        {
            try
            {
                // The standard list is synchronised first so GetSampleInstdCoef sees the current
                // standards. The scaling below runs whatever this returns, and this result is what
                // the method reports.
                bool flag = RefreshSampleInstds(calib);

                CalibSampleCoefCfg cfg = calib.SampleCoefCfg;
                // Example: dilution 10 and weight 0.5 give a multiplier of 5. If either is 0, the
                // multiplier becomes 1.
                double denominator = cfg.DilutionRatio * cfg.Weight;
                if (denominator == 0)
                {
                    denominator = 1;
                }
                foreach (IntegResult res in results)
                {
                    foreach (PeakStruct peak in res.List)
                    {
                        // Scales rawCon in place. Example: rawCon 2, multiplier 5 and standard
                        // coefficient 1.5 give 15. Each further call multiplies again, so this
                        // must run once per fresh result set.
                        peak.rawCon = peak.rawCon * denominator * GetSampleInstdCoef(calib, peak.name);
                    }
                }

                return flag;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// 分流计算
        /// </summary>
        /// <param name="cfg"></param>
        /// <param name="results"></param>
        /// <returns></returns>
        public static bool CalcNormal(CalibNormalCfg cfg, List<IntegResult> results)
        {
            try
            {
                // A disabled config reports success without touching any peak.
                if(cfg.Enable == false)
                {
                    return true;
                }
                bool flag = true;
                IntegResult resultBranch = new IntegResult();
                for (int m = 0; m < results.Count; m++)
                {
                    resultBranch.List.AddRange(results[m].List);
                }
                if(string.IsNullOrEmpty(cfg.PercentFormula) == false)
                {
                    // A temporary peak carries the percent formula, which is evaluated against all
                    // channels' peaks. Only a positive result replaces cfg.Percent; otherwise the
                    // earlier value is kept.
                    PeakStruct peak = new PeakStruct()
                    {
                        name = "Percent",
                        formula = cfg.PercentFormula,
                    };
                    double d = CalcPeakRawConFormula(resultBranch.List, peak);
                    if (d > 0)
                    {
                        cfg.Percent = d;
                    }
                }
                // SingleChannel normalises each result list against its own total. The flags are
                // ANDed, so one failing channel makes the whole call false.
                if (cfg.SingleChannel)
                {
                    foreach (IntegResult res in results)
                    {
                        flag &= CalcNormal(cfg, res.List);
                    }
                }
                else
                {
                    flag = CalcNormal(cfg, resultBranch.List);
                }
                return flag;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// 分流计算
        /// </summary>
        public static bool CalcNormal(CalibNormalCfg cfg, List<PeakStruct> peaks)
        {
            try
            {
                // The denominator is the sum of the chosen measure over peaks not in
                // ExcludedDatas. Con and CalibCon both use rawCon times unitFactor, and an
                // unlisted NormalType adds 0.
                double denominator = 0.0;
                foreach (PeakStruct peak in peaks)
                {
                    if (!cfg.ExcludedDatas.Contains(peak.name))
                    {
                        double v = 0.0;
                        switch (cfg.NormalType)
                        {
                            case CalibNormalType.Con:
                            case CalibNormalType.CalibCon:
                                v = peak.rawCon * peak.unitFactor;
                                break;
                            case CalibNormalType.Area:
                                v = peak.area;
                                break;
                            case CalibNormalType.Height:
                                v = peak.height;
                                break;
                        }
                        denominator += v;
                    }
                }
                // A zero total becomes 1 to avoid dividing by zero. Each normalCon then equals its
                // raw measure times Percent.
                if (denominator == 0)
                {
                    denominator = 1;
                }
                if(cfg.Percent != 0)
                {
                    // Dividing the total by Percent scales the outputs to sum to Percent. Example:
                    // areas 30 and 70 with Percent 100 give a denominator of 1 and normalCon
                    // values 30 and 70. With Percent 1 they are 0.3 and 0.7.
                    denominator = denominator / cfg.Percent;
                }
                // Excluded peaks still get a normalCon, computed against the total of the included
                // peaks.
                foreach (PeakStruct peak in peaks)
                {
                    switch (cfg.NormalType)
                    {
                        case CalibNormalType.Con:
                        case CalibNormalType.CalibCon:
                            peak.normalCon = peak.rawCon * peak.unitFactor / denominator;
                            break;
                        case CalibNormalType.Area:
                            peak.normalCon = peak.area / denominator;
                            break;
                        case CalibNormalType.Height:
                            peak.normalCon = peak.height / denominator;
                            break;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        #endregion

        #region 信号处理算法
        /// <summary>
        /// 数据抽稀
        /// </summary>
        public void Decimate(List<ScreenPoint> input, List<ScreenPoint> output)
        {
            // Empty or null input leaves output untouched. Output is appended to, never cleared.
            if (input == null || input.Count == 0)
            {
                return;
            }

            ScreenPoint childStart = input[0];
            // Coordinates are rounded to whole screen pixels, so each output point stands for one
            // pixel column.
            double lastLineX = Math.Round(childStart.X);
            double lastLineY = Math.Round(childStart.Y);
            double lastEndY = lastLineY;
            double lastStartY = lastLineY;

            for (int i = 1; i < input.Count; i++)
            {
                childStart = input[i];
                double currPointX = Math.Round(childStart.X);
                double currPointY = Math.Round(childStart.Y);
                // When the rounded X changes, one point is emitted for the previous column, using
                // the first Y seen in it. The last column is not emitted after the loop. Example:
                // X values 0.2, 0.4, 1.1, 1.3 round to 0, 0, 1, 1 and produce only (0, first Y).
                if (currPointX != lastLineX)
                {
                    output.Add(new ScreenPoint(lastLineX, lastStartY));
                    lastEndY = lastStartY = currPointY;
                    lastLineX = currPointX;
                }
            }
        }
        #endregion

        #region 显示刷新
        private void InitLines()
        {
            // Decimator.Decimate is OxyPlot's own static decimator, not the instance Decimate
            // method above.
            lineRaw.Decimator = Decimator.Decimate;
            lineRMS.Decimator = Decimator.Decimate;
            lineSmooth.Decimator = Decimator.Decimate;
            LineFstDiff.Decimator = Decimator.Decimate;
            LineFstFilterDiff.Decimator = Decimator.Decimate;
            LineSecDiff.Decimator = Decimator.Decimate;
            lineBase.Decimator = Decimator.Decimate;

            lineRaw.StrokeThickness = 1;
            lineRMS.StrokeThickness = 1;
            lineSmooth.StrokeThickness = 1;
            LineFstDiff.StrokeThickness = 1;
            LineFstFilterDiff.StrokeThickness = 1;
            LineSecDiff.StrokeThickness = 1;
            lineBase.StrokeThickness = 1;

            lineRaw.Color = OxyColors.Blue;
            lineRMS.Color = OxyColors.Pink;
            lineSmooth.Color = OxyColors.Red;
            LineFstDiff.Color = OxyColors.Red;
            LineFstFilterDiff.Color = OxyColors.Blue;
            LineSecDiff.Color = OxyColors.Purple;
            lineBase.Color = OxyColors.White;
        }
        /// <summary>
        /// Clears the raw trace as well. SetRawDataPath calls this before loading so old points
        /// never mix with new ones.
        /// </summary>
        private void ClearAllLine()
        {
            lineRaw.Points.Clear();
            ClearAllLineExceptRaw();
        }
        /// <summary>
        /// Keeps the loaded raw trace and empties every derived trace, so a re-analysis can rebuild
        /// them from the same input.
        /// </summary>
        private void ClearAllLineExceptRaw()
        {
            lineRMS.Points.Clear();
            lineSmooth.Points.Clear();
            LineFstDiff.Points.Clear();
            LineFstFilterDiff.Points.Clear();
            LineSecDiff.Points.Clear();
            lineBase.Points.Clear();
        }
        #endregion

        #region DataAnalyze
        public void Run(bool reDeal)
        {
            // The reDeal flag is passed straight through to DataAnalyze.
            DataAnalyze(reDeal);
        }
        #endregion

        #region IChromaAlgorithm
        /// <summary>
        /// Makes one IntegEvent per definition. Name is the enum ID string, Type is the full CLR
        /// type name from Type.ToString, and Time starts at 0.
        /// </summary>
        public static List<IntegEvent> GetEventList()
        {
            return EventDefines.Select(a =>
            {
                return new IntegEvent()
                {
                    Name = a.ID.ToString(),
                    Type = a.ValueType.ToString(),
                    Value = a.DefaultValue,
                    Time = 0d,
                };
            }).ToList();
        }
        public List<IntegEvent> GetIntegSelections()
        {
            return GetEventList();
        }
        public List<IntegEvent> GetTimingIntegSelections()
        {
            // Only definitions marked Changeable are offered for timed events.
            return EventDefines.Where(a=>a.Changeable).Select(a =>
            {
                return new IntegEvent()
                {
                    Name = a.ID.ToString(),
                    Type = a.ValueType.ToString(),
                    Value = a.DefaultValue,
                    Time = 0d,
                };
            }).ToList();
        }
        public bool IsUseRefBaseline()
        {
            return _useRefBaseline;
        }
        public static string CalcRefBaselinePath(string path)
        {
            // String.Replace changes every ".raw" occurrence. Example: "D:/runs/run.raw" becomes
            // "D:/runs/run_baseline.raw". A path without ".raw" is returned unchanged.
            return path.Replace(".raw", "_baseline.raw");
        }
        public string GetRefBaselinePath(string datapath = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(datapath))
                {
                    // An empty argument falls back to the path recorded by the last successful
                    // SetRawDataPath.
                    datapath = _rawdatapath;
                }
                return CalcRefBaselinePath(datapath);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return "";
        }
        public bool SaveRefBaseline(string path = "")
        {
            try
            {
                // The destination is always derived from the current raw data path; the argument
                // is only the source. An empty argument deletes an existing baseline, and a
                // missing source file changes nothing but still returns true.
                string path1 = GetRefBaselinePath("");
                if (string.IsNullOrWhiteSpace(path) && File.Exists(path1))
                {
                    File.Delete(path1);
                }
                else if(!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Copy(path, path1, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            return false;
        }
        /// <summary>
        /// 刷新类型
        /// </summary>
        public static void RefreshIntegTypes(List<IntegEvent> events)
        {
            //本地数据
            List<IntegEvent> typeEvents = GetEventList();
            // 语言
            List<string> langs = EnumExtension.GetDescs<IChromaEventID>(null);

            // Names that match a localised description are translated back to the enum ID string.
            // Type is then refreshed from the definitions, and unmatched events keep their
            // existing Type.
            foreach (IntegEvent item in events)
            {
                string lang = langs.FirstOrDefault(a =>
                {
                    return a == item.Name;
                });
                if (lang != null)
                {
                    item.Name = EnumExtension.ParseFromDesc<IChromaEventID>(lang, null).ToString();
                }
                IntegEvent typeEvent = typeEvents.Find(a =>
                {
                    return a.Name == item.Name;
                });
                if (typeEvent != null)
                {
                    item.Type = typeEvent.Type;
                }
            }
        }
        /// <summary>
        /// 处理数据
        /// </summary>
        /// <param name="cdata"></param>
        /// <returns></returns>
        public bool RefreshData(ref ChannelDataPackage cdata, bool reDeal)
        {
            //1. set info
            _chanInfo = cdata.Info;
            // Info and all tables must be set before Run so the analysis works on this package.
            // The parameters are passed by ref so the setters may replace the package's objects.
            SetColumnStatus(ref cdata.Info.ColStatus);
            //2.datas
            SetIntegResult(ref cdata.Results);
            SetRawData(cdata.Plot.RawLine);
            SetIntegEventTable(ref cdata.Events);
            SetIntegCalibTable(ref cdata.Calibs);
            SetIntegManualTable(ref cdata.Manuals);
            //3.calculate
            Run(reDeal);
            // The raw line is written back after Run, so the package receives the plotted trace,
            // including any reference-baseline subtraction.
            cdata.Plot.RawLine = GetRawLine();
            cdata.Plot.BaseLine = GetBaseLine();

            return true;
        }
        /// <summary>
        /// 展开为文本
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        /// <param name="timeunit"></param>
        /// <param name="timeformat"></param>
        /// <param name="dataformat"></param>
        public static void ChangeRaw2Txt(string src, string dest, string timeunit, string timeformat, string dataformat)
        {
            StreamWriter write = null;

            try
            {
                // If loading fails or returns null, the exception is logged and no partial line is
                // written.
                DateValues vals = DataDefiner.File2DateValues(src);

                write = new StreamWriter(dest, false, System.Text.Encoding.UTF8);

                for (int i = 0; i < vals.List.Count; i++)
                {
                    double time = vals.List[i].Time;

                    if(timeunit == "s")
                    {
                        // Times are multiplied by 60 only when the unit is exactly "s". Example:
                        // 1.5 becomes 90. Any other unit string writes the times unchanged.
                        time *= 60;
                    }
                    // Each line is time and value separated by a tab, formatted with the given
                    // .NET format strings.
                    write.WriteLine(time.ToString(timeformat) + "\t" + vals.List[i].Value.ToString(dataformat));
                }

                write.Close();
                write = null;
            }
            catch (Exception e)
            {
                // On failure the writer is closed, and the lines already written stay in the
                // destination file.
                if (write != null)
                {
                    write.Close();
                }

                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
            }
        }
        /// <summary>
        /// 刷新定性通道
        /// </summary>
        /// <param name="newPeaks"></param>
        /// <param name="calibPath"></param>
        /// <returns></returns>
        public static void RefreshCalibRT(List<PeakStruct> newPeaks, string calibPath)
        {
            try
            {
                // Copies apex times of named peaks onto the level-1 calibration entries with the
                // same name, then rewrites the calibration file.
                if (newPeaks == null || File.Exists(calibPath) == false)
                {
                    return;
                }
                IntegCalibs calib = mConfig.XmlRead(calibPath, typeof(IntegCalibs), false) as IntegCalibs;

                if (calib == null)
                {
                    return;
                }
                foreach (PeakStruct peak in newPeaks)
                {
                    if (string.IsNullOrEmpty(peak.name) == false)
                    {
                        PeakStruct cpeak = calib.List.Find(a =>
                        {
                            return a.name == peak.name && a.level == 1;
                        });
                        if (cpeak != null)
                        {
                            cpeak.apexTime = peak.apexTime;
                        }
                    }
                }

                // The file is rewritten even when no name matched.
                mConfig.XmlWrite(calibPath, calib, null);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
            }
        }
        /// <summary>
        /// 刷新定性峰
        /// </summary>
        /// <param name="peakPath"></param>
        /// <param name="calibPath"></param>
        /// <returns></returns>
        public static void RefreshCalibRT(string peakPath, string calibPath)
        {
            try
            {
                if (File.Exists(peakPath) == false || File.Exists(calibPath) == false)
                {
                    return;
                }
                IntegResult result = mConfig.XmlRead(peakPath, typeof(IntegResult), false) as IntegResult;

                if (result == null)
                {
                    return;
                }
                // The peak file's result list goes through the overload above, so the same level-1
                // name matching applies.
                RefreshCalibRT(result.List, calibPath);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
            }
        }
        public bool IsIngEvent(string name)
        {
            IntegEventDef cfg = EventDefines.Find(a =>
            {
                // A name matches either the enum ID string or its description text, so both stored
                // and displayed names are accepted.
                return a.ID.ToString() == name || a.ID.GetDescription(null, true) == name;
            });
            return cfg != null;
        }
        public static Type GetType(string str)
        {
            IntegEventDef cfg = EventDefines.Find(a =>
            {
                return a.ID.ToString() == str || a.ID.GetDescription(null, true) == str;
            });
            if(cfg != null)
            {
                return cfg.ValueType;
            }
            // Unknown names are treated as double-valued events.
            return typeof(double);
        }
        public static string GetEventFormat(string name)
        {
            IntegEventDef cfg = EventDefines.Find(a =>
            {
                return a.ID.ToString() == name || a.ID.GetDescription(null, true) == name;
            });
            if (cfg != null)
            {
                return cfg.Format;
            }
            // Unknown names get an empty format string.
            return "";
        }
        public static string GetDefaultValue(string str)
        {
            IntegEventDef cfg = EventDefines.Find(a =>
            {
                return a.ID.ToString() == str || a.ID.GetDescription(null, true) == str;
            });
            if (cfg != null)
            {
                return cfg.DefaultValue;
            }
            // Unknown names get an empty default value.
            return "";
        }
        /// <summary>
        /// 缺省单位
        /// </summary>
        /// <param name="unit"></param>
        public void SetDefaultUnit(string unit)
        {
            _defaultUnit = unit;
        }
        /// <summary>
        /// 加载本地数据（画图）
        /// </summary>
        /// <param name="path"></param>
        public void SetRawDataPath(string path)
        {
            // Clearing happens first, so a failed load leaves empty traces while _rawdatapath
            // keeps its previous value.
            ClearAllLine();

            DateValues vals = DataDefiner.File2DateValues(path);
            if (vals == null)
            {
                return;
            }
            _rawdatapath = path;
            // The title is the name of the containing folder. Example: "D:/runs/S01/ch1.raw" gives
            // "S01".
            lineRaw.Title = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(path).TrimEnd('/'));

            // This reads the _rawdatapath just set, so the baseline is looked up next to the new
            // file.
            string pathBaseline = GetRefBaselinePath();
            DateValues valsBaseline = null;
            if (File.Exists(pathBaseline))
            {
                valsBaseline = DataDefiner.File2DateValues(pathBaseline);
            }
            _useRefBaseline = valsBaseline != null && valsBaseline.List.Count > 0;
            if (_useRefBaseline)
            {
                for (int i = 0; i < vals.List.Count; i++)
                {
                    // Points are subtracted by position, not by time. If the baseline is shorter,
                    // its last value is reused. Example: with 5 data points and 3 baseline points,
                    // points 3 and 4 subtract baseline point 2.
                    if (i < valsBaseline.List.Count)
                    {
                        lineRaw.Points.Add(new DataPoint(vals.List[i].Time, vals.List[i].Value - valsBaseline.List[i].Value));
                    }
                    else
                    {
                        lineRaw.Points.Add(new DataPoint(vals.List[i].Time, vals.List[i].Value - valsBaseline.List[valsBaseline.List.Count - 1].Value));
                    }
                }
            }
            else
            {
                for (int i = 0; i < vals.List.Count; i++)
                {
                    lineRaw.Points.Add(new DataPoint(vals.List[i].Time, vals.List[i].Value));
                }
            }
        }
        #endregion
    }

}
