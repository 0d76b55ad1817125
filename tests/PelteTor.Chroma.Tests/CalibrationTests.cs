/*
 * Exercises the calibration processor ProCalib with runs written straight into level folders
 * instead of acquired by a sequence. Runs writes a given number of integrated runs whose peak
 * heights are scaled by one factor. Cfg turns a list of such folders into a single-channel
 * configuration, one open level per folder, with raw concentrations 5, 10, … by level. The tests
 * cover the service command that calibrates the default method, refusal of missing or short levels
 * and of invalid configurations, multi-level calibration from separate runs, batch reprocessing
 * with stop, and recomputation of concentrations after the table changes. ServiceFixture provides
 * the command channel used by Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTor.Chroma.Algorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class CalibrationTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Names peaks at 2.0 and 5.0 as A and B, matching the generated peaks.
        /// </summary>
        private static readonly (string, double, double, double)[] Table = [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)];
        private readonly ServiceFixture _service;

        public CalibrationTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>integrated runs whose peaks are scale times the standard ones</summary>
        private static string Runs(string root, string folder, double scale, int count)
        {
            // The timestamp takes day i and an hour built from the scale, for example hour 12 for
            // scale 2, so every run written here gets its own time.
            for (var i = 1; i <= count; i++)
            {
                var path = RunFolder.Write(root, $"{folder}/R{i}", [(2.0, 100.0 * scale, 0.05), (5.0, 200.0 * scale, 0.05)], Table, $"2026-11-0{i} 1{scale}:00:00");
                UniChroma.SaveChromData(UniChroma.GetDataParamsFromPath(path), ChromaFileType.IntegResult);
            }
            // Returns the root-relative folder, the form that a level's DataPath holds.
            return "Data/" + folder;
        }

        private static ProCalibUsrCfg Cfg(params string[] levels)
        {
            var channel = new ProCalibChannelCfg { Name = "FID" };
            // Level ids follow folder order starting at 1, all open and weighted equally.
            channel.Levels.AddRange(levels.Select((a, i) => new ProCalibLevelCfg { Id = i + 1, IsOpen = true, DataPath = a, Weight = 1 }));
            foreach (var name in new[] { "A", "B" })
            {
                channel.Compounds.Add(new ProCalibCompoundCfg
                {
                    Name = name,
                    LevelCfg = levels.Select((a, i) => new ProCalibCompoudLevel { LevelId = i + 1, RawCon = 5 * (i + 1) }).ToList(),
                });
            }
            var cfg = new ProCalibUsrCfg();
            cfg.Channels.Add(channel);
            return cfg;
        }

        [Fact]
        public void CalibrateTheDefaultMethodFromLevelFolders()
        {
            var root = RunFolder.NewRoot();
            RunFolder.WriteDefault(root, [(2.0, 100.0, 0.05), (5.0, 200.0, 0.05)], Table);
            // Level 1 has three runs at scale 1 and level 2 two runs at scale 2. The apply run
            // holds only peak A at level 1's height.
            var cfg = Cfg(Runs(root, "Calib/L1", 1, 3), Runs(root, "Calib/L2", 2, 2));
            var apply = RunFolder.Write(root, "Apply", [(2.0, 100.0, 0.05)], []);
            cfg.IsApply2Path = true;
            cfg.ApplyPath = "Data/Apply.data";
            mConfig.XmlWrite(root + ProCalib.CalibPath + "Cal1.xml", cfg);

            // The service answers at once and the calibration continues in the background. The
            // test polls until the level folder has been moved away and the apply run's peak file
            // exists.
            Assert.Equal("OK INssAC", _service.Send("INssAC Cal1"));
            Assert.True(ServiceTests.WaitFor(() => !Directory.Exists(root + "/Data/Calib/L2") && mConfig.XmlRead<IntegResult>(apply + "FID_Peaks.xml", false) != null));
            // Each processed level folder is moved under a year_month folder with its name as
            // prefix.
            Assert.Single(Directory.GetDirectories(root + "/Data/Calib/" + DateTime.Now.ToString("yyyy_MM"), "L1_*"));

            var calibs = mConfig.XmlRead<IntegCalibs>(root + SysParams.DataCalibPath + "FID_Calibs.xml");
            var a = calibs.List.Where(p => p.name == "A").OrderBy(p => p.level).ToList();
            Assert.Equal([(1, 5.0), (2, 10.0)], a.Select(p => (p.level, p.rawCon)));
            // Level 2 peaks are twice as high, so A's level 2 area is twice that of level 1.
            Assert.Equal(2, a[1].area / a[0].area, 3);
            var curve = calibs.Curve.Single(c => c.Name == "A");
            // The curve's first coefficient equals level 1's area divided by its concentration 5.
            Assert.Equal(a[0].area / 5, curve.Values[0], 3);
            // The apply run's A matches level 1's height, so its concentration comes out as level
            // 1's 5.
            Assert.Equal(5, mConfig.XmlRead<IntegResult>(apply + "FID_Peaks.xml").List.Single(p => p.name == "A").rawCon, 1);
        }

        [Fact]
        public void RefuseMissingOrShortLevelsAndInvalidConfigurations()
        {
            var root = RunFolder.NewRoot();
            RunFolder.WriteDefault(root, [(2.0, 100.0, 0.05)], Table);
            var calib = ProCalib.GetInstance();
            // A level pointing at a folder that does not exist is refused, and Info names the
            // path.
            calib.Init(Cfg("Data/Calib/None"));
            Assert.Contains("Data/Calib/None", calib.ApplyCalib(SysParams.DataCalibPath, SysParams.DataCalibPath).Info);
            var cfg = Cfg(Runs(root, "Calib/L1", 1, 1));
            // A level with one run but LevelUseNum 2 is also refused.
            cfg.LevelUseNum = 2;
            calib.Init(cfg);
            Assert.Contains("3", calib.ApplyCalib(SysParams.DataCalibPath, SysParams.DataCalibPath).Info);

            var message = "";
            // Two levels sharing one path and a configuration with no levels are both invalid;
            // distinct paths pass.
            Assert.False(ProCalib.IsCfgValidated(Cfg("Data/x", "Data/x"), ref message));
            Assert.NotEmpty(message);
            Assert.False(ProCalib.IsCfgValidated(Cfg(), ref message));
            Assert.True(ProCalib.IsCfgValidated(Cfg("Data/x", "Data/y"), ref message));
        }
    
        [Fact]
        public void MultiLevelCalibrationFromSeveralRuns()
        {
            var root = RunFolder.NewRoot();
            // Three sources with heights scaled 1, 2 and 3, each with its trailing slash removed.
            var sources = Enumerable.Range(1, 3).Select(i => RunFolder.Write(root, $"S{i}", [(2.0, 100.0 * i, 0.05), (5.0, 200.0 * i, 0.05)], Table).TrimEnd('/')).ToList();
            var dest = RunFolder.Write(root, "Dest", [(2.0, 100.0, 0.05)], Table).TrimEnd('/');
            var calib = ProCalib.GetInstance();
            // The third source's results lose compound B, to check how a level with a missing
            // compound is handled.
            var lacksB = UniChroma.GetDataParamsFromPath(sources[2]).Channels[0].Results;
            lacksB.List.RemoveAll(p => p.name == "B");
            mConfig.XmlWrite(sources[2] + "/FID_Peaks.xml", lacksB);

            // An empty source list is refused synchronously with NoSrcData.
            Assert.Equal("NoSrcData", calib.CalcMultiLevelCalib([], dest, 0, true, true).Msg.Key);
            // A successful call only starts the work; the result and progress are read from
            // Status.ReCalibInfo once IsProcessing clears.
            Assert.True(calib.CalcMultiLevelCalib(sources, dest, 0, true, true).Result);
            Assert.True(ServiceTests.WaitFor(() => !calib.Status.ReCalibInfo.IsProcessing));
            Assert.True(calib.Status.ReCalibInfo.Result && calib.Status.ReCalibInfo.Percent == 100);
            var table = mConfig.XmlRead<IntegCalibs>(dest + "/FID_Calibs.xml").List;
            var levels = table.Where(p => p.name == "A").OrderBy(p => p.level).ToList();
            Assert.Equal([1, 2, 3], levels.Select(p => p.level));
            Assert.Equal(3, levels[2].area / levels[0].area, 3);
            // The missing compound gets a zero area at its level instead of failing the whole
            // calculation.
            Assert.Equal(0, table.Single(p => p.name == "B" && p.level == 3).area);

            // There is only channel 0 (FID), so channel 1 is accepted at the start but the
            // background job ends with DataChannelFault.
            Assert.True(calib.CalcMultiLevelCalib(sources, dest, 1, true, true).Result);
            Assert.True(ServiceTests.WaitFor(() => !calib.Status.ReCalibInfo.IsProcessing));
            Assert.Equal("DataChannelFault", calib.Status.ReCalibInfo.Msg.Key);
        }

        [Fact]
        public void BatchReprocessingRunsToTheEndOrStops()
        {
            var root = RunFolder.NewRoot();
            // The method knows only compound C at 8.0; the batch runs carry an unnamed peak at
            // 8.0.
            var method = RunFolder.Write(root, "Mtd", [(2.0, 100.0, 0.05)], [("C", 8.0, 1, 100)]).TrimEnd('/');
            for (var i = 1; i <= 3; i++)
            {
                RunFolder.Write(root, $"Batch/R{i}", [(2.0, 100.0, 0.05), (8.0, 50.0, 0.08)], Table);
            }
            var calib = ProCalib.GetInstance();
            var usrCfg = new ProChromUsrCfg();
            // Using the batch folder itself as method source yields NoSrcData.
            Assert.Equal("NoSrcData", calib.StartCalibDatas(root + "/Data/Batch", [root + "/Data/Batch"], usrCfg, AlignAlgorithm.None).Msg.Key);
            Assert.True(calib.StartCalibDatas(method, [root + "/Data/Batch"], usrCfg, AlignAlgorithm.None).Result);
            Assert.True(ServiceTests.WaitFor(() => !calib.GetCalibDatasInfo().IsProcessing));
            Assert.Equal(100, calib.GetCalibDatasInfo().Percent);
            // After reprocessing with the method, every batch run has a peak named C.
            Assert.All(Directory.GetDirectories(root + "/Data/Batch"), d => Assert.Contains(mConfig.XmlRead<IntegResult>(d + "/FID_Peaks.xml").List, p => p.name == "C"));

            Assert.True(calib.StartCalibDatas(method, [root + "/Data/Batch"], usrCfg, AlignAlgorithm.None).Result);
            // Stopping straight after the start returns StopDealData, yet progress still ends at
            // 100 with processing cleared.
            Assert.Equal("StopDealData", calib.StopCalibDatas().Msg.Key);
            Assert.True(ServiceTests.WaitFor(() => calib.GetCalibDatasInfo().Percent == 100));
            Assert.False(calib.GetCalibDatasInfo().IsProcessing);
        }

        [Fact]
        public void ChangedCalibrationTableChangesTheConcentrations()
        {
            var root = RunFolder.NewRoot();
            var data = UniChroma.GetDataParamsFromPath(RunFolder.Write(root, "Run1", [(2.0, 100.0, 0.05), (5.0, 200.0, 0.05)], Table));
            var before = data.Channels[0].Results.List.Single(p => p.name == "A").rawCon;
            // The concentration scales with the table's rawCon for A: setting it to 20 doubles A's
            // result, and later 40 gives four times the original.
            data.Channels[0].Calibs.List.Single(p => p.name == "A").rawCon = 20;
            Assert.True(ProCalib.CalibChromData(data).Result);
            Assert.Equal(2 * before, data.Channels[0].Results.List.Single(p => p.name == "A").rawCon, 6);

            data.Channels[0].Calibs.List.Single(p => p.name == "A").rawCon = 40;
            Assert.True(ProCalib.ReCalibChan(data, 0).Result);
            Assert.Equal(4 * before, data.Channels[0].Results.List.Single(p => p.name == "A").rawCon, 6);

            // Normalising by concentration makes the normalized concentrations of all peaks sum to
            // 100.
            data.Channels[0].Calibs.CalibNormalCfg.Enable = true;
            data.Channels[0].Calibs.CalibNormalCfg.NormalType = CalibNormalType.Con;
            Assert.True(ProCalib.ReCalibDataAfterCalibChan(data).Result);
            Assert.Equal(100, data.Channels[0].Results.List.Sum(p => p.normalCon), 6);
        }
    }
}
