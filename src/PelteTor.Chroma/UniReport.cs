/*
 * Builds a chromatography run report: it collects rows for sample info, results, groups,
 * calibrations, curves, plots, integration events, instrument steps, multi-run statistics and
 * parameters out of a main data package and a set of other packages. InitReport (or
 * LoadReportForInit followed by LoadReportForLongTaskAsync) reads the report settings file into a
 * name-keyed map and then fills each list field through a Get/Set pair. Export later builds an
 * RDLC template through ReportCreater, which calls back into InitReportData. That callback filters
 * the stored lists by the settings, adds total rows and wraps each list as a named data set.
 * Because InitReportData reads and trims the list fields in place, an Init call must come before
 * Export.
 */
namespace PelteTor.Chroma
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using PelteTor.Chroma.Algorithm;
    using PelteTor.Chroma.Models;
    using PelteTor.Common;
    using PelteTor.DataDef;
    using PelteTor.Logger;
    using PelteTor.Modules;
    using Microsoft.Reporting.NETCore;
    using OxyPlot;
    using OxyPlot.Series;
    using OxyPlot.SkiaSharp;
    using Newtonsoft.Json;

    public class UniReport
    {
        /// <summary>
        /// Backing field for GetInstance; it is created lazily on first request, and the public
        /// constructor still allows separate instances.
        /// </summary>
        private static UniReport _self;

        /// <summary>
        /// Name of the channel kept when single-signal output is selected; InitReport and
        /// LoadReportForInit set it last, from the channel index they are given.
        /// </summary>
        private string _nowChannel = "";

        /// <summary>
        /// Report settings keyed by their name, rebuilt on every InitCfgFile call; items with a
        /// blank name are skipped, and a later item with a repeated name replaces the earlier one.
        /// </summary>
        private Dictionary<string, ViewItem> _cfgIndexs = [];

        private ReportInfo _info = new ReportInfo();
        /// <summary>
        /// The section lists start empty and are swapped for new instances by the Set methods, so a
        /// reference taken from a property before an Init call keeps pointing at the old list.
        /// </summary>
        private List<ReportResult> _results = [];
        private List<ReportResult> _unknownPeaks = [];
        private List<ReportResult> _groupres = [];
        private List<ReportResult> _calibs = [];
        private List<ReportCalibCurve> _curves = [];
        private List<ReportPlotInfo> _plots = [];
        private List<ReportIntegEvent> _integs = [];
        private List<ReportInstrInfo> _instrs = [];
        private List<ReportResult> _multChrom = [];
        private List<ReportPlotInfo> _multPlots = [];
        private List<ReportInstrInfo> _params = [];
        private List<ReportInstrInfo> _paramImages = [];

        /// <summary>
        /// Whole deserialized settings document; only its BindList is read, to fill _cfgIndexs.
        /// </summary>
        private ViewState _reportcfg;

        /// <summary>
        /// Base directory for generated files; the curve images go under its Report/Curve folder,
        /// while the plot images and the RDLC template use mConfig.GetRootPath() directly.
        /// </summary>
        public string SourcePath { get; set; } = mConfig.GetRootPath();

        private PelteTorLocalizer Localizer { get; set; }

        /// <summary>
        /// Read again from the static current language on each access, so the methods copy it into
        /// a local once before their loops.
        /// </summary>
        private LanguageDef Lan => PelteTorLocalizer.CurrentLanguage;

        public ReportInfo Info => _info;

        public List<ReportResult> Results => _results;

        public List<ReportResult> UnknownPeaks => _unknownPeaks;

        public List<ReportResult> GroupRes => _groupres;

        public List<ReportResult> Calibs => _calibs;

        public List<ReportCalibCurve> Curves => _curves;

        public List<ReportPlotInfo> Plots => _plots;

        public List<ReportIntegEvent> Integs => _integs;

        public List<ReportInstrInfo> Instrs => _instrs;

        public List<ReportResult> MultChrom => _multChrom;

        public List<ReportPlotInfo> MultPlots => _multPlots;

        public List<ReportInstrInfo> Params => _params;

        public List<ReportInstrInfo> ParamImages => _paramImages;

        /// <summary>
        /// Package whose channels and results feed every single-run section; it must be set by an
        /// Init call before any Get method or Export runs.
        /// </summary>
        public ChromDataPackage MainData { get; set; }

        public List<ChromDataPackage> OtherDatas { get; set; }

        public Dictionary<string, ViewItem> CfgItems => _cfgIndexs;

        public UniReport()
        {
            // The localizer is keyed by this class's type name, and it supplies the translated
            // labels such as the total-row compound name.
            Localizer = new PelteTorLocalizer(typeof(UniReport).ToString());
        }

        /// <summary>
        /// Returns one shared instance, creating it on the first call; the check and the assignment
        /// are not synchronized.
        /// </summary>
        public static UniReport GetInstance()
        {
            if (_self == null)
                _self = new UniReport();
            return _self;
        }

        /// <summary>
        /// Builds the RDLC template and data sources, renders them in the requested format and
        /// writes the bytes to the path. It returns that path, or an empty string if any step
        /// throws, after logging the error.
        /// </summary>
        public string Export(string path = "/Temp/report.xlsx", string type = "EXCELOPENXML")
        {
            try
            {

                LocalReport report = new LocalReport();
                // Lets the rendered report load images from files, such as the plot and curve PNG
                // paths stored in the rows.
                report.EnableExternalImages = true;
                // A null path becomes an empty string, which fails when the FileStream is opened
                // and so ends in the catch with an empty return.
                string realpath = path ?? "";
                // The old file is removed first because OpenOrCreate would otherwise keep any
                // bytes of a longer earlier report past the end of the new content.
                if (File.Exists(realpath))
                    File.Delete(realpath);
                // Filling the data sources also runs InitReportData, so the settings filters are
                // applied to the stored lists at this point.
                InitReportTemplate(report);
                byte[] stream = report.Render(type);
                using FileStream file = new FileStream(realpath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                file.Write(stream);
                file.Flush();
                file.Close();
                return realpath;
            }
            catch (Exception ex)
            {
                PelteTor.Logger.Log.Error(ex);
            }
            return "";
        }

        /// <summary>
        /// Refreshes every report section from the given packages, including synchronous generation
        /// of the calibration curve images. index picks the entry of MainData.ChromInfo.List whose
        /// name becomes the single-signal channel.
        /// </summary>
        public void InitReport(ChromDataPackage mainData, List<ChromDataPackage> otherDatas, int index)
        {
            try
            {
                // The source directory is created up front because curve generation deletes and
                // recreates a folder below it.
                if (!Directory.Exists(SourcePath))
                {
                    Directory.CreateDirectory(SourcePath);
                }

                // The settings must be loaded before the getters, because SetReportInfo indexes
                // _cfgIndexs directly and several getters read CfgItems.
                InitCfgFile(mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml");

                MainData = mainData;
                OtherDatas = otherDatas;
                // Each step runs only if all earlier ones finished; a throw anywhere jumps to the
                // catch, and the later sections keep the values they had before.
                SetReportInfo(GetReportInfo());
                SetReportPlot(GetReportPlot(MainData));
                SetReportResult(GetReportResult(CfgItems));
                SetReportGroup(GetReportGroup());
                SetReportInteg(GetReportInteg());
                SetReportCalib(GetReportCalib());
                SetReportCalibCurve(GetReportCalibCurve(CfgItems));
                SetReportInstrInfo(GetReportInstrInfo());
                // The multi-run statistics come from otherDatas, while every other section is
                // built from MainData.
                SetReportMultChrom(GetReportMultChrom(otherDatas, CfgItems));
                SetReportMultPlot(GetReportMultPlot());
                SetReportParamInfo(GetReportParamInfo());

                // The index is only checked here, after all sections are filled; an out-of-range
                // value throws and leaves the previous channel name in place.
                SetNowChannel(MainData.ChromInfo.List[index].Name);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Same sequence as InitReport but without the calibration curves, which
        /// LoadReportForLongTaskAsync builds afterwards with cancellation support.
        /// </summary>
        public void LoadReportForInit(ChromDataPackage mainData, List<ChromDataPackage> otherDatas, int index)
        {
            try
            {
                if (!Directory.Exists(SourcePath))
                {
                    Directory.CreateDirectory(SourcePath);
                }

                InitCfgFile(mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml");

                MainData = mainData;
                OtherDatas = otherDatas;
                SetReportInfo(GetReportInfo());
                SetReportPlot(GetReportPlot(MainData));
                SetReportResult(GetReportResult(CfgItems));
                SetReportGroup(GetReportGroup());
                SetReportInteg(GetReportInteg());
                SetReportCalib(GetReportCalib());
                SetReportInstrInfo(GetReportInstrInfo());
                SetReportMultChrom(GetReportMultChrom(otherDatas, CfgItems));
                SetReportMultPlot(GetReportMultPlot());
                SetReportParamInfo(GetReportParamInfo());

                SetNowChannel(MainData.ChromInfo.List[index].Name);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Generates the calibration curve rows and images for one channel, or for all channels
        /// when index is -1. It returns true only when they were stored. On cancellation, failed
        /// image generation or an exception it returns false, and the previous curve list stays. It
        /// reads CfgItems as the last InitCfgFile left them, so it belongs after LoadReportForInit.
        /// </summary>
        public async Task<bool> LoadReportForLongTaskAsync(ChromDataPackage mainData, List<ChromDataPackage> otherDatas, int index, CancellationToken token)
        {
            try
            {
                var cur = await GetReportCalibCurveAsync(mainData, CfgItems, index, token);
                if (cur == null)
                {
                    return false;
                }
                SetReportCalibCurve(cur);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        #region 添加运行时独有的报告内容

        /// <summary>
        /// Appends a total row to the list after removing any earlier total row, so repeated calls
        /// do not count a total twice.
        /// </summary>
        public void AddTotalResult(List<ReportResult> results)
        {
            // The decimal format comes from the comboDecimal setting when present, otherwise three
            // decimals are used.
            string format = "0.000";
            if (CfgItems.ContainsKey("comboDecimal"))
            {
                format = CfgItems["comboDecimal"].mString;
            }
            double sumRawCons = 0;
            double sumAreas = 0;
            double sumProp = 0;
            // The total row is recognised by its localized compound name, the same value assigned
            // below.
            results.RemoveAll(a => a.Compound == Localizer["【合计】"]);
            string unit = "";
            double factor = 1;
            // The unit of the first named row is the reference; raw concentrations are rescaled
            // into it. With no named rows the first row's unit is used, and with an empty list the
            // unit stays empty and the factor stays 1.
            var fuq = results.Find(a => !string.IsNullOrEmpty(a.Compound));
            if (fuq != null)
            {
                unit = fuq.Unit;
                factor = Convert.ToDouble(fuq.UnitFactor);
            }
            else if (results.Count > 0)
            {
                unit = results[0].Unit;
                factor = Convert.ToDouble(results[0].UnitFactor);
            }
            foreach (var result in results)
            {
                // Each raw concentration is converted through the ratio of unit factors. For
                // example, a reference factor of 1000 with rows of 2 at factor 1000 and 500 at
                // factor 1 gives 2 + 0.5 = 2.5.
                sumRawCons += Convert.ToDouble(result.RawCon) * Convert.ToDouble(result.UnitFactor) / factor;
                sumAreas += Convert.ToDouble(result.Area);
                // Normalized concentration strings may carry a percent sign, which is stripped
                // before parsing.
                sumProp += Convert.ToDouble(result.NormalCon.Replace("%", ""));
            }
            // An empty input still gets a total row, with all sums shown as zero in the chosen
            // format.
            ReportResult sumUpResult = new ReportResult();
            sumUpResult.Area = sumAreas.ToString(format);
            sumUpResult.Channel = "-----";
            sumUpResult.Compound = Localizer["【合计】"];
            sumUpResult.RawCon = sumRawCons.ToString(format);
            sumUpResult.RT = "-----";
            sumUpResult.PeakHeight = "-----";
            sumUpResult.Unit = unit;
            sumUpResult.NormalCon = sumProp.ToString(format);
            results.Add(sumUpResult);
        }

        #endregion

        /// <summary>
        /// Returns an empty list, so the common report function adds no data-set templates through
        /// this hook.
        /// </summary>
        public List<RepDataSetType> GenReportDataTemplate(ReportT rt)
        {
            return new List<RepDataSetType>();
        }
        private List<object> GenReportViewTemplate(ReportT t, ref double top)
        {
            return new List<object>();
        }

        /// <summary>
        /// Called by ReportCreater as the data function of the common report. It works on the
        /// stored list fields rather than on its arguments. The filters run in a fixed order:
        /// channel, unknown peaks, uncalibrated rows, zero rows, totals, multi-run rows, then
        /// parameters. The resulting lists are returned as named data sets.
        /// </summary>
        public List<ReportData> InitReportData(ChromDataPackage data, List<ChromDataPackage> others, List<ReportData> rdatas)
        {
            var datas = new List<ReportData>();
            try
            {
                // In single-signal mode every section keeps only the rows of the channel chosen at
                // initialization.
                if (GetCfgBool("radioSignalSingle"))
                    RemoveOtherChannel(_nowChannel);
                if (!GetCfgBool("checkShowUnknown"))
                {
                    // After each RemoveAt the index steps back, so the element that slides into
                    // the freed slot is checked too.
                    for (var i = 0; i < _results.Count; i++)
                    {
                        if (string.IsNullOrEmpty(_results[i].Compound))
                        {
                            _results.RemoveAt(i);
                            i--;
                        }
                    }
                }
                // When unknown peaks get their own table, the unnamed rows move out of the results
                // into _unknownPeaks, which then gets its own total row.
                if (GetCfgBool("checkShowUnknown") && GetCfgBool("checkUnknownTable"))
                {
                    _unknownPeaks.Clear();//因为工作站保留了所有峰所有直接从结果中提取未知峰
                    for (var i = 0; i < _results.Count; i++)
                    {
                        if (string.IsNullOrEmpty(_results[i].Compound))
                        {
                            _unknownPeaks.Add(_results[i]);
                            _results.RemoveAt(i);
                            i--;
                        }
                    }
                    AddTotalResult(_unknownPeaks);
                }
                // Hiding uncalibrated compounds drops unnamed rows, plus named rows with zero raw
                // concentration whose first calibration entry of the same name also has zero raw
                // concentration and a formula without "<".
                if (!GetCfgBool("checkShowUnCalib"))
                {
                    for (var i = 0; i < _results.Count; i++)
                    {
                        if (string.IsNullOrEmpty(_results[i].Compound))
                        {
                            _results.RemoveAt(i);
                            i--;
                        }
                        else if (Convert.ToDouble(_results[i].RawCon) == 0)
                        {
                            // The calibration match is by compound name only, so the first entry
                            // found may belong to any channel.
                            var ind = _calibs.FindIndex(b => b.Compound == _results[i].Compound);
                            if (ind >= 0 && Convert.ToDouble(_calibs[ind].RawCon) == 0 && !_calibs[ind].Formula.Contains("<"))
                            {
                                _results.RemoveAt(i);
                                i--;
                            }
                        }
                    }
                }
                // Drops every result whose raw concentration parses to zero, named or not.
                if (GetCfgBool("checkHideZeroCpd"))
                {
                    for (int i = 0; i < _results.Count; i++)
                    {
                        if (Convert.ToDouble(_results[i].RawCon) == 0)
                        {
                            _results.RemoveAt(i);
                            i--;
                        }
                    }
                }
                // The total is added after all filters, so it sums only the rows that remain
                // visible.
                AddTotalResult(_results);//仅处理色谱结果中的合计

                // For multi-run rows with zero raw concentration, unnamed rows go. A named row
                // stays when any calibration entry for that compound has a nonzero raw
                // concentration or when the first entry's formula contains "<".
                if (!GetCfgBool("checkMUnCalib"))
                {
                    for (int i = 0; i < _multChrom.Count; i++)
                    {
                        if (Convert.ToDouble(_multChrom[i].RawCon) == 0)
                        {
                            if (string.IsNullOrEmpty(_multChrom[i].Compound))
                            {
                                _multChrom.RemoveAt(i);
                                i--;
                            }
                            else
                            {
                                var ind = _calibs.FindAll(b => b.Compound == _multChrom[i].Compound);
                                if (ind != null && ind.Count > 0)
                                {
                                    bool isc = false;
                                    foreach (var c in ind)
                                    {
                                        if (Convert.ToDouble(c.RawCon) != 0)
                                        {
                                            isc = true;
                                            break;
                                        }
                                    }
                                    if (!isc && !ind[0].Formula.Contains("<"))
                                    {
                                        _multChrom.RemoveAt(i);
                                        i--;
                                    }
                                }
                            }
                        }
                    }
                }
                // A parameter is kept only when the setting named "check" plus its name is true;
                // for a parameter named Foo that is checkFoo, and a missing setting counts as
                // false.
                for (int i = 0; i < _params.Count; i++)
                {
                    var des = "check" + _params[i].Name;
                    if (!GetCfgBool(des))
                    {
                        _params.RemoveAt(i);
                        i--;
                    }
                }
                // Parameters whose text contains ".png", ".bmp" or ".jpg" anywhere move to the
                // image list; SetReportParamInfo resets that list on each Init call.
                for (int i = 0; i < _params.Count; i++)
                {
                    if (_params[i].Context.Contains(".png") || _params[i].Context.Contains(".bmp") || _params[i].Context.Contains(".jpg"))
                    {
                        _paramImages.Add(_params[i]);
                        _params.RemoveAt(i);
                        i--;
                    }
                }
                // The names given here are the data set names the generated template binds to.
                datas.Add(new ReportData() { Name = "DataSetInstrInfo", Value = _instrs });
                datas.Add(new ReportData() { Name = "DataSetInfo", Value = new List<ReportInfo>() { _info } as object });
                datas.Add(new ReportData() { Name = "DataSetResult", Value = _results });
                datas.Add(new ReportData() { Name = "DataSetUnknownPeaks", Value = _unknownPeaks });
                datas.Add(new ReportData() { Name = "DataSetGroupRes", Value = _groupres });
                datas.Add(new ReportData() { Name = "DataSetPlot", Value = _plots });
                datas.Add(new ReportData() { Name = "DataSetInteg", Value = _integs });
                datas.Add(new ReportData() { Name = "DataSetCalib", Value = _calibs });
                datas.Add(new ReportData() { Name = "DataSetCalibCurve", Value = _curves });
                datas.Add(new ReportData() { Name = "DataSetMultChrom", Value = _multChrom });
                datas.Add(new ReportData() { Name = "DataSetMultPlot", Value = _multPlots });
                datas.Add(new ReportData() { Name = "DataSetParam", Value = _params });
                datas.Add(new ReportData() { Name = "DataSetImage", Value = _paramImages });
            }
            catch (Exception ex)
            {
                // The data sets are only added after all filtering, so a failure during filtering
                // returns an empty list.
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return datas;
        }

        /// <summary>
        /// Writes the generated RDLC to Report/Temp.rdlc under the root path and loads it into the
        /// report. It then replaces the report's data sources with those gathered by ReportCreater
        /// from the common function and from each plugin model.
        /// </summary>
        public void InitReportTemplate(LocalReport report)
        {
            string path = mConfig.GetRootPath() + "/Report/Temp.rdlc";
            ReportCreater reportCreater = new ReportCreater()
            {
                MainData = MainData,
                OtherDatas = OtherDatas,
                Layout = ReportLayout.GetInstance().UsrCfg
            };
            // Registers the common report callbacks, which supply the settings-filtered sections
            // built from this instance's fields.
            reportCreater.AddReportFuncs([
                new ReportGenFunc
                {
                    Name="CommonReportFunc",
                    DataTemplateFunc = GenReportDataTemplate,
                    ViewTemplateFunc= GenReportViewTemplate,
                    DataFunc=InitReportData
                },
            ]);
            // Each loaded plugin model can add its own report functions, and so its own data sets,
            // to the same template.
            foreach (var model in ChromPluginManager.GetInstance().Models)
            {
                reportCreater.AddReportFuncs(model.GetReportGenFuncs());
            }
            // The template layout is built from the same settings file that InitCfgFile reads.
            ReportT repT = reportCreater.CreateTemplate(mConfig.GetRootPath() + "/UsrCfg/ViewReportSet.xml");
            mConfig.XmlWrite(path, repT.GenRDLC(), repT.Xmlns);
            report.ReportPath = path;
            var datas = reportCreater.GetReportDatas();
            // Clearing first keeps data sources from an earlier export from piling up.
            report.DataSources.Clear();
            foreach (var rd in datas)
            {
                report.DataSources.Add(new ReportDataSource() { Name = rd.Name, Value = rd.Value });
            }
        }

        /// <summary>
        /// Loads the settings document and indexes its bind items by name; a load result that is
        /// not a ViewState makes the loop throw, which the callers catch.
        /// </summary>
        private void InitCfgFile(string cfgPath)
        {
            _reportcfg = mConfig.XmlRead(cfgPath, typeof(ViewState), false) as ViewState;
            _cfgIndexs.Clear();
            for (var i = 0; i < _reportcfg.BindList.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(_reportcfg.BindList[i].name))
                    _cfgIndexs[_reportcfg.BindList[i].name] = _reportcfg.BindList[i];
            }
        }

        /// <summary>
        /// Returns the boolean of a named setting, or false when the name is absent or the lookup
        /// throws.
        /// </summary>
        private bool GetCfgBool(string name)
        {
            try
            {
                ViewItem vi = null;
                if (_cfgIndexs.TryGetValue(name, out vi))
                {
                    return vi.mBool;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Removes from each section the rows whose channel (or plot name) differs from the given
        /// one.
        /// </summary>
        private void RemoveOtherChannel(string nowChannel)
        {
            for (int i = 0; i < _results.Count; i++)
            {
                if (_results[i].Channel != nowChannel)
                {
                    _results.RemoveAt(i);
                    i--;
                }
            }
            // Other channels' multi-run rows go, but separator rows and rows with an empty channel
            // stay. A row at position 0 is removed when its channel is empty or contains the
            // separator followed by ">". Because the index then returns to 0, a run of such rows
            // at the front is removed one after another.
            for (int i = 0; i < _multChrom.Count; i++)
            {
                string justChecker = "------------";
                if (_multChrom[i].Channel != nowChannel && !_multChrom[i].Channel.Contains(justChecker) && _multChrom[i].Channel != "")
                {
                    _multChrom.RemoveAt(i);
                    i--;
                }
                else if (_multChrom[i].Channel.Contains(justChecker + ">") && i == 0)
                {
                    _multChrom.RemoveAt(i);
                    i--;
                }
                else if (_multChrom[i].Channel == "" && i == 0)
                {
                    _multChrom.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < _calibs.Count; i++)
            {
                if (_calibs[i].Channel != nowChannel)
                {
                    _calibs.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < _curves.Count; i++)
            {
                if (_curves[i].Channel != nowChannel)
                {
                    _curves.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < _plots.Count; i++)
            {
                if (_plots[i].PlotName != nowChannel)
                {
                    _plots.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < _multPlots.Count; i++)
            {
                if (_multPlots[i].PlotName != nowChannel)
                {
                    _multPlots.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < _integs.Count; i++)
            {
                if (_integs[i].Channel != nowChannel)
                {
                    _integs.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Stores the info and overrides company and title from the textCorpName and textTitle
        /// settings; a missing key throws KeyNotFoundException.
        /// </summary>
        public void SetReportInfo(ReportInfo info)
        {
            _info = info;
            _info.CorpName = _cfgIndexs["textCorpName"].mString;
            _info.ReportName = _cfgIndexs["textTitle"].mString;
            // With serial-number titles enabled, a nonempty serial from the service data is
            // prefixed with two spaces between; for example serial A1 and title Report give "A1
            // Report".
            if (_cfgIndexs["checkTitleSN"].mBool)
            {
                var s = Sqliter.GetInstance().GetServiceData("P5100");
                if (s != null && s.SN != "")
                {
                    _info.ReportName = s.SN + "  " + _info.ReportName;
                }
            }
        }

        public void SetReportPlot(List<ReportPlotInfo> plots)
        {
            // Stores the given list itself, not a copy, as do the setters below.
            _plots = plots;
        }


        public void SetReportResult(List<ReportResult> results)
        {
            _results = results;
        }

        public void SetUnknownPeaks(List<ReportResult> unknowns)
        {
            _unknownPeaks = unknowns;
        }

        public void SetReportGroup(List<ReportResult> group)
        {
            _groupres = group;
        }

        public void SetReportMultChrom(List<ReportResult> multChrom)
        {
            _multChrom = multChrom;
        }

        public void SetReportMultPlot(List<ReportPlotInfo> plots)
        {
            // The incoming plot list is logged as JSON before it is stored.
            Log.Info("_multPlots:" + JsonConvert.SerializeObject(plots));
            _multPlots = plots;
        }

        public void SetReportInteg(List<ReportIntegEvent> integs)
        {
            _integs = integs;
        }

        public void SetReportCalib(List<ReportResult> calib)
        {
            _calibs = calib;
        }

        public void SetReportInstrInfo(List<ReportInstrInfo> instr)
        {
            _instrs = instr;
        }

        public void SetReportParamInfo(List<ReportInstrInfo> p)
        {
            _params = p;
            // The image list starts empty because InitReportData refills it by moving image
            // parameters out of _params.
            _paramImages = [];
        }

        public void SetReportCalibCurve(List<ReportCalibCurve> curves)
        {
            _curves = curves;
        }

        public void SetNowChannel(string c)
        {
            _nowChannel = c;
        }

        /// <summary>
        /// Maps the run's header data into a single info row; any exception is logged and null is
        /// returned.
        /// </summary>
        private ReportInfo GetReportInfo()
        {
            try
            {
                DataInfo info = MainData.ChromInfo;
                ReportInfo out_info = new ReportInfo();
                out_info.AnalyzeMtd = info.CalibSource;
                // Trailing slashes and backslashes are trimmed for display, so "runs/A01/" becomes
                // "runs/A01".
                out_info.DataPath = info.RawPath.TrimEnd('/').TrimEnd('\\');
                out_info.InletTime = info.Time;
                out_info.SampleName = info.Sample;
                out_info.Operator = info.Operator;
                // The method name is read from Method.xml under the untrimmed raw path.
                out_info.ControlMtd = MtdInterface.GetInstance().GetMtdName(info.RawPath + "/Method.xml"); 
                out_info.ControlDev = info.AcqDeviceSN;
                // Empty device serials and an empty processing time are shown as a single space.
                if (string.IsNullOrEmpty(out_info.ControlDev))
                    out_info.ControlDev = " ";
                out_info.AnalyzeDev = info.ProcDeviceSN;
                if (string.IsNullOrEmpty(out_info.AnalyzeDev))
                    out_info.AnalyzeDev = " ";
                out_info.LastAdjustTime = info.LastProcTime;
                if (string.IsNullOrEmpty(out_info.LastAdjustTime))
                    out_info.LastAdjustTime = " ";
                // The sample coefficients come from the first channel's calibration settings, so a
                // package without channels throws and the method returns null.
                var calpara = MainData.Channels[0].Calibs.SampleCoefCfg;
                out_info.SampleCoef = $"{Localizer["样品量"]}: {calpara.Volume}         {Localizer["乘积因子"]}: {calpara.Weight}         {Localizer["稀释倍数"]}: {calpara.DilutionRatio}";
                return out_info;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Lists the run method as two header rows (name and run time), one empty spacer row, then
        /// one row per method step. Errors are logged and whatever rows were built so far are
        /// returned.
        /// </summary>
        private List<ReportInstrInfo> GetReportInstrInfo()
        {
            List<ReportInstrInfo> list = [];
            var strlocl = new PelteTorLocalizer(typeof(DataStruct).ToString(), Lan);//运行时语言是个静态值，不能清掉
            try
            {
                var info = MainData.ChromInfo;
                MtdValues runMtd = MainData.RunMtd;
                list.Add(new ReportInstrInfo()
                {
                    Name = Localizer["方法名称"],
                    Time = "****",
                    Context = runMtd.Name,
                });
                list.Add(new ReportInstrInfo()
                {
                    Name = Localizer["运行时间"],
                    Time = "****",
                    Context = runMtd.Time.ToString("0.00") + "min",
                });
                list.Add(new ReportInstrInfo() { Name = "", Time = "", Context = "", });
                // Sorts the method's own step list in place, by time and then by name for equal
                // times.
                runMtd.List.Sort((a, b) =>
                {
                    if (a.Time > b.Time) return 1;
                    if (a.Time < b.Time) return -1;
                    return string.Compare(a.Name, b.Name);
                });
                foreach (var item in runMtd.List)
                {
                    ReportInstrInfo rit = new ReportInstrInfo();
                    rit.Name = strlocl[item.Name];
                    // A step at time zero is labelled with the localized initial-state text
                    // instead of a number.
                    if (item.Time == 0)
                        rit.Time = Localizer["初始状态"];
                    else
                        rit.Time = item.Time.ToString("0.00");
                    rit.Context = MtdInterface.ParamToString(item, strlocl);
                    list.Add(rit);
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }

        /// <summary>
        /// Copies each parameter's name and comment into a row; on error the rows built so far are
        /// returned.
        /// </summary>
        private List<ReportInstrInfo> GetReportParamInfo()
        {
            List<ReportInstrInfo> list = [];
            try
            {
                foreach (var item in MainData.ChromInfo.ParamInfos)
                {
                    ReportInstrInfo rit = new ReportInstrInfo();
                    rit.Name = item.Name;
                    rit.Context = item.Comment;
                    list.Add(rit);
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }

        /// <summary>
        /// Exports each channel's plot model to Report/plot&lt;name&gt;.png and returns a row for
        /// each channel that was exported. Info entries and UniChroma.PlotModels are paired by
        /// position, so an info list longer than the models throws, and the rows built so far are
        /// returned.
        /// </summary>
        public static List<ReportPlotInfo> GetReportPlot(ChromDataPackage data)
        {
            List<ReportPlotInfo> plots = [];
            try
            {
                for (int i = 0; i < data.ChromInfo.List.Count; i++)
                {
                    var info = data.ChromInfo.List[i];
                    var rep = new ReportPlotInfo();
                    string path = mConfig.GetRootPath() + "/Report/plot" + info.Name + ".png";
                    //调整视图
                    var pm = UniChroma.GetInstance().PlotModels[i];
                    pm.InvalidatePlot(true);
                    bool hasseri = false;
                    // Only a model with at least one line series holding points is exported;
                    // channels without such a series get no plot row.
                    foreach (var s in pm.Series)
                    {
                        if (s is OxyPlot.Series.LineSeries ls)
                        {
                            if (ls.Points.Count > 0)
                            {
                                hasseri = true;
                                break;
                            }
                        }
                    }
                    if (hasseri)
                    {
                        // A model that has not been laid out reports zero size, so 800 by 400
                        // pixels is used instead.
                        double width = (pm.Width > 0 ? pm.Width : 800);
                        double height = (pm.Height > 0 ? pm.Height : 400);
                        // The background is set on the shared model itself, so it stays white
                        // after the export.
                        pm.Background = OxyColors.White;
                        OxyPlot.SkiaSharp.PngExporter.Export(pm, path, Convert.ToInt32(width), Convert.ToInt32(height), 96);
                        rep.PlotName = info.Name;
                        rep.PlotPath = path;
                        plots.Add(rep);
                    }
                }
                return plots;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return plots;
            }
        }

        /// <summary>
        /// Builds one result row per peak across all channels, formatting numbers with the
        /// comboDecimal setting or three decimals.
        /// </summary>
        private List<ReportResult> GetReportResult(Dictionary<string, ViewItem> cfgs)
        {
            List<ReportResult> list = [];
            try
            {
                string format = "0.000";
                if (cfgs.ContainsKey("comboDecimal"))
                {
                    format = cfgs["comboDecimal"].mString;
                }
                // Records for the run's timestamp are read and keyed by name plus time with three
                // decimals; for example name X at 2.5 gives key "X2.500". Rows whose factor is -1
                // are skipped.
                DateTime dt = Convert.ToDateTime(MainData.ChromInfo.Time);
                DataTable dataTable = Sqliter.GetInstance().GetRecord(dt, dt);
                Dictionary<string, double> dics = [];
                for (int i = 0; i < dataTable.Rows.Count; ++i)
                {
                    string name = dataTable.Rows[i][6].ToString();
                    double apptime = Convert.ToDouble(dataTable.Rows[i][8].ToString());
                    var timestr = apptime.ToString("0.000");
                    double factor = Convert.ToDouble(dataTable.Rows[i][13].ToString());
                    if (factor != -1)
                    {
                        dics[name + timestr] = factor;
                    }
                }
                double sumrawCon = 0;
                double sumArea = 0;
                double sumPeak = 0;
                string sumUnit = "";
                double unitfactor = 1;
                // Raw concentrations of named peaks are summed in the unit of the first named
                // peak, while areas and normalized values are summed over all peaks.
                foreach (var data in MainData.Channels)
                {
                    foreach (var res in data.Results.List)
                    {
                        if (!string.IsNullOrEmpty(res.name))
                        {
                            if (string.IsNullOrEmpty(sumUnit))
                            {
                                sumUnit = res.unit;
                                unitfactor = res.unitFactor;
                            }
                            sumrawCon += res.rawCon * res.unitFactor / unitfactor;
                        }
                        sumArea += res.area;
                        sumPeak += res.normalCon;
                    }
                }
                if (sumrawCon == 0)
                    sumrawCon = 1;

                // The row number runs on across channels, starting at 1, so it stays unique within
                // the report.
                int index = 0;
                foreach (var data in MainData.Channels)
                {
                    foreach (var res in data.Results.List)
                    {
                        index++;
                        ReportResult rr = new ReportResult
                        {
                            Area = res.area.ToString(format),
                            Channel = MainData.ChromInfo.List[data.Index].Name,
                            Compound = res.name,
                            RawCon = res.rawCon.ToString(format),
                            RT = res.apexTime.ToString(format),
                            PeakHeight = res.height.ToString(format),
                            Unit = res.unit,
                            NormalCon = res.normalCon.ToString(format),
                            ConFactor = res.ConFactorE,
                            UnitFactor = res.unitFactor.ToString(),
                            Resolution = res.resolution.ToString("0.00"),
                            Index = index.ToString(),
                            PeakType = ChromAlgorithm.ConvertPeakType(res),
                        };
                        // Column efficiency is either the per-meter value truncated to an integer,
                        // or the plain value, depending on the result settings.
                        if (ProChromCfg.GetInstance().UsrCfg.ResultCfg.NeffPerMeter)
                        {
                            rr.Neff = Convert.ToInt32(res.NeffMeter).ToString();
                        }
                        else
                        {
                            rr.Neff = res.Neff.ToString();
                        }
                        rr.SNR = res.SNR.ToString("0.00");
                        rr.Tail = res.tailingFactor.ToString("0.00");
                        rr.K = res.K.ToString("0.00");
                        rr.Formula = res.formula;
                        list.Add(rr);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }

        /// <summary>
        /// Builds one row per peak group, summing area and raw concentration over all channels. A
        /// group's share uses the stored factor for the peak's name-and-time key when one exists,
        /// and otherwise adds the peak's percentage of the total scaled raw concentration.
        /// </summary>
        private List<ReportResult> GetReportGroup()
        {
            List<ReportResult> list = [];
            try
            {
                Dictionary<string, PeakStruct> dics = [];
                DateTime dt = Convert.ToDateTime(MainData.ChromInfo.Time);
                DataTable dataTable = Sqliter.GetInstance().GetRecord(dt, dt);
                Dictionary<string, double> dorder = [];
                for (int i = 0; i < dataTable.Rows.Count; ++i)
                {
                    string name = dataTable.Rows[i][6].ToString();
                    double apptime = Convert.ToDouble(dataTable.Rows[i][8].ToString());
                    var timestr = apptime.ToString("0.000");
                    double factor = Convert.ToDouble(dataTable.Rows[i][13].ToString());
                    if (factor != -1)
                    {
                        dorder[name + timestr] = factor;
                    }
                }
                double sum_rawcon = 0;
                foreach (var data in MainData.Channels)
                {
                    foreach (var res in data.Results.List)
                    {
                        if (!string.IsNullOrEmpty(res.name))
                        {
                            sum_rawcon += res.rawCon * res.unitFactor;
                        }
                    }
                }
                // A zero total becomes 1 so that the percentage below does not divide by zero.
                if (sum_rawcon == 0)
                    sum_rawcon = 1;

                foreach (var data in MainData.Channels)
                {
                    foreach (var res in data.Results.List)
                    {
                        PeakStruct ps = null;
                        if (!string.IsNullOrEmpty(res.group))
                        {
                            // A group is created on its first peak with that peak's unit, and
                            // later peaks only add to it.
                            if (!dics.TryGetValue(res.group, out ps))
                            {
                                dics[res.group] = new PeakStruct { name = res.group, unit = res.unit };
                            }
                            ps = dics[res.group];
                            ps.area += res.area;
                            ps.rawCon += res.rawCon;
                            double p = 0;
                            if (dorder.TryGetValue(res.name + res.apexTime.ToString("0.000"), out p))
                            {
                                ps.conFactor += p;
                            }
                            else
                            {
                                // For example, raw concentration 2 with unit factor 1 against a
                                // total of 8 adds 2 * 1 * 100 / 8 = 25.
                                ps.conFactor += res.rawCon * res.unitFactor * 100 / sum_rawcon;
                            }
                        }
                    }
                }
                foreach (var kv in dics)
                {
                    var value = kv.Value;
                    ReportResult rr = new ReportResult
                    {
                        Area = value.area.ToString("0.000"),
                        Channel = "",
                        Compound = value.name,
                        RawCon = value.rawCon.ToString("0.000"),
                        RT = value.apexTime.ToString("0.000"),
                        PeakHeight = value.height.ToString("0.000"),
                        Unit = value.unit,
                        NormalCon = value.conFactor.ToString("0.0000"),
                    };
                    list.Add(rr);
                }
                // Group rows are sorted by name and have an empty channel, so the single-channel
                // filter does not match them against a channel.
                list.Sort((a, b) => string.Compare(a.Compound, b.Compound));
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }

        }

        /// <summary>
        /// Lists every calibration entry of every channel with its level and formula; on error the
        /// rows built so far are returned.
        /// </summary>
        private List<ReportResult> GetReportCalib()
        {
            List<ReportResult> list = [];
            try
            {
                foreach (var data in MainData.Channels)
                {
                    foreach (var cal in data.Calibs.List)
                    {
                        ReportResult rr = new ReportResult
                        {
                            Area = cal.area.ToString("0.000"),
                            Channel = MainData.ChromInfo.List[data.Index].Name,
                            Compound = cal.name,
                            ConFactor = cal.ConFactorE,
                            RawCon = cal.rawCon.ToString("0.000"),
                            RT = cal.apexTime.ToString("0.000"),
                            PeakHeight = cal.height.ToString("0.000"),
                            Unit = cal.unit,
                            Level = cal.level.ToString(),
                            Formula = cal.formula
                        };
                        list.Add(rr);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }

        /// <summary>
        /// Async form of curve building, limited to one channel index or all channels for -1, and
        /// able to stop through the token. It returns null when image generation reports failure or
        /// anything throws.
        /// </summary>
        private async Task<List<ReportCalibCurve>> GetReportCalibCurveAsync(ChromDataPackage mainData, Dictionary<string, ViewItem> cfgs, int index, CancellationToken token)
        {
            var lan = Lan;// Lan用的时候确定，不然会高频调用XML读取(虽然有缓存)
            bool showCurvePlot = false;
            bool showFormula = false;
            if (cfgs.ContainsKey("checkCurvePlot"))
            {
                showCurvePlot = cfgs["checkCurvePlot"].mBool;
            }
            if (cfgs.ContainsKey("checkCurveFormula"))
            {
                showFormula = cfgs["checkCurveFormula"].mBool;
            }
            List<ReportCalibCurve> list = [];
            try
            {
                // The curve folder is cleared first so images from an earlier report do not
                // remain.
                string dir = SourcePath + "/Report/Curve/";
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                // The loop waits up to 30 checks of 100 ms, about three seconds, for the deleted
                // folder to disappear before it is created again.
                for (int i = 0; i < 30; i++)
                {
                    if (!Directory.Exists(dir))
                        break;
                    Thread.Sleep(100);
                }
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                for (var chan = 0; chan < mainData.Channels.Count; chan++)
                {
                    if (chan == index || index == -1)
                    {
                        ChannelDataPackage data = mainData.Channels[chan];
                        foreach (var cal in data.Calibs.Curve)
                        {
                            ReportCalibCurve rr = new ReportCalibCurve();
                            rr.Channel = mainData.ChromInfo.List[data.Index].Name;
                            rr.Compound = cal.Name;
                            rr.CurveType = cal.Type.GetDescription(lan);
                            rr.ZeroType = cal.Zero.GetDescription(lan);
                            rr.R2 = cal.R2.ToString("0.0000");
                            // Each row points at the file named after the curve's Guid inside the
                            // folder.
                            rr.PlotPath = dir + cal.Guid + ".png";
                            list.Add(rr);
                        }
                        if (showCurvePlot)
                        {
                            var repcur = new ReportCurveCreater();
                            // A failed or cancelled image run ends the method with null instead of
                            // a partial list.
                            if (!(await repcur.GenCurvesAsync(data.Calibs, dir, 300, 300, showFormula, token)).Result)
                            {
                                return null;
                            }
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Synchronous curve building for all channels without cancellation; errors are logged and
        /// the rows built so far are returned.
        /// </summary>
        private List<ReportCalibCurve> GetReportCalibCurve(Dictionary<string, ViewItem> cfgs)
        {
            var lan = Lan;// Lan用的时候确定，不然会高频调用XML读取(虽然有缓存)
            bool showCurvePlot = false;
            bool showFormula = false;
            if (cfgs.ContainsKey("checkCurvePlot"))
            {
                showCurvePlot = cfgs["checkCurvePlot"].mBool;
            }
            if (cfgs.ContainsKey("checkCurveFormula"))
            {
                showFormula = cfgs["checkCurveFormula"].mBool;
            }
            List<ReportCalibCurve> list = [];
            try
            {
                string dir = SourcePath + "/Report/Curve/";
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                for (int i = 0; i < 30; i++)
                {
                    if (!Directory.Exists(dir))
                        break;
                    Thread.Sleep(100);
                }
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                foreach (var data in MainData.Channels)
                {
                    foreach (var cal in data.Calibs.Curve)
                    {
                        ReportCalibCurve rr = new ReportCalibCurve();
                        rr.Channel = MainData.ChromInfo.List[data.Index].Name;
                        rr.Compound = cal.Name;
                        rr.CurveType = cal.Type.GetDescription(lan);
                        rr.ZeroType = cal.Zero.GetDescription(lan);
                        rr.R2 = cal.R2.ToString("0.0000");
                        rr.PlotPath = dir + cal.Guid + ".png";
                        list.Add(rr);
                    }
                    if (showCurvePlot)
                    {
                        ReportCurveCreater repcur = new ReportCurveCreater();
                        repcur.GenCurves(data.Calibs, dir, 300, 300, showFormula);
                    }
                }

                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }

        /// <summary>
        /// Lists every channel's integration events with localized event names; an event name that
        /// is not an IChromaEventID member throws, and the rows built so far are returned.
        /// </summary>
        private List<ReportIntegEvent> GetReportInteg()
        {
            var lan = Lan;
            List<ReportIntegEvent> list = [];
            try
            {
                foreach (var data in MainData.Channels)
                {
                    foreach (var info in data.Events.List)
                    {
                        ReportIntegEvent re = new ReportIntegEvent();
                        re.Channel = MainData.ChromInfo.List[data.Index].Name;
                        re.Name = Enum.Parse<IChromaEventID>(info.Name).GetDescription(lan);
                        re.Context = info.Value;
                        re.Time = info.Time.ToString("0.000");
                        list.Add(re);
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }


        /// <summary>
        /// 多通道报告
        /// </summary>
        private Dictionary<string, MultiChromaCpdInfo> RefreshMultiChromaCpds(List<ChromDataPackage> datas, int chan)
        {
            // For one channel index, collects each named compound's peaks across all packages,
            // together with each package's folder name; every package must have that channel.
            Dictionary<string, MultiChromaCpdInfo> dicMultiPDk = new Dictionary<string, MultiChromaCpdInfo>();

            dicMultiPDk.Clear();
            foreach (ChromDataPackage data in datas)
            {
                List<PeakStruct> l = data.Channels[chan].Results.List;
                for (int i = 0; i < l.Count; ++i)
                {
                    if (!string.IsNullOrEmpty(l[i].name))
                    {
                        MultiChromaCpdInfo mccpd = null;
                        if (!dicMultiPDk.TryGetValue(l[i].name, out mccpd))
                        {
                            mccpd = new MultiChromaCpdInfo();
                            dicMultiPDk[l[i].name] = mccpd;
                        }
                        mccpd.CompoundName = l[i].name;
                        // Separators are unified and trailing slashes removed before taking the
                        // last part, so "runs\A01\" gives "A01".
                        mccpd.ResultNames.Add(Path.GetFileName(data.ChromInfo.RawPath.Replace('\\','/').TrimEnd('/')));
                        mccpd.List.Add(l[i]);
                    }
                }
            }
            //计算属性
            foreach (var item in dicMultiPDk)
            {
                RefreshSingleChromaCpds(item.Value);
            }

            return dicMultiPDk;
        }

        /// <summary>
        /// Computes min, max, average and RSD of retention time, raw concentration, area, height
        /// and width over the compound's peaks, plus the R2 of the peaks. An empty peak list makes
        /// Min throw, which is logged, and the statistics stay as they were.
        /// </summary>
        private void RefreshSingleChromaCpds(MultiChromaCpdInfo compound)
        {
            try
            {
                List<double> rts = [];
                List<double> rws = [];
                List<double> area = [];
                List<double> height = [];
                List<double> width = [];

                // Only as many peaks as there are file names are used, keeping values and names
                // aligned.
                for (int i = 0; i < compound.List.Count && i < compound.ResultNames.Count; ++i)
                {
                    rts.Add(compound.List[i].apexTime);
                    rws.Add(compound.List[i].rawCon);
                    area.Add(compound.List[i].area);
                    height.Add(compound.List[i].height);
                    width.Add(compound.List[i].width);
                }

                compound.MultiRT.Min = rts.Min();
                compound.MultiRT.Max = rts.Max();
                compound.MultiRT.Average = rts.Average();
                compound.MultiRT.RSD = ChromAlgorithm.GetRSD(rts);
                // An RSD of NaN is reported as 0.
                if (double.IsNaN(compound.MultiRT.RSD))
                {
                    compound.MultiRT.RSD = 0;
                }

                compound.MultiRawCon.Min = rws.Min();
                compound.MultiRawCon.Max = rws.Max();
                compound.MultiRawCon.Average = rws.Average();
                compound.MultiRawCon.RSD = ChromAlgorithm.GetRSD(rws);
                if (double.IsNaN(compound.MultiRawCon.RSD))
                {
                    compound.MultiRawCon.RSD = 0;
                }

                compound.MultiArea.Min = area.Min();
                compound.MultiArea.Max = area.Max();
                compound.MultiArea.Average = area.Average();
                compound.MultiArea.RSD = ChromAlgorithm.GetRSD(area);
                if (double.IsNaN(compound.MultiArea.RSD))
                {
                    compound.MultiArea.RSD = 0;
                }

                compound.MultiHeight.Min = height.Min();
                compound.MultiHeight.Max = height.Max();
                compound.MultiHeight.Average = height.Average();
                compound.MultiHeight.RSD = ChromAlgorithm.GetRSD(height);
                if (double.IsNaN(compound.MultiHeight.RSD))
                {
                    compound.MultiHeight.RSD = 0;
                }

                compound.MultiWidth.Min = width.Min();
                compound.MultiWidth.Max = width.Max();
                compound.MultiWidth.Average = width.Average();
                compound.MultiWidth.RSD = ChromAlgorithm.GetRSD(width);
                if (double.IsNaN(compound.MultiWidth.RSD))
                {
                    compound.MultiWidth.RSD = 0;
                }

                compound.R2 = ChromAlgorithm.GetPeaksR2(compound.List);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns every compound of the channel for an empty name, otherwise only the matching
        /// compound, or nothing if it is absent.
        /// </summary>
        private List<MultiChromaCpdInfo> GetMultiResult(List<ChromDataPackage> datas, string selectPeakName, int chan)
        {
            List<MultiChromaCpdInfo> mccpds = [];
            Dictionary<string, MultiChromaCpdInfo> dicMcct = RefreshMultiChromaCpds(datas, chan);
            try
            {
                if (string.IsNullOrEmpty(selectPeakName))
                {
                    foreach (var item in dicMcct)
                        mccpds.Add(item.Value);
                }
                else
                {
                    MultiChromaCpdInfo tmpList = null;
                    if (dicMcct.TryGetValue(selectPeakName, out tmpList))
                        mccpds.Add(tmpList);
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return mccpds;
        }

        /// <summary>
        /// Builds the multi-run table channel by channel from the other packages. A channel with
        /// several compounds gets one min~max(RSD%) row per compound. A channel with a single
        /// compound gets its per-run rows and Minimum, Average, Maximum and RSD rows. Either block
        /// ends in a separator row, and channels with no named compounds add nothing.
        /// </summary>
        private List<ReportResult> GetReportMultChrom(List<ChromDataPackage> datas, Dictionary<string, ViewItem> cfgs)
        {
            List<ReportResult> list = [];
            try
            {
                string format = "0.00";
                if (cfgs.ContainsKey("comboDecimal"))
                {
                    format = cfgs["comboDecimal"].mString;
                }
                // With format 0.00, a minimum of 1.2, a maximum of 1.5 and an RSD of 3.456 format
                // as "1.20~1.50(3.46%)".
                string frt = $"{{0:{format}}}~{{1:{format}}}({{2:{format}}}%)";
                string justChecker = "------------";
                for (int chan = 0; chan < MainData.Channels.Count; chan++)
                {
                    ChannelDataPackage data = MainData.Channels[chan];
                    string n = MainData.ChromInfo.List[data.Index].Name;
                    // The channel index of the main package is also used to index each other
                    // package's channels.
                    List<MultiChromaCpdInfo> mccpds = GetMultiResult(datas, "", chan);
                    if (mccpds != null)
                    {
                        if (mccpds.Count > 1)
                        {
                            foreach (var mccpd in mccpds)
                            {
                                var rr = new ReportResult();
                                rr.Channel = n;
                                rr.Compound = mccpd.CompoundName;
                                rr.RT = string.Format(frt, mccpd.MultiRT.Min, mccpd.MultiRT.Max, mccpd.MultiRT.RSD);
                                rr.Area = string.Format(frt, mccpd.MultiArea.Min, mccpd.MultiArea.Max, mccpd.MultiArea.RSD);
                                rr.RawCon = string.Format(frt, mccpd.MultiRawCon.Min, mccpd.MultiRawCon.Max, mccpd.MultiRawCon.RSD);
                                rr.PeakHeight = string.Format(frt, mccpd.MultiHeight.Min, mccpd.MultiHeight.Max, mccpd.MultiHeight.RSD);
                                rr.PeakWidth = string.Format(frt, mccpd.MultiWidth.Min, mccpd.MultiWidth.Max, mccpd.MultiWidth.RSD);
                                // The unit column holds the localized count label followed by the
                                // number of peaks found for the compound.
                                rr.Unit = Localizer["个数:"] + mccpd.List.Count;
                                list.Add(rr);
                            }
                            ReportResult endres = new ReportResult();
                            endres.Channel = justChecker;
                            endres.Compound = justChecker;
                            endres.RT = justChecker;
                            endres.Area = justChecker;
                            endres.RawCon = justChecker;
                            endres.PeakHeight = justChecker;
                            endres.PeakWidth = justChecker;
                            endres.Unit = justChecker;
                            list.Add(endres);
                        }
                        else if (mccpds.Count == 1)
                        {
                            // The header row names the compound and fills the other columns with
                            // the separator text.
                            ReportResult ff = new ReportResult();
                            ff.Channel = n;
                            ff.Compound = mccpds[0].CompoundName;
                            ff.RT = justChecker;
                            ff.Area = justChecker;
                            ff.RawCon = justChecker;
                            ff.PeakHeight = justChecker;
                            ff.PeakWidth = justChecker;
                            ff.Unit = justChecker;
                            list.Add(ff);
                            for (int i = 0; i < mccpds[0].List.Count && i < mccpds[0].ResultNames.Count; ++i)
                            {
                                ReportResult rr = new ReportResult();
                                rr.Channel = n;
                                rr.Compound = "";
                                rr.RT = string.Format("{0:0.000}", mccpds[0].List[i].apexTime);
                                rr.Area = string.Format("{0:0.000}", mccpds[0].List[i].area);
                                rr.RawCon = string.Format("{0:0.000}", mccpds[0].List[i].rawCon);
                                rr.PeakHeight = string.Format("{0:0.000}", mccpds[0].List[i].height);
                                rr.PeakWidth = string.Format("{0:0.000}", mccpds[0].List[i].width);
                                // The unit column shows the data-name label, a line break and the
                                // run's folder name.
                                rr.Unit = Localizer["数据名称"] + ":\n" + mccpds[0].ResultNames[i];
                                list.Add(rr);
                            }
                            // The summary rows always use three decimals, whatever the
                            // comboDecimal setting.
                            ReportResult rrmin = new ReportResult();
                            rrmin.Channel = n;
                            rrmin.Compound = "[Minimum]";
                            rrmin.RT = string.Format("{0:0.000}", mccpds[0].MultiRT.Min);
                            rrmin.Area = string.Format("{0:0.000}", mccpds[0].MultiArea.Min);
                            rrmin.RawCon = string.Format("{0:0.000}", mccpds[0].MultiRawCon.Min);
                            rrmin.PeakHeight = string.Format("{0:0.000}", mccpds[0].MultiHeight.Min);
                            rrmin.PeakWidth = string.Format("{0:0.000}", mccpds[0].MultiWidth.Min);
                            list.Add(rrmin);
                            ReportResult rrag = new ReportResult();
                            rrag.Channel = n;
                            rrag.Compound = "[Average]";
                            rrag.RT = string.Format("{0:0.000}", mccpds[0].MultiRT.Average);
                            rrag.Area = string.Format("{0:0.000}", mccpds[0].MultiArea.Average);
                            rrag.RawCon = string.Format("{0:0.000}", mccpds[0].MultiRawCon.Average);
                            rrag.PeakHeight = string.Format("{0:0.000}", mccpds[0].MultiHeight.Average);
                            rrag.PeakWidth = string.Format("{0:0.000}", mccpds[0].MultiWidth.Average);
                            list.Add(rrag);
                            ReportResult rrma = new ReportResult();
                            rrma.Channel = n;
                            rrma.Compound = "[Maximum]";
                            rrma.RT = string.Format("{0:0.000}", mccpds[0].MultiRT.Max);
                            rrma.Area = string.Format("{0:0.000}", mccpds[0].MultiArea.Max);
                            rrma.RawCon = string.Format("{0:0.000}", mccpds[0].MultiRawCon.Max);
                            rrma.PeakHeight = string.Format("{0:0.000}", mccpds[0].MultiHeight.Max);
                            rrma.PeakWidth = string.Format("{0:0.000}", mccpds[0].MultiWidth.Max);
                            list.Add(rrma);
                            ReportResult rrrs = new ReportResult();
                            rrrs.Channel = n;
                            rrrs.Compound = "[RSD]";
                            rrrs.RT = string.Format("{0:0.000}", mccpds[0].MultiRT.RSD);
                            rrrs.Area = string.Format("{0:0.000}", mccpds[0].MultiArea.RSD);
                            rrrs.RawCon = string.Format("{0:0.000}", mccpds[0].MultiRawCon.RSD);
                            rrrs.PeakHeight = string.Format("{0:0.000}", mccpds[0].MultiHeight.RSD);
                            rrrs.PeakWidth = string.Format("{0:0.000}", mccpds[0].MultiWidth.RSD);
                            list.Add(rrrs);
                            ReportResult endres = new ReportResult();
                            endres.Channel = justChecker;
                            endres.Compound = justChecker;
                            endres.RT = justChecker;
                            endres.Area = justChecker;
                            endres.RawCon = justChecker;
                            endres.PeakHeight = justChecker;
                            endres.PeakWidth = justChecker;
                            endres.Unit = justChecker;
                            list.Add(endres);
                        }
                    }
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return list;
            }
        }

        /// <summary>
        /// Exports each channel's multi-run plot model to Report/multPlot&lt;name&gt;.bmp and adds
        /// a row only when a model exists at that channel's index; errors return the rows built so
        /// far.
        /// </summary>
        private List<ReportPlotInfo> GetReportMultPlot()
        {
            List<ReportPlotInfo> plots = [];
            try
            {
                foreach (var data in MainData.Channels)
                {
                    var rep = new ReportPlotInfo();
                    string path = string.Format("{0}/Report/multPlot{1}.bmp", mConfig.GetRootPath(), MainData.ChromInfo.List[data.Index].Name);
                    rep.PlotName = MainData.ChromInfo.List[data.Index].Name;
                    rep.PlotPath = path;
                    //调整视图;
                    if (UniChroma.GetInstance().MultiPlotModels.Count > data.Index)
                    {
                        var pm = UniChroma.GetInstance().MultiPlotModels[data.Index];
                        pm.InvalidatePlot(true);

                        // As for single plots, a model that has not been laid out is exported at
                        // 800 by 400 pixels.
                        double width = (pm.Width > 0 ? pm.Width : 800);
                        double height = (pm.Height > 0 ? pm.Height : 400);
                        OxyPlot.SkiaSharp.PngExporter.Export(pm, path, Convert.ToInt32(width), Convert.ToInt32(height), 96);
                        plots.Add(rep);
                    }
                }

                return plots;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return plots;
            }
        }
    }
}
