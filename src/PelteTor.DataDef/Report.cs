using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PelteTor.DataDef
{
    public class ReportInfo
    {
        public string ReportName { get; set; } = "";
        public string CorpName { get; set; } = "";
        public string SampleName { get; set; } = "";
        public string SampleCoef { get; set; } = "";
        public string DataPath { get; set; } = "";
        public string InletTime { get; set; } = "";
        public string LastAdjustTime { get; set; } = "";
        public string Operator { get; set; } = "";
        public string AnalyzeDev { get; set; } = "";
        public string AnalyzeMtd { get; set; } = "";
        public string ControlDev { get; set; } = "";
        public string ControlMtd { get; set; } = "";
    }

    public class ReportResult
    {
        public string Index { get; set; } = "";
        public string Channel { get; set; } = "";
        public string Compound { get; set; } = "";
        public string RT { get; set; } = "";
        public string Area { get; set; } = "";
        public string PeakHeight { get; set; } = "";
        public string PeakWidth { get; set; } = "";
        public string RawCon { get; set; } = "";
        public string NormalCon { get; set; } = "";
        public string ConFactor { get; set; } = "";
        public string Unit { get; set; } = "";
        public string UnitFactor { get; set; } = "";
        public string Formula { get; set; } = "";
        public string Level { get; set; } = "";
        public string Neff { get; set; } = "";
        public string K { get; set; } = "";
        public string SNR { get; set; } = "";
        public string Tail { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string PeakType { get; set; } = "";
    }

    public class ReportCalibCurve
    {
        public string Channel { get; set; } = "";
        public string Compound { get; set; } = "";
        public string CurveType { get; set; } = "";
        public string ZeroType { get; set; } = "";
        public string R2 { get; set; } = "";
        public string PlotPath { get; set; } = "";
    }

    public class ReportPlotInfo
    {
        public string PlotName { get; set; } = "";
        public string PlotPath { get; set; } = "";
    }

    public class ReportIntegEvent
    {
        public string Channel { get; set; } = "";
        public string Name { get; set; } = "";
        public string Time { get; set; } = "";
        public string Context { get; set; } = "";
    }

    public class ReportInstrInfo
    {
        public string Name { get; set; } = "";
        public string Time { get; set; } = "";
        public string Context { get; set; } = "";
    }

    public class ReportData
    {
        public string Name { get; set; } = "";
        public object Value { get; set; }
    }

    /// <summary>
    /// A data set of the report template: its name and the type of its rows
    /// </summary>
    public class RepDataSetType
    {
        public string Name { get; set; } = "";
        public Type RowType { get; set; }
    }

    public delegate List<object> ReportViewTemplateFunc(ReportT template, ref double top);

    public class ReportGenFunc
    {
        public string Name { get; set; } = "";
        public Func<ReportT, List<RepDataSetType>> DataTemplateFunc { get; set; }
        public ReportViewTemplateFunc ViewTemplateFunc { get; set; }
        public Func<ChromDataPackage, List<ChromDataPackage>, List<ReportData>, List<ReportData>> DataFunc { get; set; }
    }

    public class ReportT
    {
        public XmlSerializerNamespaces Xmlns { get; set; } = new XmlSerializerNamespaces();

        public object GenRDLC()
        {
            throw new NotImplementedException();
        }
    }

    public class ReportLayoutCfg
    {
    }

    public class ReportLayout
    {
        private static ReportLayout _self;

        public ReportLayoutCfg UsrCfg { get; set; } = new ReportLayoutCfg();

        public static ReportLayout GetInstance()
        {
            return _self ??= new ReportLayout();
        }
    }

    public class ReportCreater
    {
        private readonly List<ReportGenFunc> _funcs = new List<ReportGenFunc>();

        public ChromDataPackage MainData { get; set; }
        public List<ChromDataPackage> OtherDatas { get; set; }
        public ReportLayoutCfg Layout { get; set; }

        public void AddReportFuncs(List<ReportGenFunc> funcs)
        {
            _funcs.AddRange(funcs);
        }

        public ReportT CreateTemplate(string cfgPath)
        {
            throw new NotImplementedException();
        }

        public List<ReportData> GetReportDatas()
        {
            var datas = new List<ReportData>();
            foreach (var func in _funcs)
            {
                datas.AddRange(func.DataFunc(MainData, OtherDatas, datas));
            }
            return datas;
        }
    }
}
