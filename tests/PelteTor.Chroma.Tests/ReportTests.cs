/*
 * Checks the report built from one analysed run. Run writes a two-channel run folder through
 * RunFolder, views and saves it, then returns its root and loaded data. Options edits the report
 * settings file under that root before InitReport reads it, and Compounds reads one column back
 * from an exported workbook. UniReport is one shared instance, so each test calls InitReport or
 * LoadReportForInit on its own data before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class ReportTests
    {
        /// <summary>a viewed and saved run: A and B calibrated, C uncalibrated and not found, one unknown peak; TCD empty</summary>
        private static (string root, ChromDataPackage data) Run()
        {
            var root = RunFolder.NewRoot();
            var path = RunFolder.Write(root, "Run1", [(2.0, 100.0, 0.05), (5.0, 200.0, 0.05), (8.0, 50.0, 0.08)],
                [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000), ("C", 9.0, 0, 100)]);
            // Info.xml is read, given a TCD channel and written back before GetDataParamsFromPath
            // loads the folder, so the loaded data sees both channels.
            var info = mConfig.XmlRead<DataInfo>(path + "Info.xml");
            info.List.Add(new ChannelInfo { Name = "TCD", RawData = "TCD.raw", IntegEvents = "FID_Events.xml", IntegCalibs = "TCD_Calibs.xml", Peaks = "TCD_Peaks.xml" });
            mConfig.XmlWrite(path + "Info.xml", info);
            // The TCD trace has one peak at 3.0 minutes and is sampled on the same 0.005-minute
            // step as FID.
            RunFolder.WriteRaw(path + "TCD.raw", RunFolder.Signal([(3.0, 80.0, 0.05)]));
            var data = UniChroma.GetDataParamsFromPath(path);
            // Plot models are updated before saving, which gives the viewed and saved state the
            // report is built from.
            UniChroma.GetInstance().UpdatePlotModels(data);
            UniChroma.GetInstance().SaveChromData(data);
            return (root, data);
        }

        private static void Options(string root, params (string name, bool value)[] options)
        {
            // Each name must match exactly one binding in ViewReportSet.xml, or Single throws.
            // Bindings that are not named keep their stored value, so options set by an earlier
            // call carry into the next report.
            var cfg = mConfig.XmlRead<ViewState>(root + "/UsrCfg/ViewReportSet.xml");
            foreach (var (name, value) in options)
            {
                cfg.BindList.Single(a => a.name == name).mBool = value;
            }
            mConfig.XmlWrite(root + "/UsrCfg/ViewReportSet.xml", cfg);
        }

        private static List<string> Compounds(string xlsx, string sheet)
        {
            using (var book = new XLWorkbook(xlsx))
            {
                var ws = book.Worksheet(sheet);
                // Finds the header cell reading Compound in row 1 and returns that column for
                // every used row below it, blanks included. First throws if the sheet has no such
                // header.
                var col = ws.Row(1).CellsUsed().First(c => c.GetString() == "Compound").Address.ColumnNumber;
                return ws.RowsUsed().Skip(1).Select(r => r.Cell(col).GetString()).ToList();
            }
        }

        [Fact]
        public void ExportTheRunsReportAsAWorkbook()
        {
            var (root, data) = Run();
            var report = UniReport.GetInstance();
            report.InitReport(data, [], 0);
            // Export is expected to return the target path for a workbook, and an empty string for
            // the PDF format at the end.
            Assert.Equal(root + "/r.xlsx", report.Export(root + "/r.xlsx"));

            // Rows come in report order: A and B, a blank-named row, C with no peak found, another
            // blank, then the closing label row.
            Assert.Equal(["A", "B", "", "C", "", "【合计】"], Compounds(root + "/r.xlsx", "DataSetResult"));
            using (var book = new XLWorkbook(root + "/r.xlsx"))
            {
                var ws = book.Worksheet("DataSetResult");
                var header = ws.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
                // Row 2 is compound A. Its retention time is written with three decimals, and its
                // RawCon must equal the first FID result formatted the same way.
                Assert.Equal("2.000", ws.Cell(2, header.IndexOf("RT") + 1).GetString());
                Assert.Equal(data.Channels[0].Results.List[0].rawCon.ToString("0.000"), ws.Cell(2, header.IndexOf("RawCon") + 1).GetString());
            }
            Assert.Contains("<DataSet Name=\"DataSetResult\">", File.ReadAllText(root + "/Report/Temp.rdlc"));
            Assert.All(report.Plots.Concat(report.MultPlots), p => Assert.True(File.Exists(p.PlotPath)));
            // Three curve images are expected, one per compound in the FID calibration.
            Assert.Equal(3, report.Curves.Count);
            Assert.All(report.Curves, c => Assert.True(File.Exists(c.PlotPath)));
            Assert.Equal("", report.Export(root + "/r.pdf", "PDF"));
        }

        [Fact]
        public void ReportOptionsHideOrSeparatePeaks()
        {
            var (root, data) = Run();
            var report = UniReport.GetInstance();
            // A TitleSN parameter whose Comment names an image file; after the second pass exactly
            // one entry is expected in ParamImages.
            data.ChromInfo.ParamInfos.Add(new DataParamInfo { Name = "TitleSN", Comment = "sn.png" });
            // With these options the result sheet keeps only A and B, and DataSetUnknownPeaks
            // holds a single blank-named row before its label row.
            Options(root, ("radioSignalSingle", true), ("checkShowUnknown", true), ("checkUnknownTable", true), ("checkHideZeroCpd", true), ("checkTitleSN", true));
            report.InitReport(data, [], 0);
            report.Export(root + "/r1.xlsx");
            Assert.Equal(["A", "B", "【合计】"], Compounds(root + "/r1.xlsx", "DataSetResult"));
            Assert.Equal(["", "【合计】"], Compounds(root + "/r1.xlsx", "DataSetUnknownPeaks"));

            // Turning these options off while also clearing checkShowUnCalib still leaves only A
            // and B in the result sheet.
            Options(root, ("radioSignalSingle", false), ("checkShowUnknown", false), ("checkUnknownTable", false), ("checkHideZeroCpd", false), ("checkShowUnCalib", false));
            report.InitReport(data, [], 0);
            report.Export(root + "/r2.xlsx");
            Assert.Equal(["A", "B", "【合计】"], Compounds(root + "/r2.xlsx", "DataSetResult"));
            Assert.Single(report.ParamImages);
        }

        [Fact]
        public void LoadForInitThenCurvesAsALongTask()
        {
            var (root, data) = Run();
            var report = UniReport.GetInstance();
            report.LoadReportForInit(data, [], 0);
            // Five result rows are expected, as many as the non-label rows of the exported sheet
            // in the first test.
            Assert.Equal(5, report.Results.Count);
            // With a token that never cancels, the long task returns true and writes the curve
            // images. An already-cancelled token makes it return false.
            Assert.True(report.LoadReportForLongTaskAsync(data, [], 0, CancellationToken.None).Result);
            Assert.All(report.Curves, c => Assert.True(File.Exists(c.PlotPath)));
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.False(report.LoadReportForLongTaskAsync(data, [], 0, cancelled.Token).Result);
        }
    }
}
