/*
 * Integration settings, calibration setup, manual corrections and peak results for one channel.
 * IChromaEventID names the timed events, and the ordinal of each member is its slot in
 * IEventIndex.Values. IntegEvents holds the events the user placed, IntegCalibs the compound
 * table, curves and sample coefficients, IntegManual the hand corrections, and IntegResult the
 * found peaks as PeakStruct. Several enums declare extra names that share a member's value, so
 * those names parse to the same member.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;
using OxyPlot.Series;

namespace PelteTor.DataDef
{
    /// <summary>
    /// The timed integration events, in the order the algorithm reads them by index
    /// </summary>
    public enum IChromaEventID
    {
        /// <summary>
        /// Declaration order is the index order: both this enum and IEventIndex.Values have 20
        /// entries. A member added at the end would need a larger array, and reordering members
        /// changes which slot each ID reads.
        /// </summary>
        [Description("Filter Window")] FilterWindow,
        [Description("Integration")] Integration,
        [Description("Slope Threshold")] SlopeThreshold,
        [Description("Min Area")] MinArea,
        [Description("Min Height")] MinHeight,
        [Description("Min Width")] MinWidth,
        [Description("Merge Peak")] FilterMergePeak,
        [Description("Baseline At Valleys")] BaselineValley,
        [Description("Baseline Point")] BaselinePoint,
        [Description("Slope Bottom")] SlopeBottom,
        [Description("Slope Curve")] SlopeCurve,
        [Description("Noise Window")] NoiseWindow,
        [Description("Baseline Hold")] BaselineHold,
        [Description("Baseline Back")] BaselineBack,
        [Description("Negative Peak")] NegativePeak,
        [Description("Force Peak")] ForcePeak,
        [Description("Area Sum")] AreaSum,
        [Description("Rider Height Ratio")] RiderRatio,
        [Description("Drift Window")] DriftWindow,
        [Description("Rider Slope")] RiderSlope,
    }

    public enum IntegAlgorithmType
    {
        Normal,
        RMS,
    }

    public class IntegEvent
    {
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>
        /// The value is kept as text. IntegEventDef carries, per ID, the ValueType, default text
        /// and format for reading and showing it.
        /// </summary>
        public string Value { get; set; } = "";
        public double Time { get; set; }
    }

    public class IntegEvents
    {
        public IntegAlgorithmType AlgorithmType { get; set; }
        /// <summary>
        /// Defaults to double.MaxValue, the largest double, so every finite height is below it
        /// until a value is set.
        /// </summary>
        public double MaxHeight { get; set; } = double.MaxValue;
        public List<IntegEvent> List { get; set; } = new List<IntegEvent>();
    }

    public class IntegEventDef
    {
        public IChromaEventID ID { get; set; }
        public Type ValueType { get; set; } = typeof(double);
        public string DefaultValue { get; set; } = "";
        public string Format { get; set; } = "";
        public bool Changeable { get; set; }
    }

    /// <summary>
    /// Event values in force at one point of the signal, one slot per event definition
    /// </summary>
    public class IEventIndex
    {
        /// <summary>
        /// One string per IChromaEventID ordinal; entries stay null until filled.
        /// </summary>
        public string[] Values { get; set; } = new string[20];
    }

    public enum CalibCurveType
    {
        [Description("Linear")] Linear,
        [Description("Quadratic")] Quadratic,
        [Description("Polyline")] Polyline,
        [Description("DoubleLog")] DoubleLog,
        [Description("List")] List,
        /// <summary>
        /// These aliases share values: Log and Logarithmic equal DoubleLog, and PR equals Linear,
        /// so parsing "PR" yields Linear. ToString on a value with several names does not guarantee
        /// which name it returns, so GetName may return an alias.
        /// </summary>
        Log = DoubleLog,
        Logarithmic = DoubleLog,
        PR = Linear,
    }

    public enum CalibCurveZero
    {
        [Description("Intercept")] INTERCEPT,
        [Description("Zero Point")] On,
        [Description("Through Zero")] Off,
        /// <summary>
        /// ZORIGION is the same value as On; ZLINE and ZERO are both Off.
        /// </summary>
        ZORIGION = On,
        ZLINE = Off,
        ZERO = Off,
    }

    public enum CalibAttrType
    {
        [Description("Area")] Area,
        [Description("Height")] Height,
    }

    public enum CalibMtdType
    {
        External,
        ISTD,
        MainStdCurve,
    }

    public enum CalibNormalType
    {
        Area,
        Height,
        Con,
        CalibCon,
    }

    public enum UnknownCpdCalibType
    {
        None,
        Left,
        Right,
    }

    public enum XAxisType
    {
        [Description("Concentration")] Concentration,
    }

    public class CalibCurve
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Each new instance gets a new GUID string. Deserialization replaces it when the stored
        /// data has one.
        /// </summary>
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public string StdCpd { get; set; } = "";
        public bool IsStd { get; set; }
        public CalibMtdType MtdType { get; set; }
        public CalibCurveType Type { get; set; }
        public CalibCurveZero Zero { get; set; }
        public CalibAttrType AttrType { get; set; }
        public double R2 { get; set; }
        public List<double> Values { get; set; } = new List<double>();

        public static string GetName(CalibCurveType type)
        {
            return type.ToString();
        }

        public static string GetName(CalibCurveZero zero)
        {
            return zero.ToString();
        }

        public static CalibCurveType GetCurveType(string name)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException for an unknown name. It
            // also accepts numeric text: "1" gives Quadratic.
            return Enum.Parse<CalibCurveType>(name);
        }

        public static CalibCurveZero GetZeroType(string name)
        {
            return Enum.Parse<CalibCurveZero>(name);
        }
    }

    public class CalibNormalCfg
    {
        public bool Enable { get; set; }
        public bool SingleChannel { get; set; }
        public List<string> ExcludedDatas { get; set; } = new List<string>();
        public CalibNormalType NormalType { get; set; }
        /// <summary>
        /// Defaults to 100.
        /// </summary>
        public double Percent { get; set; } = 100;
        public string PercentFormula { get; set; } = "";
    }

    public class CalibSampleCoefCfg
    {
        /// <summary>
        /// The three coefficients default to 1, not 0.
        /// </summary>
        public double Volume { get; set; } = 1;
        public double Weight { get; set; } = 1;
        public double DilutionRatio { get; set; } = 1;
        public List<PeakStruct> IntStds { get; set; } = new List<PeakStruct>();
    }

    public class CalibUnkownCpdCfg
    {
        public UnknownCpdCalibType CalibType { get; set; }
        public string CpdName { get; set; } = "";
        public double Factor { get; set; }
    }

    public class IntegCalibs
    {
        public List<PeakStruct> List { get; set; } = new List<PeakStruct>();
        public List<CalibCurve> Curve { get; set; } = new List<CalibCurve>();
        public CalibSampleCoefCfg SampleCoefCfg { get; set; } = new CalibSampleCoefCfg();
        public CalibUnkownCpdCfg UnkownCpdCfg { get; set; } = new CalibUnkownCpdCfg();
        public CalibNormalCfg CalibNormalCfg { get; set; } = new CalibNormalCfg();
    }

    public enum ManualEventType
    {
        Baseline,
        Baseline3Point,
        SplitPeak,
        ErasePeak,
        ErasePeaks,
        ShapeShoulder,
        Rider,
        /// <summary>
        /// Legacy names map to the same values: CORR_BASE and ManualEventTypeBaseline are Baseline,
        /// and CORR_APEX is ErasePeak.
        /// </summary>
        CORR_BASE = Baseline,
        ManualEventTypeBaseline = Baseline,
        CORR_2BASE = Baseline3Point,
        CORR_SPLIT = SplitPeak,
        CORR_APEX = ErasePeak,
        CORR_APEX2 = ErasePeaks,
        CORR_SHOULDER = ShapeShoulder,
        CORR_SHOULDER_RIDE = Rider,
    }

    public class ManualEvent
    {
        public ManualEventType EventType { get; set; }
        public List<double> Values { get; set; } = new List<double>();
    }

    public class TextEvent
    {
        public double Time { get; set; }
        public string Text { get; set; } = "";
    }

    public class IntegManual
    {
        public List<ManualEvent> List { get; set; } = new List<ManualEvent>();
        public List<TextEvent> Texts { get; set; } = new List<TextEvent>();
    }

    public class IntegResult
    {
        public double BaseNoise { get; set; }
        public double BaseDrift { get; set; }
        public List<PeakStruct> List { get; set; } = new List<PeakStruct>();
    }

    /// <summary>
    /// Edge of a peak; names of one family mean the same edge
    /// </summary>
    public enum EdgeType
    {
        None,
        Normal,
        DrawDrop,
        Inverted,
        Cascade,
        Touchdown,
        Shoulder,
        EdgeTypeTimeBased,
        MANUAL,
        UNKNOWN,
        /// <summary>
        /// Baseline and EdgeTypeBase equal Normal; Valley, EdgeTypeValley and DROP equal DrawDrop.
        /// </summary>
        Baseline = Normal,
        EdgeTypeBase = Normal,
        Valley = DrawDrop,
        EdgeTypeValley = DrawDrop,
        DROP = DrawDrop,
    }

    /// <summary>
    /// Members are bit flags that combine. Regular is 0 and sets no bit, and IsRider is the same
    /// bit as Rider. Rider | Shoulder gives 6.
    /// </summary>
    [Flags]
    public enum PeakType
    {
        Regular = 0,
        valley = 1,
        Rider = 2,
        IsRider = Rider,
        Shoulder = 4,
        ShapeRider = 8,
        ShapeShoulder = 16,
        MergeRequired = 32,
        TypeVirtual = 64,
        NotFound = 128,
    }

    public enum RiderBaselineType
    {
        None,
        Linear,
        Exponential,
        Skimming,
        SlopeToSlope,
    }

    public enum RiderSkimming
    {
        Free,
        Vertical,
        Skim,
        Descend,
        Either,
    }

    public class PeakRider
    {
        public RiderBaselineType BaselineType { get; set; }
        public int CalcStartIndex { get; set; }
        public int CalcEndIndex { get; set; }
        public double StartSlope { get; set; }
        public double EndSlope { get; set; }
        /// <summary>
        /// Excluded from both XML and JSON, so after loading the baseline is an empty series and
        /// RealEndIndex equals CalcStartIndex.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public LineSeries Baseline { get; set; } = new LineSeries();
        /// <summary>the rider baseline starts where its calculation starts</summary>
        public int RealStartIndex => CalcStartIndex;
        /// <summary>
        /// The end is the start plus the number of baseline points minus one, clamped at zero.
        /// Start 100 with 5 points gives 104; with no points it gives 100.
        /// </summary>
        public int RealEndIndex => CalcStartIndex + Math.Max(Baseline.Points.Count - 1, 0);
    }

    public class PeakStruct
    {
        public string name { get; set; } = "";
        /// <summary>
        /// A new GUID per peak instance, unless deserialization replaces it.
        /// </summary>
        public string Guid { get; set; } = System.Guid.NewGuid().ToString();
        public string formula { get; set; } = "";
        public string group { get; set; } = "";
        public string unit { get; set; } = "";
        public int level { get; set; }
        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public int calibWeight { get; set; } = 1;
        public int apexIndex { get; set; }
        public int beginIndex { get; set; }
        public int endIndex { get; set; }
        public double apexTime { get; set; }
        public double beginTime { get; set; }
        public double endTime { get; set; }
        public double beginBase { get; set; }
        public double endBase { get; set; }
        public double area { get; set; }
        public double height { get; set; }
        public double width { get; set; }
        public double halfWidth { get; set; }
        public double rawCon { get; set; }
        public double conFactor { get; set; }
        public double normalCon { get; set; }
        public double unitFactor { get; set; }
        public double RToffset { get; set; }
        public double resolution { get; set; }
        public double tailingFactor { get; set; }
        public double SNR { get; set; }
        public double K { get; set; }
        public int Neff { get; set; }
        public double NeffMeter { get; set; }
        public EdgeType beginType { get; set; }
        public EdgeType endType { get; set; }
        public PeakType peakType { get; set; }
        public CalibAttrType AttrType { get; set; }
        public PeakRider RiderInfo { get; set; } = new PeakRider();

        /// <summary>the value a curve calibrates: area or height</summary>
        public double CalibValue => AttrType == CalibAttrType.Height ? height : area;
        /// <summary>
        /// The "E4" format gives four decimals in scientific notation with at least three exponent
        /// digits, using the current culture: 0.0012345 becomes 1.2345E-003.
        /// </summary>
        public string ConFactorE => conFactor.ToString("E4");
        /// <summary>
        /// True when either the Rider bit (2) or the ShapeRider bit (8) is set: peakType 10 is a
        /// rider, peakType 4 (Shoulder) is not.
        /// </summary>
        public bool IsRider => (peakType & (PeakType.Rider | PeakType.ShapeRider)) > 0;
    }
}
