/*
 * Runs an automatic calibration on the instrument and keeps a history of the finished
 * calibrations. One shared instance holds three things: the user config (past calibration items
 * plus dilution and flow limits), the calibration config currently applied, and a live status
 * object. The expected order is Init, then ApplyCalibCfg, then BeginRunCalibSeq. A background
 * thread then polls the run sequence every two seconds and moves each level's status forward until
 * every level is done (DealData). ProcessCalibData then rebuilds the curves and records the run as
 * a new item. Stored items can be listed, compared with the one in use, reprocessed, or copied
 * back as the active calibration.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

using OxyPlot;
using OxyPlot.Series;

using PelteTor.Chroma.Algorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Chroma
{
	public class AutoCalibInterface
	{
		/// <summary>
		/// Folder under the root path that holds one saved calibration config per file; the file
		/// name without extension is the config name.
		/// </summary>
		public static string CalibPath = "/Backup/ProCalibCfg/";
		/// <summary>
		/// Set by every constructor call, so the most recently built instance is the one
		/// GetInstance returns.
		/// </summary>
		private static AutoCalibInterface mSelf = null;
		private AutoCalibUsrCfg _usrCfg;
		/// <summary>
		/// Config chosen by ApplyCalibCfg. BeginRunCalibSeq, EstimateCalibEndTime, GetCurrentCurve,
		/// GetCurrentZeroType and the polling thread all read it, so ApplyCalibCfg must run first.
		/// </summary>
		private ProCalibUsrCfg _calibCfg;
		private ISysCtrl _sysctrl;
		public AutoCalibUsrCfg UsrCfg
		{
			get
			{
				return this._usrCfg;
			}
		}
		private string _usrfile = "";
		/// <summary>
		/// The calibration being run now. It is reset by ApplyCalibCfg, stamped by
		/// BeginRunCalibSeq, and gets its CalibPath once ProcessCalibData succeeds.
		/// </summary>
		private AutoCalibItem _nowCalibItem = new AutoCalibItem();
		/// <summary>
		/// Data folder for the current run, relative to "Data/"; per-level subfolders LevelN/ are
		/// appended to it.
		/// </summary>
		private string _dataPath = "";
		/// <summary>
		/// Shared with the polling thread. The refresh methods lock it while they update it, and
		/// GetCalibStatus hands out this same object.
		/// </summary>
		private AutoCalibStatus _status = new AutoCalibStatus();
		/// <summary>
		/// Whether the controller was idle on the previous manual-mode poll. It starts true so the
		/// first poll never counts as a change from running to idle.
		/// </summary>
		private bool isIdleLastTime = true;

		//多语言
		private PelteTorLocalizer Localizer { get; set; }
		private LanguageDef Lan { get; set; }

		public AutoCalibInterface(ISysCtrl s)
		{
			this._sysctrl = s;
			mSelf = this;
			this.Localizer = new PelteTorLocalizer(typeof(UniReport).ToString());
		}

		public static AutoCalibInterface GetInstance()
		{
			if (mSelf == null)
				mSelf = new AutoCalibInterface(SysCtrl.GetInstance());
			return mSelf;
		}

		/// <summary>
		/// Loads the user config from UsrCfg/AutoCalibUsrCfg.xml. If the read yields null, defaults
		/// are used, so _usrCfg is only left unset when an exception escapes.
		/// </summary>
		public void Init(string usrfile)
		{
			try
			{
				this._usrfile = usrfile;
				this._usrCfg = (mConfig.XmlRead(mConfig.GetRootPath() + "/UsrCfg/AutoCalibUsrCfg.xml", typeof(AutoCalibUsrCfg), false) as AutoCalibUsrCfg);
				if (this._usrCfg == null)
				{
					this._usrCfg = new AutoCalibUsrCfg();
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
		}

		/// <summary>
		/// Returns the first stored item marked IsUsing. ApplyCalibInfo keeps at most one such
		/// item.
		/// </summary>
		public AutoCalibItem GetCurrentCalib()
		{
			try
			{
				return this._usrCfg.Items.Find((AutoCalibItem a) => a.IsUsing);
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		public AutoCalibItem GetCalibItem(string cfgName, string date)
		{
			try
			{
				// An item is identified by its config name and calibration date together; the
				// first match wins.
				return this._usrCfg.Items.Find((AutoCalibItem a) => a.CfgName == cfgName && a.CalibDate == date);
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		public AutoCalibItem GetCalibingItem()
		{
			return this._nowCalibItem;
		}

		/// <summary>
		/// Config names that have at least one stored calibration, each listed once in first-seen
		/// order.
		/// </summary>
		public List<string> GetUsedCalibCfgList()
		{
			try
			{
				List<string> list = new List<string>();
				foreach (AutoCalibItem item in this._usrCfg.Items)
				{
					if (list.Find((string a) => a == item.CfgName) == null)
					{
						list.Add(item.CfgName);
					}
				}
				return list;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		/// <summary>
		/// Lists every config file in CalibPath by bare file name. Two files that differ only in
		/// extension give duplicate names.
		/// </summary>
		public List<string> GetAllCalibCfgList()
		{
			try
			{
				string[] files = System.IO.Directory.GetFiles(mConfig.GetRootPath() + CalibPath);
				List<string> list = new List<string>();
				for (int i = 0; i < files.Length; i++)
				{
					list.Add(System.IO.Path.GetFileNameWithoutExtension(files[i]));
				}
				return list;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		/// <summary>
		/// All calibration dates stored for one config, in the order the items were added.
		/// </summary>
		public List<string> GetCalibCfgDates(string cfgName)
		{
			try
			{
				List<string> list = new List<string>();
				foreach (AutoCalibItem item in this._usrCfg.Items)
				{
					if (item.CfgName == cfgName)
					{
						list.Add(item.CalibDate);
					}
				}
				return list;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		/// <summary>
		/// Builds a per-compound view of a stored calibration. It reads Info.xml in the item's
		/// folder and, for each channel entry, that channel's calibs file. Each curve is paired
		/// with every peak of the same name. If the item or a file is missing, the exception is
		/// caught and logged and null is returned.
		/// </summary>
		public AutoCalibInfo GetCalibInfo(string cfgName, string date)
		{
			try
			{
				AutoCalibInfo autoCalibInfo = new AutoCalibInfo();
				AutoCalibItem autoCalibItem = this._usrCfg.Items.Find((AutoCalibItem a) => a.CfgName == cfgName && a.CalibDate == date);
				string path = mConfig.GetRootPath() + autoCalibItem.CalibPath + "/";
				DataInfo dataInfo = mConfig.XmlRead(path + "Info.xml", typeof(DataInfo), false) as DataInfo;
				for (int i = 0; i < dataInfo.List.Count; i++)
				{
					string calibsFile = dataInfo.List[i].IntegCalibs;
					if (string.IsNullOrEmpty(calibsFile))
					{
						// An entry with no explicit calibs file falls back to "<Name>_Calibs.xml".
						// The same fallback is used wherever Info.xml is read.
						calibsFile = dataInfo.List[i].Name + "_Calibs.xml";
					}
					IntegCalibs integCalibs = mConfig.XmlRead(path + calibsFile, typeof(IntegCalibs), false) as IntegCalibs;
					foreach (CalibCurve curve in integCalibs.Curve)
					{
						AutoCalibData autoCalibData = new AutoCalibData();
						autoCalibData.CompoudName = curve.Name;
						autoCalibData.CalibCurve = curve;
						foreach (PeakStruct peak in integCalibs.List)
						{
							if (peak.name == autoCalibData.CompoudName)
							{
								autoCalibData.CalibData.Add(peak);
							}
						}
						autoCalibInfo.Datas.Add(autoCalibData);
					}
				}
				return autoCalibInfo;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		/// <summary>
		/// Makes a stored calibration the active one. It clears IsUsing on all items, sets it on
		/// this one, copies its folder over the data calibration path, and saves the user config.
		/// It returns false if no item matches.
		/// </summary>
		public bool ApplyCalibInfo(string cfgName, string date)
		{
			try
			{
				AutoCalibItem autoCalibItem = this._usrCfg.Items.Find((AutoCalibItem a) => a.CfgName == cfgName && a.CalibDate == date);
				if (autoCalibItem == null)
				{
					return false;
				}
				foreach (AutoCalibItem item in this._usrCfg.Items)
				{
					item.IsUsing = false;
				}
				autoCalibItem.IsUsing = true;
				mConfig.CopyDirectory(mConfig.GetRootPath() + autoCalibItem.CalibPath + "/", mConfig.GetRootPath() + SysParams.DataCalibPath);
				return this.SaveUsrCfg();
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Finds a config by bare file name in CalibPath and deserializes it. It returns null when
		/// no file matches.
		/// </summary>
		public ProCalibUsrCfg GetCalibCfgFromName(string name)
		{
			try
			{
				string[] files = System.IO.Directory.GetFiles(mConfig.GetRootPath() + CalibPath);
				for (int i = 0; i < files.Length; i++)
				{
					if (System.IO.Path.GetFileNameWithoutExtension(files[i]) == name)
					{
						return mConfig.XmlRead(files[i], typeof(ProCalibUsrCfg), false) as ProCalibUsrCfg;
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return null;
		}

		public bool SaveCalibCfg(string name, ProCalibUsrCfg cfg)
		{
			try
			{
				return mConfig.XmlWrite(mConfig.GetRootPath() + CalibPath + "/" + name + ".xml", cfg, null);
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Checks and prepares the dilution methods first; a non-empty error leaves the current
		/// config and state untouched. On success it replaces the active config, starts a blank
		/// calibration item and resets the state to Idle. Result reflects only whether the config
		/// file was saved.
		/// </summary>
		public RespMsg ApplyCalibCfg(string name, ProCalibUsrCfg cfg)
		{
			RespMsg respMsg = new RespMsg();
			try
			{
				string error = this.VerifyAndChangeD2200Cfg(cfg);
				if (!string.IsNullOrEmpty(error))
				{
					respMsg.Info = error;
					return respMsg;
				}
				this._calibCfg = cfg;
				this._nowCalibItem = new AutoCalibItem();
				this._nowCalibItem.CfgName = name;
				this._nowCalibItem.DataPath = "";
				this._nowCalibItem.CalibDate = "";
				this._nowCalibItem.CalibPath = "";
				this._nowCalibItem.IsUsing = false;
				this._status.State = AutoCalibState.Idle;
				respMsg.Result = this.SaveCalibCfg(name, cfg);
			}
			catch (System.Exception ex)
			{
				respMsg.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
				Log.Error(respMsg.Info);
			}
			return respMsg;
		}

		/// <summary>
		/// Run time per level is the step-1 method's Time × LevelDataNum, multiplied by the number
		/// of open levels in channel 0. For example, Time 30, LevelDataNum 3 and 4 open levels give
		/// now + 360 minutes. A sequence with one step or fewer, or any failure, returns the
		/// current time.
		/// </summary>
		public System.DateTime EstimateCalibEndTime()
		{
			try
			{
				Sequence sequence = SeqInterface.GetInstance().LoadFromName(this._calibCfg.SeqName, false);
				int levelCount = 0;
				for (int i = 0; i < this._calibCfg.Channels[0].Levels.Count; i++)
				{
					if (this._calibCfg.Channels[0].Levels[i].IsOpen)
					{
						levelCount++;
					}
				}
				if (sequence.List.Count > 1)
				{
					MtdValues mtdValues = MtdInterface.GetInstance().LoadFromName(sequence.List[1].MtdName, false);
					return System.DateTime.Now.AddMinutes(mtdValues.Time * this._calibCfg.LevelDataNum * levelCount);
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return System.DateTime.Now;
		}

		/// <summary>
		/// Sets up the calibration sequence and starts it. A new request is refused while data is
		/// being collected or processed. The sequence steps come in pairs per level of channel 0:
		/// the even step i prepares level i/2, and the odd step i collects that level's data. A
		/// background thread then tracks progress.
		/// </summary>
		public RespMsg BeginRunCalibSeq()
		{
			RespMsg respMsg = new RespMsg();
			try
			{
				if (this._status.State == AutoCalibState.RunSeq || this._status.State == AutoCalibState.DealData)
				{
					respMsg.Info = "当前正在标定";
					return respMsg;
				}
				Sequence sequence = SeqInterface.GetInstance().LoadFromName(this._calibCfg.SeqName, false);
				if (sequence == null)
				{
					respMsg.Info = "未找到自动标定序列:" + this._calibCfg.SeqName;
					Log.Error(respMsg.Info);
					return respMsg;
				}
				System.DateTime now = System.DateTime.Now;
				// The timestamp (yyyyMMdd_HHmmss) keeps each run's data folder separate.
				this._dataPath = "自动标定/" + now.ToString("yyyyMMdd_HHmmss") + "/";
				for (int i = 0; i < sequence.List.Count; i++)
				{
					if (i % 2 == 0)
					{
						// An even step beyond the configured levels is switched off, except the
						// final step of the sequence, which keeps its own RunFlag.
						if (i / 2 < this._calibCfg.Channels[0].Levels.Count)
						{
							sequence.List[i].RunFlag = this._calibCfg.Channels[0].Levels[i / 2].IsOpen;
						}
						else if (i != sequence.List.Count - 1)
						{
							sequence.List[i].RunFlag = false;
						}
					}
					if (i % 2 == 1)
					{
						if (i / 2 < this._calibCfg.Channels[0].Levels.Count)
						{
							// Level folders are 1-based. For example, step i=3 maps to level index
							// 1 and saves under "Level2/". Every channel's level gets the same
							// folder, so ProcessData can find the data.
							string savePath = this._dataPath + "Level" + ((i + 1) / 2).ToString() + "/";
							foreach (ProCalibChannelCfg channel in this._calibCfg.Channels)
							{
								channel.Levels[i / 2].DataPath = "Data/" + savePath;
							}
							sequence.List[i].SavePath = savePath;
							sequence.List[i].RunFlag = this._calibCfg.Channels[0].Levels[i / 2].IsOpen;
						}
						else
						{
							sequence.List[i].RunFlag = false;
						}
						sequence.List[i].RunTimes = this._calibCfg.LevelDataNum;
					}
					// Without the dilution unit only step 1 runs. The other levels are queued one
					// at a time by RefreshStatusForManualCalib, which rewrites step 1 for each
					// level.
					if (!this._calibCfg.UseD2200)
					{
						sequence.List[i].RunFlag = (i == 1);
					}
				}
				this._status.Items.Clear();
				// One status row per level of channel 0. Closed levels start as Ignored, which
				// counts as done for the completion checks.
				foreach (ProCalibLevelCfg level in this._calibCfg.Channels[0].Levels)
				{
					this._status.Items.Add(new AutoCalibRunItem
					{
						Level = level.Id,
						RunStatus = (level.IsOpen ? AutoCalibRunStatus.Idle : AutoCalibRunStatus.Ignored),
						NowRunIndex = 0,
						TotalRunNum = this._calibCfg.LevelDataNum
					});
				}
				// The sequence must be installed as current before Start, because the controller
				// and the refresh methods both read CurSeq.
				SeqInterface.GetInstance().CurSeq = sequence;
				this._sysctrl.Start(1, true);
				this._status.State = AutoCalibState.RunSeq;
				this._nowCalibItem.CalibDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				this._nowCalibItem.DataPath = this._dataPath;
				// Lowest-priority background thread; its loop ends as soon as State leaves RunSeq.
				Thread thread = new Thread(this.ThreadCalib);
				thread.Name = "AutoCalibInterface";
				thread.IsBackground = true;
				thread.Priority = System.Threading.ThreadPriority.Lowest;
				thread.Start();
				respMsg.Result = true;
			}
			catch (System.Exception ex)
			{
				respMsg.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
				Log.Error(respMsg.Info);
			}
			return respMsg;
		}

		/// <summary>
		/// Returns the live object, not a copy; its fields change while the polling thread runs.
		/// </summary>
		public AutoCalibStatus GetCalibStatus()
		{
			return this._status;
		}

		/// <summary>
		/// Display names of every curve type, in enum order.
		/// </summary>
		public static List<string> GetCalibCurves()
		{
			List<string> list = new List<string>();
			try
			{
				CalibCurveType[] array = (CalibCurveType[])System.Enum.GetValues(typeof(CalibCurveType));
				for (int i = 0; i < array.Length; i++)
				{
					CalibCurveType type = array[i];
					list.Add(CalibCurve.GetName(type));
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return list;
		}

		/// <summary>
		/// Reports the curve type in the active data calibration. The first curve that belongs to a
		/// compound marked NeedCalib in the matching channel of the applied config decides it.
		/// Entries are matched to channels by index, and the loop stops once there are more entries
		/// than channels. PR is the fallback.
		/// </summary>
		public string GetCurrentCurve()
		{
			try
			{
				DataInfo dataInfo = mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + "Info.xml", typeof(DataInfo), false) as DataInfo;
				for (int i = 0; i < dataInfo.List.Count; i++)
				{
					string calibsFile = dataInfo.List[i].IntegCalibs;
					if (string.IsNullOrEmpty(calibsFile))
					{
						calibsFile = dataInfo.List[i].Name + "_Calibs.xml";
					}
					IntegCalibs integCalibs = null;
					// This is always true after the fallback name above, so in practice it only
					// guards the XmlRead call.
					if (!string.IsNullOrEmpty(calibsFile))
					{
						integCalibs = (mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + calibsFile, typeof(IntegCalibs), false) as IntegCalibs);
					}
					if (integCalibs != null)
					{
						if (this._calibCfg.Channels.Count <= i)
						{
							break;
						}
						foreach (CalibCurve curve in integCalibs.Curve)
						{
							if (this._calibCfg.Channels[i].Compounds.Find((ProCalibCompoundCfg a) => a.NeedCalib && a.Name == curve.Name) != null)
							{
								return CalibCurve.GetName(curve.Type);
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return CalibCurve.GetName(CalibCurveType.PR);
		}

		public static List<string> GetCalibZeroTypes()
		{
			List<string> list = new List<string>();
			try
			{
				CalibCurveZero[] array = (CalibCurveZero[])System.Enum.GetValues(typeof(CalibCurveZero));
				for (int i = 0; i < array.Length; i++)
				{
					CalibCurveZero type = array[i];
					list.Add(CalibCurve.GetName(type));
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return list;
		}

		/// <summary>
		/// Same search as GetCurrentCurve, but it reports the zero type, with INTERCEPT as the
		/// fallback.
		/// </summary>
		public string GetCurrentZeroType()
		{
			try
			{
				DataInfo dataInfo = mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + "Info.xml", typeof(DataInfo), false) as DataInfo;
				for (int i = 0; i < dataInfo.List.Count; i++)
				{
					string calibsFile = dataInfo.List[i].IntegCalibs;
					if (string.IsNullOrEmpty(calibsFile))
					{
						calibsFile = dataInfo.List[i].Name + "_Calibs.xml";
					}
					IntegCalibs integCalibs = null;
					if (!string.IsNullOrEmpty(calibsFile))
					{
						integCalibs = (mConfig.XmlRead(mConfig.GetRootPath() + SysParams.DataCalibPath + calibsFile, typeof(IntegCalibs), false) as IntegCalibs);
					}
					if (integCalibs != null)
					{
						if (this._calibCfg.Channels.Count <= i)
						{
							break;
						}
						foreach (CalibCurve curve in integCalibs.Curve)
						{
							if (this._calibCfg.Channels[i].Compounds.Find((ProCalibCompoundCfg a) => a.NeedCalib && a.Name == curve.Name) != null)
							{
								return CalibCurve.GetName(curve.Zero);
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return CalibCurve.GetName(CalibCurveZero.INTERCEPT);
		}

		/// <summary>
		/// Processes the data just collected, starting from the active data calibration and
		/// applying the curve and zero types chosen by the caller.
		/// </summary>
		public bool ProcessCalibData(string calibCurve, string calibZero)
		{
			try
			{
				return this.ProcessData(this._nowCalibItem, this._calibCfg, calibCurve, calibZero, mConfig.GetRootPath() + "/" + SysParams.DataCalibPath);
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Reprocesses a stored calibration from its own folder with fixed PR and ZERO types,
		/// reading its config back from CalibPath by name. It returns false if no item matches.
		/// </summary>
		public bool ReProcessCalibData(string cfgname, string calibdate)
		{
			try
			{
				AutoCalibItem autoCalibItem = this._usrCfg.Items.Find((AutoCalibItem a) => a.CfgName == cfgname && a.CalibDate == calibdate);
				if (autoCalibItem == null)
				{
					return false;
				}
				ProCalibUsrCfg calibCfgFromName = this.GetCalibCfgFromName(autoCalibItem.CfgName);
				return this.ProcessData(autoCalibItem, calibCfgFromName, CalibCurve.GetName(CalibCurveType.PR), CalibCurve.GetName(CalibCurveZero.ZERO), mConfig.GetRootPath() + autoCalibItem.CalibPath + "/");
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Samples a curve as a black line for plotting. It runs from x=0 in steps of
		/// maxX/pointCount while x stays below maxX. For example, maxX 50 with 100 points gives 0,
		/// 0.5, …, 49.5. If maxX is zero or less, no points are added.
		/// </summary>
		public static LineSeries GetCurvePoints(CalibCurve curve, double maxX, int pointCount = 100)
		{
			LineSeries lineSeries = new LineSeries
			{
				StrokeThickness = 1.0,
				Color = OxyColors.Black
			};
			if (curve == null)
			{
				return lineSeries;
			}
			if (pointCount <= 0)
			{
				return lineSeries;
			}
			for (double x = 0.0; x < maxX; x += maxX / pointCount)
			{
				lineSeries.Points.Add(new DataPoint(x, ChromAlgorithm.CalcCalibRawCon(curve, x)));
			}
			return lineSeries;
		}

		/// <summary>
		/// Stops the controller but keeps State at RunSeq. The polling thread keeps running, and in
		/// manual mode it sees the switch to idle and marks the level WaitConfirm.
		/// </summary>
		public bool PauseCalib()
		{
			try
			{
				if (this._status.State != AutoCalibState.RunSeq)
				{
					return false;
				}
				this._sysctrl.Stop();
				return true;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Setting State to Idle ends the polling thread's loop on its next check, at most about
		/// two seconds later.
		/// </summary>
		public bool StopCalib()
		{
			try
			{
				if (this._status.State == AutoCalibState.RunSeq)
				{
					this._sysctrl.Stop();
				}
				this._status.State = AutoCalibState.Idle;
				return true;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex);
			}
			return false;
		}

		/// <summary>
		/// Resumes a level waiting for confirmation if there is one; otherwise it starts a whole
		/// new sequence.
		/// </summary>
		public RespMsg ContinueCalib()
		{
			RespMsg respMsg = new RespMsg();
			try
			{
				if (this._status.RunState == AutoCalibRunStatus.Running)
				{
					respMsg.Info = "当前已经正在运行标定";
					return respMsg;
				}
				if (!this.RunWaitingCalib())
				{
					return this.BeginRunCalibSeq();
				}
				respMsg.Result = true;
			}
			catch (System.Exception ex)
			{
				respMsg.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
				Log.Error(respMsg.Info);
			}
			return respMsg;
		}

		/// <summary>
		/// Restarts the controller for the first item in WaitConfirm and starts a new polling
		/// thread. It returns false when no item is waiting, which tells ContinueCalib to begin a
		/// fresh run.
		/// </summary>
		public bool RunWaitingCalib()
		{
			try
			{
				for (int i = 0; i < this._status.Items.Count; i++)
				{
					if (this._status.Items[i].RunStatus == AutoCalibRunStatus.WaitConfirm)
					{
						this._sysctrl.Start(1, true);
						this._status.State = AutoCalibState.RunSeq;
						this._status.Items[i].BeginTime = System.DateTime.Now;
						this._status.RunState = AutoCalibRunStatus.Running;
						Thread thread = new Thread(this.ThreadCalib);
						thread.Name = "AutoCalibInterface";
						thread.IsBackground = true;
						thread.Priority = System.Threading.ThreadPriority.Lowest;
						thread.Start();
						return true;
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Column order matches the four columns that the comparison tables add: name, old, new,
		/// deviation.
		/// </summary>
		private DataRow CreateResultRow(DataTable datas, string name, string oldValue, string newValue, string deviation)
		{
			DataRow dataRow = datas.NewRow();
			dataRow[0] = name;
			dataRow[1] = oldValue;
			dataRow[2] = newValue;
			dataRow[3] = deviation;
			return dataRow;
		}

		/// <summary>
		/// Compares response factors between the calibration in use and the one just made. Data
		/// analysis is only allowed in the DealData state. Compounds without NeedCalib show dashes.
		/// </summary>
		public TableData GetCalibCompCoef(IChromaService chroma)
		{
			TableData tableData = new TableData();
			try
			{
				if (this._status.State != AutoCalibState.DealData)
				{
					tableData.Info = "当前标定流程处于" + EnumExtension.GetDescription(this._status.State, null, true) + "状态,无法进行数据分析";
					return tableData;
				}
				ChromDataPackage currentData = chroma.GetDataPackageFromPath(mConfig.GetRootPath() + this.GetCurrentCalib().CalibPath + "/");
				ChromDataPackage calibingData = chroma.GetDataPackageFromPath(mConfig.GetRootPath() + this.GetCalibingItem().CalibPath + "/");
				tableData.Items.Columns.Add("组分名称", typeof(string));
				tableData.ColParams.Add(new TableColParam("组分名称")
				{
					Editable = false
				});
				tableData.Items.Columns.Add(currentData.ChromInfo.Time, typeof(string));
				tableData.ColParams.Add(new TableColParam(currentData.ChromInfo.Time)
				{
					Editable = false
				});
				tableData.Items.Columns.Add(calibingData.ChromInfo.Time, typeof(string));
				tableData.ColParams.Add(new TableColParam(calibingData.ChromInfo.Time)
				{
					Editable = false
				});
				tableData.Items.Columns.Add("响应因子偏差", typeof(string));
				tableData.ColParams.Add(new TableColParam("响应因子偏差")
				{
					Editable = false
				});
				for (int i = 0; i < this._calibCfg.Channels.Count; i++)
				{
					ProCalibChannelCfg proCalibChannelCfg = this._calibCfg.Channels[i];
					for (int j = 0; j < proCalibChannelCfg.Compounds.Count; j++)
					{
						ProCalibCompoundCfg cpd = proCalibChannelCfg.Compounds[j];
						if (!cpd.NeedCalib)
						{
							tableData.Items.Rows.Add(this.CreateResultRow(tableData.Items, cpd.Name, "----", "----", "----"));
						}
						else
						{
							// The factor divides the largest area by the largest rawCon among the
							// peaks with that name; the two maxima can come from different peaks.
							// A compound with no peaks makes Max throw, and the exception message
							// becomes Info.
							List<PeakStruct> currentPeaks = currentData.Channels[i].Calibs.List.FindAll((PeakStruct a) => a.name == cpd.Name);
							double currentArea = currentPeaks.Max((PeakStruct a) => a.area);
							double currentRawCon = currentPeaks.Max((PeakStruct a) => a.rawCon);
							double currentFactor = 0.0;
							if (currentRawCon != 0.0)
							{
								currentFactor = currentArea / currentRawCon;
							}
							List<PeakStruct> calibingPeaks = calibingData.Channels[i].Calibs.List.FindAll((PeakStruct a) => a.name == cpd.Name);
							double calibingArea = calibingPeaks.Max((PeakStruct a) => a.area);
							double calibingRawCon = calibingPeaks.Max((PeakStruct a) => a.rawCon);
							double calibingFactor = 0.0;
							if (calibingRawCon != 0.0)
							{
								calibingFactor = calibingArea / calibingRawCon;
							}
							double deviation = 0.0;
							if (currentFactor != 0.0)
							{
								// Percentage change against the current factor. For example,
								// current 2.00 and new 2.10 give 2.10×100/2.00−100 = 5.00%. A zero
								// current factor reports 0.00%.
								deviation = calibingFactor * 100.0 / currentFactor - 100.0;
							}
							tableData.Items.Rows.Add(this.CreateResultRow(tableData.Items, cpd.Name, currentFactor.ToString("0.00"), calibingFactor.ToString("0.00"), string.Format("{0:0.00}%", deviation)));
						}
					}
				}
				tableData.Result = true;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex);
				tableData.Info = ex.Message;
			}
			return tableData;
		}

		/// <summary>
		/// Compares retention times of each compound's level-1 peak between the calibration in use
		/// and the new one, with the same state rule and layout as GetCalibCompCoef.
		/// </summary>
		public TableData GetCalibCompRT(IChromaService chroma)
		{
			TableData tableData = new TableData();
			try
			{
				if (this._status.State != AutoCalibState.DealData)
				{
					tableData.Info = "当前标定流程处于" + EnumExtension.GetDescription(this._status.State, null, true) + "状态,无法进行数据分析";
					return tableData;
				}
				ChromDataPackage currentData = chroma.GetDataPackageFromPath(mConfig.GetRootPath() + this.GetCurrentCalib().CalibPath + "/");
				ChromDataPackage calibingData = chroma.GetDataPackageFromPath(mConfig.GetRootPath() + this.GetCalibingItem().CalibPath + "/");
				tableData.Items.Columns.Add("组分名称", typeof(string));
				tableData.ColParams.Add(new TableColParam("组分名称")
				{
					Editable = false
				});
				tableData.Items.Columns.Add(currentData.ChromInfo.Time, typeof(string));
				tableData.ColParams.Add(new TableColParam(currentData.ChromInfo.Time)
				{
					Editable = false
				});
				tableData.Items.Columns.Add(calibingData.ChromInfo.Time, typeof(string));
				tableData.ColParams.Add(new TableColParam(calibingData.ChromInfo.Time)
				{
					Editable = false
				});
				tableData.Items.Columns.Add("保留时间偏差", typeof(string));
				tableData.ColParams.Add(new TableColParam("保留时间偏差")
				{
					Editable = false
				});
				for (int i = 0; i < this._calibCfg.Channels.Count; i++)
				{
					ProCalibChannelCfg proCalibChannelCfg = this._calibCfg.Channels[i];
					for (int j = 0; j < proCalibChannelCfg.Compounds.Count; j++)
					{
						ProCalibCompoundCfg cpd = proCalibChannelCfg.Compounds[j];
						if (!cpd.NeedCalib)
						{
							tableData.Items.Rows.Add(this.CreateResultRow(tableData.Items, cpd.Name, "----", "----", "----"));
						}
						else
						{
							double currentApexTime = currentData.Channels[i].Calibs.List.Find((PeakStruct a) => a.name == cpd.Name && a.level == 1).apexTime;
							double calibingApexTime = calibingData.Channels[i].Calibs.List.Find((PeakStruct a) => a.name == cpd.Name && a.level == 1).apexTime;
							// Both times at zero means no usable peak, so dashes are shown. If
							// only the current time is zero, the deviation stays 0.00%.
							if (currentApexTime == 0.0 && calibingApexTime == 0.0)
							{
								tableData.Items.Rows.Add(this.CreateResultRow(tableData.Items, cpd.Name, "----", "----", "----"));
							}
							else
							{
								double deviation = 0.0;
								if (currentApexTime != 0.0)
								{
									deviation = calibingApexTime * 100.0 / currentApexTime - 100.0;
								}
								tableData.Items.Rows.Add(this.CreateResultRow(tableData.Items, cpd.Name, currentApexTime.ToString("0.0000"), calibingApexTime.ToString("0.0000"), string.Format("{0:0.00}%", deviation)));
							}
						}
					}
				}
				tableData.Result = true;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex);
				tableData.Info = ex.Message;
			}
			return tableData;
		}

		/// <summary>
		/// Points the config's level paths at the item's data, copies the source calibration into a
		/// temporary folder, and optionally rewrites the curve and zero types there. It then runs
		/// ProCalib over the temporary folder. On success it records where the result landed, adds
		/// the item to the history and saves; on failure it clears CalibPath.
		/// </summary>
		private bool ProcessData(AutoCalibItem calibItem, ProCalibUsrCfg cfg, string calibCurve, string calibZero, string defCalibPath)
		{
			try
			{
				Log.Info("AutoCalib dealdata:" + calibItem.CfgName + " " + calibItem.CalibDate);
				cfg.ChangeDirName = false;
				foreach (ProCalibChannelCfg channel in cfg.Channels)
				{
					for (int i = 0; i < channel.Levels.Count; i++)
					{
						// Level folders are numbered from 1 to match the LevelN folders written by
						// BeginRunCalibSeq.
						channel.Levels[i].DataPath = string.Format("Data/{0}/Level{1}", calibItem.DataPath, i + 1);
					}
				}
				string tempCalibPath = "/UsrCfg/DefaultIntergParam_Temp/";
				ProCalib.GetInstance().Init(cfg);
				// Work happens on a copy, so the source calibration folder is not changed by the
				// type override below.
				mConfig.CopyDirectory(defCalibPath, mConfig.GetRootPath() + "/" + tempCalibPath);
				if (!string.IsNullOrEmpty(calibCurve) && !string.IsNullOrEmpty(calibZero))
				{
					DataInfo dataInfo = mConfig.XmlRead(mConfig.GetRootPath() + tempCalibPath + "Info.xml", typeof(DataInfo), false) as DataInfo;
					CalibCurveType type = CalibCurve.GetCurveType(calibCurve);
					CalibCurveZero zeroType = CalibCurve.GetZeroType(calibZero);
					for (int j = 0; j < dataInfo.List.Count; j++)
					{
						string calibsFile = dataInfo.List[j].IntegCalibs;
						if (string.IsNullOrEmpty(calibsFile))
						{
							calibsFile = dataInfo.List[j].Name + "_Calibs.xml";
						}
						IntegCalibs integCalibs = null;
						if (!string.IsNullOrEmpty(calibsFile))
						{
							integCalibs = (mConfig.XmlRead(mConfig.GetRootPath() + tempCalibPath + calibsFile, typeof(IntegCalibs), false) as IntegCalibs);
						}
						if (integCalibs != null)
						{
							// Calibs files are matched to config channels by position; entries
							// past the last channel are ignored.
							if (cfg.Channels.Count <= j)
							{
								break;
							}
							foreach (CalibCurve curve in integCalibs.Curve)
							{
								if (cfg.Channels[j].Compounds.Find((ProCalibCompoundCfg a) => a.NeedCalib && a.Name == curve.Name) != null)
								{
									curve.Type = type;
									curve.Zero = zeroType;
								}
							}
							mConfig.XmlWrite(mConfig.GetRootPath() + tempCalibPath + calibsFile, integCalibs, null);
						}
					}
				}
				RespMsg respMsg = ProCalib.GetInstance().ApplyCalib(tempCalibPath, tempCalibPath, false);
				if (respMsg.Result)
				{
					// The result location is the first path under Level1 that contains ".data", in
					// ordinal-sorted order. It is stored relative to the root path so it can be
					// joined back to the root later.
					List<string> levelDirs = System.IO.Directory.GetDirectories(mConfig.GetRootPath() + "/Data/" + calibItem.DataPath + "Level1/").ToList<string>();
					levelDirs.Sort((string a, string b) => a.CompareTo(b));
					foreach (string dir in levelDirs)
					{
						if (dir.Contains(".data"))
						{
							calibItem.CalibPath = dir.Replace(mConfig.GetRootPath(), "");
							break;
						}
					}
					// Contains compares references here, since AutoCalibItem does not override
					// Equals. Reprocessing a stored item therefore updates that item in place
					// instead of adding a duplicate.
					if (!this._usrCfg.Items.Contains(calibItem))
					{
						this._usrCfg.Items.Add(calibItem);
					}
					this.SaveUsrCfg();
				}
				else
				{
					calibItem.CalibPath = "";
				}
				return respMsg.Result;
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Checks each open level's dilution ratio and rewrites its method "D2200_&lt;level
		/// Id&gt;". Only channels whose first level is open are considered. It returns an empty
		/// string when the dilution unit is off or everything passes, otherwise the first error
		/// message.
		/// </summary>
		private string VerifyAndChangeD2200Cfg(ProCalibUsrCfg cfg)
		{
			try
			{
				if (!cfg.UseD2200)
				{
					return "";
				}
				foreach (ProCalibChannelCfg channel in cfg.Channels)
				{
					if (channel.Levels.Count != 0 && channel.Levels[0].IsOpen)
					{
						foreach (ProCalibLevelCfg level in channel.Levels)
						{
							if (level.IsOpen)
							{
								// Ratios above 10×MaxRatio (20000 with the defaults) skip the
								// range check and are handled in ChangeD2200Mtd as zero gas only.
								// For example, ratio 10 is below MinRatio 20 and is rejected,
								// while ratio 30000 passes.
								if (level.Ratio <= this._usrCfg.MaxRatio * 10.0)
								{
									if (level.Ratio > this._usrCfg.MaxRatio || level.Ratio < this._usrCfg.MinRatio)
									{
										return string.Format("稀释单元无法将标气稀释{0}倍,稀释范围为{1}-{2}倍", System.Math.Round(level.Ratio, 2), this._usrCfg.MinRatio, this._usrCfg.MaxRatio);
									}
								}
								RespMsg respMsg = this.ChangeD2200Mtd("D2200_" + level.Id.ToString(), level);
								if (!respMsg.Result)
								{
									return respMsg.Info;
								}
							}
						}
					}
				}
				return "";
			}
			catch (System.Exception ex)
			{
				return ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
			}
		}

		/// <summary>
		/// Splits the total flow into zero gas and standard gas for the level's ratio, then writes
		/// both values into the named method and saves it. The total starts at half of MaxZeroFlow.
		/// The gas flow is clamped to between 10% and 100% of MaxGasFlow, with the total rescaled
		/// each time, and the total is finally capped at MaxZeroFlow.
		/// </summary>
		private RespMsg ChangeD2200Mtd(string mtdname, ProCalibLevelCfg level)
		{
			RespMsg respMsg = new RespMsg();
			try
			{
				MtdValues mtdValues = MtdInterface.GetInstance().LoadFromName(mtdname, false);
				if (mtdValues == null)
				{
					respMsg.Info = mtdname + "方法未找到";
					return respMsg;
				}
				double totalFlow = this._usrCfg.MaxZeroFlow / 2.0;
				double gasFlow = 0.0;
				if (level.Ratio > this._usrCfg.MaxRatio * 10.0)
				{
					totalFlow = this._usrCfg.MaxZeroFlow / 2.0;
					gasFlow = 0.0;
				}
				else
				{
					totalFlow = this._usrCfg.MaxZeroFlow / 2.0;
					// With the defaults (2000, 10): ratio 100 gives total 1000 and gas 10, so zero
					// gas gets 990. Ratio 50 gives gas 20, which is clamped to 10, so the total
					// becomes 500 and zero gas 490. Ratio 2000 gives gas 0.5, raised to 1, so the
					// total becomes 2000 and zero gas 1999.
					gasFlow = totalFlow / level.Ratio;
					if (gasFlow < this._usrCfg.MaxGasFlow * 0.1)
					{
						gasFlow = this._usrCfg.MaxGasFlow * 0.1;
						totalFlow = gasFlow * level.Ratio;
					}
					else if (gasFlow > this._usrCfg.MaxGasFlow)
					{
						gasFlow = this._usrCfg.MaxGasFlow;
						totalFlow = gasFlow * level.Ratio;
					}
					if (totalFlow > this._usrCfg.MaxZeroFlow)
					{
						totalFlow = this._usrCfg.MaxZeroFlow;
						gasFlow = totalFlow / level.Ratio;
					}
				}
				bool zeroFound = false;
				bool gasFound = false;
				foreach (MtdValue value in mtdValues.List)
				{
					// Parameters are located by substring of the value name. Zero gas receives
					// total minus gas flow, and the channel receives the gas flow, each rounded to
					// 2 decimals.
					if (value.Name.Contains("零气") && value.Params.Count > 0)
					{
						value.Params[0].Value = System.Math.Round(totalFlow - gasFlow, 2);
						zeroFound = true;
					}
					else if (value.Name.Contains("通道1") && value.Params.Count > 0)
					{
						value.Params[0].Value = System.Math.Round(gasFlow, 2);
						gasFound = true;
					}
				}
				if (!zeroFound)
				{
					respMsg.Info = mtdname + "方法中未找到零气流量设置参数";
					return respMsg;
				}
				if (!gasFound)
				{
					respMsg.Info = mtdname + "方法中未找到标气流量设置参数";
					return respMsg;
				}
				respMsg.Result = MtdInterface.GetInstance().Save("", mtdValues);
				if (!respMsg.Result)
				{
					respMsg.Info = mtdValues.Name + "方法保存失败";
				}
			}
			catch (System.Exception ex)
			{
				respMsg.Info = ex.Message + ex.InnerException?.ToString() + ex.StackTrace;
			}
			return respMsg;
		}

		private bool SaveUsrCfg()
		{
			try
			{
				return mConfig.XmlWrite(mConfig.GetRootPath() + "/UsrCfg/AutoCalibUsrCfg.xml", this._usrCfg, null);
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Polls every two seconds while State is RunSeq. It picks the refresh routine by dilution
		/// mode, and a controller failure ends the run with State Idle and RunState Error.
		/// </summary>
		private void ThreadCalib()
		{
			try
			{
				while (this._status.State == AutoCalibState.RunSeq)
				{
					if (this._calibCfg.UseD2200)
					{
						this.RefreshStatusForUseD2200();
					}
					else
					{
						this.RefreshStatusForManualCalib();
					}
					if (this._sysctrl.GetState() == RUNState.RUN_FAILURE)
					{
						this._status.State = AutoCalibState.Idle;
						this._status.RunState = AutoCalibRunStatus.Error;
					}
					Thread.Sleep(2000);
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
		}

		/// <summary>
		/// Maps each step pair (i−1, i) to status row i/2 and skips Ignored rows. If either step of
		/// a pair has begun, the level counts as running. RUN_SUCCESS on the odd step marks it
		/// Finished. Once no row is Idle or Running, State moves to DealData.
		/// </summary>
		private void RefreshStatusForUseD2200()
		{
			try
			{
				Sequence curSeq = SeqInterface.GetInstance().CurSeq;
				lock (this._status)
				{
					for (int i = 1; i < curSeq.List.Count; i += 2)
					{
						if (this._status.Items.Count > i / 2 && this._status.Items[i / 2].RunStatus != AutoCalibRunStatus.Ignored)
						{
							SeqState state = curSeq.List[i].RunState;
							if (curSeq.List[i - 1].RunState == SeqState.RUN_BEGIN || curSeq.List[i].RunState == SeqState.RUN_BEGIN)
							{
								state = SeqState.RUN_BEGIN;
							}
							switch (state)
							{
							case SeqState.RUN_WAIT:
								this._status.Items[i / 2].RunStatus = AutoCalibRunStatus.Idle;
								break;
							case SeqState.RUN_BEGIN:
								if (this._status.Items[i / 2].RunStatus == AutoCalibRunStatus.Idle)
								{
									this._status.Items[i / 2].BeginTime = System.DateTime.Now;
								}
								this._status.Items[i / 2].RunStatus = AutoCalibRunStatus.Running;
								// The progress counter is taken from the controller's current run
								// index, while the total is fixed at LevelDataNum.
								this._status.Items[i / 2].NowRunIndex = this._sysctrl.Status.RunIndex;
								if (this._sysctrl.GetState() == RUNState.RUN_FAILURE)
								{
									this._status.Items[i / 2].RunStatus = AutoCalibRunStatus.Error;
								}
								break;
							case SeqState.RUN_SUCCESS:
								if (this._status.Items[i / 2].RunStatus == AutoCalibRunStatus.Running)
								{
									this._status.Items[i / 2].EndTime = System.DateTime.Now;
								}
								this._status.Items[i / 2].RunStatus = AutoCalibRunStatus.Finished;
								this._status.Items[i / 2].NowRunIndex = curSeq.List[i].RunTimes;
								break;
							}
						}
					}
					bool allDone = true;
					foreach (AutoCalibRunItem item in this._status.Items)
					{
						if (item.RunStatus == AutoCalibRunStatus.Idle || item.RunStatus == AutoCalibRunStatus.Running)
						{
							allDone = false;
						}
					}
					this._status.State = (allDone ? AutoCalibState.DealData : AutoCalibState.RunSeq);
					// While runs remain, RunState reports Idle whenever the controller is idle,
					// for example after PauseCalib.
					if (this._status.State == AutoCalibState.RunSeq && this._sysctrl.IsIdle())
					{
						this._status.RunState = AutoCalibRunStatus.Idle;
					}
					else if (this._status.State == AutoCalibState.RunSeq)
					{
						this._status.RunState = AutoCalibRunStatus.Running;
					}
					else
					{
						this._status.RunState = AutoCalibRunStatus.Finished;
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
		}

		/// <summary>
		/// Manual mode runs one level at a time through step 1. The active level is the first row
		/// that is Idle, Running or WaitConfirm; its Level id minus one is used as the row index,
		/// which assumes ids are 1-based and in row order. When no such row remains, the run moves
		/// to DealData.
		/// </summary>
		private void RefreshStatusForManualCalib()
		{
			try
			{
				Sequence curSeq = SeqInterface.GetInstance().CurSeq;
				lock (this._status)
				{
					int levelIndex = -1;
					foreach (AutoCalibRunItem item in this._status.Items)
					{
						if (item.RunStatus == AutoCalibRunStatus.Idle || item.RunStatus == AutoCalibRunStatus.Running || item.RunStatus == AutoCalibRunStatus.WaitConfirm)
						{
							levelIndex = item.Level - 1;
							break;
						}
					}
					if (levelIndex < 0)
					{
						this._status.State = AutoCalibState.DealData;
						this._status.RunState = AutoCalibRunStatus.Finished;
					}
					else
					{
						// Acts only when the controller has just become idle, comparing with the
						// previous poll. Otherwise the same idle state would be handled again on
						// every tick.
						if (this._sysctrl.IsIdle() && !this.isIdleLastTime)
						{
							if (this._status.Items[levelIndex].RunStatus == AutoCalibRunStatus.Running && curSeq.List[1].RunState != SeqState.RUN_SUCCESS)
							{
								// paused before the level's runs ended: the level waits for ContinueCalib
								this._status.Items[levelIndex].RunStatus = AutoCalibRunStatus.WaitConfirm;
								this._status.RunState = AutoCalibRunStatus.WaitConfirm;
							}
							// Reached when step 1 succeeded: the level is closed with its full run
							// count.
							if (this._status.Items[levelIndex].RunStatus == AutoCalibRunStatus.Running)
							{
								this._status.Items[levelIndex].EndTime = System.DateTime.Now;
								this._status.Items[levelIndex].RunStatus = AutoCalibRunStatus.Finished;
								this._status.Items[levelIndex].NowRunIndex = curSeq.List[1].RunTimes;
							}
							if (this._status.Items[levelIndex].RunStatus != AutoCalibRunStatus.WaitConfirm)
							{
								// Queues the next Idle level by pointing step 1 at its folder and
								// resetting step 1 to RUN_WAIT. The level waits in WaitConfirm
								// until ContinueCalib restarts the controller.
								for (int i = levelIndex + 1; i < this._status.Items.Count; i++)
								{
									if (this._status.Items[i].RunStatus == AutoCalibRunStatus.Idle)
									{
										levelIndex = i;
										this._status.Items[i].RunStatus = AutoCalibRunStatus.WaitConfirm;
										this._status.RunState = AutoCalibRunStatus.WaitConfirm;
										curSeq.List[1].RunFlag = true;
										curSeq.List[1].SavePath = this._dataPath + "Level" + this._status.Items[i].Level.ToString() + "/";
										curSeq.List[1].RunTimes = this._calibCfg.LevelDataNum;
										curSeq.List[1].RunState = SeqState.RUN_WAIT;
										break;
									}
								}
							}
						}
						else
						{
							// While the controller works, a started step 1 marks the active level
							// Running and copies the controller's run index.
							switch (curSeq.List[1].RunState)
							{
							case SeqState.RUN_BEGIN:
								if (this._status.Items[levelIndex].RunStatus == AutoCalibRunStatus.Idle)
								{
									this._status.Items[levelIndex].BeginTime = System.DateTime.Now;
								}
								this._status.Items[levelIndex].RunStatus = AutoCalibRunStatus.Running;
								this._status.Items[levelIndex].NowRunIndex = this._sysctrl.Status.RunIndex;
								this._status.RunState = AutoCalibRunStatus.Running;
								break;
							}
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
			}
			finally
			{
				// Recorded even when an exception occurs, so the next poll compares against this
				// tick's state.
				this.isIdleLastTime = this._sysctrl.IsIdle();
			}
		}

		/// <summary>
		/// One compound of a stored calibration: its fitted curve and the peaks that share its
		/// name.
		/// </summary>
		public class AutoCalibData
		{
			public List<PeakStruct> CalibData = new List<PeakStruct>();
			public PelteTor.DataDef.CalibCurve CalibCurve;
			public string CompoudName;
		}

		public class AutoCalibInfo
		{
			public List<AutoCalibData> Datas = new List<AutoCalibData>();
		}

		/// <summary>
		/// History record of one calibration. CfgName with CalibDate (yyyy-MM-dd HH:mm:ss)
		/// identifies it; DataPath holds the raw run folder and CalibPath the processed result
		/// relative to the root path.
		/// </summary>
		public class AutoCalibItem
		{
			public string CalibDate = "";
			public string CalibPath = "";
			public string CfgName = "";
			public string DataPath = "";
			public bool IsUsing = false;
		}

		/// <summary>
		/// Progress of one level. NowRunIndex counts up toward TotalRunNum; Ignored marks a closed
		/// level.
		/// </summary>
		public class AutoCalibRunItem
		{
			public System.DateTime BeginTime = System.DateTime.Now;
			public System.DateTime EndTime = System.DateTime.Now;
			public int Level = 1;
			public int NowRunIndex = 0;
			public AutoCalibRunStatus RunStatus = AutoCalibRunStatus.Ignored;
			public int TotalRunNum = 0;
		}

		/// <summary>
		/// State drives the flow (RunSeq keeps the polling thread alive), while RunState summarizes
		/// the current level's progress for display.
		/// </summary>
		public class AutoCalibStatus
		{
			public List<AutoCalibRunItem> Items = new List<AutoCalibRunItem>();
			public AutoCalibState State = AutoCalibState.Idle;

			public AutoCalibRunStatus RunState { get; set; } = AutoCalibRunStatus.Idle;
		}

		/// <summary>
		/// Dilution limits used by the D2200 checks: ratios between MinRatio and MaxRatio, gas flow
		/// up to MaxGasFlow and total flow up to MaxZeroFlow, in the method's flow units.
		/// </summary>
		public class AutoCalibUsrCfg
		{
			public double MaxGasFlow { get; set; } = 10.0;
			public double MaxRatio { get; set; } = 2000.0;
			public double MaxZeroFlow { get; set; } = 2000.0;
			public double MinRatio { get; set; } = 20.0;
			public List<AutoCalibItem> Items { get; set; } = new List<AutoCalibItem>();
		}

		public enum AutoCalibRunStatus
		{
			Ignored,
			Idle,
			WaitConfirm,
			Running,
			Finished,
			Error
		}

		/// <summary>
		/// The descriptions are shown in the "cannot analyse in this state" messages of the
		/// comparison tables.
		/// </summary>
		public enum AutoCalibState
		{
			[Description("空闲")]
			Idle,
			[Description("配置")]
			Config,
			[Description("采集数据")]
			RunSeq,
			[Description("分析数据")]
			DealData,
			[Description("结束")]
			Finished
		}
	}
}
