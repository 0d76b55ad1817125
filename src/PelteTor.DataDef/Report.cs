/*
 * Builds report templates and data from registered ReportGenFunc entries. ReportCreater runs each
 * function's template, view and data callbacks in registration order, passing a shared vertical
 * position by reference between view callbacks. It caches the gathered ReportData and adds a data
 * set for any data name that no callback declared, taking the row type from the value's generic
 * argument. ReportT.GenRDLC turns the data sets into an XML-serializable RdlcReport with one field
 * per row property and one tablix per set. The Report* row classes hold preformatted text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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

    /// <summary>
    /// top is passed by reference so each view callback can advance the vertical position the next
    /// one starts from. CreateTemplate starts it at 0.
    /// </summary>
    public delegate List<object> ReportViewTemplateFunc(ReportT template, ref double top);

    public class ReportGenFunc
    {
        public string Name { get; set; } = "";
        public Func<ReportT, List<RepDataSetType>> DataTemplateFunc { get; set; }
        public ReportViewTemplateFunc ViewTemplateFunc { get; set; }
        public Func<ChromDataPackage, List<ChromDataPackage>, List<ReportData>, List<ReportData>> DataFunc { get; set; }
    }

    /// <summary>
    /// A report template: its data sets and the view items of the registered functions
    /// </summary>
    public class ReportT
    {
        public const string Rdl = "http://schemas.microsoft.com/sqlserver/reporting/2016/01/reportdefinition";

        /// <summary>
        /// Maps the empty prefix to the Rdl namespace, so serializing with these namespaces writes
        /// it as the default xmlns instead of a generated prefix.
        /// </summary>
        public XmlSerializerNamespaces Xmlns { get; } = new XmlSerializerNamespaces([new System.Xml.XmlQualifiedName("", Rdl)]);
        public List<RepDataSetType> DataSets { get; } = new List<RepDataSetType>();
        public List<object> Items { get; } = new List<object>();

        /// <summary>
        /// the RDLC document: a data set per data set of the template, with a field per public property, and a body listing them
        /// </summary>
        public object GenRDLC()
        {
            var report = new RdlcReport();
            foreach (var set in DataSets)
            {
                // A null RowType gives an empty field list. GetProperties returns the public
                // properties with no fixed order, and each field's name and DataField are the
                // same: ReportPlotInfo yields PlotName and PlotPath.
                var fields = set.RowType?.GetProperties().Select(a => new RdlcField { Name = a.Name, DataField = a.Name }).ToList() ?? [];
                report.DataSets.Add(new RdlcDataSet { Name = set.Name, Fields = fields });
                // The tablix name is the set name prefixed with "Tablix": set "Results" gives
                // "TablixResults". Equal set names give equal tablix names.
                report.Body.ReportItems.Add(new RdlcTablix { Name = "Tablix" + set.Name, DataSetName = set.Name });
            }
            return report;
        }
    }

    [XmlRoot("Report", Namespace = ReportT.Rdl)]
    public class RdlcReport
    {
        /// <summary>
        /// XmlArrayItem makes the list serialize as a DataSets element with one DataSet child per
        /// entry, in list order.
        /// </summary>
        [XmlArrayItem("DataSet")]
        public List<RdlcDataSet> DataSets { get; set; } = new List<RdlcDataSet>();
        public RdlcBody Body { get; set; } = new RdlcBody();
    }

    public class RdlcDataSet
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlArrayItem("Field")]
        public List<RdlcField> Fields { get; set; } = new List<RdlcField>();
    }

    public class RdlcField
    {
        [XmlAttribute]
        public string Name { get; set; }
        public string DataField { get; set; }
    }

    public class RdlcBody
    {
        [XmlArrayItem("Tablix")]
        public List<RdlcTablix> ReportItems { get; set; } = new List<RdlcTablix>();
    }

    public class RdlcTablix
    {
        [XmlAttribute]
        public string Name { get; set; }
        public string DataSetName { get; set; }
    }

    public class ReportLayoutCfg
    {
    }

    public class ReportLayout
    {
        /// <summary>
        /// Created on the first GetInstance call and shared after that.
        /// </summary>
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
        /// <summary>
        /// Stays null until the first GetReportDatas call and is never reset, so changes to
        /// MainData, OtherDatas or the function list after that call do not change the cached data.
        /// </summary>
        private List<ReportData> _datas;

        public ChromDataPackage MainData { get; set; }
        public List<ChromDataPackage> OtherDatas { get; set; }
        public ReportLayoutCfg Layout { get; set; }

        public void AddReportFuncs(List<ReportGenFunc> funcs)
        {
            _funcs.AddRange(funcs);
        }

        /// <summary>
        /// the template of the registered functions: their data set templates, a data set per report data, their view items
        /// </summary>
        public ReportT CreateTemplate(string cfgPath)
        {
            var template = new ReportT();
            double top = 0;
            foreach (var func in _funcs)
            {
                // A function without a template callback contributes no data sets.
                template.DataSets.AddRange(func.DataTemplateFunc?.Invoke(template) ?? []);
                template.Items.AddRange(func.ViewTemplateFunc?.Invoke(template, ref top) ?? []);
            }
            // Calling GetReportDatas here fills the cache. All also checks sets added in earlier
            // iterations, so two report data with the same name yield one data set. Name
            // comparison is exact and case-sensitive.
            foreach (var data in GetReportDatas().Where(a => template.DataSets.All(b => b.Name != a.Name)))
            {
                // The row type is the first generic argument of the value's type: a
                // List<ReportResult> gives ReportResult. A null or non-generic value gives null,
                // and GenRDLC then emits no fields for that set.
                template.DataSets.Add(new RepDataSetType { Name = data.Name, RowType = data.Value?.GetType().GetGenericArguments().FirstOrDefault() });
            }
            return template;
        }

        /// <summary>
        /// each function's data, gathered once
        /// </summary>
        public List<ReportData> GetReportDatas()
        {
            if (_datas == null)
            {
                _datas = new List<ReportData>();
                foreach (var func in _funcs)
                {
                    // Each data function receives the list being built, so it can read what
                    // earlier functions produced. What it returns is appended after those entries.
                    _datas.AddRange(func.DataFunc(MainData, OtherDatas, _datas));
                }
            }
            return _datas;
        }
    }
}
