/*
 * Shared contracts and settings types. The interfaces cover the algorithm, service, plug-in and
 * run-control contracts. The classes are plain settings bags serialised through XmlSerializer,
 * which is why every property has a public setter and a default value. A value missing from a
 * saved file keeps the default set here. Enums list the align algorithms, sort orders, plot tools
 * and events, and the file kinds a save writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using OxyPlot.Series;

namespace PelteTor.DataDef
{
    public interface IChromaAlgorithm
    {
        LineSeries GetRawLine();
        LineSeries GetBaseLine();
        LineSeries GetSlopeLine();
        IntegResult GetResult();
        /// <summary>
        /// The channel package is passed by ref, so the implementation may replace it. reDeal asks
        /// for the data to be processed again.
        /// </summary>
        bool RefreshData(ref ChannelDataPackage cdata, bool reDeal);
    }

    public interface IChromaService
    {
        ChromDataPackage GetDataPackageFromPath(string path);
    }

    public interface IChromPluginModel
    {
        List<ReportGenFunc> GetReportGenFuncs();
    }

    public class SysCtrlStatus
    {
        public int RunIndex { get; set; }
    }

    public interface ISysCtrl
    {
        SysCtrlStatus Status { get; }
        /// <summary>
        /// single is given with the run index to start from.
        /// </summary>
        void Start(int index, bool single);
        void Stop();
        RUNState GetState();
        bool IsIdle();
    }

    public enum AlignAlgorithm
    {
        /// <summary>
        /// The first member, so a new ProChromUsrCfg has alignment off.
        /// </summary>
        None,
        COW,
        VPDTW,
        /// <summary>
        /// DTW has the same value as VPDTW, so either name selects the same algorithm.
        /// </summary>
        DTW = VPDTW,
    }

    public class COWCfg
    {
        /// <summary>
        /// Passed through the Align code, a value of 2 keeps every second point for the warp
        /// search.
        /// </summary>
        public int DownSample { get; set; } = 2;
        /// <summary>
        /// Points per segment. AutoRunCOW raises values below 2 to 2.
        /// </summary>
        public int Segment { get; set; } = 50;
        /// <summary>
        /// Each segment end may move this many down-sampled points either way. A value of 10 gives
        /// 21 states per boundary.
        /// </summary>
        public int Slack { get; set; } = 10;
    }

    public class DTWCfg
    {
        public int DownSample { get; set; } = 2;
        /// <summary>
        /// The cost added for each step off the diagonal, compared with squared differences scaled
        /// to the reference's range (0 to 1). Higher values keep the path nearer the diagonal.
        /// </summary>
        public double VPCoef { get; set; } = 0.01;
        /// <summary>
        /// In full-resolution points. With DownSample 2, AutoRunVPDTW turns 50 into a band of 25.
        /// </summary>
        public int MaxShift { get; set; } = 50;
    }

    public enum DataSortType
    {
        ExistedTime,
        ColumnData,
    }

    public class FontCfg
    {
        public double Size { get; set; } = 12;
        /// <summary>
        /// 400 is the usual numeric weight for normal text.
        /// </summary>
        public double FontWeight { get; set; } = 400;
        /// <summary>
        /// A hex ARGB string with alpha first. FF makes it fully opaque.
        /// </summary>
        public string Color { get; set; } = "#FF000000";
    }

    public class UnitCfg
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// A multiplier of 1 leaves values unscaled.
        /// </summary>
        public double defFactor { get; set; } = 1;
    }

    public class PlotChannelUsrCfg
    {
        public FontCfg AxeFont { get; set; } = new FontCfg();
        public FontCfg LegendFont { get; set; } = new FontCfg();
        public FontCfg PeakNameFont { get; set; } = new FontCfg();
        /// <summary>
        /// False by default, like every bool here without an initialiser.
        /// </summary>
        public bool PeakInfoOnTop { get; set; }
        public List<UnitCfg> Units { get; set; } = new List<UnitCfg>();
    }

    public class MultiPlotCfg
    {
        public double XOffset { get; set; }
        public double YOffset { get; set; }
    }

    public class ResultCfg
    {
        public bool NeffPerMeter { get; set; }
    }

    /// <summary>
    /// System settings: SysCfg/ProChromSysCfg.xml
    /// </summary>
    public class ProChromSysCfg
    {
        /// <summary>port of the command server on 127.0.0.1</summary>
        public int ServerPort { get; set; } = 5100;
    }

    /// <summary>
    /// User settings: UsrCfg/ProChromUsrCfg.xml
    /// </summary>
    public class ProChromUsrCfg
    {
        public string DefMtdPath { get; set; } = "";
        /// <summary>
        /// Defaults to None, so runs are not aligned until a user picks an algorithm.
        /// </summary>
        public AlignAlgorithm AlignAlgm { get; set; }
        public COWCfg COW { get; set; } = new COWCfg();
        public DTWCfg DTW { get; set; } = new DTWCfg();
        public List<PlotChannelUsrCfg> Channels { get; set; } = new List<PlotChannelUsrCfg>();
        /// <summary>
        /// The number of runs a multi-run view shows at most.
        /// </summary>
        public int MultiMaxCount { get; set; } = 10;
        public bool SortDesc { get; set; } = true;
        /// <summary>
        /// Defaults to ExistedTime, the first member.
        /// </summary>
        public DataSortType SortType { get; set; }
        public bool XAxisArea { get; set; }
        public MultiPlotCfg MultiPlotCfg { get; set; } = new MultiPlotCfg();
        public ResultCfg ResultCfg { get; set; } = new ResultCfg();
        public bool OpenCVInstalled { get; set; }
    }

    public enum PlotEventID
    {
        PlotClick,
        PlotSelectPeak,
    }

    public enum MultiPlotEventType
    {
        MPEventOnRectangle,
        MPEventOnAlignment,
    }

    public enum PlotViewToolID
    {
        XLableShow,
        SeriesNameShow,
        PlotGridShow,
        PeakNameShow,
        AutoSizingShow,
        AutoZoomShow,
        PanZoomShow,
        FitShow,
        CopyImageShow,
        ExportClick,
        YLablesSelect,
        AddMarkClick,
        SetPeakNameClick,
        SetRuleBackClick,
        SetRuleFrontClick,
        DataInvertClick,
        VASplitClick,
    }

    public class PlotViewToolItem
    {
        public PlotViewToolID ID { get; set; }
        public object Value { get; set; }
        public List<string> Selections { get; set; } = new List<string>();
    }

    public class PlotViewRange
    {
        public bool AutoRange { get; set; } = true;
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
    }

    public class PlotViewReportCfg
    {
        public PlotViewRange Range { get; set; } = new PlotViewRange();
        public List<PlotViewToolItem> ViewItems { get; set; } = new List<PlotViewToolItem>();
    }

    public class SignalCfg
    {
        public string Unit { get; set; } = "";
        public string XUnit { get; set; } = "";
    }

    public class TableColParam
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild columns from a saved file.
        /// </summary>
        public TableColParam()
        { }

        public TableColParam(string name)
        {
            Name = name;
        }

        public TableColParam(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; set; } = "";
        /// <summary>
        /// Not serialised, so a column read back from XML has typeof(string).
        /// </summary>
        [XmlIgnore]
        public Type Type { get; set; } = typeof(string);
        public bool Editable { get; set; }
        /// <summary>
        /// Visible is the current state. DefaultVisible is kept separately, so the original layout
        /// can be told apart from a user's change.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool DefaultVisible { get; set; } = true;
        /// <summary>
        /// Width in the table's units. ViewConfigs restores only this and Visible from a saved
        /// layout.
        /// </summary>
        public int Width { get; set; } = 80;
    }

    public class TableData
    {
        public bool Result { get; set; }
        public string Info { get; set; } = "";
        public Common.DisplayMsg Msg { get; set; }
        public DataTable Items { get; set; } = new DataTable();
        public List<TableColParam> ColParams { get; set; } = new List<TableColParam>();
    }

    public class MultiStat
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Average { get; set; }
        public double RSD { get; set; }
    }

    public class MultiChromaCpdInfo
    {
        public string CompoundName { get; set; } = "";
        public List<PeakStruct> List { get; set; } = new List<PeakStruct>();
        public List<string> ResultNames { get; set; } = new List<string>();
        public MultiStat MultiRT { get; set; } = new MultiStat();
        public MultiStat MultiArea { get; set; } = new MultiStat();
        public MultiStat MultiHeight { get; set; } = new MultiStat();
        public MultiStat MultiRawCon { get; set; } = new MultiStat();
        public MultiStat MultiWidth { get; set; } = new MultiStat();
        public double R2 { get; set; }
    }

    public class MultiChromaChanInfo
    {
        public Dictionary<string, MultiChromaCpdInfo> CpdInfos { get; set; } = new Dictionary<string, MultiChromaCpdInfo>();
    }

    public class CompressParam
    {
        public string DataPath { get; set; } = "";
    }

    /// <summary>
    /// What a save writes: Results is the run's integration and calibration tables, IntegResult its peaks
    /// </summary>
    [Flags]
    public enum ChromaFileType
    {
        None = 0,
        Event = 1,
        Calib = 2,
        Manual = 4,
        Result = 8,
        /// <summary>
        /// IntegResult is another name for Result, value 8.
        /// </summary>
        IntegResult = Result,
        /// <summary>
        /// Results is 1 | 2 | 4 = 7 and does not include Result. Saving both takes Results |
        /// IntegResult = 15.
        /// </summary>
        Results = Event | Calib | Manual,
    }

    public enum AuditModule
    {
        ChromModule,
    }

    public enum AuditOperation
    {
        ConfigSave,
    }

    public class ViewItem
    {
        public string name { get; set; } = "";
        public bool mBool { get; set; }
        public string mString { get; set; } = "";
    }

    public class ViewState
    {
        public List<ViewItem> BindList { get; set; } = new List<ViewItem>();
    }

    public class ServiceData
    {
        public string Name { get; set; } = "";
        public string SN { get; set; } = "";
    }

    public enum CalibDataType
    {
        Single,
        Average,
    }

    public class ProcessInfo
    {
        public bool IsProcessing { get; set; }
        public int Percent { get; set; }
        public bool Result { get; set; }
        public string Info { get; set; } = "";
        public Common.DisplayMsg Msg { get; set; }
    }
}
