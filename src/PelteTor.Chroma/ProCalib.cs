/*
 * Recalibrates chromatography processing methods from reference runs and reapplies a method to
 * stored data folders. ApplyCalib reads the level folders listed in the calibration config,
 * averages their peak results through GetResult, rebuilds each channel's calibration table in
 * Calib_SingleChannel and writes it beside a copied Info.xml. It then reprocesses and renames
 * those level folders. ReCalibData copies a method's calibration, baseline and event files into
 * one data folder and runs CalibChromData, which drives each channel's ChromAlgorithm between
 * plugin hooks before the cross-channel steps. StartCalibDatas and CalcMultiLevelCalib run on
 * background tasks, report through the shared _status.ReCalibInfo, and StopCalibDatas clears it to
 * end the batch loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Schema;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma
{
    /// <summary>
    /// Reached through the lazily created instance from GetInstance. Instance state is the user
    /// calibration config, its file name and the progress status, while most reprocessing methods
    /// are static and need no instance.
    /// </summary>
    public class ProCalib
    {
        /// <summary>
        /// Set by either Init overload and null until then. ApplyCalib answers with its config
        /// error while it is null, and GetResult reads its level count and data type.
        /// </summary>
        private ProCalibUsrCfg _usrCfg;
        /// <summary>
        /// Config file name without extension, used only to build the calibration source text in
        /// ApplyCalib.
        /// </summary>
        private string _usrfile = "";
        /// <summary>
        /// Progress record written by the background tasks and read by callers through Status or
        /// GetCalibDatasInfo while a task runs.
        /// </summary>
        private ProCalibStatus _status = new ProCalibStatus();
        private static ProCalib mSelf = null;
        public ProCalibStatus Status
        {
            get { return _status; }
        }
        public static ProCalib GetInstance()
        {
            if (mSelf == null) mSelf = new ProCalib();
            return mSelf;
        }

        /// <summary>
        /// Folder under the root path that holds calibration config files; Init(string) appends the
        /// file name and .xml to it.
        /// </summary>
        public static string CalibPath = "/Backup/ProCalibCfg/";


        /// <summary>
        /// Loads a named config from CalibPath, then forces LevelUseNum to 0 and DataType to
        /// Average whatever the file holds. As a result GetResult averages the newest runs, up to
        /// three, and ApplyCalib asks for at least one run per level.
        /// </summary>
        public void Init(string usrfile)
        {
            try
            {
                
                _usrfile = usrfile;
                // When the read gives no ProCalibUsrCfg, _usrCfg becomes null and the next line
                // throws into the catch.
                _usrCfg = mConfig.XmlRead(mConfig.GetRootPath() + CalibPath + usrfile + ".xml", typeof(ProCalibUsrCfg), false) as ProCalibUsrCfg;
                _usrCfg.LevelUseNum = 0;
                _usrCfg.DataType = CalibDataType.Average;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Takes a caller-built config as it is; unlike the file overload, it keeps the given
        /// LevelUseNum and DataType.
        /// </summary>
        public void Init(ProCalibUsrCfg cfg)
        {
            try
            {
                _usrCfg = cfg;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Checks that some channel has at least one open level with a data path, and that no two
        /// open levels of one channel share a path. On failure it sets message and returns false.
        /// </summary>
        public static bool IsCfgValidated(ProCalibUsrCfg cfg, ref string message)
        {
            try
            {
                bool hasLevel = false;
                for (int i = 0; i < cfg.Channels.Count; i++)
                {
                    // Rebuilt for each channel, so the same path may appear in different channels
                    // without failing the check.
                    List<string> levelPahts = new List<string>();
                    for (int j = 0; j < cfg.Channels[i].Levels.Count; j++)
                    {
                        // Closed levels and levels without a path are ignored by both rules.
                        if (cfg.Channels[i].Levels[j].IsOpen && !string.IsNullOrEmpty(cfg.Channels[i].Levels[j].DataPath))
                        {
                            hasLevel = true;
                            if (levelPahts.Find(a=> a == cfg.Channels[i].Levels[j].DataPath) != null)
                            {
                                message = "不同Level的数据路径重复,请检查";
                                return false;
                            }
                            levelPahts.Add(cfg.Channels[i].Levels[j].DataPath);
                        }
                    }
                }
                if (!hasLevel)
                {
                    message = "数据路径不能全部为空,请检查";
                    return false;
                }

                return true;
            }
            catch(Exception ex) 
            {
                // An exception, such as from a null Channels list, is logged and leads to false
                // with message left unchanged.
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Recalibrates the method stored at oldDataPath and writes it under newDataPath, both
        /// relative to the root path. It validates every level folder, rebuilds and writes the
        /// calibration tables, writes Info.xml, reprocesses and optionally renames the level
        /// folders, optionally reprocesses ApplyPath, and finally records the source text as the
        /// default method path.
        /// </summary>
        public RespMsg ApplyCalib(string oldDataPath, string newDataPath, bool showMsg = false)
        {
            RespMsg resp = new RespMsg();
            
            try
            {
                if (_usrCfg == null)
                {
                    resp.Info = "标定配置文件错误";
                    return resp;
                }
                // Text stored as CalibSource in the new Info.xml and as DefMtdPath in the
                // chromatography user config; it holds the config file name and the current time
                // to the minute.
                string srcInfo = _usrfile + "Calibration by " + _usrfile +" file,Date:"+ DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // Validation pass that runs before anything is written, so a missing folder or too
                // few runs leaves both method paths untouched.
                for (int i = 0; i < _usrCfg.Channels.Count; i++)
                {
                    foreach (ProCalibLevelCfg levelCfg in _usrCfg.Channels[i].Levels)
                    {
                        // Levels are taken in list order and the first closed level ends the
                        // channel, so open levels after it are neither checked here nor used
                        // later.
                        if (!levelCfg.IsOpen) break;
                        if (!string.IsNullOrEmpty(levelCfg.DataPath))
                        {
                            // Backslashes are replaced with slashes on the config object itself,
                            // so later steps in this call use the normalized path.
                            levelCfg.DataPath = levelCfg.DataPath.Replace("\\", "/");
                            if (!Directory.Exists(
                                    mConfig.GetRootPath() + "/" + levelCfg.DataPath)) 
                            {
                                resp.Info = levelCfg.DataPath + "数据路径不存在,请检查配置";
                                Log.Error("自动标定:"+ levelCfg.DataPath + "数据路径不存在,请检查配置");
                                return resp;
                            }
                            string[] dirs = Directory.GetDirectories(mConfig.GetRootPath() + "/" + levelCfg.DataPath);
                            int num = 0;
                            foreach (var item in dirs)
                            {
                                // Only subfolders whose name ends in .data count as runs.
                                if (Path.GetExtension(item) == ".data") num++;
                            }
                            // Required run count is 1 when LevelUseNum is 0, otherwise
                            // LevelUseNum, plus one when IgnoreFirstData drops the oldest run. For
                            // example, LevelUseNum 3 with IgnoreFirstData needs 4 .data folders.
                            int lastNum = _usrCfg.LevelUseNum == 0 ? 1 : (_usrCfg.IgnoreFirstData ?  _usrCfg.LevelUseNum + 1 : _usrCfg.LevelUseNum);
                            if (num < lastNum)
                            {
                                resp.Info = $"{levelCfg.DataPath}路径下数据需要至少{lastNum}个,目前仅为{num}个,无法标定";
                                Log.Error("自动标定:"+resp.Info);
                                return resp;
                            }
                        }
                    }
                }
                // The old method's Info.xml supplies the channel list, and its channel i is paired
                // by position with _usrCfg.Channels[i].
                DataInfo lastDataInfo = mConfig.XmlRead(mConfig.GetRootPath() + oldDataPath + "Info.xml", typeof(DataInfo), false) as DataInfo;
                for (int i = 0; i < lastDataInfo.List.Count; i++)
                {
                    string integCalibfilename = lastDataInfo.List[i].IntegCalibs;
                    // A channel with no stored calibration file name falls back to its Name plus
                    // _Calibs.xml, which is also the name written under newDataPath.
                    if (string.IsNullOrEmpty(integCalibfilename))
                        integCalibfilename = lastDataInfo.List[i].Name + "_Calibs.xml";
                    IntegCalibs lastCalibs = null;
                    if (!string.IsNullOrEmpty(integCalibfilename))
                    {
                        lastCalibs = mConfig.XmlRead(mConfig.GetRootPath() + oldDataPath + integCalibfilename, typeof(IntegCalibs), false) as IntegCalibs;
                    }
                    if (lastCalibs != null)
                    {
                        // Channels beyond the configured count end the loop, so their calibration
                        // files are not written to newDataPath.
                        if (_usrCfg.Channels.Count <= i)
                            break;
                        if (_usrCfg.Channels[i].Levels.Count <= 0)
                        {
                            Log.Info($"{_usrCfg.Channels[i].Name} do not need to re-calib");
                            continue;
                        }
                        if (_usrCfg.Channels[i].Levels.Find(a => a.IsOpen) == null)
                        {
                            Log.Info($"{_usrCfg.Channels[i].Name} close all calib levels");
                            continue;
                        }
                        // Calib_SingleChannel edits lastCalibs in place. On true, the table is
                        // passed by reference to a new ChromAlgorithm and each curve is set by
                        // name and type before the table is saved. On false, nothing is written
                        // for this channel.
                        if (Calib_SingleChannel(lastDataInfo.List[i], lastCalibs, _usrCfg.Channels[i]))
                        {
                            ChromAlgorithm algorithm = new ChromAlgorithm();
                            algorithm.SetIntegCalibTable(ref lastCalibs);
                            foreach (var calib in lastCalibs.Curve)
                            {
                                algorithm.SetCalibCurve(calib.Name, calib.Type);
                            }
                            mConfig.XmlWrite(mConfig.GetRootPath() + newDataPath + integCalibfilename, lastCalibs, null);
                        }
                        
                    }
                }
                // Info.xml is written even when no channel was recalibrated.
                lastDataInfo.CalibSource = srcInfo;

                mConfig.XmlWrite(mConfig.GetRootPath() + newDataPath + "Info.xml", lastDataInfo, null);
                // Second pass, run after the new method files exist: in each level folder the
                // first .data run is reprocessed with the method at oldDataPath, then the folder
                // may be renamed.
                for (int i = 0; i < _usrCfg.Channels.Count; i++)
                {
                    // One timestamp per channel, so every level folder of the channel gets the
                    // same suffix.
                    DateTime timestamp = DateTime.Now;
                    foreach (ProCalibLevelCfg levelCfg in _usrCfg.Channels[i].Levels)
                    {
                        // A level with no path is skipped even when it is closed, so here only a
                        // closed level that has a path ends the channel's loop.
                        if (string.IsNullOrEmpty(levelCfg.DataPath)) continue;
                        if (!levelCfg.IsOpen) break;
                        if (Directory.Exists(mConfig.GetRootPath() + "/" + levelCfg.DataPath))
                        {
                            // The retain flags are the inverse of ChangeRT and ChangeIntergParam.
                            // A config that does not change RT keeps the run's own retention
                            // times, and one that does not change integration parameters keeps its
                            // own event file.
                            Refresh_CalibData(mConfig.GetRootPath() + oldDataPath, 
                                mConfig.GetRootPath() + "/" + levelCfg.DataPath, !_usrCfg.ChangeRT, 
                                !_usrCfg.ChangeIntergParam);
                           
                            try
                            {
                                // With UseMonthDir the folder moves into a month folder beside it,
                                // so parent/Level becomes parent/yyyy_MM/Level_yyyyMMdd_HHmmss;
                                // the month folder is created when absent.
                                if (_usrCfg.ChangeDirName && _usrCfg.UseMonthDir)
                                {
                                    // Trailing separators are trimmed so GetDirectoryName and
                                    // GetFileName split off the level folder's own name rather
                                    // than an empty last segment.
                                    string dirName = levelCfg.DataPath.TrimEnd('/', '\\');
                                    string tmp = mConfig.GetRootPath() + "/" +
                                        Path.GetDirectoryName(dirName) +
                                        $"/{timestamp:yyyy_MM}/" + Path.GetFileName(dirName) + timestamp.ToString("_yyyyMMdd_HHmmss");
                                    if (Directory.Exists(Path.GetDirectoryName(tmp)) == false)
                                        Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                                    // Directory.Move throws when the destination exists, so an
                                    // existing folder of the target name is deleted first.
                                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                                    Directory.Move(mConfig.GetRootPath() + "/" + levelCfg.DataPath,
                                        tmp);
                                }
                                else if(_usrCfg.ChangeDirName)
                                    Directory.Move(mConfig.GetRootPath() + "/" + levelCfg.DataPath,
                                        mConfig.GetRootPath() + "/" + levelCfg.DataPath + "_" + timestamp.ToString("yyyyMMdd_HHmmss"));
                            }
                            catch (Exception ex)
                            {
                                // A failed rename is logged and does not stop the remaining levels
                                // or the rest of the call.
                                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                            }
                        }
                    }
                }
               
                // Optionally reprocesses the folder at ApplyPath with the old method, using the
                // same retain flags.
                if (_usrCfg.IsApply2Path)
                {
                    ReCalibData(mConfig.GetRootPath() + oldDataPath, mConfig.GetRootPath() + "/" +
                                                                     _usrCfg.ApplyPath, !_usrCfg.ChangeRT,
                        !_usrCfg.ChangeIntergParam);
                }
                // Reached only after every earlier step returned without an exception.
                ProChromCfg.GetInstance().UsrCfg.DefMtdPath = srcInfo;
                ProChromCfg.GetInstance().SaveUsrCfg();
                resp.Result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                resp.Info = ex.Message;
            }
            return resp;
        }

        /// <summary>
        /// Lets plugins veto or prepare an update of one channel. An exception from the plugin
        /// manager is logged, and the freshly created RespMsg is returned instead.
        /// </summary>
        private static RespMsg ChanDataUpdating(ChromDataPackage DataSource, int chan)
        {
            RespMsg resp = new RespMsg();
            try
            {
                resp = ChromPluginManager.GetInstance().BeforeUpdateData(DataSource, chan);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return resp;
        }

        /// <summary>
        /// Tells plugins that a channel was updated. A null package returns early with an info text
        /// and no plugin call.
        /// </summary>
        private static RespMsg ChanDataUpdated(ChromDataPackage DataSource, int chan)
        {
            RespMsg resp = new RespMsg();
            try
            {
                if (DataSource == null)
                {
                    resp.Info = "There is no data selected";
                    return resp;
                }
                resp = ChromPluginManager.GetInstance().AfterUpdateData(DataSource, chan);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return resp;
        }

        /// <summary>
        /// Reprocesses one channel between the before and after plugin hooks. A veto from the
        /// before hook stops it, and an index past the last channel returns success without
        /// refreshing. A failed RefreshData returns the refresh fault text without calling the
        /// after hook.
        /// </summary>
        public static RespMsg ReCalibChan(ChromDataPackage DataSource, int chanIndex)
        {
            RespMsg resp = new RespMsg();
            try
            {
                resp = ChanDataUpdating(DataSource, chanIndex);
                if (!resp.Result)
                {
                    return resp;
                }

                if (DataSource.Channels.Count <= chanIndex)
                {
                    resp.Result = true;
                    return resp;
                }
                ChannelDataPackage currChan = DataSource.Channels[chanIndex];
                bool ret = currChan.Algorithm.RefreshData(ref currChan, true);
                if (!ret)
                {
                    resp.Info = "Refresh data fault!";
                    return resp;
                }
                resp = ChanDataUpdated(DataSource, chanIndex);
                return resp;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }
            return resp;
        }
        /// <summary>
        /// Runs the steps that need the results of all channels. Each channel's result is gathered
        /// first, then every ChromAlgorithm channel computes virtual peaks against the full list
        /// and its own calibration table. The after hook is then called with channel -1 for the
        /// whole package, even when there are no channels.
        /// </summary>
        public static RespMsg ReCalibDataAfterCalibChan(ChromDataPackage data)
        {
            RespMsg resp = new RespMsg();
            try
            {
                if (data.Channels.Count > 0)
                {
                    List<IntegResult> lstResults = new List<IntegResult>();

                    foreach (ChannelDataPackage chanPack in data.Channels)
                    {
                        lstResults.Add(chanPack.Algorithm.GetResult());
                    }
                    // The first channel must carry a ChromAlgorithm, since its calibration table
                    // supplies the normalization settings.
                    ChromAlgorithm method = (data.Channels[0].Algorithm as ChromAlgorithm);
                    foreach (ChannelDataPackage newChanPack in data.Channels)
                    {
                        ChromAlgorithm algo = (newChanPack.Algorithm as ChromAlgorithm);
                        if (algo != null)
                            algo.CalcVirtualPeakWithConForAllChans(lstResults, algo.GetIntegCalibs().List);
                    }

                    ChromAlgorithm.CalcNormal(method.GetIntegCalibs().CalibNormalCfg, lstResults);
                }
                resp = ChromPluginManager.GetInstance().AfterUpdateData(data, -1);
                
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex);
            }

            return resp;
        }

        /// <summary>
        /// Reprocesses a whole package: the before hook with -1, then each ChromAlgorithm channel
        /// loaded with results, raw path, events, calibrations and manual edits and refreshed
        /// through ReCalibChan, then the cross-channel step. The first failing step's RespMsg is
        /// returned, and later channels are not processed.
        /// </summary>
        public static RespMsg CalibChromData(ChromDataPackage data)
        {
            RespMsg resp = new RespMsg();
            try
            {
                resp = ChromPluginManager.GetInstance().BeforeUpdateData(data, -1);
                if (!resp.Result)
                {
                    return resp;
                }
                foreach (ChannelDataPackage chanPack in data.Channels)
                {
                    // Channels with another algorithm type are skipped and never reach
                    // ReCalibChan.
                    ChromAlgorithm chromAlgo = (chanPack.Algorithm as ChromAlgorithm);
                    if (chromAlgo != null)
                    {
                        if (chanPack.Results != null)
                        {
                            chromAlgo.SetIntegResult(ref chanPack.Results);
                        }
                        // The raw data path uses the channel's Index to pick its entry in
                        // ChromInfo.List, not the channel's position in Channels.
                        chromAlgo.SetRawDataPath(data.ChromInfo.RawPath + "/" +
                                                 data.ChromInfo.List[chanPack.Index].RawData);
                        chromAlgo.SetIntegEventTable(ref chanPack.Events);
                        chromAlgo.SetIntegCalibTable(ref chanPack.Calibs);
                        chromAlgo.SetIntegManualTable(ref chanPack.Manuals);
                        resp = ReCalibChan(data, chanPack.Index);
                        if (!resp.Result)
                        {
                            return resp;
                        }
                    }
                }

                resp = ReCalibDataAfterCalibChan(data);
                return resp;
            }
            catch (Exception ex)
            {
                resp.Info = ex.Message;
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return resp;
        }
        /// <summary>
        /// 源路径与目标路径
        /// </summary>
        /// <param name="sourcePath"></param>
        /// <param name="newPath"></param>
        /// <returns></returns>
        public static DataInfo ReCalibData(string sourcePath, string newPath, bool retainRT = false, bool retainInteg = false)
        {
            // Applies the method at sourcePath to the data folder newPath and returns the DataInfo
            // read from newPath. It returns null when that Info.xml cannot be read or any step
            // throws. The source supplies calibration tables, baselines and events, while the
            // target keeps its identity fields, its SampleCoefCfg and, depending on the flags, its
            // level-1 retention times or its own events.
            try
            {
                // A source path that contains the default processing method name is redirected to
                // the data calibration folder under the root.
                if (sourcePath.Contains(SysParams.DefaultProcessMtd)) 
                    sourcePath = mConfig.GetRootPath()+ SysParams.DataCalibPath;
                sourcePath += "/";
                newPath += "/";
                // A target without Info.xml is treated as compressed and expanded in place before
                // it is read.
                if (!File.Exists(newPath + "Info.xml"))
                {
                    UniChroma.DeCompressData(newPath);
                }
                DataInfo dataInfo = mConfig.XmlRead(sourcePath + "Info.xml", typeof(DataInfo), false) as DataInfo;
                DataInfo newDataInfo = mConfig.XmlRead(newPath + "Info.xml", typeof(DataInfo), false) as DataInfo;
                
                if (newDataInfo != null)
                {
                    // Without a readable source Info.xml, the target's own Info.xml is used as the
                    // base, so the target's file names are kept.
                    if (dataInfo == null) dataInfo = mConfig.XmlRead(newPath + "Info.xml", typeof(DataInfo), false) as DataInfo;
                    dataInfo.Time = newDataInfo.Time;
                    if (string.IsNullOrEmpty(dataInfo.Time))
                        dataInfo.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // Channels the target has beyond the source are appended in order, stopping at
                    // the first whose raw data file is missing. For example, with a source of 2
                    // channels and a target of 4 whose third raw file is absent, none is added.
                    for (int i = dataInfo.List.Count; i < newDataInfo.List.Count; i++)
                    {
                        if (!File.Exists(newPath + newDataInfo.List[i].RawData)) break;
                        dataInfo.List.Add(newDataInfo.List[i]);
                    }
                    // Sample and acquisition fields come from the target. Of the per-channel
                    // entries only Name, RawData and YUnit are taken from it, so IntegCalibs and
                    // IntegEvents stay those of the source.
                    dataInfo.Method = newDataInfo.Method;
                    dataInfo.Operator = newDataInfo.Operator;
                    dataInfo.Sample = newDataInfo.Sample;
                    dataInfo.DataFlag = newDataInfo.DataFlag;
                    for (int i = 0; i < dataInfo.List.Count && i < newDataInfo.List.Count; i++)
                    {
                        dataInfo.List[i].Name = newDataInfo.List[i].Name;
                        dataInfo.List[i].RawData = newDataInfo.List[i].RawData;
                        dataInfo.List[i].YUnit = newDataInfo.List[i].YUnit;
                    }
                    dataInfo.ParamInfos = newDataInfo.ParamInfos;
                    dataInfo.BindSeqItem = newDataInfo.BindSeqItem;
                    dataInfo.AcqDeviceSN = newDataInfo.AcqDeviceSN;
                    // RawPath points at the target folder, so loading reads the raw data there.
                    dataInfo.RawPath = newPath;

                    mConfig.XmlWrite(newPath + "Info.xml", dataInfo, null);
                }
                else return null;
                for (int i = 0; i < dataInfo.List.Count && i < newDataInfo.List.Count; i++)
                {
                    ///Direct copy: Baseline
                    string baselineFile = string.IsNullOrEmpty(dataInfo.List[i].RawData) ? "" :  ChromAlgorithm.CalcRefBaselinePath(dataInfo.List[i].RawData);
                    // The baseline file name is derived from the channel's raw data name; the file
                    // is copied only when present in the source, and it overwrites the target's.
                    if (!string.IsNullOrEmpty(baselineFile)  && File.Exists(sourcePath + baselineFile))
                        File.Copy(sourcePath + baselineFile, newPath + baselineFile, true);

                    // The source's calibration table, stored under the source's file name, is
                    // written over the target's. Only SampleCoefCfg is carried over from the
                    // target's table.
                    IntegCalibs newCalibs = mConfig.XmlRead<IntegCalibs>(newPath + dataInfo.List[i].IntegCalibs, true);
                    IntegCalibs calibs = mConfig.XmlRead<IntegCalibs>(sourcePath + dataInfo.List[i].IntegCalibs,true);
                    if (newCalibs != null)
                        calibs.SampleCoefCfg = newCalibs.SampleCoefCfg;
                    // With retainRT, each source entry takes apexTime and RToffset from the
                    // target's level-1 entry of the same name; entries without such a match keep
                    // the source values.
                    if (retainRT && newCalibs != null)
                    {
                        foreach (var item in calibs.List)
                        {
                            PeakStruct found = newCalibs.List.Find(a => a.name == item.name && a.level == 1);
                            if (found != null)
                            {
                                item.apexTime = found.apexTime;
                                item.RToffset = found.RToffset;
                            }
                        }
                    }
                    if (dataInfo.List[i].IntegCalibs != null)
                    {
                        mConfig.XmlWrite(newPath + dataInfo.List[i].IntegCalibs, calibs, null);
                    }

                    // The event table is copied from the source unless retainInteg keeps the
                    // target's own events.
                    if (!retainInteg && !string.IsNullOrEmpty(dataInfo.List[i].IntegEvents) && File.Exists(sourcePath + dataInfo.List[i].IntegEvents))
                        File.Copy(sourcePath + dataInfo.List[i].IntegEvents,
                            newPath + dataInfo.List[i].IntegEvents, true);


                }
                // The package is loaded after the files are in place, so CalibChromData applies
                // the events and calibrations just copied.
                ChromDataPackage newData = UniChroma.GetInstance().GetDataPackageFromPath(newPath);
                ///标定之前必须要先把事件加载进来
                CalibChromData(newData);
                UniChroma.SaveChromData(newData, ChromaFileType.Results);
                for (int i = 0; i < newData.Channels.Count; i++)
                {
                    ChromAlgorithm chan_algo = (newData.Channels[i].Algorithm as ChromAlgorithm);

                    // Mass-spectrum channels, and channels whose name contains ISO, are saved even
                    // without raw points.
                    bool isMS = newData.Channels[i].Info.ChanType == ChannelType.MassSpectrum
                                    || newData.Channels[i].Info.Name.Contains("ISO");

                    // && binds tighter than ||, so the test reads as (a raw line with at least one
                    // point) or isMS.
                    if (chan_algo.GetRawLine() != null && chan_algo.GetRawLine().Points.Count >= 1 || isMS)
                    {
                        ChromDataDeal.SaveResult2DB(dataInfo, dataInfo.List[i], newData.Channels[i].Results.List);
                        ChromDataDeal.SaveResult2File(newPath, dataInfo, dataInfo.List[i], newData.Channels[i].Results);
                    }
                }
                return newDataInfo;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return null;
            }

        }

        /// <summary>
        /// Builds a multi-level calibration for channel index of destFile from several source runs,
        /// with source i becoming level i+1. The work runs on a background task; the method returns
        /// Result true at once and reports progress and outcome in _status.ReCalibInfo.
        /// </summary>
        public RespMsg CalcMultiLevelCalib(List<string> srcFiles, string destFile, int index, bool keepOldRT, bool keepOldInteg)
        {
            RespMsg resp = new RespMsg();
            if (srcFiles.Count == 0)
            {
                resp.Info = "尚未选择源数据";
                resp.Msg = DisplayMsg.Parse("NoSrcData");
                return resp;
            }
            // The status is set before the task starts, so a caller that polls right after the
            // return sees IsProcessing true.
            _status.ReCalibInfo.IsProcessing = true;
            _status.ReCalibInfo.Percent = 0;
            _status.ReCalibInfo.Info = "系统开始重新处理数据";
            _status.ReCalibInfo.Msg = DisplayMsg.Parse("BeginDealData");
            Task.Run(() =>
            {
                try
                {
                    ProcessInfo info = _status.ReCalibInfo;
                    var dataSources = srcFiles.Select(a => UniChroma.GetDataParamsFromPath(a + "/")).ToList();
                    // If any source has too few channels, nothing is written and the status ends
                    // with the channel fault text, Percent 100 and Result true.
                    if (dataSources.Find(a => a.Channels.Count <= index) != null)
                    {
                        info.Info = "所选通道号大于数据通道数";
                        info.Msg = DisplayMsg.Parse("DataChannelFault");
                        info.Percent = 100;
                        info.Result = true;
                        info.IsProcessing = false;
                        return;
                    }
                    IntegCalibs destCalibs = new IntegCalibs();
                    for (int i = 0; i < dataSources.Count; i++)
                    {
                        // The level-1 entries of source i are cloned and relabelled as level i+1,
                        // so with three sources the first supplies level 1 and the third level 3.
                        // Each clone takes area, rawCon and height from that source's result of
                        // the same name, or 0 when it is missing, and gets a new Guid.
                        List<PeakStruct> peaks = mConfig.Clone(dataSources[i].Channels[index].Calibs.List.Where(a=> a.level == 1).ToList());
                        peaks.ForEach(a => a.level = i + 1);
                        foreach (var item in peaks)
                        {
                            PeakStruct src = dataSources[i].Channels[index].Results.List.Find(a => a.name == item.name);
                            item.area = src?.area ?? 0;
                            item.rawCon = src?.rawCon ?? 0;
                            item.height = src?.height ?? 0;
                            item.Guid = Guid.NewGuid().ToString();
                        }
                        destCalibs.List.AddRange(peaks);
                    }
                    ChromDataPackage destData = UniChroma.GetDataParamsFromPath(destFile + "/");
                    foreach (var item in destCalibs.List)
                    {
                        // With keepOldRT, each new entry at every level takes the apex time of the
                        // destination's existing level-1 entry with that name.
                        PeakStruct oldCalib = destData.Channels[index].Calibs.List.Find(a => a.name == item.name && a.level ==1);
                        if (oldCalib != null)
                        {
                            if(keepOldRT) item.apexTime = oldCalib.apexTime;
                        }
                    }
                    // The destination channel's table is replaced wholesale, so old entries that
                    // match no source are dropped.
                    destData.Channels[index].Calibs.List = destCalibs.List;
                    RespMsg calibResp = CalibChromData(destData);
                    // A failed reprocessing ends with the stop text and still Result true; only an
                    // exception sets Result false.
                    if (!calibResp.Result)
                    {
                        info.Info = "处理中断";
                        info.Msg = DisplayMsg.Parse("StopDealData");
                        info.Percent = 100;
                        info.Result = true;
                        info.IsProcessing = false;
                        return;
                    }
                    UniChroma.SaveChromData(destData, ChromaFileType.IntegResult| ChromaFileType.Results);
                    info.Info = "处理完成";
                    info.Msg = DisplayMsg.Parse("FinishedDealData");
                    info.Percent = 100;
                    info.Result = true;
                    info.IsProcessing = false;
                    Log.Info("---->Data dealing finished.");
                }
                catch (Exception ex)
                {
                    _status.ReCalibInfo.Info = ex.Message;
                    _status.ReCalibInfo.IsProcessing = false;
                    _status.ReCalibInfo.Result = false;
                    Log.Error(ex);
                }
            });
            
            resp.Result = true;
            return resp;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="srcFile">重标定的源数据</param>
        /// <param name="destPaths">需要被重标定的目标数据，文件列表，或者文件夹列表</param>
        public RespMsg StartCalibDatas(string srcFile, List<string> destPaths, ProChromUsrCfg usrCfg, AlignAlgorithm alignAlgorithm, bool keepOldRT = false, bool keepOldInteg = false)
        {
            // Reprocesses every data file found under destPaths with the method at srcFile,
            // optionally aligning each file to the source by DTW or COW first. It needs srcFile to
            // end in .data, runs in the background, returns Result true at once and reports
            // through _status.ReCalibInfo.
            RespMsg resp = new RespMsg();
            if (srcFile == null || Path.GetExtension(srcFile) != ".data")
            {
                resp.Info = "尚未选择源数据";
                resp.Msg = DisplayMsg.Parse("NoSrcData");
                return resp;
            }
            _status.ReCalibInfo.IsProcessing = true;
            _status.ReCalibInfo.Percent = 0;
            _status.ReCalibInfo.Info = "系统开始重新处理数据";
            _status.ReCalibInfo.Msg = DisplayMsg.Parse("BeginDealData");
            Task.Run(() =>
            {
                try
                {
                    Log.Info($"<USER> use data {srcFile} to redeal {destPaths.Count} datas");
                    int i = 0;
                    List<string> destFiles = ChromDataDeal.GetDataFilesFromPaths(destPaths);
                    int num = destFiles.Count;
                    ProcessInfo info = _status.ReCalibInfo;
                    // IsProcessing is read before each file, so StopCalibDatas ends the batch once
                    // the current file finishes.
                    for (; num > i && _status.ReCalibInfo.IsProcessing; i++)
                    {
                        string path = destFiles[i];
                        info.Info = "正在处理" + Path.GetFileNameWithoutExtension(path);
                        info.Msg = DisplayMsg.Parse("DealingData", Path.GetFileNameWithoutExtension(path));
                        // Integer percent of files already handled; for example, file index 3 of 8
                        // gives 37.
                        info.Percent = i * 100 / num;
                        // Alignment runs before ReCalibData, and any other AlignAlgorithm value
                        // skips it.
                        if (alignAlgorithm == AlignAlgorithm.DTW)
                        {
                            ChromAlgorithmMatch.AutoRunVPDTW(srcFile, path, usrCfg.DTW.DownSample,
                                usrCfg.DTW.VPCoef, usrCfg.DTW.MaxShift);
                        }
                        else if(alignAlgorithm == AlignAlgorithm.COW)
                        {
                            ChromAlgorithmMatch.AutoRunCOW(srcFile,path,
                                usrCfg.COW.DownSample,
                                usrCfg.COW.Segment, usrCfg.COW.Slack);
                        }
                        ReCalibData(srcFile, path, keepOldRT, keepOldInteg);
                    }
                    // The loop ends early only when IsProcessing was cleared, which leaves i below
                    // num and selects the stop text.
                    bool stopped = i < num;
                    info.Info = stopped ? "处理中断" : "处理完成";
                    info.Msg = DisplayMsg.Parse(stopped ? "StopDealData" : "FinishedDealData");
                    info.Percent = 100;
                    info.Result = true;
                    info.IsProcessing = false;
                    Log.Info("---->Data dealing finished.");
                }
                catch (Exception ex)
                {
                    _status.ReCalibInfo.Info = ex.Message;
                    _status.ReCalibInfo.IsProcessing = false;
                    _status.ReCalibInfo.Result = false;
                    Log.Error(ex);
                }

            }); 
            resp.Result = true;
            return resp;
        }

        /// <summary>
        /// Only clears the flag. A running StartCalibDatas task sees it at its next file, while the
        /// CalcMultiLevelCalib task does not read it.
        /// </summary>
        public RespMsg StopCalibDatas()
        {
            _status.ReCalibInfo.IsProcessing = false;
            return new RespMsg {Result = true, Info = "处理数据已停止",Msg = DisplayMsg.Parse("StopDealData")};
        }

        public ProcessInfo GetCalibDatasInfo()
        {
            return _status.ReCalibInfo;
        }

        /// <summary>
        /// Sorts the subfolders of filepath by name with string.CompareTo and reprocesses only the
        /// first .data folder, using the method at defCalibPath. Errors are logged.
        /// </summary>
        private void Refresh_CalibData(string defCalibPath, string filepath, bool retainRT = false, bool retainInteg = false)
        {
            try
            {
                DirectoryInfo fdi = new DirectoryInfo(filepath);
                List<DirectoryInfo> dirs = fdi.GetDirectories().ToList();
                dirs.Sort((a, b) =>
                {
                    return a.Name.CompareTo(b.Name);
                });
                for (int i = 0; i < dirs.Count; i++)
                {
                    if (Path.GetExtension(dirs[i].Name) == ".data")
                    {
                        ReCalibData(defCalibPath, filepath + "/" + dirs[i].Name, retainRT, retainInteg);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// Rebuilds calibs in place for one channel from the open levels of cfg. Entries of
        /// compounds listed with NeedCalib false stay as they are. All others are removed, and
        /// their level-1 entries, with area, height and rawCon zeroed, become base entries keyed by
        /// name. It returns false when an open level lacks a path, a folder or a result, and
        /// ApplyCalib then writes nothing for the channel.
        /// </summary>
        private bool Calib_SingleChannel(ChannelInfo chan, IntegCalibs calibs, ProCalibChannelCfg cfg)
        {
            Dictionary<string, IntegResult> dicRet = new Dictionary<string, IntegResult>();
            for (int i = 0; i < calibs.List.Count; i++)
            {
                if (cfg.Compounds.Find(a => 
                        a.Name == calibs.List[i].name && !a.NeedCalib) == null)
                {
                    if (calibs.List[i].level == 1)
                    {
                        IntegResult newItem = new IntegResult();
                        calibs.List[i].area = 0;
                        calibs.List[i].height = 0;
                        calibs.List[i].rawCon = 0;
                        newItem.List.Add(calibs.List[i]);
                        dicRet[calibs.List[i].name] = newItem;
                    }
                    // Stepping i back after RemoveAt keeps the following entry from being skipped.
                    calibs.List.RemoveAt(i);
                    i--;
                }
            }
            for (int i = 0; i < cfg.Levels.Count; i++)
            {
                // As in ApplyCalib, the first closed level ends the loop over levels.
                if (!cfg.Levels[i].IsOpen) break;
                if (string.IsNullOrEmpty(cfg.Levels[i].DataPath))
                    return false;
                if (!Directory.Exists(mConfig.GetRootPath() + "/" +
                                      cfg.Levels[i].DataPath)) return false;
                // Averaged result per compound over this level's runs; compounds with no base
                // entry are ignored.
                var newResults = GetResult(mConfig.GetRootPath() + "/" +
                                           cfg.Levels[i].DataPath + "/", chan);
                if (newResults == null) return false;
                for (int k = 0; k < newResults.List.Count; k++)
                {
                    IntegResult calibResult = null;
                    if (dicRet.TryGetValue(newResults.List[k].name, out calibResult))
                    {
                        // Level Id 1 updates the base entry with the measured area, height and
                        // apex time. Other Ids add the measured peak as a new entry that copies
                        // RT, factors, unit and formula from the base as it stands when that level
                        // is handled, so level 1's new RT reaches only levels listed after it.
                        if (cfg.Levels[i].Id == 1)
                        {
                            calibResult.List[0].area = newResults.List[k].area;
                            calibResult.List[0].height = newResults.List[k].height;
                            calibResult.List[0].apexTime = newResults.List[k].apexTime;
                            calibResult.List[0].level = 1;
                            calibResult.List[0].calibWeight = Convert.ToInt32(cfg.Levels[i].Weight);
                            calibResult.List[0].rawCon = GetRawCon(cfg, newResults.List[k].name, 1);
                        }
                        else
                        {
                            newResults.List[k].level = cfg.Levels[i].Id;
                            newResults.List[k].rawCon = GetRawCon(cfg, newResults.List[k].name, cfg.Levels[i].Id);
                            newResults.List[k].calibWeight = Convert.ToInt32(cfg.Levels[i].Weight);
                            if (calibResult.List.Count > 0)
                            {
                                newResults.List[k].apexTime = calibResult.List[0].apexTime;
                                newResults.List[k].conFactor = calibResult.List[0].conFactor;
                                newResults.List[k].RToffset = calibResult.List[0].RToffset;
                                newResults.List[k].unit = calibResult.List[0].unit;
                                newResults.List[k].unitFactor = calibResult.List[0].unitFactor;
                                newResults.List[k].formula = calibResult.List[0].formula;
                            }
                            calibResult.List.Add(newResults.List[k]);
                        }
                    }
                }
            }
            // Base entries and added levels are appended after the kept entries. A compound absent
            // from every level result keeps its zeroed level-1 entry.
            foreach (var item in dicRet)
            {
                for (int j = 0; j < item.Value.List.Count; j++)
                {
                    calibs.List.Add(item.Value.List[j]);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the concentration configured for a compound, looked up by 1-based level, so
        /// level 2 reads LevelCfg[1]. An unlisted compound gives 0.
        /// </summary>
        private double GetRawCon(ProCalibChannelCfg cfg, string name, int level)
        {
            for (int i = 0; i < cfg.Compounds.Count; i++)
            {
                if (cfg.Compounds[i].Name == name)
                {
                    return cfg.Compounds[i].LevelCfg[level - 1].RawCon;
                }
            }
            return 0;
        }

        /// <summary>
        /// Averages area, height and apex time per compound name over a window of the last folders
        /// of dataDir in name order. Single uses only the last folder, Average uses LevelUseNum
        /// folders or by default up to three, and any other type reads all folders.
        /// </summary>
        private IntegResult GetResult(string dataDir, ChannelInfo chan)
        {
            IntegResult ret = null;
            try
            {
                DirectoryInfo dir = new DirectoryInfo(dataDir);
                List<DirectoryInfo> dirs = dir.GetDirectories().ToList();
                dirs.Sort((a, b) =>
                {
                    return a.Name.CompareTo(b.Name);
                });
                Dictionary<string, IntegResult> dicResults = new Dictionary<string, IntegResult>();
                int start = 0;
                if (_usrCfg.DataType == CalibDataType.Single)
                {
                    start = dirs.Count - 1;
                }
                else if (_usrCfg.DataType == CalibDataType.Average)
                {
                    int useNum = 0;
                    if (_usrCfg.LevelUseNum == 0)
                    {
                        // With the default window, more than 3 folders gives 3, 2 or 3 folders
                        // gives the count minus one, and otherwise 1. So 5 folders give start 2, 2
                        // folders give start 1, and with none the loop does not run.
                        useNum = dirs.Count > 3 ? 3 : dirs.Count > 1 ? dirs.Count - 1 : 1;
                        start = dirs.Count - useNum;
                    }
                    else
                    {
                        // With a set LevelUseNum, IgnoreFirstData keeps the oldest folder out. For
                        // example, LevelUseNum 2 over 2 folders gives start 0, raised to 1, so
                        // only one run is used.
                        start = dirs.Count - _usrCfg.LevelUseNum;
                        if (_usrCfg.IgnoreFirstData)
                        {
                            if (start < 1) start = 1;
                        }
                        else if (start < 0) start = 0;
                    }
                }
                // The window counts every subfolder, but only .data folders are read.
                for (int i = dirs.Count - 1; i >= start; i--)
                {
                    if (Path.GetExtension(dirs[i].Name) == ".data")
                    {
                        // The peaks file name comes from the channel info and falls back to Name
                        // plus _Peaks.xml.
                        string fn = chan.Peaks;
                        if (string.IsNullOrEmpty(fn))
                            fn = chan.Name + "_Peaks.xml";
                        ret = mConfig.XmlRead(dataDir + "/" + dirs[i].Name + "/" + fn,
                            typeof(IntegResult), false) as IntegResult;
                        if (ret == null)
                        {
                            // An unreadable peaks file lowers start by one, so the next older
                            // folder is read in its place.
                            start--;
                            continue;
                        }
                        foreach (var item in ret.List)
                        {
                            // Peaks without a name are left out of the average.
                            if (string.IsNullOrEmpty(item.name)) continue;
                            IntegResult newResult = null;
                            if (dicResults.TryGetValue(item.name, out newResult))
                            {
                                newResult.List.Add(item);
                            }
                            else
                            {
                                newResult = new IntegResult();
                                newResult.List.Add(item);
                                dicResults[item.name] = newResult;
                            }
                        }
                    }
                }
                // For each name, the sums are divided by the number of runs that contain it, so
                // areas 100 and 110 give 105. Other fields of the averaged peak keep their
                // defaults.
                ret = new IntegResult();
                foreach (var item in dicResults)
                {
                    int useNum = item.Value.List.Count;
                    double area = 0, height = 0,rt = 0;
                    if (useNum == 0) continue;
                    for (int i = 0; i < item.Value.List.Count; i++)
                    {
                        area += item.Value.List[i].area;
                        height += item.Value.List[i].height;
                        rt += item.Value.List[i].apexTime;
                    }
                    area /= useNum;
                    height /= useNum;
                    rt /= useNum;
                    PeakStruct newPeak = new PeakStruct();
                    newPeak.name = item.Key;
                    newPeak.area = area;
                    newPeak.height = height;
                    newPeak.apexTime = rt;
                    ret.List.Add(newPeak);
                }
                return ret;
            }
            catch (Exception ex)
            {
                // On an exception, the value returned is whatever ret held: null, or the last
                // peaks file read before the failure.
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return ret;
        }
    }
}
