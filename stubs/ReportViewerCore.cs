// Stand-in for the renderer Microsoft.Reporting.NETCore.LocalReport of the ReportViewerCore package, which is not served here.
// It renders EXCELOPENXML only: an xlsx with one worksheet per data source, a column per public property, a row per item
// (ClosedXML does the writing); any other format is refused.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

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
            if (format != "EXCELOPENXML")
            {
                throw new NotSupportedException("Render format " + format);
            }
            using (var book = new XLWorkbook())
            {
                foreach (var source in DataSources)
                {
                    var sheet = book.Worksheets.Add(source.Name.Length > 31 ? source.Name.Substring(0, 31) : source.Name);
                    var items = ((IEnumerable)source.Value ?? Array.Empty<object>()).Cast<object>().ToList();
                    var props = source.Value?.GetType().GetGenericArguments().FirstOrDefault()?.GetProperties() ?? [];
                    for (var c = 0; c < props.Length; c++)
                    {
                        sheet.Cell(1, c + 1).Value = props[c].Name;
                        for (var r = 0; r < items.Count; r++)
                        {
                            sheet.Cell(r + 2, c + 1).Value = Convert.ToString(props[c].GetValue(items[r]));
                        }
                    }
                }
                using (var stream = new MemoryStream())
                {
                    book.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }
    }
}
