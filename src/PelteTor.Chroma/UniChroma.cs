/*
 * Central chromatography service. It loads data folders (Info.xml, Method.xml and the per-channel
 * event, calibration, manual-integration and result files) into ChromDataPackage objects and
 * recomputes each channel through ChromAlgorithm. It saves edited parameters back to disk, the
 * database and the audit log, and builds OxyPlot models for the single-data, overlay and report
 * views. Commands from ProServer are queued by ProServerNotify and run one at a time on the
 * background thread started in Init, which dispatches them to the analysis, calibration,
 * plot-export and default-method handlers. The overlay side keeps a shared list of selected data
 * packages: the select methods and UpdateMultiChromaDatas change it, UpdateMultiPlotModels draws
 * it, and RefreshAllCpdInfos turns it into per-compound statistics for the report tables.
 * GetInstance must run before Init, because it fills the configuration fields that InitPlugins and
 * the handlers read.
 */
using OxyPlot;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;
using mConfig = PelteTor.Common.mConfig;
using PelteTor.Chroma.Views;
using Newtonsoft.Json;
using MathNet.Numerics.LinearAlgebra;

namespace PelteTor.Chroma
{
    public class UniChroma : IChromaService
    {
        /// <summary>
        /// Singleton created lazily by GetInstance. The public constructor leaves the configuration
        /// fields unset, so only the instance returned by GetInstance has them.
        /// </summary>
        private static UniChroma _self = null;
        /// <summary>
        /// Serial number read once in GetInstance. SaveChromInfo stamps it into every Info.xml it
        /// writes, as the processing device.
        /// </summary>
        public static string DeviceSN { get; set; } = "";

        /// <summary>
        /// Set by Thread_AnalyzeData to the folder of the last analysed data, which carries a
        /// trailing '/'.
        /// </summary>
        private string _nowDataPath = "";
        /// <summary>
        /// Info returned by the last ReCalibData run in Thread_AnalyzeData.
        /// </summary>
        private DataInfo _nowDataInfo;
        /// <summary>
        /// System and user settings taken from ProChromCfg in GetInstance. The user settings supply
        /// units, alignment options, the overlay limit and the default-method path.
        /// </summary>
        private ProChromSysCfg _sysCfg;
        private ProChromUsrCfg _usrCfg;

        /// <summary>
        /// Command server. Its received and connected events both feed ProServerNotify.
        /// </summary>
        private ProServer _server = new ProServer();
        /// <summary>
        /// Receives an entry after each successful save of info, events, calibrations, manual
        /// events and results.
        /// </summary>
        private static UniAudit Audit { get; set; } = new UniAudit(AuditModule.ChromModule);

        private object _threadLock = new object();

        /// <summary>
        /// One queued server command: the command code and its payload, which the handlers cast to
        /// a string.
        /// </summary>
        public class ReceivedCmd
        {
            public string Cmd {  get; set; }
            public object Data { get; set; }
        }

        /// <summary>
        /// FIFO queue shared by the server callback and the worker thread. Every access locks the
        /// list object itself.
        /// </summary>
        private List<ReceivedCmd> ReceivedCmds = new List<ReceivedCmd>();
        /// <summary>
        /// Data packages currently overlaid in the multi-plot view. SelectedDatas exposes this same
        /// list.
        /// </summary>
        private List<ChromDataPackage> _multiChromaDatas = new List<ChromDataPackage>();
        /// <summary>
        /// Per-channel compound statistics, indexed by channel number and grown on demand by
        /// RefreshAllCpdInfos.
        /// </summary>
        private List<MultiChromaChanInfo> _chanReportInfos = new List<MultiChromaChanInfo>();
        /// <summary>
        /// Column definitions are built on first use and then reused. Reports receive clones of
        /// them.
        /// </summary>
        private List<TableColParam> MultiReportTableColumns = new List<TableColParam>();
        private List<TableColParam> SinglePeakReportTableColumns = new List<TableColParam>();
        /// <summary>
        /// Single-data plot models hold one model per channel of the data last viewed.
        /// _multiPlotModels holds one overlay model per channel.
        /// </summary>
        private List<PlotModel> _plotModels = new List<PlotModel>();
        private List<PlotModel> _multiPlotModels = new List<PlotModel>();

        public UniChroma()
        { }

        /// <summary>
        /// Builds the instance on the first call. It copies the system and user configuration,
        /// reads the device SN from the database, logs the installed font families and picks the
        /// first entry of PlotDef.AvailableFonts that is installed as the plot font. If none
        /// matches, PlotDef.DefaultFont keeps whatever value it already had. Later calls return the
        /// same object without repeating any of this.
        /// </summary>
        public static UniChroma GetInstance()
        {
            if (_self == null)
            {
                _self = new UniChroma();
                _self._sysCfg = ProChromCfg.GetInstance().SysCfg;
                _self._usrCfg = ProChromCfg.GetInstance().UsrCfg;
                // Reads the database service record keyed "P5100" and keeps only its SN.
                DeviceSN = Sqliter.GetInstance().GetServiceData("P5100").SN;
                foreach (var font in SixLabors.Fonts.SystemFonts.Families)
                {
                    Log.Info("System Font:" + font.Name);
                }
                // A failure while scanning fonts is only logged, so the instance is still created
                // with the previous default font.
                try
                {
                for (var i=0;i< PlotDef.AvailableFonts.Length;i++)
                    {
                        // Names are compared exactly, so the list order in PlotDef.AvailableFonts
                        // decides the priority.
                        if (SixLabors.Fonts.SystemFonts.Families.Any(a => a.Name == PlotDef.AvailableFonts[i]))
                        {
                            PlotDef.DefaultFont = PlotDef.AvailableFonts[i];
                            Log.Info($"[UniChroma] found font {PlotDef.AvailableFonts[i]} , use it as plot default font");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }

                // Runs last, after the plot font has been chosen.
                LoadDlls();
            }

            return _self;
        }

        /// <summary>
        /// Renders an empty model to a 10x10 PNG under Temp on a thread-pool task. The call returns
        /// at once, and any exception from the render is discarded.
        /// </summary>
        public static void LoadDlls()
        {
            Task.Run(() =>
            {
                try
                {
                    var model = PlotDef.ModelCreate();
                    OxyPlot.SkiaSharp.PngExporter.Export(model, mConfig.GetRootPath() + "/Temp/temp.png", 10, 10);
                }
                catch (Exception ex)
                {
                }
            });
        }

        /// <summary>
        /// Connects the server events to the command queue, starts the single background worker
        /// that drains it, then loads plugins. Any exception, including one rethrown by
        /// InitPlugins, is logged here and not passed on. After such a failure the service may be
        /// only partly set up.
        /// </summary>
        public void Init()
        {
            try
            {
                Log.Info("UniChroma Init Begin.......");
                _server.Init();
                _server.ReceivedEvent += ProServerNotify;
                _server.ConnectedEvent += ProServerNotify;

                // Runs as a background thread, so it does not keep the process alive.
                // ThreadRecvDealing never returns.
                var thread = new Thread(ThreadRecvDealing) { Name = "UniChromaCore", Priority = ThreadPriority.Lowest, IsBackground = true };
                thread.Start();

                InitPlugins();

                Log.Info("UniChroma Init End.........");
            }
            catch(Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        #region 通用接口
        /// <summary>
        /// Converts a peak's raw concentration to another unit. The target factor comes from the
        /// database for this compound and unit. If that returns 0, the channel unit lists are
        /// searched, and the last channel that defines the unit wins. The concentration is
        /// multiplied by the old factor over the new one. Example: going from unitFactor 1 (ppmV)
        /// to ppbV with factor 0.001 turns rawCon 5 into 5 * 1 / 0.001 = 5000.
        /// </summary>
        public PeakStruct ChangeUnit(PeakStruct p, string newUnit)
        {
            var cpdName = p.name;
            var unitName = newUnit;
            var newFactor = p.unitFactor;
            var defFactor = Sqliter.GetInstance().GetUnitFactor(cpdName, unitName);
            if (defFactor == 0)
            {
                foreach (var chan in _usrCfg.Channels)
                {
                    var unit = chan.Units.Find(a => a.Name == unitName);
                    if (unit != null)
                    {
                        defFactor = unit.defFactor;
                    }
                }
            }

            var oldCon = p.rawCon;
            // With no positive factor found, the peak comes back unchanged, unit included.
            if (defFactor > 0)
            {
                // A peak with unitFactor 0 takes the target factor as its old factor, so the ratio
                // is 1 and only the unit label changes.
                if (newFactor == 0)
                {
                    newFactor = defFactor;
                }
                p.rawCon = p.rawCon * newFactor / defFactor;
                p.unit = newUnit;
                p.unitFactor = defFactor;
            }
            return p;
        }

        /// <summary>
        /// Collects unit names across all channels without duplicates, in the order they are first
        /// seen.
        /// </summary>
        public List<string> GetAllUnits()
        {
            var units = new List<string>();
            foreach (var chan in _usrCfg.Channels)
            {
                foreach (var unit in chan.Units)
                {
                    if (units.Find(a=>a==unit.Name)==null)
                    {
                        units.Add(unit.Name);
                    }
                }
            }

            return units;
        }

        /// <summary>
        /// Decompresses a data folder through the SysFunc hook. It returns Result false when no
        /// hook is registered or the folder has no ".z" file at its top level. Otherwise the hook's
        /// own response is returned as is.
        /// </summary>
        public static RespMsg DeCompressData(string path)
        {
            var resp = new RespMsg();
            try
            {
                if (SysFunc.DecompressDataFunc == null)
                {
                    resp.Info = "No DecompressData function";
                    return resp;
                }

                var files = Directory.GetFiles(path).ToList();
                // Only files directly in the folder are checked; subfolders are not searched.
                if(files.Find(a => Path.GetExtension(a) == ".z") == null)
                {
                    resp.Info = "No .z compressed data found";
                    return resp;
                }

                // Trailing slashes are removed before the path goes to the hook.
                resp = SysFunc.DecompressDataFunc(new CompressParam { DataPath = path.TrimEnd('/') });
            }
            catch(Exception ex)
            {
                Log.Error(ex);
                resp.Info = ex.Message;
            }
            return resp;
        }

        /// <summary>
        /// Loads a complete data package from a data folder. The path is normalized to forward
        /// slashes with one trailing '/', and every file name is appended to it; the same string is
        /// stored as RawPath. A missing folder returns null. An exception returns the package with
        /// Result false and the error text in Info.
        /// </summary>
        public static ChromDataPackage GetDataParamsFromPath(string path)
        {
            var resp = new ChromDataPackage();
            try
            {
                path = path.Replace('\\', '/').TrimEnd('/') + "/";
                if (!Directory.Exists(path))
                {
                    resp.Info = "Data path " + path + " is not exist";
                    Log.Error(resp.Info);
                    return null;
                }

                // A folder without Info.xml is treated as compressed and decompressed in place.
                // The outcome is not checked, so a failed decompression surfaces as the Info.xml
                // read below failing.
                if (!File.Exists(path + "Info.xml"))
                {
                    DeCompressData(path);
                }

                resp.ChromInfo = mConfig.XmlRead(path + "Info.xml", typeof(DataInfo)) as DataInfo;
                // Method.xml is optional. When present, its name replaces the Method field read
                // from Info.xml.
                if (File.Exists(path + "Method.xml"))
                {
                    resp.RunMtd = mConfig.XmlRead(path + "Method.xml", typeof(MtdValues)) as MtdValues;
                    resp.ChromInfo.Method = resp.RunMtd.Name;
                }

                resp.ChromInfo.RawPath = path;

                // Builds one ChannelDataPackage per channel listed in Info.xml, with Index equal
                // to its position in that list.
                for (var k = 0; k < resp.ChromInfo.List.Count; k++)
                {
                    var chaninfo = resp.ChromInfo.List[k];
                    // Column status for channel k is taken from the run method.
                    chaninfo.ColStatus = resp.RunMtd.GetColumnStatusFromMtd(k);

                    var chan = new ChannelDataPackage();
                    chan.Index = k;
                    chan.Info = chaninfo;
                    chan.Events = mConfig.XmlRead<IntegEvents>(path + chaninfo.IntegEvents);
                    chan.Calibs = mConfig.XmlRead<IntegCalibs>(path + chaninfo.IntegCalibs);
                    // The manual-integration file name comes from
                    // ChromDataDeal.GetIntegManualFile, not from a name stored in the channel
                    // info.
                    chan.Manuals = mConfig.XmlRead<IntegManual>(ChromDataDeal.GetIntegManualFile(path, chaninfo), false);
                    chan.Results = mConfig.XmlRead<IntegResult>(path + chaninfo.Peaks);
                    if(chan.Events != null)
                    {
                        // Event integration types are refreshed before UpdateChannel uses the
                        // events.
                        ChromAlgorithm.RefreshIntegTypes(chan.Events.List);
                    }
                    if(chan.Calibs != null)
                    {
                        // Sample coefficient settings are prepared from the data info and
                        // calibration table before the channel is computed.
                        ChromAlgorithm.InitSampleCoefCfg(resp.ChromInfo, chan.Calibs);
                    }
                    // When no result file exists, reDeal is passed as true, so the algorithm is
                    // not limited to stored peaks.
                    UpdateChannel(path, chaninfo, ref chan, chan.Results == null);

                    resp.Channels.Add(chan);

                    // Makes sure the user configuration has an entry for every channel seen.
                    // Missing entries are added with the units ppmV (factor 1), ppbV (0.001) and %
                    // (10000), which makes ppmV the base for the factors. Example: loading
                    // two-channel data when only one entry exists adds one entry. These entries
                    // are not saved here.
                    while (ProChromCfg.GetInstance().UsrCfg.Channels.Count <= k)
                    {
                        ProChromCfg.GetInstance().UsrCfg.Channels.Add(new PlotChannelUsrCfg
                        {
                            Units = new List<UnitCfg>
                            {
                                new UnitCfg 
                                { 
                                    Name = "ppmV",
                                    defFactor = 1
                                },
                                new UnitCfg
                                {
                                    Name = "ppbV",
                                    defFactor = 0.001
                                },
                                new UnitCfg
                                {
                                    Name = "%",
                                    defFactor = 10000
                                }
                            }
                        });
                    }
                }
                // Result is set only after every channel has loaded. An exception in any channel
                // leaves it false.
                resp.Result = true;
                return resp;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message + ex.InnerException + ex.StackTrace;
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return resp;
        }

        /// <summary>
        /// Checks the folder, then calls GetDataParamsFromPath. Both return null for a missing
        /// folder, so callers test for null rather than Result.
        /// </summary>
        public ChromDataPackage GetDataPackageFromPath(string path)
        {
            var resp = new ChromDataPackage();

            try
            {
                if (!Directory.Exists(path))
                {
                    resp.Info = "Data path " + path + " is not exist";
                    return null;
                }
                resp = GetDataParamsFromPath(path);
                return resp;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message + ex.InnerException + ex.StackTrace;
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return resp;
        }

        /// <summary>
        /// Looks up the raw data folder for a result date in the database and loads it. Returns
        /// null when the folder is missing or on error.
        /// </summary>
        public ChromDataPackage GetDataPackageFromDate(string date)
        {
            var resp = new ChromDataPackage();
            try
            {
                var path = Sqliter.GetInstance().GetRawPathFromResultDate(date);
                if (!Directory.Exists(path))
                {
                    resp.Info = $"Data path {path} for {date} is not exist";
                    return null;
                }
                return GetDataPackageFromPath(path);
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message + ex.InnerException + ex.StackTrace;
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Saves one channel, and first Info.xml because seperated is passed as true.
        /// </summary>
        public static RespMsg SaveChromChanData(DataInfo info, ChannelDataPackage chan, ChromaFileType filetype)
        {
            return SaveChromChannel(info, chan, filetype, true);
        }

        /// <summary>
        /// Saves Info.xml, then each channel up to the smaller of the package's channel count and
        /// the info list count, calling the plugin hooks before and after each channel. Errors from
        /// every step are appended to Info, and Msg keeps the last failure. Result is true only
        /// when Info stayed empty.
        /// </summary>
        public static RespMsg SaveChromData(ChromDataPackage data, ChromaFileType filetype)
        {
            var resp = new RespMsg();
            if (data == null)
            {
                resp.Info = "需要保存的数据为空";
                resp.Msg = DisplayMsg.Parse("DataEmptyError");
                return resp;
            }
            // An Info.xml failure puts text into Info, so the final Result is false even if every
            // channel saves.
            resp = SaveChromInfo(data.ChromInfo);
            for (var i = 0; i < data.Channels.Count && i < data.ChromInfo.List.Count; i++)
            {
                ChromPluginManager.GetInstance().BeforeSaveData(data, i);
                var cresp = SaveChromChannel(data.ChromInfo, data.Channels[i], filetype, false);
                if (!cresp.Result)
                {
                    resp.Info += cresp.Info;
                    resp.Msg = cresp.Msg;
                }
                ChromPluginManager.GetInstance().AfterSaveData(data, i);
            }

            resp.Result = string.IsNullOrEmpty(resp.Info);
            if(resp.Result)
            {
                resp.Info = "当前数据的积分校正参数已保存";
                resp.Msg = DisplayMsg.Parse("DataSaveSuccess");
            }
            if (!resp.Result)
            {
                Log.Error($"<USER> Fail to save data: {data.ChromInfo.RawPath} because of {resp.Info}");
            }
            else
            {
                Log.Info("<USER> saved data : " + data.ChromInfo.RawPath);
            }

            return resp;
        }

        /// <summary>
        /// Writes Info.xml into RawPath, which must end with '/'. Before writing, it stamps the
        /// device SN and current time, strips the root path from CalibSource so it is stored
        /// relative with forward slashes, and fixes Method to "Method.xml". An audit entry is
        /// written only on success.
        /// </summary>
        public static RespMsg SaveChromInfo(DataInfo info)
        {
            var resp = new RespMsg();
            var path = info.RawPath;
            info.ProcDeviceSN = DeviceSN;
            info.LastProcTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Example: "<root>\Data\x.data\" becomes "/Data/x.data/" once the root is removed and
            // backslashes are turned into '/'.
            info.CalibSource = info.CalibSource.Replace(mConfig.GetRootPath(), "").Replace('\\', '/');
            info.Method = "Method.xml";
            resp.Result = mConfig.XmlWrite(path + "Info.xml", info);
            if (resp.Result)
            {
                Audit.Log("Name:" + info.RawPath + ", Info:" + JsonConvert.SerializeObject(info), AuditOperation.ConfigSave);
            }
            else
            {
                resp.Info = "当前数据信息保存失败";
                resp.Msg = DisplayMsg.Parse("DataInfoSaveFailed");
            }
            return resp;
        }

        /// <summary>
        /// Writes the parts of one channel chosen by the flags in filetype. A missing event or
        /// calibration file name is derived from the channel name and stored in the channel info;
        /// for example, channel "FID" gets "FID_Events.xml". Each failure appends text to Info and
        /// replaces Msg, so with several failures Msg reports the last one.
        /// </summary>
        public static RespMsg SaveChromChannel(DataInfo info, ChannelDataPackage chan, ChromaFileType filetype, bool seperated)
        {
            var resp = new RespMsg();
            var path = info.RawPath;
            var chaninfo = info.List[chan.Index];
            if (seperated)
            {
                SaveChromInfo(info);
            }
            // Each flag is tested on its own, so any combination of parts can be saved in one
            // call.
            if ((filetype & ChromaFileType.Event) == ChromaFileType.Event)
            {
                if (string.IsNullOrEmpty(chaninfo.IntegEvents))
                {
                    chaninfo.IntegEvents = chaninfo.Name + "_Events.xml";
                }
                if (!mConfig.XmlWrite(path + chaninfo.IntegEvents, chan.Events))
                {
                    resp.Info += "积分事件保存失败;";
                    resp.Msg = DisplayMsg.Parse("EventSaveFail");
                }
                else
                {
                    Audit.Log($"Name:{info.RawPath}, Channel:{chaninfo.Name} EventTable:{JsonConvert.SerializeObject(chan.Events)}", AuditOperation.ConfigSave);
                }
            }
            if ((filetype & ChromaFileType.Calib) == ChromaFileType.Calib)
            {
                if (string.IsNullOrEmpty(chaninfo.IntegCalibs))
                {
                    chaninfo.IntegCalibs = chaninfo.Name + "_Calibs.xml";
                }
                if (!mConfig.XmlWrite(path + chaninfo.IntegCalibs, chan.Calibs))
                {
                    resp.Info += "校正表保存失败;";
                    resp.Msg = DisplayMsg.Parse("CalibSaveFail");
                }
                else
                {
                    Audit.Log($"Name:{info.RawPath}, Channel:{chaninfo.Name} CalibTable:{JsonConvert.SerializeObject(chan.Calibs)}", AuditOperation.ConfigSave);
                }
            }
            if ((filetype & ChromaFileType.Manual) == ChromaFileType.Manual)
            {
                // Manual events go to the file chosen by GetIntegManualFile, the same one
                // GetDataParamsFromPath reads.
                if (!mConfig.XmlWrite(ChromDataDeal.GetIntegManualFile(path, chaninfo), chan.Manuals))
                {
                    resp.Info += "手动积分事件保存失败;";
                    resp.Msg = DisplayMsg.Parse("ManualEventFail");
                }
                else
                {
                    Audit.Log($"Name:{info.RawPath}, Channel:{chaninfo.Name} ManualTable:{JsonConvert.SerializeObject(chan.Manuals)}", AuditOperation.ConfigSave);
                }
            }
            // Results go both to the database and to a file. Both writes are attempted even if the
            // first fails, and only the file write is audited.
            if ((filetype & ChromaFileType.Result) == ChromaFileType.Result)
            {
                if (!ChromDataDeal.SaveResult2DB(info, chaninfo, chan.Results.List))
                {
                    resp.Info += "结果保存数据库失败;";
                    resp.Msg = DisplayMsg.Parse("DBSaveFail");
                }
                if(!ChromDataDeal.SaveResult2File(path, info, chaninfo, chan.Results))
                {
                    resp.Info += "结果保存到硬盘失败;";
                    resp.Msg = DisplayMsg.Parse("HDSaveFail");
                }
                else
                {
                    Audit.Log($"Name:{info.RawPath}, Channel:{chaninfo.Name} Results:{JsonConvert.SerializeObject(chan.Results)}", AuditOperation.ConfigSave);
                }
            }

            resp.Result = string.IsNullOrEmpty(resp.Info);
            if (resp.Result)
            {
                resp.Info = "当前数据的积分校正参数已保存";
                resp.Msg = DisplayMsg.Parse("DataSaveSuccess");
            }

            return resp;
        }

        /// <summary>
        /// Combines every ChromaFileType value with OR, so every part of every channel is saved.
        /// </summary>
        public RespMsg SaveChromData(ChromDataPackage data)
        {
            ChromaFileType filetype = ChromaFileType.None;
            foreach (ChromaFileType v in Enum.GetValues(typeof(ChromaFileType)))
            {
                filetype |= v;
            }

            return SaveChromData(data, filetype);
        }

        /// <summary>
        /// Makes this data folder the default processing method. The user configuration records its
        /// path and is saved; then the folder under DataCalibPath is deleted, recreated and filled
        /// with a copy of the data. If the data already lives under DataCalibPath, only the
        /// configuration is updated, the copy is skipped and Result stays false.
        /// </summary>
        public RespMsg SetChromDataAsDefault(ChromDataPackage data)
        {
            RespMsg resp = new RespMsg();

            ProChromCfg.GetInstance().UsrCfg.DefMtdPath = data.ChromInfo.RawPath;
            ProChromCfg.GetInstance().SaveUsrCfg();
            string defmtdpath = mConfig.GetRootPath() + SysParams.DataCalibPath;
            defmtdpath = defmtdpath.Replace('\\', '/');
            // Checked after the configuration save, so the path is recorded even in this
            // early-return case.
            if (data.ChromInfo.RawPath.Replace('\\', '/').Contains(SysParams.DataCalibPath))
            {
                resp.Info = "当前数据即为默认参数";
                resp.Msg = DisplayMsg.Parse("DefDataNoChange");
                Log.Info("<USER> " + data.ChromInfo.RawPath + " has been current default process method.");
                return resp;
            }
            if (Directory.Exists(defmtdpath))
            {
                Directory.Delete(defmtdpath, true);
            }
            Directory.CreateDirectory(defmtdpath);
            // Waits for the recreated folder to appear, up to 10 checks 100 ms apart (about 1 s).
            // The copy runs even if the folder never shows up.
            for (int i = 0; i < 10; i++)
            {
                if (Directory.Exists(defmtdpath))
                {
                    break;
                }
                System.Threading.Thread.Sleep(100);
            }
            mConfig.CopyDirectory(data.ChromInfo.RawPath, defmtdpath);
            resp.Result = true;
            resp.Info = "当前数据的积分校正参数已设为默认";
            resp.Msg = DisplayMsg.Parse("DefDataSaveSuccess");
            Log.Info("<USER> Set " + data.ChromInfo.RawPath + " as default process method.");
            return resp;
        }

        /// <summary>
        /// Deletes a data folder and its database record. The record, keyed by the data time, is
        /// removed first, except for data under DataCalibPath; that default folder itself is never
        /// deleted. A missing folder counts as a failure.
        /// </summary>
        public RespMsg DeleteChromData(DataInfo datainfo)
        {
            var resp = new RespMsg();
            try
            {
                if (datainfo != null && !string.IsNullOrEmpty(datainfo.Time) && !datainfo.RawPath.Contains(SysParams.DataCalibPath))
                {
                    Sqliter.GetInstance().RemoveRecord(datainfo.Time, "");
                }
                if (Directory.Exists(datainfo.RawPath))
                {
                    // The default-method check comes after the database step, which already
                    // skipped this path.
                    if (datainfo.RawPath.Contains(SysParams.DataCalibPath))
                    {
                        resp.Info = "<USER>Default process method is forbidden to delete.";
                        resp.Msg = DisplayMsg.Parse("DefaultDataDeleteError");
                    }
                    else
                    {
                        Log.Info("<USER> Delete data:" + datainfo.RawPath);
                        Directory.Delete(datainfo.RawPath, true);
                    }
                }
                else
                {
                    resp.Info = "<USER>Delete data failed because " + datainfo.RawPath + " is not exist.";
                }
                resp.Result = string.IsNullOrEmpty(resp.Info);
                if (resp.Result)
                {
                    resp.Info = "当前数据已删除";
                    resp.Msg = DisplayMsg.Parse("DataDeleteSuccess");
                }
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
                Log.Error(ex);
            }
            return resp;
        }


        /// <summary>
        /// Recursively lists data folders, meaning directories whose name ends in ".data". Such
        /// folders are returned without looking inside them. Unless withRoot is set, the root path
        /// is cut out of each entry. An error in one branch is logged, and that branch adds
        /// whatever it collected before the error.
        /// </summary>
        public static List<string> GetDataListFromPath(string path, bool withRoot = false)
        {
            var list = new List<string>();
            try
            {
                if (Path.GetExtension(path) == ".data")
                {
                    var now = path;
                    if (!withRoot)
                    {
                        now = now.Replace(mConfig.GetRootPath(), "");
                    }
                    list.Add(now);
                    return list;
                }
                foreach (var dir in Directory.GetDirectories(path))
                {
                    list.AddRange(GetDataListFromPath(dir, withRoot));
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return list;
        }

        /// <summary>
        /// Holds SysParams.DataPathLock so the listing does not overlap other code that takes the
        /// same lock.
        /// </summary>
        public List<string> GetDataList()
        {
            lock (SysParams.DataPathLock)
            {
                return GetDataListFromPath(mConfig.GetRootPath() + "/Data/");
            }
        }

        /// <summary>
        /// Returns the default-method folder under DataCalibPath, creating it if missing. If the
        /// folder was missing or has no files at its top level, Refresh_DefaultMtd rebuilds the
        /// default parameters from DefMtdPath.
        /// </summary>
        private string GetDefaultIntegPath()
        {
            var defaultPath = mConfig.GetRootPath() + SysParams.DataCalibPath;
            var needTailRefresh = false;
            if (!Directory.Exists(defaultPath))
            {
                Directory.CreateDirectory(defaultPath);
                needTailRefresh = true;
            }
            else if (Directory.GetFiles(defaultPath).Length == 0)
            {
                needTailRefresh = true;
            }
            if (needTailRefresh)
            {
                Refresh_DefaultMtd();
            }
            return defaultPath;
        }

        /// <summary>
        /// Records a new default-method path in the user configuration file, then rebuilds the
        /// default parameter folder. Returns false on error.
        /// </summary>
        private bool SetDefaultIntegPath(string nowDataPath)
        {
            try
            {
                _usrCfg.DefMtdPath = nowDataPath;
                mConfig.XmlWrite(mConfig.GetRootPath() + "/UsrCfg/ProChromUsrCfg.xml", _usrCfg);
                return Refresh_DefaultMtd();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Checks plugin versions in the CPlugins folder; a mismatch is only logged. It then
        /// initialises the plugins with the configuration and registers the apply and save
        /// callbacks. Exceptions are logged and rethrown to Init.
        /// </summary>
        private void InitPlugins()
        {
            try
            {
                var resp = PluginManager.CheckPluginVersions(mConfig.GetRootPath() + "/CPlugins");
                if (!resp.Result)
                {
                    Log.Error(resp.Info);
                }
                ChromPluginManager.GetInstance().InitPlugins(null, _sysCfg, _usrCfg);
                ChromPluginManager.GetInstance().SetApplyFunc(ApplyPluginModel);
                ChromPluginManager.GetInstance().SetSaveFunc(SavePluginModel);
                foreach (var model in ChromPluginManager.GetInstance().Models)
                {
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Plugin apply callback. Index -1 recalibrates the whole data package; any other index
        /// recalibrates only that channel.
        /// </summary>
        private RespMsg ApplyPluginModel(IChromPluginModel model, ChromDataPackage data, int index)
        {
            var resp = new RespMsg();
            if (index == -1)
            {
                resp = ProCalib.CalibChromData(data);
            }
            else
            {
                resp = ProCalib.ReCalibChan(data, index);
            }

            return resp;
        }

        /// <summary>
        /// Plugin save callback. It saves every part of every channel whatever model and index are
        /// passed.
        /// </summary>
        private RespMsg SavePluginModel(IChromPluginModel model, ChromDataPackage data, int index)
        {
            return SaveChromData(data);
        }

        #endregion


        #region 通讯接口及响应
        /// <summary>
        /// Runs a plot command made of comma-separated fields, where the first field picks the
        /// action; fewer than 3 fields is rejected. "S,chan,file[,w,h]" exports a single-data plot
        /// as PNG. "R,chan,auto,x1,x2,y1,y2" sets a view range. "A,chan,file" exports an overlay
        /// plot. "M,..." rebuilds the overlay from the newest folders. Bad input returns false, and
        /// parse errors throw and are caught, which also returns false.
        /// </summary>
        private bool ChangeDataPlot(string cmd)
        {
            try
            {
                var param = cmd.Split(',');
                if (param.Length < 3)
                    return false;

                if (param[0] == "S")//Save
                {
                    var chan = Convert.ToInt32(param[1]);
                    if (chan >= PlotModels.Count)
                    { 
                        Log.Info($"Chroma failed to save plot at channel {chan + 1} for index overflow");
                        return false;
                    }
                    Log.Info($"Chroma received command to save plot at channel {chan + 1} to {param[2]}");
                    var model = PlotModels[chan];
                    // Invalidated before the size is read, so the export uses current data.
                    model.InvalidatePlot(true);
                    // Size defaults to 800x400 when the model has not been laid out. Fields 4 and
                    // 5 override it only when both are present.
                    var w = model.Width > 0 ? Convert.ToInt32(model.Width) : 800;
                    var h = model.Height > 0 ? Convert.ToInt32(model.Height) : 400;
                    if (param.Length > 4)
                    {
                        w = Convert.ToInt32(param[3]);
                        h = Convert.ToInt32(param[4]);
                    }
                    // TitleToolTip holds the data path that UpdatePlotModels stored. The export
                    // reloads that data from disk and renders it with the view's current range.
                    var path = model.TitleToolTip;

                    var cfg = new PlotViewReportCfg
                    {
                        Range = UniMultiPlotViewManager.GetPlotViewRange(model),
                        ViewItems = UniMultiPlotViewManager.CreateViewToolItems()
                    };
                    Log.Info($"Save Plot[{chan}] of {path}, autoRange={cfg.Range.AutoRange},width={cfg.Range.XMin}~{cfg.Range.XMax}, height={cfg.Range.YMin}~{cfg.Range.YMax} to size[{w},{h}]");
                    UniMultiPlotViewManager.GenPngFromData(GetDataPackageFromPath(path), chan, cfg, w, h, param[2]);
                }
                else if (param[0] == "R") //Reset
                {
                    if (param.Length < 7)
                        return false;
                    var chan = Convert.ToInt32(param[1]);
                    // The auto flag arrives as an integer: 0 means false and any other value means
                    // true.
                    var auto = Convert.ToBoolean(Convert.ToInt32(param[2]));
                    var x1 = Convert.ToDouble(param[3]);
                    var x2 = Convert.ToDouble(param[4]);
                    var y1 = Convert.ToDouble(param[5]);
                    var y2 = Convert.ToDouble(param[6]);
                    if (chan >= PlotModels.Count)
                        return false;

                    var model = PlotModels[chan];
                    Log.Info($"Set Plot[{chan}] of {PlotModels[chan].TitleToolTip}, reset={auto},width={x1}~{x2}, height={y1}~{y2}");
                    UniMultiPlotViewManager.ResetPlotView(model, auto, x1, x2, y1, y2);
                }
                else if (param[0] == "A")//Save Analyse View
                {
                    var chan = Convert.ToInt32(param[1]);
                    if (chan >= MultiPlotModels.Count)
                        return false;
                    var model = MultiPlotModels[chan];
                    model.InvalidatePlot(true);
                    // Uses the same 800x400 fallback as the "S" branch, but exports the in-memory
                    // overlay model directly instead of reloading data.
                    var w = model.Width > 0 ? model.Width : 800;
                    var h = model.Height > 0 ? model.Height : 400;
                    OxyPlot.SkiaSharp.PngExporter.Export(model, param[2], Convert.ToInt32(w), Convert.ToInt32(h));
                }
                else if (param[0] == "M")//Save Multi
                {
                    // Fields in order: overlay index, a flag, count of newest folders, folder
                    // under Data, auto flag, x range, y range, and an optional add flag.
                    if (param.Length < 10)
                        return false;
                    var index = Convert.ToInt32(param[1]);
                    Convert.ToBoolean(Convert.ToInt32(param[2]));
                    var axisindex = Convert.ToInt32(param[3]);
                    var rootpath = param[4];
                    var auto = Convert.ToBoolean(Convert.ToInt32(param[5]));
                    var x1 = Convert.ToDouble(param[6]);
                    var x2 = Convert.ToDouble(param[7]);
                    var y1 = Convert.ToDouble(param[8]);
                    var y2 = Convert.ToDouble(param[9]);

                    var addithis = false;
                    if (param.Length > 10)
                    {
                        addithis = Convert.ToBoolean(Convert.ToInt32(param[10]));
                    }
                    // Subfolders of Data/rootpath are sorted by name, and the last one is also
                    // shown in the single-data view.
                    var paths = Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + rootpath).ToList();
                    if (paths.Count == 0)
                        return false;

                    paths.Sort();
                    ChangeSelectedData(paths[paths.Count - 1]);
                    // Takes the newest axisindex folders by sorted name. With 5 folders and
                    // axisindex 2, set is 3, so folders 4 and 3 are added. An axisindex of 0 or
                    // less adds none.
                    var set = paths.Count - axisindex;
                    // Without the add flag, the new folders replace the whole selection. With it,
                    // they are merged into the current one.
                    if (!addithis)//先删除旧的，保存新的
                    {
                        ClearChromaDatas();
                        UpdateMultiPlotModels();
                    }
                    // Existing selections stay in the list, so UpdateMultiChromaDatas does not
                    // drop them.
                    var selectedPaths = SelectedDatas.Select(a => a.ChromInfo.RawPath).ToList();
                    for (var p = paths.Count - 1; p >= 0 && p >= set; p--)
                    {
                        // Normalized the same way as RawPath, so the duplicate check compares like
                        // with like.
                        var pstr = FormatDataPath(paths[p]);
                        if (selectedPaths.Find(a => a == pstr) == null)
                        {
                            selectedPaths.Add(pstr);
                        }
                    }
                    var resp = UpdateMultiChromaDatas(selectedPaths);
                    if (!resp.Result)
                    {
                        return false;
                    }

                    // Redrawn after the data update so every channel model matches the new
                    // selection.
                    UpdateMultiPlotModels();

                    // index must name an existing overlay model. A larger value throws and is
                    // caught, returning false.
                    UniMultiPlotViewManager.ResetPlotView(MultiPlotModels[index], auto, x1, x2, y1, y2);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Normalizes the path, loads the data and rebuilds the single-data plot models from it.
        /// Returns false when the folder is missing or the plot update fails.
        /// </summary>
        private bool ChangeSelectedData(string nodePath)
        {
            try
            {
                var path = FormatDataPath(nodePath);
                if (!Directory.Exists(path))
                {
                    Log.Error(path + " path is not exist, failed to view the data.");
                    return false;
                }
                var data = GetDataPackageFromPath(path);
                var resp = UpdatePlotModels(data);
                if (!resp.Result)
                {
                    Log.Error("UniChroma failed to view data at " + path + ":" + resp.Info);
                }
                else
                {
                    Log.Info($"UniChroma received command to view data at {path}, model count={PlotModels.Count}");
                }
                return resp.Result;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Logs whether a client is connected and how many commands are waiting.
        /// </summary>
        private void Refresh_Online()
        {
            Log.Info($"UniChroma updates online status:{_server.HasClient()}  received count:{ReceivedCmds.Count}");
            _server.HasClient();
        }

        /// <summary>
        /// Rebuilds UsrCfg/DefaultIntergParam as a copy of the folder in DefMtdPath. The target is
        /// deleted, recreated and polled up to 10 times at 100 ms until it exists. The return value
        /// only reports that the target folder exists, not that the copy succeeded.
        /// </summary>
        private bool Refresh_DefaultMtd()
        {
            try
            {
                var defaultPath = mConfig.GetRootPath() + "/UsrCfg/DefaultIntergParam/";
                if (Directory.Exists(defaultPath))
                {
                    Directory.Delete(defaultPath,true);
                }
                Directory.CreateDirectory(defaultPath);
                for (int i=0;i<10;i++)
                {
                    if (Directory.Exists(defaultPath))
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                // ".data/" is appended unless the path already ends in ".data". For example,
                // "Data/run1" and "Data/run1.data\" both become "Data/run1.data/".
                var mtdPath = _usrCfg.DefMtdPath.Replace('\\', '/').TrimEnd('/');
                mConfig.CopyDirectory(mtdPath.EndsWith(".data") ? mtdPath + "/" : mtdPath + ".data/", mConfig.GetRootPath() + "/UsrCfg/DefaultIntergParam/");
                return Directory.Exists(defaultPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Instance wrapper over UpdateChannel that adds a second layer of error logging.
        /// </summary>
        public bool Refresh_SingleChannelData(string path, ChannelInfo cinfo, ref ChannelDataPackage cdata, bool reDeal)
        {
            try
            {
                return UpdateChannel(path, cinfo, ref cdata, reDeal);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Recomputes a channel from its raw file. A new ChromAlgorithm reads the path plus
        /// RawData, and its raw line replaces the channel's plot raw line. RefreshData then updates
        /// the channel by reference with reDeal passed through. The algorithm object is kept on the
        /// channel for later use. Returns false and logs on any error.
        /// </summary>
        public static bool UpdateChannel(string path, ChannelInfo cinfo, ref ChannelDataPackage cdata, bool reDeal)
        {
            try
            {
                var algorithm = new ChromAlgorithm();
                algorithm.SetRawDataPath(path + cinfo.RawData);
                cdata.Plot.RawLine = algorithm.GetRawLine();
                algorithm.RefreshData(ref cdata, reDeal);
                cdata.Algorithm = algorithm;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Server event handler. It appends the command to the queue and returns at once, so it
        /// never waits for processing. More than 30 pending commands only logs an error; the
        /// command is still queued.
        /// </summary>
        private bool ProServerNotify(string strCmd, object obj)
        {
            lock (ReceivedCmds)
            {
                ReceivedCmds.Add(new ReceivedCmd { Cmd = strCmd, Data = obj });
                if (ReceivedCmds.Count > 30)
                {
                    Log.Error($"UniChroma received too many commands, now the count is {ReceivedCmds.Count}");
                }
            }
            return true;
        }

        /// <summary>
        /// Worker loop. It takes the oldest command under the lock and runs it outside the lock, so
        /// the server can keep queueing during long handlers. It sleeps 100 ms when the queue is
        /// empty and 5 ms after each command. Errors are logged and the loop continues.
        /// </summary>
        private void ThreadRecvDealing()
        {
            while (true)
            {
                try
                {
                    ReceivedCmd recv = null;
                    lock (ReceivedCmds)
                    {
                        if (ReceivedCmds.Count > 0)
                        {
                            recv = ReceivedCmds[0];
                            ReceivedCmds.RemoveAt(0);
                        }
                    }

                    if (recv != null)
                    {
                        DealCmdData(recv.Cmd, recv.Data);
                    }
                    else
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Maps command codes to handlers; unknown codes are ignored. Each payload is expected to
        /// be a string.
        /// </summary>
        private void DealCmdData(string strCmd, object obj)
        {
            try
            {
                switch (strCmd)
                {
                    case "INssPA":
                        {
                            Thread_AnalyzeData(obj);
                            break;
                        }
                    case "INssAC":
                        {
                            Thread_AutoCalib(obj);
                            break;
                        }
                    case "INssMC":
                        {
                            Thread_ManualCalib(obj);
                            break;
                        }
                    case "INssRD":
                        {
                            Thread_ReCalibData(obj);
                            break;
                        }
                    case "CMssSP":
                        {
                            try
                            {
                                ChangeDataPlot(obj as string);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                            }
                            break;
                        }
                    case "CMssDP":
                        {
                            try
                            {
                                var path = obj as string;
                                if (!SetDefaultIntegPath(path))
                                {
                                    Log.Error(path + " could not be set as default , please check default parameters.");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                            }
                            break;
                        }
                    case "CMssPA":
                        {
                            try
                            {
                                ChangeSelectedData(obj as string);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                            }
                            break;
                        }
                    case "CMssCN":
                        {
                            Refresh_Online();
                            break;
                        }
                    // Payload "raw,a,b,c" converts the raw file to a text file whose name has
                    // ".raw" replaced by ".txt"; for example, "ch1.raw" becomes "ch1.txt". Fewer
                    // than 4 fields does nothing.
                    case "CMssTX":
                        {
                            var args = (obj as string).Split(',');
                            if (args.Length >= 4)
                            {
                                var rawPath = args[0].Replace(".raw",".txt");
                                ChromAlgorithm.ChangeRaw2Txt(args[0], rawPath, args[1], args[2], args[3]);
                            }
                            
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// Handles newly acquired data; the payload is the data folder. It optionally aligns
        /// retention times against the default method, then recalibrates the data.
        /// </summary>
        private void Thread_AnalyzeData(object obj)
        {
            try
            {
                lock(obj)
                {
                    Log.Info("PelteTor.Chroma Receive INssPA " + (obj as string));
                }

                // Fetching the default folder here also rebuilds it when it is missing or empty.
                var defaultPath = this.GetDefaultIntegPath();
                var nowDataPath = (obj as string) + "/";
                // AlignAlgm 0 turns alignment off. VPDTW uses the DTW settings, and any other
                // non-zero value runs COW with the COW settings.
                if (_usrCfg.AlignAlgm != 0)
                {
                    Log.Info("AutoRT is Enable.");
                    if (_usrCfg.AlignAlgm == AlignAlgorithm.VPDTW)
                        ChromAlgorithmMatch.AutoRunVPDTW(defaultPath, nowDataPath, _usrCfg.DTW.DownSample, _usrCfg.DTW.VPCoef, _usrCfg.DTW.MaxShift);
                    else
                        ChromAlgorithmMatch.AutoRunCOW(defaultPath, nowDataPath, _usrCfg.COW.DownSample, _usrCfg.COW.Segment,_usrCfg.COW.Slack);
                }
                _nowDataPath = nowDataPath;
                var info = mConfig.XmlRead(nowDataPath + "/Info.xml", typeof(DataInfo)) as DataInfo;
                // Alignment above has already used the default folder. Calibration instead uses
                // the data's own CalibSource folder when Info.xml names one.
                if (!string.IsNullOrWhiteSpace(info.CalibSource))
                {
                    defaultPath = mConfig.GetRootPath() + "/" + info.CalibSource + "/";
                }
                _nowDataInfo = ProCalib.ReCalibData(defaultPath, nowDataPath);
                Log.Info("Finish Dealing with new data from " + nowDataPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// The payload is a calibration folder. ProCalib is initialised with it and applies the
        /// calibration with DataCalibPath as both source and target.
        /// </summary>
        private void Thread_AutoCalib(object obj)
        {
            try
            {
                var calibPath = obj as string;
                ProCalib.GetInstance().Init(calibPath);
                ProCalib.GetInstance().ApplyCalib(SysParams.DataCalibPath, SysParams.DataCalibPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        private void Thread_ManualCalib(object obj)
        {
        }

        /// <summary>
        /// Payload "defaultFolder,dataFolder" gets the same alignment and recalibration as
        /// Thread_AnalyzeData. Here both folders come from the command and the result is not
        /// stored.
        /// </summary>
        private void Thread_ReCalibData(object obj)
        {
            try
            {
                lock (obj)
                {
                    Log.Info("PelteTor.Chroma Receive INssRD " + (obj as string));
                }

                var args = (obj as string).Split(',');
                if(args.Length < 2)
                {
                    Log.Error("INssRD Format Error");
                    return;
                }
                var defaultPath = args[0];
                var nowDataPath = args[1];
                if (_usrCfg.AlignAlgm != 0)
                {
                    Log.Info("AutoRT is Enable.");
                    if (_usrCfg.AlignAlgm == AlignAlgorithm.VPDTW)
                        ChromAlgorithmMatch.AutoRunVPDTW(defaultPath, nowDataPath, _usrCfg.DTW.DownSample, _usrCfg.DTW.VPCoef, _usrCfg.DTW.MaxShift);
                    else
                        ChromAlgorithmMatch.AutoRunCOW(defaultPath, nowDataPath, _usrCfg.COW.DownSample, _usrCfg.COW.Segment, _usrCfg.COW.Slack);
                }
                ProCalib.ReCalibData(defaultPath, nowDataPath);
                Log.Info("Finish Dealing with new data from " + nowDataPath);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        #endregion

        #region 多谱图叠加

        #region 谱图数据
        /// <summary>
        /// Returns the live list, not a copy, so changes by callers affect the overlay directly.
        /// </summary>
        public List<ChromDataPackage> SelectedDatas
        {
            get { return _multiChromaDatas; }
        }

        /// <summary>
        /// Adds one data folder to the overlay. Duplicates are found by exact string match against
        /// stored RawPath values, which use forward slashes and end in '/'. No count limit is
        /// checked here, unlike UpdateMultiChromaDatas.
        /// </summary>
        public RespMsg SelectChromDataFromPath(string path)
        {
            var resp = new RespMsg();
            try
            {
                var pname = Path.GetFileNameWithoutExtension(path);
                if (_multiChromaDatas.FindIndex(a => a.ChromInfo.RawPath == path) >= 0)
                {
                    resp.Info = pname + "数据已经添加了";
                    resp.Msg = DisplayMsg.Parse("DataRepeatAdd", pname);
                    return resp;
                }
                var data = GetDataPackageFromPath(path);
                if (data == null)
                {
                    resp.Info = pname + "数据不存在";
                    resp.Msg = DisplayMsg.Parse("DataNotFound", pname);
                    return resp;
                }
                _multiChromaDatas.Add(data);
                Log.Info("<USER> Add plot to multi-plot view:" + data.ChromInfo.RawPath);

                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Removes a folder from the overlay by exact RawPath match. A path not in the list gives
        /// Result false.
        /// </summary>
        public RespMsg UnselectChromDataFromPath(string path)
        {
            var resp = new RespMsg();
            try
            {
                var pname = Path.GetFileNameWithoutExtension(path);
                var index = _multiChromaDatas.FindIndex(a => a.ChromInfo.RawPath == path);
                if (index < 0)
                {
                    resp.Info = pname + "数据已经移除了";
                    resp.Msg = DisplayMsg.Parse("DataRemoved", pname);
                    return resp;
                }
                Log.Info("<USER> Remove plot from multi-plot view:" + _multiChromaDatas[index].ChromInfo.RawPath);
                _multiChromaDatas.RemoveAt(index);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Empties the overlay selection. Plot models are not touched, so UpdateMultiPlotModels
        /// must follow to redraw.
        /// </summary>
        public RespMsg ClearChromaDatas()
        {
            var resp = new RespMsg();
            try
            {
                _multiChromaDatas.Clear();
                Log.Info("<USER> Clear all plots in multi-plot view");
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Makes the selection equal to paths, each normalized to one trailing '/'. Entries not in
        /// paths are removed first, walking backwards so removal does not skip items; then missing
        /// folders are loaded and added. When the count reaches MultiMaxCount or a folder cannot be
        /// loaded, it stops early with Result false and keeps what was added so far.
        /// </summary>
        public RespMsg UpdateMultiChromaDatas(List<string> paths)
        {
            var resp = new RespMsg();
            try
            {
                for (var i = _multiChromaDatas.Count - 1; i >= 0; i--)
                {
                    var data = _multiChromaDatas[i];
                    if (paths.FindIndex(a => a.TrimEnd('/') + "/" == data.ChromInfo.RawPath) < 0)
                    {
                        Log.Info("<USER> Remove plot from multi-plot view:" + data.ChromInfo.RawPath);
                        _multiChromaDatas.RemoveAt(i);
                    }
                }

                foreach (var apath in paths)
                {
                    var path = apath.TrimEnd('/') + "/";
                    if (_multiChromaDatas.FindIndex(a => a.ChromInfo.RawPath == path) < 0)
                    {
                        if (_multiChromaDatas.Count >= _usrCfg.MultiMaxCount)
                        {
                            resp.Info = $"谱图最多叠加{_usrCfg.MultiMaxCount}个";
                            resp.Msg = DisplayMsg.Parse("MultiDataNumLimit", _usrCfg.MultiMaxCount);
                            return resp;
                        }
                        var data = GetDataPackageFromPath(path);
                        if (data == null)
                        {
                            resp.Info = path + "数据不存在";
                            resp.Msg = DisplayMsg.Parse("DataNotFound", Path.GetFileNameWithoutExtension(path.TrimEnd('/')));
                            return resp;
                        }
                        _multiChromaDatas.Add(data);
                        Log.Info("<USER> Add plot to multi-plot view:" + data.ChromInfo.RawPath);
                    }
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Syncs a plot model's series with the chosen channel of each data package. Packages
        /// without that channel are skipped. A series belongs to a package when it is the package's
        /// raw line or carries it as Tag. Missing series are added first, then series with no owner
        /// are removed.
        /// </summary>
        public static RespMsg UpdateMultiPlotModel(PlotModel Model, List<ChromDataPackage> datas, int chan)
        {
            var resp = new RespMsg();
            try
            {
                var cfg = ProChromCfg.GetInstance().UsrCfg.MultiPlotCfg;
                // With any offset set, each added line is a copy shifted by its index times the
                // offset, where index is the series count before adding. For example, XOffset 0.5
                // moves the third line (index 2) by 1.0 on X. Without offset, the package's own
                // raw line object is added, so the title and colour set below also apply to that
                // line in the single-data view.
                var showOffset = (cfg.XOffset != 0 || cfg.YOffset != 0);
                foreach (var data in datas)
                {
                    if (data.Channels.Count <= chan)
                        continue;
                    var found = Model.Series.ToList().Find(a => a == data.Channels[chan].Plot.RawLine || a.Tag == data.Channels[chan].Plot.RawLine);
                    if (found == null)
                    {
                        var index = Model.Series.Count;
                        var srcline = data.Channels[chan].Plot.RawLine;
                        var line = srcline;
                        if (showOffset)
                        {
                            var newline = new LineSeries
                            {
                                Color = srcline.Color,
                                StrokeThickness = srcline.StrokeThickness,
                                Decimator = srcline.Decimator,
                            };
                            // Tag points the copy back to its source line, so later calls still
                            // match it to its package.
                            newline.Tag = srcline;
                            line = newline;
                            foreach (var p in srcline.Points)
                            {
                                line.Points.Add(new DataPoint(p.X + cfg.XOffset * index, p.Y + cfg.YOffset * index));
                            }
                        }
                        // The legend shows the data folder name without ".data".
                        line.Title = Path.GetFileNameWithoutExtension(data.ChromInfo.RawPath.TrimEnd('/'));
                        // Tries colours in turn until one is not used by an existing series. i%3
                        // picks red, green or blue, with intensity (i*119)&0xff. i=0 gives black,
                        // i=1 0xFF007700, i=2 0xFF0000EE and i=3 0xFF650000. If every colour up to
                        // i=index is taken, the last one tried stays.
                        var color = 0u;
                        for (var i = 0; i < index + 1; i++)
                        {
                            if (i % 3 == 0)
                            {
                                color = (uint)((i * 119 & 0xff) << 16);
                                line.TextColor = line.Color = OxyColor.FromUInt32(0xFF000000 | Convert.ToUInt32(color));
                            }
                            else if (i % 3 == 1)
                            {
                                color = (uint)((i * 119 & 0xff) << 8);
                                line.TextColor = line.Color = OxyColor.FromUInt32(0xFF000000 | Convert.ToUInt32(color));
                            }
                            else if (i % 3 == 2)
                            {
                                color = (uint)((i * 119) & 0xff);
                                line.TextColor = line.Color = OxyColor.FromUInt32(0xFF000000 | Convert.ToUInt32(color));
                            }
                            if (Model.Series.ToList().Find(a => a.TextColor == line.TextColor) == null)
                            {
                                break;
                            }
                        }
                        Model.Series.Add(line);
                    }
                }
                // Walks backwards so indices stay valid while removing. Tag is cleared on each
                // removed series.
                for (var i = Model.Series.Count - 1; i >= 0; i--)
                {
                    if (datas.FindIndex(a => a.Channels.Count > chan && (a.Channels[chan].Plot.RawLine == Model.Series[i] || a.Channels[chan].Plot.RawLine == Model.Series[i].Tag)) < 0)
                    {
                        Model.Series[i].Tag = null;
                        Model.Series.RemoveAt(i);
                    }
                }

                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Instance overload that works on the current overlay selection.
        /// </summary>
        public RespMsg UpdateMultiPlotModel(PlotModel Model, int chan)
        {
            var resp = new RespMsg();
            try
            {
                return UpdateMultiPlotModel(Model, this._multiChromaDatas, chan);
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Fills the min, max, average and RSD of RT, concentration, area, height and width over
        /// the compound's peaks, then R2 over the peaks. Only the first min(List, ResultNames)
        /// entries are used. NaN RSD values are stored as 0. An empty list makes Min throw; this is
        /// logged and the remaining statistics are left unset.
        /// </summary>
        private void RefreshSinglePeak(MultiChromaCpdInfo compound)
        {
            try
            {
                var rts = new List<double>();
                var cons = new List<double>();
                var areas = new List<double>();
                var heights = new List<double>();
                var widths = new List<double>();
                for (var i = 0; i < compound.List.Count && i < compound.ResultNames.Count; i++)
                {
                    rts.Add(compound.List[i].apexTime);
                    cons.Add(compound.List[i].rawCon);
                    areas.Add(compound.List[i].area);
                    heights.Add(compound.List[i].height);
                    widths.Add(compound.List[i].width);
                }
                compound.MultiRT.Min = rts.Min();
                compound.MultiRT.Max = rts.Max();
                compound.MultiRT.Average = rts.Average();
                compound.MultiRT.RSD = ChromAlgorithm.GetRSD(rts);
                if (Double.IsNaN(compound.MultiRT.RSD))
                {
                    compound.MultiRT.RSD = 0;
                }

                compound.MultiRawCon.Min = cons.Min();
                compound.MultiRawCon.Max = cons.Max();
                compound.MultiRawCon.Average = cons.Average();
                compound.MultiRawCon.RSD = ChromAlgorithm.GetRSD(cons);
                if (Double.IsNaN(compound.MultiRawCon.RSD))
                {
                    compound.MultiRawCon.RSD = 0;
                }

                compound.MultiArea.Min = areas.Min();
                compound.MultiArea.Max = areas.Max();
                compound.MultiArea.Average = areas.Average();
                compound.MultiArea.RSD = ChromAlgorithm.GetRSD(areas);
                if (Double.IsNaN(compound.MultiArea.RSD))
                {
                    compound.MultiArea.RSD = 0;
                }

                compound.MultiHeight.Min = heights.Min();
                compound.MultiHeight.Max = heights.Max();
                compound.MultiHeight.Average = heights.Average();
                compound.MultiHeight.RSD = ChromAlgorithm.GetRSD(heights);
                if (Double.IsNaN(compound.MultiHeight.RSD))
                {
                    compound.MultiHeight.RSD = 0;
                }

                compound.MultiWidth.Min = widths.Min();
                compound.MultiWidth.Max = widths.Max();
                compound.MultiWidth.Average = widths.Average();
                compound.MultiWidth.RSD = ChromAlgorithm.GetRSD(widths);
                if (Double.IsNaN(compound.MultiWidth.RSD))
                {
                    compound.MultiWidth.RSD = 0;
                }

                compound.R2 = ChromAlgorithm.GetPeaksR2(compound.List);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }

        /// <summary>
        /// Rebuilds compound statistics for one channel from the overlay selection. At least one
        /// selected package must have the channel. Results are keyed by folder name without
        /// extension, so two folders with the same name keep only the later one. Peaks are grouped
        /// by compound name across all data. Unnamed peaks are skipped, and a name found twice in
        /// one result adds both peaks.
        /// </summary>
        private RespMsg RefreshAllCpdInfos(int index)
        {
            var resp = new RespMsg();
            try
            {
                var chanCount = 0;
                if (_multiChromaDatas.Count > 0)
                    chanCount = _multiChromaDatas.Max(a => a.Channels.Count);
                if (chanCount <= index)
                {
                    resp.Info = "通道超出了限制";
                    resp.Msg = DisplayMsg.Parse("ChanNumLimit");
                    return resp;
                }
                // Grows the list until this channel has an entry.
                while (_chanReportInfos.Count <= index)
                {
                    _chanReportInfos.Add(new MultiChromaChanInfo());
                }
                var infos = _chanReportInfos[index].CpdInfos;
                // Cleared on every call, so compounds no longer in the selection disappear from
                // the report.
                infos.Clear();
                
                var results = new Dictionary<string, IntegResult>();
                foreach (var data in _multiChromaDatas)
                {
                    var name = Path.GetFileNameWithoutExtension(data.ChromInfo.RawPath.TrimEnd('/').TrimEnd('\\'));
                    if(data.Channels.Count > index)
                    {
                        results[name] = data.Channels[index].Results;
                    }
                }

                foreach(var res in results)
                {
                    var peaks = res.Value.List;
                    for(var i=0;i< peaks.Count;i++)
                    {
                        if(!string.IsNullOrEmpty(peaks[i].name))
                        {
                            MultiChromaCpdInfo compound = null;
                            if (!infos.TryGetValue(peaks[i].name, out compound))
                            {
                                compound = new MultiChromaCpdInfo();
                                infos[peaks[i].name] = compound;
                            }
                            compound.CompoundName = peaks[i].name;
                            compound.ResultNames.Add(res.Key);
                            compound.List.Add(peaks[i]);
                        }
                    }
                }

                // Statistics are computed after every peak has been grouped, so each compound sees
                // data from all folders.
                foreach(var item in infos)
                {
                    RefreshSinglePeak(item.Value);
                }

                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        #endregion

        #region 峰多谱图比较
        /// <summary>
        /// Builds the compound-report columns on the first call and applies the saved settings for
        /// ctrlname at that time only. Later calls return the cached list whatever ctrlname is
        /// given.
        /// </summary>
        private List<TableColParam> GetMultiReportTableColumns(string ctrlname)
        {
            if (MultiReportTableColumns.Count == 0)
            {
                MultiReportTableColumns.Add(new TableColParam("成分", typeof(string)) { Editable = false });
                MultiReportTableColumns.Add(new TableColParam("个数", typeof(string)) { Editable = false, Width = 80 });
                MultiReportTableColumns.Add(new TableColParam("R2", typeof(string)) { Editable = false, DefaultVisible = false });
                MultiReportTableColumns.Add(new TableColParam("RT(RSD%)", typeof(string)) { Editable = false });
                MultiReportTableColumns.Add(new TableColParam("峰面积(RSD%)", typeof(string)) { Editable = false });
                MultiReportTableColumns.Add(new TableColParam("峰高(RSD%)", typeof(string)) { Editable = false, DefaultVisible = false });
                MultiReportTableColumns.Add(new TableColParam("浓度(RSD%)", typeof(string)) { Editable = false });
                MultiReportTableColumns.Add(new TableColParam("Guid", typeof(string)) { Visible = false });

                ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlname, MultiReportTableColumns);
            }
            return MultiReportTableColumns;
        }

        /// <summary>
        /// Cell order follows the column order from GetMultiReportTableColumns. Ranges print as
        /// "min~max(RSD%)" with four decimals. The hidden last column repeats the compound name as
        /// the row key.
        /// </summary>
        private DataRow CreateMultiReportTableRow(DataTable datas, MultiChromaCpdInfo info)
        {
            var row = datas.NewRow();
            row[0] = info.CompoundName;
            row[1] = info.List.Count.ToString();
            // R2 shows "---" when it is not a number.
            if (Double.IsNaN(info.R2))
            {
                row[2] = "---";
            }
            else
            {
                row[2] = info.R2.ToString("0.0000");
            }
            row[3] = $"{info.MultiRT.Min:0.0000}~{info.MultiRT.Max:0.0000}({info.MultiRT.RSD:0.0000}%)";
            row[4] = $"{info.MultiArea.Min:0.0000}~{info.MultiArea.Max:0.0000}({info.MultiArea.RSD:0.0000}%)";
            row[5] = $"{info.MultiHeight.Min:0.0000}~{info.MultiHeight.Max:0.0000} ({info.MultiHeight.RSD:0.0000}%)";
            row[6] = $"{info.MultiRawCon.Min:0.0000}~{info.MultiRawCon.Max:0.0000} ({info.MultiRawCon.RSD:0.0000}%)";
            row[7] = info.CompoundName;

            return row;
        }

        /// <summary>
        /// Builds the compound table for a channel. It checks the channel, clones the cached
        /// columns so caller edits do not reach the cache, recomputes statistics and adds one row
        /// per compound. The statistics stay in _chanReportInfos, where GetSinglePeakReport reads
        /// them.
        /// </summary>
        public TableData GetMultiChromaReport(string ctrlname, int chan)
        {
            var resp = new TableData();
            try
            {
                var chanCount = 0;
                if (_multiChromaDatas.Count > 0)
                    chanCount = _multiChromaDatas.Max(a => a.Channels.Count);
                if (chanCount <= chan)
                {
                    resp.Info = "通道超出了限制";
                    resp.Msg = DisplayMsg.Parse("ChanNumLimit");
                    return resp;
                }
                resp.ColParams = mConfig.Clone(GetMultiReportTableColumns(ctrlname));
                foreach (var col in resp.ColParams)
                {
                    resp.Items.Columns.Add(col.Name, col.Type);
                }

                var result = RefreshAllCpdInfos(chan);
                if(!result.Result)
                {
                    resp.Info = result.Info;
                    return resp;
                }
                foreach(var item in _chanReportInfos[chan].CpdInfos)
                {
                    resp.Items.Rows.Add(CreateMultiReportTableRow(resp.Items, item.Value));
                }

                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }
        #endregion

        #region 单峰多谱图比较
        /// <summary>
        /// One row per data folder. The hidden last column carries the peak Guid.
        /// </summary>
        private DataRow CreateSinglePeakReportTableRow(DataTable datas, PeakStruct peak, string path)
        {
            var row = datas.NewRow();
            row[0] = path;
            row[1] = $"{peak.apexTime:0.0000}";
            row[2] = $"{peak.area:0.0000}";
            row[3] = $"{peak.height:0.0000}";
            row[4] = $"{peak.rawCon:0.0000}";
            row[5] = peak.Guid;

            return row;
        }

        /// <summary>
        /// Summary rows leave the Guid column empty, so they are not tied to any peak.
        /// </summary>
        private DataRow CreateSinglePeakReportTableRowMin(DataTable datas, MultiChromaCpdInfo info)
        {
            var row = datas.NewRow();
            row[0] = "Minimum";
            row[1] = $"{info.MultiRT.Min:0.0000}";
            row[2] = $"{info.MultiArea.Min:0.0000}";
            row[3] = $"{info.MultiHeight.Min:0.0000}";
            row[4] = $"{info.MultiRawCon.Min:0.0000}";
            row[5] = "";

            return row;
        }

        private DataRow CreateSinglePeakReportTableRowMax(DataTable datas, MultiChromaCpdInfo info)
        {
            var row = datas.NewRow();
            row[0] = "Maximum";
            row[1] = $"{info.MultiRT.Max:0.0000}";
            row[2] = $"{info.MultiArea.Max:0.0000}";
            row[3] = $"{info.MultiHeight.Max:0.0000}";
            row[4] = $"{info.MultiRawCon.Max:0.0000}";
            row[5] = "";

            return row;
        }

        private DataRow CreateSinglePeakReportTableRowAverage(DataTable datas, MultiChromaCpdInfo info)
        {
            var row = datas.NewRow();
            row[0] = "Average";
            row[1] = $"{info.MultiRT.Average:0.0000}";
            row[2] = $"{info.MultiArea.Average:0.0000}";
            row[3] = $"{info.MultiHeight.Average:0.0000}";
            row[4] = $"{info.MultiRawCon.Average:0.0000}";
            row[5] = "";

            return row;
        }

        private DataRow CreateSinglePeakReportTableRowRSD(DataTable datas, MultiChromaCpdInfo info)
        {
            var row = datas.NewRow();
            row[0] = "RSD";
            row[1] = $"{info.MultiRT.RSD:0.0000}%";
            row[2] = $"{info.MultiArea.RSD:0.0000}%";
            row[3] = $"{info.MultiHeight.RSD:0.0000}%";
            row[4] = $"{info.MultiRawCon.RSD:0.0000}%";
            row[5] = "";

            return row;
        }

        /// <summary>
        /// Uses the same lazy caching as GetMultiReportTableColumns, with one column per value in
        /// the single-peak rows.
        /// </summary>
        private List<TableColParam> GetSinglePeakReportTableColumns(string ctrlname)
        {
            if (SinglePeakReportTableColumns.Count == 0)
            {
                SinglePeakReportTableColumns.Add(new TableColParam("描述", typeof(string)) { Editable = false });
                SinglePeakReportTableColumns.Add(new TableColParam("RT", typeof(string)) { Editable = false });
                SinglePeakReportTableColumns.Add(new TableColParam("峰面积", typeof(string)) { Editable = false });
                SinglePeakReportTableColumns.Add(new TableColParam("峰高", typeof(string)) { Editable = false, DefaultVisible = false });
                SinglePeakReportTableColumns.Add(new TableColParam("浓度", typeof(string)) { Editable = false });
                SinglePeakReportTableColumns.Add(new TableColParam("Guid", typeof(string)) { Visible = false });

                ViewConfigs.GetInstance().UpdateTableColumnConfig(ctrlname, SinglePeakReportTableColumns);
            }
            return SinglePeakReportTableColumns;
        }

        /// <summary>
        /// Builds a table for one compound across the overlay: one row per folder with that peak,
        /// then Minimum, Average, Maximum and RSD rows. An empty peakName returns only the columns,
        /// with Result false. The summary rows come from the last RefreshAllCpdInfos, so they
        /// appear only after GetMultiChromaReport has run for this channel and included this
        /// compound.
        /// </summary>
        public TableData GetSinglePeakReport(string ctrlname, int chan, string peakName)
        {
            var resp = new TableData();
            try
            {
                var chanCount = 0;
                if (_multiChromaDatas.Count > 0)
                    chanCount = _multiChromaDatas.Max(a => a.Channels.Count);
                if (chanCount <= chan)
                {
                    resp.Info = "通道超出了限制";
                    resp.Msg = DisplayMsg.Parse("ChanNumLimit");
                    return resp;
                }
                resp.ColParams = mConfig.Clone(GetSinglePeakReportTableColumns(ctrlname));
                foreach (var col in resp.ColParams)
                {
                    resp.Items.Columns.Add(col.Name, col.Type);
                }

                if (string.IsNullOrEmpty(peakName))
                {
                    return resp;
                }
                var peaks = new Dictionary<string, PeakStruct>();
                foreach (var data in _multiChromaDatas)
                {
                    if (data.Channels.Count <= chan)
                        continue;
                    // Only the first peak with that name in each result is used, and folders with
                    // equal names keep the later one.
                    var peak = data.Channels[chan].Results.List.Find(a => a.name == peakName);
                    if (peak != null)
                    {
                        var path = data.ChromInfo.RawPath.TrimEnd('/').TrimEnd('\\');
                        peaks[Path.GetFileNameWithoutExtension(path)] = peak;
                    }
                }

                foreach (var item in peaks)
                {
                    resp.Items.Rows.Add(CreateSinglePeakReportTableRow(resp.Items, item.Value, item.Key));
                }

                if (_chanReportInfos.Count > chan && _chanReportInfos[chan].CpdInfos.ContainsKey(peakName))
                {
                    var report = _chanReportInfos[chan].CpdInfos[peakName];
                    resp.Items.Rows.Add(CreateSinglePeakReportTableRowMin(resp.Items, report));
                    resp.Items.Rows.Add(CreateSinglePeakReportTableRowAverage(resp.Items, report));
                    resp.Items.Rows.Add(CreateSinglePeakReportTableRowMax(resp.Items, report));
                    resp.Items.Rows.Add(CreateSinglePeakReportTableRowRSD(resp.Items, report));
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }
        #endregion

        #endregion

        #region 谱图组件创建
        /// <summary>
        /// Live lists used by the views and by the plot commands.
        /// </summary>
        public List<PlotModel> PlotModels => _plotModels;
        public List<PlotModel> MultiPlotModels => _multiPlotModels;

        #region 多阶谱图更新
        /// <summary>
        /// Shows one data package in the single-data view. Models are reused or created per
        /// channel, filled with the channel's series and tagged with the data path. Extra models
        /// left from a package with more channels are detached from their views and removed. Errors
        /// put the message in Info without logging.
        /// </summary>
        public RespMsg UpdatePlotModels(ChromDataPackage data)
        {
            var resp = new RespMsg();
            try
            {
                for (var i = 0; i < data.Channels.Count; i++)
                {
                    if (_plotModels.Count <= i)
                    {
                        _plotModels.Add(CreatePlotModel());
                    }

                    // ChangeDataPlot reads this path back to reload the data for PNG export.
                    _plotModels[i].TitleToolTip = data.ChromInfo.RawPath;
                    InitPlotParams(_plotModels[i], data.Channels[i]);
                }
                for (var i = data.Channels.Count; i < _plotModels.Count; i++)
                {
                    ((IPlotModel)_plotModels[i]).AttachPlotView(null);
                    // The i-- offsets the removal, so the next model, now at the same index, is
                    // not skipped.
                    _plotModels.RemoveAt(i--);
                }

                Log.Info("<USER> View data:" + data.ChromInfo.RawPath);
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
            }
            return resp;
        }
        #endregion

        #region 多阶多谱图模型创建
        /// <summary>
        /// Makes sure there is one overlay model per channel. The count is the larger of the
        /// overlay data's maximum channel count and the single-view model count, or just the
        /// single-view count when nothing is selected. Each model gets a fresh legend and
        /// annotation and has its series synced. Surplus overlay models are kept.
        /// </summary>
        public RespMsg UpdateMultiPlotModels()
        {
            var resp = new RespMsg();
            try
            {
                var chans = 2;
                if (_multiChromaDatas.Count > 0)
                {
                    chans = Math.Max(_multiChromaDatas.Max(a => a.Channels.Count), PlotModels.Count);
                }
                else
                {
                    chans = PlotModels.Count;
                }

                for (var i = 0; i < chans; i++)
                {
                    if (_multiPlotModels.Count <= i)
                    {
                        _multiPlotModels.Add(CreatePlotModel());
                    }

                    InitMultiPlotParams(_multiPlotModels[i]);
                    UpdateMultiPlotModel(_multiPlotModels[i], i);
                }

                resp.Result = true;
                return resp;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
            }
            return resp;
        }

        /// <summary>
        /// Builds a standalone overlay model, for example for export. It applies an optional view
        /// range from cfg, then adds series for the given data and channel.
        /// </summary>
        public static PlotModel CreateMultiPlotModel(List<ChromDataPackage> datas, PlotViewReportCfg cfg, int chan)
        {
            var plot = CreatePlotModel();
            InitMultiPlotParams(plot);
            if (cfg != null)
            {
                UniMultiPlotViewManager.ResetPlotView(plot, cfg.Range.AutoRange,
                cfg.Range.XMin, cfg.Range.XMax, cfg.Range.YMin, cfg.Range.YMax);
            }

            if (datas != null)
            {
                UpdateMultiPlotModel(plot, datas, chan);
            }
            return plot;
        }
        #endregion

        #region 谱图组件初始化
        /// <summary>
        /// Base chart with time in minutes along the bottom, never below 0, and an untitled value
        /// axis on the left. MinimumRange 0.1 stops zooming in below 0.1 units. Grid lines are off,
        /// though their colours are set.
        /// </summary>
        public static PlotModel CreatePlotModel()
        {
            var model = new OxyPlot.PlotModel
            {
                Title = "",
                TitleFontSize = 12,
                SubtitleFontSize = 10,
                Background = OxyColors.White,
                DefaultFont = PlotDef.DefaultFont,
            };
            model.Axes.Add(new UniLinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time",
                TitlePosition = 0.9,
                AbsoluteMinimum = 0,
                Unit = "min",
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.DarkBlue),
                MinorGridlineColor = OxyColor.FromAColor(20, OxyColors.DarkBlue),
                MinimumRange = 0.1,
            });
            // MaximumPadding 0.4 leaves 40% of the data range as headroom above the highest point.
            model.Axes.Add(new UniLinearAxis
            {
                Position = AxisPosition.Left,
                Title = "",
                TitlePosition = 0.9,
                MaximumPadding = 0.4,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.DarkBlue),
                MinorGridlineColor = OxyColor.FromAColor(20, OxyColors.DarkBlue),
                MinimumRange = 0.1,
            });
            
            return model;
        }


        /// <summary>
        /// Uses the same axes as CreatePlotModel, with units taken from cfg and an empty bar series
        /// as the only series.
        /// </summary>
        public PlotModel CreateSignalModel(SignalCfg cfg)
        {
            var model = new PlotModel
            {
                Title = "",
                TitleFontSize = 12,
                SubtitleFontSize = 10,
                Background = OxyColors.White,
                DefaultFont = PlotDef.DefaultFont,
            };
            model.Axes.Add(new UniLinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "",
                TitlePosition = 0.9,
                AbsoluteMinimum = 0,
                Unit = cfg.XUnit,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.DarkBlue),
                MinorGridlineColor = OxyColor.FromAColor(20, OxyColors.DarkBlue),
                MinimumRange = 0.1,
            });
            model.Axes.Add(new UniLinearAxis
            {
                Position = AxisPosition.Left,
                Title = "",
                TitlePosition = 0.9,
                MaximumPadding = 0.4,
                Unit = cfg.Unit,
                MajorGridlineStyle = LineStyle.None,
                MinorGridlineStyle = LineStyle.None,
                MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.DarkBlue),
                MinorGridlineColor = OxyColor.FromAColor(20, OxyColors.DarkBlue),
                MinimumRange = 0.1,
            });

            model.Series.Add(new LinearBarSeries
            {

            });

            return model;
        }

        /// <summary>
        /// Resets the legend and series, then adds the channel's series in drawing order: baseline,
        /// raw line, noise, drift and selected area. Style changes are made on the channel's own
        /// series objects, so they apply wherever those objects are shown.
        /// </summary>
        public static void InitPlotParams(PlotModel model, ChannelDataPackage chandata)
        {
            model.Legends.Clear();
            model.Legends.Add(new Legend
            {
                LegendLineSpacing = 5,
            });

            model.Series.Clear();

            var line = chandata.Plot.RawLine;
            line.Decimator = Decimator.Decimate;
            line.StrokeThickness = 1;
            line.Color = OxyColors.Blue;
            var baseline = chandata.Plot.BaseLine;
            baseline.Decimator = Decimator.Decimate;
            baseline.StrokeThickness = 1;
            // The baseline is drawn in white, on the white background.
            baseline.Color = OxyColors.White;
            model.Series.Add(baseline);
            model.Series.Add(line);
            model.Series.Add(chandata.Plot.NoiseLine);
            model.Series.Add(chandata.Plot.DriftLine);
            model.Series.Add(chandata.Plot.SelectArea);

        }

        /// <summary>
        /// Clears the legend and annotations, then adds a translucent grey rectangle of zero width.
        /// It covers nothing until its X bounds are changed.
        /// </summary>
        public static void InitMultiPlotParams(PlotModel model)
        {
            model.Legends.Clear();
            model.Annotations.Clear();
            model.Legends.Add(new Legend
            {
                LegendLineSpacing = 5,
            });
            model.Annotations.Add(new

                RectangleAnnotation
            {
                MinimumX = 0,
                MaximumX = 0,
                Text = "",
                Fill = OxyColor.FromAColor(99, OxyColors.Gray),
            });
        }
        #endregion

        #endregion

        #region 公共静态方法
        /// <summary>
        /// Checks whether two data packages share processing parameters. It compares the channel
        /// count, then per channel the counts and then the JSON form of the manual events,
        /// calibrations and events. The first difference returns with Msg naming it and Result
        /// false. Info stays empty unless an exception occurs, for example on a null list.
        /// </summary>
        public static RespMsg CompareData(ChromDataPackage data1, ChromDataPackage data2)
        {
            var resp = new RespMsg();
            try
            {
                if (data1.Channels.Count != data2.Channels.Count)
                {
                    resp.Msg = DisplayMsg.Parse("CompareDataNumNotEqual", data1.Channels.Count, data2.Channels.Count);
                    return resp;
                }
                for (var i = 0; i < data1.Channels.Count; i++)
                {
                    if (data1.Channels[i].Manuals.List.Count != data2.Channels[i].Manuals.List.Count)
                    {
                        resp.Msg = DisplayMsg.Parse("CompareDataManualNumNotEqual", data1.ChromInfo.List[i].Name,
                            data1.Channels[i].Manuals.List.Count, data2.Channels[i].Manuals.List.Count);
                        return resp;
                    }
                    if (data1.Channels[i].Calibs.List.Count != data2.Channels[i].Calibs.List.Count)
                    {
                        resp.Msg = DisplayMsg.Parse("CompareDataCalibNumNotEqual", data1.ChromInfo.List[i].Name,
                            data1.Channels[i].Calibs.List.Count, data2.Channels[i].Calibs.List.Count);
                        return resp;
                    }
                    if (data1.Channels[i].Events.List.Count != data2.Channels[i].Events.List.Count)
                    {
                        resp.Msg = DisplayMsg.Parse("CompareDataEventNumNotEqual", data1.ChromInfo.List[i].Name,
                            data1.Channels[i].Events.List.Count, data2.Channels[i].Events.List.Count);
                        return resp;
                    }

                    // JSON text equality compares every serialized field in list order, so the
                    // same items in a different order count as different.
                    if (JsonConvert.SerializeObject(data1.Channels[i].Manuals.List) != JsonConvert.SerializeObject(data2.Channels[i].Manuals.List))
                    {
                        resp.Msg = DisplayMsg.Parse("CompareDataManualNotEqual", data1.ChromInfo.List[i].Name);
                        return resp;
                    }
                    if (JsonConvert.SerializeObject(data1.Channels[i].Calibs.List) != JsonConvert.SerializeObject(data2.Channels[i].Calibs.List))
                    {
                        resp.Msg = DisplayMsg.Parse("CompareDataCalibNotEqual", data1.ChromInfo.List[i].Name);
                        return resp;
                    }
                    if (JsonConvert.SerializeObject(data1.Channels[i].Events.List) != JsonConvert.SerializeObject(data2.Channels[i].Events.List))
                    {
                        resp.Msg = DisplayMsg.Parse("CompareDataEventNotEqual", data1.ChromInfo.List[i].Name);
                        return resp;
                    }
                }
                resp.Result = true;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }
        #endregion

        #region 数据文件列表及路径辅助功能
        /// <summary>
        /// Reads the injection time from Info.xml in a data folder. The path must exist and end
        /// with '/'. Any failure, including an unparsable time, returns the current time.
        /// </summary>
        public static DateTime GetDataInjectTimeFromPath(string path)
        {
            try
            {
                path = path.Replace('\\', '/');
                if (!Directory.Exists(path))
                {
                    Log.Error("Data path " + path + " is not exist");
                    return DateTime.Now;
                }
                if (path[path.Length - 1] != '/')
                {
                    Log.Error(" / should be the last character as path format for path " + path);
                    return DateTime.Now;
                }
                var info = mConfig.XmlRead(path + "Info.xml", typeof(DataInfo)) as DataInfo;
                return Convert.ToDateTime(info.Time);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return DateTime.Now;
        }

        /// <summary>
        /// Comparison used to sort data folders, either by name or by time. For time, ".data"
        /// folders use their injection time and others their creation time. SortDesc reverses the
        /// order. Other sort types and errors compare as equal.
        /// </summary>
        public static int DataSortCompare(DirectoryInfo a, DirectoryInfo b, ProChromUsrCfg usrcfg)
        {
            try
            {
                if (usrcfg.SortType == DataSortType.ColumnData)
                {
                    if (usrcfg.SortDesc)
                    {
                        return b.Name.CompareTo(a.Name);
                    }

                    return a.Name.CompareTo(b.Name);
                }
                else if (usrcfg.SortType == DataSortType.ExistedTime)
                {
                    var atime = a.CreationTime;
                    var btime = b.CreationTime;
                    // Any folder name containing ".data" uses Info.xml, and a failed read falls
                    // back to the current time, which places that folder as newest.
                    if (a.Name.Contains(".data"))
                    {
                        atime = GetDataInjectTimeFromPath(a.FullName + "/");
                    }
                    if (b.Name.Contains(".data"))
                    {
                        btime = GetDataInjectTimeFromPath(b.FullName + "/");
                    }

                    if (usrcfg.SortDesc)
                    {
                        return btime.CompareTo(atime);
                    }

                    return atime.CompareTo(btime);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return 0;
        }

        /// <summary>
        /// Normalizes separators and ensures exactly one trailing '/'. For example, "C:\a\b.data\"
        /// becomes "C:/a/b.data/".
        /// </summary>
        public static string FormatDataPath(string path)
        {
            return path.Replace('\\', '/').TrimEnd('/') + "/";
        }

        /// <summary>
        /// Copies a data folder to ProcessMtdPath as mtdName plus ".data", then rewrites the copy's
        /// CalibSource to the copy's own relative path. Errors are logged only.
        /// </summary>
        public static void SaveData2ProcessMtd(string srcpath, string mtdName)
        {
            try
            {
                srcpath = FormatDataPath(srcpath);
                var dstpath = mConfig.GetRootPath() + SysParams.ProcessMtdPath + mtdName + ".data";
                mConfig.CopyDirectory(srcpath, dstpath);
                var info = mConfig.XmlRead<DataInfo>(dstpath + "/Info.xml", false);
                info.CalibSource = SysParams.ProcessMtdPath + mtdName + ".data/";
                mConfig.XmlWrite(dstpath + "/Info.xml", info);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        #endregion
    }

}
