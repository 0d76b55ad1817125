/*
 * Alignment tests that send a process command to the shared service and check which calibrated
 * names a shifted run's peaks receive. Runs writes a method folder with A, B and C and a run whose
 * peaks come later, and Process sets the shared alignment setting, reprocesses and reads the names
 * of the positive-area peaks. A run with a channel the method lacks must be left byte for byte
 * unchanged by both aligners.
 */
using System;
using System.IO;
using System.Linq;
using PelteTor.Chroma.Models;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class AlignmentTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public AlignmentTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>the method, with 1 % windows, and a run whose peaks come 2 s late at the start, 8 s at the end</summary>
        private static (string method, string run) Runs(string root)
        {
            var method = RunFolder.Write(root, "Mtd", RunFolder.Peaks, [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000), ("C", 8.0, 10, 500)]);
            var calibs = mConfig.XmlRead<IntegCalibs>(method + "FID_Calibs.xml");
            // Every calibration entry's RToffset is set to 1 and written back before the run is
            // made.
            calibs.List.ForEach(a => a.RToffset = 1);
            mConfig.XmlWrite(method + "FID_Calibs.xml", calibs);
            // Each apex t is moved later by (2 + 0.6·t)/60: A at 2.0 by 3.2/60, B at 5.0 by 5/60,
            // C at 8.0 by 6.8/60.
            var run = RunFolder.Write(root, "Run1", RunFolder.Peaks.Select(p => (p.Item1 + (2 + 0.6 * p.Item1) / 60, p.Item2, p.Item3)).ToArray(), []);
            return (method, run);
        }

        private string[] Process(string method, string run, AlignAlgorithm algorithm)
        {
            var cfg = ProChromCfg.GetInstance().UsrCfg;
            cfg.AlignAlgm = algorithm;
            try
            {
                // Deleting the old result first means the wait below sees only the file written
                // for this command.
                File.Delete(run + "FID_Peaks.xml");
                _service.Send("INssRD " + method + "," + run);
                Assert.True(ServiceTests.WaitFor(() => mConfig.XmlRead<IntegResult>(run + "FID_Peaks.xml", false) != null));
                return mConfig.XmlRead<IntegResult>(run + "FID_Peaks.xml").List.Where(a => a.area > 0).Select(a => a.name).ToArray();
            }
            finally
            {
                // Restores None on the shared config so the next test starts unaligned.
                cfg.AlignAlgm = AlignAlgorithm.None;
            }
        }

        [Fact]
        public void CowAlignsAShiftedRunOntoTheMethod()
        {
            var (method, run) = Runs(RunFolder.NewRoot());
            // Unaligned, no peak gets a name; with COW all three do, the unshifted raw is kept
            // beside it, and a second COW pass still names all three.
            Assert.Equal(["", "", ""], Process(method, run, AlignAlgorithm.None));
            Assert.Equal(["A", "B", "C"], Process(method, run, AlignAlgorithm.COW));
            Assert.True(File.Exists(run + "FID.raw" + ChromAlgorithmMatch.OriginalExt));
            Assert.Equal(["A", "B", "C"], Process(method, run, AlignAlgorithm.COW));
        }

        [Fact]
        public void VpdtwAlignsAShiftedRunOntoTheMethod()
        {
            var (method, run) = Runs(RunFolder.NewRoot());
            Assert.Equal(["A", "B", "C"], Process(method, run, AlignAlgorithm.VPDTW));
        }

        [Fact]
        public void ARunWithAChannelTheMethodLacksIsLeftAsItWas()
        {
            var (method, run) = Runs(RunFolder.NewRoot());
            var info = mConfig.XmlRead<DataInfo>(run + "Info.xml");
            info.List.Add(new ChannelInfo { Name = "TCD", RawData = "TCD.raw" });
            mConfig.XmlWrite(run + "Info.xml", info);
            File.Copy(run + "FID.raw", run + "TCD.raw");
            var before = File.ReadAllBytes(run + "FID.raw");
            // Both aligners run directly on a run whose TCD channel is not in the method; FID.raw
            // must stay the same and no backup file may appear.
            ChromAlgorithmMatch.AutoRunCOW(method, run, 2, 50, 10);
            ChromAlgorithmMatch.AutoRunVPDTW(method, run, 2, 0.01, 50);
            Assert.Equal(before, File.ReadAllBytes(run + "FID.raw"));
            Assert.Empty(Directory.GetFiles(run, "*" + ChromAlgorithmMatch.OriginalExt));
        }
    }
}
