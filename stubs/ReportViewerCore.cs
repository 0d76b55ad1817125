// Stand-in for the renderer Microsoft.Reporting.NETCore.LocalReport of the ReportViewerCore package, which is not served here.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Reporting.NETCore
{
    public class ReportDataSource
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ReportDataSourceCollection : Collection<ReportDataSource>
    {
    }

    public class LocalReport
    {
        public string ReportPath { get; set; }
        public bool EnableExternalImages { get; set; }
        public ReportDataSourceCollection DataSources { get; } = new ReportDataSourceCollection();

        public byte[] Render(string format)
        {
            throw new NotImplementedException(format);
        }
    }
}
