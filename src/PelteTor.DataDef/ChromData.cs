/*
 * Data model for a chromatography run and its raw signal file. DataInfo describes a run folder and
 * its ChannelInfo entries, and ChromDataPackage bundles that description with the run's MtdValues
 * and one ChannelDataPackage per channel, each carrying integration events, calibration, manual
 * edits, results and plot series. MtdValues holds the method's timed values, and
 * GetColumnStatusFromMtd turns one of them into an MColumnStatus for a channel. SeqItem and
 * Sequence describe queued runs. DataDefiner converts the raw signal between DateValues and a flat
 * binary file of double pairs, using BinaryReader and BinaryWriter, which read and write
 * little-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using OxyPlot.Series;

namespace PelteTor.DataDef
{
    /// <summary>
    /// Info.xml of a run folder
    /// </summary>
    public class DataInfo
    {
        public string Time { get; set; } = "";
        public string Sample { get; set; } = "";
        public string Operator { get; set; } = "";
        public string Method { get; set; } = "";
        public string CalibSource { get; set; } = "";
        public string LastProcTime { get; set; } = "";
        public string ProcDeviceSN { get; set; } = "";
        public string AcqDeviceSN { get; set; } = "";
        public int DataFlag { get; set; }
        /// <summary>
        /// XmlIgnore keeps RawPath out of Info.xml, so it is neither written nor restored by XML
        /// serialization and must be set in code.
        /// </summary>
        [XmlIgnore]
        public string RawPath { get; set; } = "";
        public List<ChannelInfo> List { get; set; } = new List<ChannelInfo>();
        public List<DataParamInfo> ParamInfos { get; set; } = new List<DataParamInfo>();
        public SeqItem BindSeqItem { get; set; }
    }

    public class DataParamInfo
    {
        public string Name { get; set; } = "";
        public string Comment { get; set; } = "";
    }

    public enum ChannelType
    {
        Normal,
        MassSpectrum,
    }

    public class ChannelInfo
    {
        public string Name { get; set; } = "";
        public string RawData { get; set; } = "";
        public string IntegEvents { get; set; } = "";
        public string IntegCalibs { get; set; } = "";
        public string Peaks { get; set; } = "";
        public string YUnit { get; set; } = "";
        public ChannelType ChanType { get; set; }
        /// <summary>
        /// ColStatus is a public field excluded from XML, so a deserialized channel starts with
        /// zero length, diameter and flow until something assigns it, for example from
        /// GetColumnStatusFromMtd.
        /// </summary>
        [XmlIgnore]
        public MColumnStatus ColStatus = new MColumnStatus();
    }

    public class ChromDataPackage
    {
        public bool Result { get; set; }
        public string Info { get; set; } = "";
        public DataInfo ChromInfo { get; set; } = new DataInfo();
        public MtdValues RunMtd { get; set; } = new MtdValues();
        public List<ChannelDataPackage> Channels { get; set; } = new List<ChannelDataPackage>();
    }

    public class ChannelDataPackage
    {
        public int Index { get; set; }
        public ChannelInfo Info { get; set; } = new ChannelInfo();
        public IChromaAlgorithm Algorithm { get; set; }
        /// <summary>
        /// These four are public fields, not properties; XmlSerializer and Json.NET still include
        /// public fields by default.
        /// </summary>
        public IntegEvents Events = new IntegEvents();
        public IntegCalibs Calibs = new IntegCalibs();
        public IntegManual Manuals = new IntegManual();
        public IntegResult Results = new IntegResult();
        public ChannelPlotData Plot { get; set; } = new ChannelPlotData();
    }

    public class ChannelPlotData
    {
        public LineSeries RawLine { get; set; } = new LineSeries();
        public LineSeries BaseLine { get; set; } = new LineSeries();
        public LineSeries NoiseLine { get; set; } = new LineSeries();
        public LineSeries DriftLine { get; set; } = new LineSeries();
        public AreaSeries SelectArea { get; set; } = new AreaSeries();
    }

    /// <summary>
    /// Column of a channel: its configuration and flow
    /// </summary>
    public class MColumnStatus
    {
        public ColumnRunStatus Status { get; set; } = new ColumnRunStatus();
    }

    public class ColumnRunStatus
    {
        public ColumnConfig Config { get; set; } = new ColumnConfig();
        public double Desired_Column_Flow { get; set; }
    }

    public class ColumnConfig
    {
        /// <summary>cm</summary>
        public double Length { get; set; }
        /// <summary>µm</summary>
        public double Diam { get; set; }
    }

    /// <summary>
    /// Method.xml: a method's timed values
    /// </summary>
    public class MtdValues
    {
        public string Name { get; set; } = "";
        public double Time { get; set; }
        public List<MtdValue> List { get; set; } = new List<MtdValue>();

        /// <summary>
        /// Column of channel k: the value "Column{k+1}" with Length, Diam, Flow as its params
        /// </summary>
        public MColumnStatus GetColumnStatusFromMtd(int k)
        {
            // A fresh status is returned whether or not a match is found, so a missing column
            // gives zeros, not null.
            var status = new MColumnStatus();
            // k is zero-based while the names are one-based: channel 0 looks up "Column1". Find
            // stops at the first match, so a later value with the same name is ignored.
            var col = List.Find(a => a.Name == "Column" + (k + 1));
            if (col != null)
            {
                // Params are read by position, not by name: index 0 is length, 1 is diameter, 2 is
                // flow. A missing position gives 0; with two params, flow is 0.
                status.Status.Config.Length = col.Params.Count > 0 ? col.Params[0].Value : 0;
                status.Status.Config.Diam = col.Params.Count > 1 ? col.Params[1].Value : 0;
                status.Status.Desired_Column_Flow = col.Params.Count > 2 ? col.Params[2].Value : 0;
            }
            return status;
        }
    }

    public class MtdValue : IComparable<MtdValue>
    {
        public string Name { get; set; } = "";
        public double Time { get; set; }
        public List<MtdParam> Params { get; set; } = new List<MtdParam>();

        /// <summary>
        /// Ordering uses Time alone, so List.Sort() puts method values in time order and keeps no
        /// fixed order among equal times. A null other throws NullReferenceException.
        /// </summary>
        public int CompareTo(MtdValue other)
        {
            return Time.CompareTo(other.Time);
        }
    }

    public class MtdParam
    {
        public string Name { get; set; } = "";
        public double Value { get; set; }
    }

    public enum SeqState
    {
        RUN_WAIT,
        RUN_BEGIN,
        RUN_SUCCESS,
        RUN_FAILURE,
    }

    public enum RUNState
    {
        RUN_IDLE,
        RUN_BUSY,
        RUN_FAILURE,
    }

    public class SeqItem
    {
        public string SampleName { get; set; } = "";
        public string MtdName { get; set; } = "";
        public string ProcessMtd { get; set; } = "";
        public double Volume { get; set; }
        public double Weight { get; set; }
        public double Dilution { get; set; }
        public double IntStd { get; set; }
        public bool RunFlag { get; set; }
        public SeqState RunState { get; set; }
        /// <summary>
        /// Defaults to 1 rather than 0.
        /// </summary>
        public int RunTimes { get; set; } = 1;
        public string SavePath { get; set; } = "";
    }

    public class Sequence
    {
        public List<SeqItem> List { get; set; } = new List<SeqItem>();
    }

    public class DateValue
    {
        public double Time { get; set; }
        public double Value { get; set; }
    }

    public class DateValues
    {
        public List<DateValue> List { get; set; } = new List<DateValue>();
    }

    public class DataStruct
    {
    }

    /// <summary>
    /// The raw format: little-endian records of (float64 time in minutes, float64 signal)
    /// </summary>
    public static class DataDefiner
    {
        public static DateValues File2DateValues(string path)
        {
            // A missing file gives null, not an empty DateValues, so callers must check for null.
            if (!File.Exists(path))
            {
                return null;
            }
            var vals = new DateValues();
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Each record is 16 bytes, two doubles. Integer division drops a short tail: a
                // 40-byte file gives 2 records and leaves the last 8 bytes unread.
                var count = reader.BaseStream.Length / 16;
                for (long i = 0; i < count; i++)
                {
                    // Initializer members are evaluated in the order written, so Time is read
                    // before Value, matching the write order in DateValues2File.
                    vals.List.Add(new DateValue { Time = reader.ReadDouble(), Value = reader.ReadDouble() });
                }
            }
            return vals;
        }

        public static void DateValues2File(DateValues vals, string path)
        {
            // File.Create truncates an existing file. An empty list writes an empty file, which
            // File2DateValues reads back as an empty list, not null.
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                foreach (var val in vals.List)
                {
                    writer.Write(val.Time);
                    writer.Write(val.Value);
                }
            }
        }
    }
}
