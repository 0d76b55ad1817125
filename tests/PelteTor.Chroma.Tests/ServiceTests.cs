/*
 * Drives the running service over its TCP command protocol and checks the files, logs and
 * in-process state it produces. ServiceFixture starts UniChroma once per test process on a free
 * loopback port, and Send uses one connection per command, reading a one-line reply. Each test
 * builds its own root with RunFolder and sends commands. It then polls with WaitFor, because
 * analysis, export and plotting finish after the reply. The service and the UniChroma instance are
 * shared, while each test points mConfig at a new root before writing its runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    /// <summary>
    /// The service started once, as Program starts it, on a free port of 127.0.0.1
    /// </summary>
    public class ServiceFixture
    {
        /// <summary>
        /// Lazy runs the start-up only once, even though xUnit creates one fixture per test class
        /// that uses it.
        /// </summary>
        private static readonly Lazy<int> Started = new Lazy<int>(() =>
        {
            RunFolder.NewRoot();
            // Binding port 0 lets the system pick a free port, which is read and then released so
            // the service can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The port is set in the config before Init so the started service uses it.
            ProChromCfg.GetInstance().SysCfg.ServerPort = port;
            UniChroma.GetInstance().Init();
            return port;
        });

        public int Port => Started.Value;

        public ServiceFixture()
        {
            // Reading Port forces the start-up when xUnit builds the fixture, rather than on the
            // first Send.
            _ = Port;
        }

        /// <summary>sends one command line and returns the service's answer</summary>
        public string Send(string line)
        {
            // Each command uses its own connection. ReadLine blocks until the service sends a
            // line, and returns null if the connection closes without one.
            using (var client = new TcpClient("127.0.0.1", Port))
            using (var stream = client.GetStream())
            using (var writer = new StreamWriter(stream) { AutoFlush = true })
            using (var reader = new StreamReader(stream))
            {
                writer.WriteLine(line);
                return reader.ReadLine();
            }
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        internal static bool WaitFor(Func<bool> done, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            // The condition is checked once more after the deadline, so a result reached during
            // the last sleep still passes.
            return done();
        }

        private static IntegResult Peaks0(string path)
        {
            // Callers treat null as the peaks file not yet being written.
            return mConfig.XmlRead<IntegResult>(path + "FID_Peaks.xml", false);
        }

        [Fact]
        public void AnalyseWithTheDefaultMethodOrItsCalibSource()
        {
            var root = RunFolder.NewRoot();
            RunFolder.WriteDefault(root, RunFolder.Peaks, [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);
            // The run has no calibrations of its own, so the names A and B can only come from the
            // default method.
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks, []);
            Assert.Equal("OK INssPA", _service.Send("INssPA " + run.TrimEnd('/')));
            Assert.True(WaitFor(() => Peaks0(run) != null));
            // The third peak, at 8 minutes, is not in the default calibration and keeps a blank
            // name.
            Assert.Equal(["A", "B", ""], Peaks0(run).List.Select(a => a.name));
            // Three rows are stored for the run's acquisition time, one per peak.
            Assert.Equal(3, Sqliter.GetInstance().GetRecord(new DateTime(2026, 12, 1, 10, 0, 0), new DateTime(2026, 12, 1, 10, 0, 0)).Rows.Count);

            var mtd = RunFolder.Write(root, "Mtd1", RunFolder.Peaks, [("C", 8.0, 1, 100)]);
            var run2 = RunFolder.Write(root, "Run2", RunFolder.Peaks, [], "2026-12-01 11:00:00");
            var info = mConfig.XmlRead<DataInfo>(run2 + "Info.xml");
            // A CalibSource relative to the root makes the run take Mtd1's calibration, so only
            // the 8-minute peak gets a name.
            info.CalibSource = "/Data/Mtd1.data";
            mConfig.XmlWrite(run2 + "Info.xml", info);
            _service.Send("INssPA " + run2.TrimEnd('/'));
            Assert.True(WaitFor(() => Peaks0(run2) != null));
            Assert.Equal(["", "", "C"], Peaks0(run2).List.Select(a => a.name));
        }

        [Fact]
        public void ReprocessWithAnotherMethodAndIgnoreAMalformedCommand()
        {
            var root = RunFolder.NewRoot();
            var mtd = RunFolder.Write(root, "Mtd1", RunFolder.Peaks, [("C", 8.0, 1, 100)]);
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks, [("A", 2.0, 10, 1000)]);
            // This command lacks the comma-separated method and run paths, so it is logged as a
            // format error and ignored. The next command reprocesses the run with Mtd1, replacing
            // A with C.
            _service.Send("INssRD " + run);
            _service.Send("INssRD " + mtd + "," + run);
            Assert.True(WaitFor(() => Peaks0(run) != null));
            Assert.Equal(["", "", "C"], Peaks0(run).List.Select(a => a.name));
            // The log file is found by its name pattern and must be the only match in this root.
            Assert.Contains("INssRD Format Error", File.ReadAllText(Directory.GetFiles(root + "/Log", "2*.log").Single()));
        }

        [Fact]
        public void SetDefaultViewExportTextAndRefreshOnline()
        {
            var root = RunFolder.NewRoot();
            RunFolder.WriteDefault(root, RunFolder.Peaks, [("A", 2.0, 10, 1000)]);
            RunFolder.Write(root, "M2", RunFolder.Peaks, [("A", 2.0, 20, 1000)]);
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks, []);
            // CMssDP is given the M2 path without the .data suffix. Results then use M2's factor,
            // so rawCon = area × 20 / 1000, for example 20 for an area of 1000, and the path is
            // stored as DefMtdPath.
            _service.Send("CMssDP " + root + "/Data/M2");
            _service.Send("INssPA " + run.TrimEnd('/'));
            Assert.True(WaitFor(() => Peaks0(run) != null));
            var a = Peaks0(run).List[0];
            Assert.Equal(a.area * 20 / 1000, a.rawCon, 6);
            Assert.Equal(root + "/Data/M2", mConfig.XmlRead<ProChromUsrCfg>(root + "/UsrCfg/ProChromUsrCfg.xml").DefMtdPath);

            _service.Send("CMssPA " + run);
            var chroma = UniChroma.GetInstance();
            // Viewing leaves one plot model titled with the run path, and the log records the
            // view.
            Assert.True(WaitFor(() => chroma.PlotModels.Count == 1 && chroma.PlotModels[0].TitleToolTip == run
                && File.ReadAllText(Directory.GetFiles(root + "/Log", "2*.log").Single()).Contains("View data:" + run)));
            var series = chroma.PlotModels[0].Series.OfType<OxyPlot.Series.LineSeries>().ToList();
            // Both series hold every sample of the 10-minute trace, which is 2000 points.
            Assert.Equal(2000, series[1].Points.Count);
            Assert.Equal(2000, series[0].Points.Count);

            _service.Send("CMssTX " + run + "FID.raw,min,0.000,0.0");
            Assert.True(WaitFor(() => File.Exists(run + "FID.txt") && File.ReadAllLines(run + "FID.txt").Length == 2000));
            // The third line is sample 2: time 2 × 0.005 = 0.010 and the baseline 10. The 2-minute
            // peak adds far less there than the shown precision.
            Assert.Equal("0.010\t10.0", File.ReadLines(run + "FID.txt").ElementAt(2));

            // A second client is held open while CMssCN is sent, and the log must then report the
            // online status as true.
            using (new TcpClient("127.0.0.1", _service.Port))
            {
                _service.Send("CMssCN");
                Assert.True(WaitFor(() => File.ReadAllText(Directory.GetFiles(root + "/Log", "2*.log").Single()).Contains("online status:True")));
            }
            // Each later CMssCN round trip must be answered within 100 ms.
            for (var i = 0; i < 3; i++)
            {
                Thread.Sleep(50);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                _service.Send("CMssCN");
                Assert.InRange(watch.ElapsedMilliseconds, 0, 100);
            }

            RunFolder.Write(root, "M3", RunFolder.Peaks, [("A", 2.0, 40, 1000)]);
            var run2 = RunFolder.Write(root, "Run2", RunFolder.Peaks, [], "2026-12-01 11:00:00");
            // M3 is set as default through UniChroma directly, and then the default method folder
            // is deleted. Analysis must still use M3's factor of 40 / 1000.
            Assert.True(chroma.SetChromDataAsDefault(UniChroma.GetDataParamsFromPath(root + "/Data/M3.data")).Result);
            Directory.Delete(root + SysParams.DataCalibPath, true);
            _service.Send("INssPA " + run2.TrimEnd('/'));
            Assert.True(WaitFor(() => Peaks0(run2) != null));
            a = Peaks0(run2).List[0];
            Assert.Equal(a.area * 40 / 1000, a.rawCon, 6);
        }
    
        [Fact]
        public void PlotCommandsExportTheViewedRunInItsRange()
        {
            var root = RunFolder.NewRoot();
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks, [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);
            _service.Send("CMssPA " + run);
            // After the range command, the first axis must span 1 to 6 minutes, with peak B's
            // label among the annotations.
            _service.Send("CMssSP R,0,0,1,6,0,250");
            _service.Send("CMssSP S,0," + root + "/chan0.png,800,400");
            // The run has only the FID channel, so saving channel 1 is expected to write nothing.
            // The 500 ms pause gives such a file time to appear before its absence is checked.
            _service.Send("CMssSP S,1," + root + "/chan1.png");
            Assert.True(WaitFor(() => File.Exists(root + "/chan0.png")));
            var model = UniChroma.GetInstance().PlotModels[0];
            Assert.Equal((1.0, 6.0), (model.Axes[0].ActualMinimum, model.Axes[0].ActualMaximum));
            Assert.Contains(model.Annotations, a => a is OxyPlot.Annotations.LineExAnnotation l && l.Text.Trim() == "B");
            Thread.Sleep(500);
            Assert.False(File.Exists(root + "/chan1.png"));
        }
    }
}
