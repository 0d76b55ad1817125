/*
 * Drives the automatic calibration controller through whole runs against a fresh root. Setup
 * writes a default method, one dilution method per level, an analysis method and a sequence that
 * alternates them, then builds a two-level, two-compound configuration and calls Init on a new
 * AutoCalibInterface. Each test applies that configuration, begins the sequence and polls
 * GetCalibStatus until the state reaches DealData. Acquire then writes the integrated runs the
 * instrument would have produced under each item's SavePath. Only after that can ProcessCalibData
 * build a dated calibration table from them. StopCalib ends every test, so the next test does not
 * meet a controller that is still running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class AutoCalibTests
    {
        /// <summary>
        /// Compound table shared by the default method and every acquired run: A and B sit at 2.0
        /// and 5.0, the same times as the generated peaks, so both peaks get named.
        /// </summary>
        private static readonly (string, double, double, double)[] Table = [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)];

        /// <summary>a root with the default method, the dilution and analysis methods and the calibration sequence</summary>
        private static (AutoCalibInterface calib, ProCalibUsrCfg cfg) Setup(bool useD2200)
        {
            // A new root per Setup, whose default method carries the same two peaks as the runs
            // Acquire writes later.
            var root = RunFolder.NewRoot();
            RunFolder.WriteDefault(root, [(2.0, 100.0, 0.05), (5.0, 200.0, 0.05)], Table);
            var seq = new Sequence();
            // Two levels give four sequence items in the order D2200_1, Analysis, D2200_2,
            // Analysis.
            for (var level = 1; level <= 2; level++)
            {
                var d2200 = new MtdValues { Name = "D2200_" + level };
                // Each parameter starts with one empty MtdParam; ApplyCalibCfg writes the level's
                // values into Params[0], which the first test reads back.
                d2200.List.Add(new MtdValue { Name = "零气流量", Params = [new MtdParam()] });
                d2200.List.Add(new MtdValue { Name = "通道1流量", Params = [new MtdParam()] });
                MtdInterface.GetInstance().Save(d2200.Name, d2200);
                seq.List.Add(new SeqItem { MtdName = d2200.Name });
                seq.List.Add(new SeqItem { MtdName = "Analysis" });
            }
            // Saved once after the loop, since both Analysis items refer to the same method by
            // name.
            MtdInterface.GetInstance().Save("Analysis", new MtdValues { Time = 10 });
            // The sequence is stored under the name that the first test later assigns to SeqName.
            mConfig.XmlWrite(root + "/Sequence/自动标定.xml", seq);

            // LevelDataNum 2 matches the two runs Acquire writes per item and the NowRunIndex of 2
            // expected when an item finishes.
            var cfg = new ProCalibUsrCfg { UseD2200 = useD2200, LevelDataNum = 2 };
            var channel = new ProCalibChannelCfg { Name = "FID" };
            // Level ratios of 100 and 50; the first test raises level 2's ratio to push it outside
            // the accepted range.
            channel.Levels.AddRange([new ProCalibLevelCfg { Id = 1, IsOpen = true, Ratio = 100 }, new ProCalibLevelCfg { Id = 2, IsOpen = true, Ratio = 50 }]);
            // Both compounds get raw concentrations 5 for level 1 and 10 for level 2; the
            // processed table must show these values back.
            channel.Compounds.AddRange(new[] { "A", "B" }.Select(a => new ProCalibCompoundCfg
            {
                Name = a,
                LevelCfg = [new ProCalibCompoudLevel { LevelId = 1, RawCon = 5 }, new ProCalibCompoudLevel { LevelId = 2, RawCon = 10 }],
            }));
            cfg.Channels.Add(channel);
            // Init must run before ApplyCalibCfg, which the tests call for the same name "Cal1".
            var calib = new AutoCalibInterface(SysCtrl.GetInstance());
            calib.Init("Cal1");
            return (calib, cfg);
        }

        /// <summary>the runs the instrument would have acquired, under the sequence items' SavePath</summary>
        private static void Acquire(string time = "2026-12-01 10:00:00")
        {
            // Writes runs only for sequence items whose SavePath is set, each under that path.
            foreach (var item in SeqInterface.GetInstance().CurSeq.List.Where(a => a.SavePath != ""))
            {
                // The level is read back from the save path, and peak heights are scaled by it: A
                // is 100 high at level 1 and 200 at level 2, so level 2 areas come out twice those
                // of level 1.
                var level = item.SavePath.Contains("Level2") ? 2 : 1;
                for (var i = 1; i <= 2; i++)
                {
                    // Writes runs R1 and R2 per item and saves their integration results, so peak
                    // files exist before ProcessCalibData reads them.
                    var path = RunFolder.Write(mConfig.GetRootPath(), item.SavePath + "R" + i, [(2.0, 100.0 * level, 0.05), (5.0, 200.0 * level, 0.05)], Table, time);
                    UniChroma.SaveChromData(UniChroma.GetDataParamsFromPath(path), ChromaFileType.IntegResult);
                }
            }
        }

        [Fact]
        public void CalibrationRunFromStartToEnd()
        {
            var (calib, cfg) = Setup(true);
            // With ratio 5000 on level 2, ApplyCalibCfg refuses the configuration and its Info
            // gives the accepted range 20-2000.
            cfg.Channels[0].Levels[1].Ratio = 5000;
            Assert.Contains("20-2000", calib.ApplyCalibCfg("Cal1", cfg).Info);
            cfg.Channels[0].Levels[1].Ratio = 50;
            // A sequence name with no stored sequence passes ApplyCalibCfg, but BeginRunCalibSeq
            // refuses it and names it in Info.
            cfg.SeqName = "None";
            Assert.True(calib.ApplyCalibCfg("Cal1", cfg).Result);
            Assert.Contains("None", calib.BeginRunCalibSeq().Info);
            cfg.SeqName = "自动标定";
            // The earlier successful apply with a level 1 ratio of 100 has rewritten the two
            // D2200_1 parameters to 990 and 10.
            var d2200 = MtdInterface.GetInstance().LoadFromName("D2200_1");
            Assert.Equal([990.0, 10.0], d2200.List.Select(a => a.Params[0].Value));

            Assert.True(calib.BeginRunCalibSeq().Result);
            // A second begin while the sequence is already running returns false.
            Assert.False(calib.BeginRunCalibSeq().Result);
            // The status is sampled on every poll, so a Running state that lasts only briefly is
            // still caught.
            var seen = new HashSet<AutoCalibInterface.AutoCalibRunStatus>();
            Assert.True(ServiceTests.WaitFor(() =>
            {
                seen.Add(calib.GetCalibStatus().Items[0].RunStatus);
                return calib.GetCalibStatus().State == AutoCalibInterface.AutoCalibState.DealData;
            }));
            Assert.Contains(AutoCalibInterface.AutoCalibRunStatus.Running, seen);
            Assert.All(calib.GetCalibStatus().Items, a => Assert.Equal((AutoCalibInterface.AutoCalibRunStatus.Finished, 2), (a.RunStatus, a.NowRunIndex)));

            Acquire();
            // Produces a linear, INTERCEPT table and records it under Cal1 with one date, which
            // GetCalibItem turns into a storage path.
            Assert.True(calib.ProcessCalibData("Linear", "INTERCEPT"));
            Assert.Equal(["Cal1"], calib.GetUsedCalibCfgList());
            var date = calib.GetCalibCfgDates("Cal1").Single();
            var item = calib.GetCalibItem("Cal1", date);
            var calibs = mConfig.XmlRead<IntegCalibs>(mConfig.GetRootPath() + item.CalibPath + "/FID_Calibs.xml");
            // Level concentrations come from the configured RawCon values (5 and 10), not from the
            // acquired peaks.
            Assert.Equal([5.0, 10.0], calibs.List.Where(a => a.name == "A").OrderBy(a => a.level).Select(a => a.rawCon));
            calib.StopCalib();
        }

        [Fact]
        public void PauseStopAndContinueLevelByLevel()
        {
            var (calib, cfg) = Setup(false);
            Assert.True(calib.ApplyCalibCfg("Cal1", cfg).Result);
            // Pausing before any sequence has begun is refused.
            Assert.False(calib.PauseCalib());
            Assert.True(calib.BeginRunCalibSeq().Result);
            // Pause followed by stop returns the controller to Idle.
            Assert.True(calib.PauseCalib());
            Assert.True(calib.StopCalib());
            Assert.Equal(AutoCalibInterface.AutoCalibState.Idle, calib.GetCalibStatus().State);
            System.Threading.Thread.Sleep(2500); // the stopped run's status thread ends at its next 2 s poll

            Assert.True(calib.BeginRunCalibSeq().Result);
            // Without D2200 the controller halts before the second level, in WaitConfirm, until
            // ContinueCalib releases it.
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().Items[1].RunStatus == AutoCalibInterface.AutoCalibRunStatus.WaitConfirm));
            Assert.Equal(AutoCalibInterface.AutoCalibRunStatus.Finished, calib.GetCalibStatus().Items[0].RunStatus);
            Assert.True(calib.ContinueCalib().Result);
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().State == AutoCalibInterface.AutoCalibState.DealData));
            Assert.Equal(AutoCalibInterface.AutoCalibRunStatus.Finished, calib.GetCalibStatus().Items[1].RunStatus);
            calib.StopCalib();
            System.Threading.Thread.Sleep(2500); // the stopped run's status thread ends at its next 2 s poll

            // With 40 runs per level, item 0 stays Running long enough to pause it mid-level. The
            // pause moves item 0 to WaitConfirm, leaves item 1 Idle, and ContinueCalib sets item 0
            // Running again.
            cfg.LevelDataNum = 40;
            Assert.True(calib.ApplyCalibCfg("Cal1", cfg).Result);
            Assert.True(calib.BeginRunCalibSeq().Result);
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().Items[0].RunStatus == AutoCalibInterface.AutoCalibRunStatus.Running));
            Assert.True(calib.PauseCalib());
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().Items[0].RunStatus != AutoCalibInterface.AutoCalibRunStatus.Running));
            Assert.Equal(AutoCalibInterface.AutoCalibRunStatus.WaitConfirm, calib.GetCalibStatus().Items[0].RunStatus);
            Assert.Equal(AutoCalibInterface.AutoCalibRunStatus.Idle, calib.GetCalibStatus().Items[1].RunStatus);
            Assert.True(calib.ContinueCalib().Result);
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().Items[0].RunStatus == AutoCalibInterface.AutoCalibRunStatus.Running));
            calib.StopCalib();
        }

        [Fact]
        public void HistoryAndComparisonWithTheCalibrationInUse()
        {
            var (calib, cfg) = Setup(true);
            calib.ApplyCalibCfg("Cal1", cfg);
            // With no processed calibration yet, both comparisons with the calibration in use are
            // refused, and their Info gives the controller's state text.
            Assert.Contains("空闲", calib.GetCalibCompCoef(UniChroma.GetInstance()).Info);
            Assert.Contains("空闲", calib.GetCalibCompRT(UniChroma.GetInstance()).Info);
            // The estimated end of this two-level run lies more than 39 minutes ahead.
            Assert.True(calib.EstimateCalibEndTime() > DateTime.Now.AddMinutes(39));
            calib.BeginRunCalibSeq();
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().State == AutoCalibInterface.AutoCalibState.DealData));
            Acquire();
            Assert.True(calib.ProcessCalibData("Quadratic", "On"));
            var first = calib.GetCalibCfgDates("Cal1").Single();

            // Processing alone does not make a calibration current; ApplyCalibInfo does, and it
            // records the curve and zero type used for processing.
            Assert.Null(calib.GetCurrentCalib());
            Assert.True(calib.ApplyCalibInfo("Cal1", first));
            Assert.Equal(first, calib.GetCurrentCalib().CalibDate);
            Assert.Equal(("Quadratic", "On"), (calib.GetCurrentCurve(), calib.GetCurrentZeroType()));
            Assert.Equal(2, calib.GetCalibInfo("Cal1", first).Datas.Count);
            Assert.True(calib.ReProcessCalibData("Cal1", first));
            Assert.Contains("DoubleLog", AutoCalibInterface.GetCalibCurves());
            Assert.Contains("INTERCEPT", AutoCalibInterface.GetCalibZeroTypes());
            // GetCurvePoints returns exactly the requested number of points.
            Assert.Equal(100, AutoCalibInterface.GetCurvePoints(new CalibCurve { Values = [2, 0] }, 100).Points.Count);
            // The saved copy Cal2 appears next to Cal1 in the list of all configurations.
            Assert.True(calib.SaveCalibCfg("Cal2", calib.GetCalibCfgFromName("Cal1")));
            Assert.Equal(["Cal1", "Cal2"], calib.GetAllCalibCfgList().Order());

            // A second run with later timestamps adds a second date under Cal1, which is then
            // compared with the first date's calibration applied above.
            calib.StopCalib();
            calib.ApplyCalibCfg("Cal1", cfg);
            Assert.True(calib.BeginRunCalibSeq().Result);
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibStatus().State == AutoCalibInterface.AutoCalibState.DealData));
            Acquire("2026-12-02 10:00:00");
            Assert.True(calib.ProcessCalibData("Linear", "INTERCEPT"));
            Assert.Equal(2, calib.GetCalibCfgDates("Cal1").Count);
            var coef = calib.GetCalibCompCoef(UniChroma.GetInstance());
            Assert.True(coef.Result, coef.Info);
            // One comparison row per compound, A and B.
            Assert.Equal(2, coef.Items.Rows.Count);
            // Both runs use identical retention times, so the retention time deviation in column 3
            // is 0.00%.
            Assert.Equal("0.00%", calib.GetCalibCompRT(UniChroma.GetInstance()).Items.Rows[0][3]);
            calib.StopCalib();
        }
    }
}
