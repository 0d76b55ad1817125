/*
 * Exercises plotting. One channel is exported to PNG and SVG, mouse handling runs through a
 * windowless IPlotView, overlays of several runs are driven by service commands, and overlay
 * selection, statistics reports and calibration curve images are checked. HeadlessView gives
 * OxyPlot's controller a fixed 800 by 400 area and ignores every display request, so clicks can be
 * replayed without a window. Series writes runs whose peaks shift by 0.01 and grow by 10% with
 * each run index. Tests that change process-wide plot settings restore them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OxyPlot;
using OxyPlot.Series;
using PelteTor.Chroma.Models;
using PelteTor.Chroma.Views;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    /// <summary>
    /// A plot view without a window: it only hands its model and controller to OxyPlot's input handling
    /// </summary>
    internal class HeadlessView : IPlotView
    {
        public HeadlessView(PlotModel model, IController controller)
        {
            ActualModel = model;
            ActualController = controller;
        }

        public PlotModel ActualModel { get; }
        Model IView.ActualModel => ActualModel;
        public IController ActualController { get; }
        /// <summary>
        /// Fixed to the size used by the exports, so axis transforms map clicks onto the same
        /// pixels.
        /// </summary>
        public OxyRect ClientArea => new OxyRect(0, 0, 800, 400);
        public void HideTracker() { }
        public void HideZoomRectangle() { }
        public void InvalidatePlot(bool updateData = true) { }
        public void SetClipboardText(string text) { }
        public void SetCursorType(CursorType cursorType) { }
        public void ShowTracker(TrackerHitResult trackerHitResult) { }
        public void ShowZoomRectangle(OxyRect rectangle) { }
    }

    public class PlotTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public PlotTests(ServiceFixture service)
        {
            _service = service;
        }

        private static string Series(string root, int count)
        {
            for (var i = 1; i <= count; i++)
            {
                // Run i moves each peak by 0.01·i and scales its height by 1 + 0.1·i. A's apex
                // therefore lies at 2.01 in R1 and 2.03 in R3, the range that the multi-run report
                // shows.
                RunFolder.Write(root, $"Series/R{i}", RunFolder.Peaks.Select(p => (p.Item1 + 0.01 * i, p.Item2 * (1 + 0.1 * i), p.Item3)).ToArray(),
                    [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)], $"2026-12-0{i} 10:00:00");
            }
            // Absolute folder with a trailing slash, so that run names can be appended directly.
            return root + "/Data/Series/";
        }

        [Fact]
        public void ExportTheChannelAndSelectOrAlignByClicks()
        {
            var root = RunFolder.NewRoot();
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks, [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);
            var data = UniChroma.GetDataParamsFromPath(run);
            var cfg = new PlotViewReportCfg { ViewItems = UniMultiPlotViewManager.CreateViewToolItems() };
            // Plot models are built from the data before the exports use them.
            Assert.True(UniChroma.GetInstance().UpdatePlotModels(data).Result);
            Assert.True(UniMultiPlotViewManager.GenPngFromData(data, 0, cfg, 800, 400, root + "/p.png").Result);
            Assert.True(new FileInfo(root + "/p.png").Length > 1000);
            Assert.Contains("B</text>", UniMultiPlotViewManager.GenSvgFromData(data, 0, cfg, 800, 400));

            var man = UniMultiPlotViewManager.Create(data, 0, cfg, 800, 400);
            var view = new HeadlessView(man.Model, man.Controller);
            UniMultiPlotViewManager.GenPngFromModel(man.Model, cfg, 800, 400, root + "/q.png");
            string selected = null;
            // The callback records the name of the peak carried by a peak event, if any.
            man.PlotEventCallBack = (id, args) => { selected = (args as PeakEventArgs)?.Peak?.name; return new PelteTor.Common.RespMsg(); };
            // The screen point sits over peak B at time 5.0 and signal 50; a right double click
            // there selects B.
            var point = new ScreenPoint(man.Model.Axes[0].Transform(5.0), man.Model.Axes[1].Transform(50));
            man.Controller.HandleMouseDown(view, new OxyMouseDownEventArgs { ChangedButton = OxyMouseButton.Right, ClickCount = 2, Position = point });
            Assert.Equal("B", selected);
            Assert.Equal("B", man.SelectPeakName);

            // In alignment mode the test raises point 200 of the first line series by 5 and then
            // clicks beside point 199. The raw series is then expected to be offset by 5, and the
            // mode to fall back to rectangle.
            man.ChangeManualType(MultiPlotEventType.MPEventOnAlignment);
            var raw = (LineSeries)man.Model.Series[1];
            var before = raw.Points[100].Y;
            man.Model.Series.OfType<LineSeries>().First().Points[200] = new DataPoint(raw.Points[200].X, before + 5);
            man.Controller.HandleMouseDown(view, new OxyMouseDownEventArgs { ChangedButton = OxyMouseButton.Left, ClickCount = 1,
                Position = new ScreenPoint(man.Model.Axes[0].Transform(raw.Points[199].X + 0.001), point.Y) });
            Assert.Equal(before + 5, raw.Points[100].Y, 6);
            Assert.Equal(MultiPlotEventType.MPEventOnRectangle, man.CurrentEventType);

            ((IPlotModel)man.Model).AttachPlotView(view);
            var next = new PlotModel();
            Assert.True(man.ChangeModel(next).Result);
            Assert.Same(view, next.PlotView);
        }

        [Fact]
        public void OverlayCommandsExportTheLatestRunsWithOffsets()
        {
            var root = RunFolder.NewRoot();
            Series(root, 3);
            // Each overlaid series is shifted 0.5 further along x than the previous one.
            ProChromCfg.GetInstance().UsrCfg.MultiPlotCfg.XOffset = 0.5;
            try
            {
                _service.Send("CMssSP M,0,0,3,Series,1,0,0,0,0");
                _service.Send("CMssSP A,0," + root + "/multi.png");
                Assert.True(ServiceTests.WaitFor(() => File.Exists(root + "/multi.png")));
                var lines = UniChroma.GetInstance().MultiPlotModels[0].Series.OfType<LineSeries>().ToList();
                // The overlay holds the latest runs, newest first.
                Assert.Equal(["R3", "R2", "R1"], lines.Select(a => a.Title));
                Assert.Equal(lines[0].Points[0].X + 0.5, lines[1].Points[0].X, 6);
            }
            finally
            {
                ProChromCfg.GetInstance().UsrCfg.MultiPlotCfg.XOffset = 0;
            }
        }
    
        [Fact]
        public void OverlaySelectionAndStatisticsTables()
        {
            var root = RunFolder.NewRoot();
            var dir = Series(root, 3);
            var chroma = UniChroma.GetInstance();
            // Clears earlier selections, since the selection lives on the shared UniChroma
            // instance.
            chroma.ClearChromaDatas();
            // Adding a run twice, adding a missing run and removing a run twice each give their
            // own message key.
            Assert.True(chroma.SelectChromDataFromPath(dir + "R1.data/").Result);
            Assert.Equal("DataRepeatAdd", chroma.SelectChromDataFromPath(dir + "R1.data/").Msg.Key);
            Assert.Equal("DataNotFound", chroma.SelectChromDataFromPath(dir + "None.data/").Msg.Key);
            Assert.True(chroma.UnselectChromDataFromPath(dir + "R1.data/").Result);
            Assert.Equal("DataRemoved", chroma.UnselectChromDataFromPath(dir + "R1.data/").Msg.Key);
            Assert.Equal("DataNotFound", chroma.UpdateMultiChromaDatas([dir + "None.data"]).Msg.Key);

            var max = ProChromCfg.GetInstance().UsrCfg.MultiMaxCount;
            // A limit of two refuses three runs; the limit is restored before the same three are
            // loaded.
            ProChromCfg.GetInstance().UsrCfg.MultiMaxCount = 2;
            try
            {
                Assert.Equal("MultiDataNumLimit", chroma.UpdateMultiChromaDatas([dir + "R1.data", dir + "R2.data", dir + "R3.data"]).Msg.Key);
            }
            finally
            {
                ProChromCfg.GetInstance().UsrCfg.MultiMaxCount = max;
            }
            Assert.True(chroma.UpdateMultiChromaDatas([dir + "R1.data", dir + "R2.data", dir + "R3.data"]).Result);
            Assert.True(chroma.UpdateMultiPlotModels().Result);
            Assert.Equal(3, chroma.MultiPlotModels[0].Series.OfType<LineSeries>().Count());
            // A model built from a single package has one line series.
            Assert.Single(UniChroma.CreateMultiPlotModel([UniChroma.GetDataParamsFromPath(dir + "R1.data")], null, 0).Series.OfType<LineSeries>());
            Assert.Equal("s", chroma.CreateSignalModel(new SignalCfg { XUnit = "s" }).Axes[0].Unit);

            var table = chroma.GetMultiChromaReport("multi", 0);
            Assert.Equal(["A", "B"], table.Items.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).Order());
            var rowA = table.Items.Rows.Cast<System.Data.DataRow>().Single(r => (string)r[0] == "A");
            Assert.Equal("3", rowA[1]);
            // Peak A is found in all three runs, and its retention range spans the three shifted
            // apexes.
            Assert.StartsWith("2.0100~2.0300", (string)rowA[3]);
            var single = chroma.GetSinglePeakReport("single", 0, "A");
            // One row per run, followed by minimum, average, maximum and RSD rows.
            Assert.Equal(["R1", "R2", "R3", "Minimum", "Average", "Maximum", "RSD"], single.Items.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            Assert.True(single.Result);
            // Channel 1 is refused while no loaded run has a second channel.
            Assert.Equal("ChanNumLimit", chroma.GetMultiChromaReport("multi", 1).Msg.Key);
            Assert.Equal("ChanNumLimit", chroma.GetSinglePeakReport("single", 1, "A").Msg.Key);

            var info = mConfig.XmlRead<DataInfo>(dir + "R3.data/Info.xml");
            // Only R3 gets a TCD channel, reusing FID's raw data, events and calibration files.
            // The channel 1 report therefore lists R3 alone.
            info.List.Add(new ChannelInfo { Name = "TCD", RawData = "FID.raw", IntegEvents = "FID_Events.xml", IntegCalibs = "FID_Calibs.xml", Peaks = "TCD_Peaks.xml" });
            mConfig.XmlWrite(dir + "R3.data/Info.xml", info);
            chroma.ClearChromaDatas();
            Assert.True(chroma.UpdateMultiChromaDatas([dir + "R1.data", dir + "R3.data"]).Result);
            single = chroma.GetSinglePeakReport("single", 1, "A");
            Assert.True(single.Result, single.Info);
            Assert.Equal(["R3"], single.Items.Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            chroma.ClearChromaDatas();
        }

        [Fact]
        public void CalibrationCurveImagesOnePerCurve()
        {
            var root = RunFolder.NewRoot();
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks, [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);
            var calibs = UniChroma.GetDataParamsFromPath(run).Channels[0].Calibs;
            // One image per calibration curve, named by the curve's Guid.
            Assert.True(new ReportCurveCreater().GenCurves(calibs, root + "/Curves", 400, 300, true).Result);
            Assert.All(calibs.Curve, c => Assert.True(File.Exists(root + "/Curves/" + c.Guid + ".png")));

            Assert.True(new ReportCurveCreater().GenCurvesAsync(calibs, root + "/Curves2", 400, 300, true, CancellationToken.None).Result.Result);
            // Two compounds give two curve images.
            Assert.Equal(2, Directory.GetFiles(root + "/Curves2").Length);
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // An already cancelled token makes generation report failure and write no images.
            Assert.False(new ReportCurveCreater().GenCurvesAsync(calibs, root + "/Curves3", 400, 300, true, cancelled.Token).Result.Result);
            Assert.Empty(Directory.GetFiles(root + "/Curves3"));
        }
    }
}
