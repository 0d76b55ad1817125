/*
 * Exercises saving, finding, deleting and comparing runs through UniChroma, together with the
 * records that Sqliter keeps per peak and timestamp. Run builds a fresh root holding one
 * integrated run and returns the root, the run folder and the loaded package. Rows counts the
 * database records for one exact timestamp. The tests check what each save writes to the run
 * folder, the database and the audit log. They also check that the default run cannot be replaced
 * by itself or deleted, how process methods and runs compare, and that missing runs and
 * unsupported decompression are refused.
 */
using System;
using System.IO;
using System.Linq;
using PelteTor.Chroma.Algorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class DataManagementTests
    {
        private static (string root, string path, ChromDataPackage data) Run(string name = "Run1", string time = "2026-12-01 10:00:00")
        {
            var root = RunFolder.NewRoot();
            var path = RunFolder.Write(root, name, RunFolder.Peaks, [("A", 2.0, 10, 1000)], time);
            return (root, path, UniChroma.GetDataParamsFromPath(path));
        }

        private static int Rows(DateTime time)
        {
            // The query range starts and ends at the same instant, so only records with that exact
            // timestamp are counted.
            return Sqliter.GetInstance().GetRecord(time, time).Rows.Count;
        }

        [Fact]
        public void SaveWritesTablesResultsRowsAndAuditOnce()
        {
            var (root, path, data) = Run();
            var time = new DateTime(2026, 12, 1, 10, 0, 0);
            data.Channels[0].Events.List.Add(new IntegEvent { Name = IChromaEventID.MinArea.ToString(), Value = "1" });

            Assert.True(UniChroma.GetInstance().SaveChromData(data).Result);
            // A second save must not add a second event or further database rows.
            Assert.True(UniChroma.GetInstance().SaveChromData(data).Result);
            Assert.Single(mConfig.XmlRead<IntegEvents>(path + "FID_Events.xml").List);
            Assert.True(File.Exists(path + "FID_Manuals.xml"));
            Assert.Equal(data.Channels[0].Results.List.Count, mConfig.XmlRead<IntegResult>(path + "FID_Peaks.xml").List.Count);
            Assert.Equal(data.Channels[0].Results.List.Count, Rows(time));
            var table = Sqliter.GetInstance().GetRecord(time, time);
            // The first row's columns 6 and 8 hold the peak name and the value 2.0.
            Assert.Equal("A", table.Rows[0][6]);
            Assert.Equal(2.0, Convert.ToDouble(table.Rows[0][8]), 6);
            Assert.Contains("ConfigSave", File.ReadAllText(root + "/Log/Audit.log"));

            data.Channels[0].Events.List.Clear();
            // A channel-level save of the Event type rewrites the events file from the now empty
            // list.
            Assert.True(UniChroma.SaveChromChanData(data.ChromInfo, data.Channels[0], ChromaFileType.Event).Result);
            Assert.Empty(mConfig.XmlRead<IntegEvents>(path + "FID_Events.xml").List);

            File.Delete(path + "FID_Peaks.xml");
            Sqliter.GetInstance().RemoveRecord("2026-12-01 10:00:00", "FID");
            // With the peaks file and records removed, the static save of the Results type still
            // reports success but writes neither back.
            Assert.True(UniChroma.SaveChromData(data, ChromaFileType.Results).Result);
            Assert.False(File.Exists(path + "FID_Peaks.xml"));
            Assert.Equal(0, Rows(time));
        }

        [Fact]
        public void SaveAfterAManualShoulderWritesEveryChannel()
        {
            var (root, path, _) = Run();
            var info = mConfig.XmlRead<DataInfo>(path + "Info.xml");
            // Adds a TCD channel with its own raw signal, with a peak at 3.0, so that the save has
            // two channels to write.
            info.List.Add(new ChannelInfo { Name = "TCD", RawData = "TCD.raw", Peaks = "TCD_Peaks.xml" });
            mConfig.XmlWrite(path + "Info.xml", info);
            RunFolder.WriteRaw(path + "TCD.raw", RunFolder.Signal([(3.0, 80.0, 0.05)]));
            var data = UniChroma.GetDataParamsFromPath(path);
            // The manual shoulder is made on FID only; the save must still write peaks and audit
            // entries for both channels.
            Assert.True(((ChromAlgorithm)data.Channels[0].Algorithm).ManualShoulderPeak(2.05));

            Assert.True(UniChroma.GetInstance().SaveChromData(data).Result);
            Assert.True(File.Exists(path + "FID_Peaks.xml") && File.Exists(path + "TCD_Peaks.xml"));
            var audit = File.ReadAllText(root + "/Log/Audit.log");
            Assert.Contains("Channel:FID Results:", audit);
            Assert.Contains("Channel:TCD Results:", audit);
        }

        [Fact]
        public void FindByDateListDeleteAndRefuseTheDefault()
        {
            var (root, path, data) = Run();
            var chroma = UniChroma.GetInstance();
            chroma.SaveChromData(data);
            // The package is found by its run timestamp, and the data list gives paths relative to
            // the root.
            Assert.Equal(path, chroma.GetDataPackageFromDate("2026-12-01 10:00:00").ChromInfo.RawPath);
            Assert.Equal(["/Data/Run1.data"], chroma.GetDataList());
            Assert.Equal([root + "/Data/Run1.data"], UniChroma.GetDataListFromPath(root + "/Data", true));

            Assert.True(chroma.SetChromDataAsDefault(data).Result);
            var defaultData = UniChroma.GetDataParamsFromPath(root + SysParams.DataCalibPath);
            // The default run cannot be set as default again or deleted, and its folder stays.
            Assert.Equal("DefDataNoChange", chroma.SetChromDataAsDefault(defaultData).Msg.Key);
            Assert.Equal("DefaultDataDeleteError", chroma.DeleteChromData(defaultData.ChromInfo).Msg.Key);
            Assert.True(Directory.Exists(root + SysParams.DataCalibPath));

            // Deleting removes the run folder and its database rows; a second delete fails.
            Assert.True(chroma.DeleteChromData(data.ChromInfo).Result);
            Assert.False(Directory.Exists(path));
            Assert.Equal(0, Rows(new DateTime(2026, 12, 1, 10, 0, 0)));
            Assert.False(chroma.DeleteChromData(data.ChromInfo).Result);
        }

        [Fact]
        public void ProcessMethodCompareAndUnits()
        {
            var (root, path, data) = Run();
            UniChroma.SaveData2ProcessMtd(path, "Mtd1");
            var mtd = UniChroma.GetDataParamsFromPath(root + SysParams.ProcessMtdPath + "Mtd1.data");
            // A process method saved from a run points its CalibSource at its own folder.
            Assert.Equal(SysParams.ProcessMtdPath + "Mtd1.data/", mtd.ChromInfo.CalibSource);

            // CompareData checks event counts first, then event values, then calibration entry
            // counts, and the reported key shows which check failed.
            Assert.True(UniChroma.CompareData(data, mtd).Result);
            mtd.Channels[0].Events.List.Add(new IntegEvent { Name = "MinArea", Value = "1" });
            Assert.Equal("CompareDataEventNumNotEqual", UniChroma.CompareData(data, mtd).Msg.Key);
            data.Channels[0].Events.List.Add(new IntegEvent { Name = "MinArea", Value = "2" });
            Assert.Equal("CompareDataEventNotEqual", UniChroma.CompareData(data, mtd).Msg.Key);
            mtd.Channels[0].Calibs.List.Clear();
            Assert.Equal("CompareDataCalibNumNotEqual", UniChroma.CompareData(data, mtd).Msg.Key);

            var chroma = UniChroma.GetInstance();
            Assert.Equal(["ppmV", "ppbV", "%"], chroma.GetAllUnits());
            var peak = new PeakStruct { name = "A", rawCon = 2, unit = "ppmV", unitFactor = 1 };
            chroma.ChangeUnit(peak, "ppbV");
            // Converting from ppmV to ppbV multiplies the concentration by 1000: 2 becomes 2000.
            Assert.Equal(("ppbV", 2000.0), (peak.unit, peak.rawCon));
        }
    
        [Fact]
        public void MissingRunsAndDecompressionAreRefused()
        {
            var (root, path, data) = Run();
            // A missing run loads as null, and a timestamp with no run finds nothing.
            Assert.Null(UniChroma.GetDataParamsFromPath(root + "/Data/None.data"));
            Assert.Equal("No DecompressData function", UniChroma.DeCompressData(path).Info);
            Assert.Null(UniChroma.GetInstance().GetDataPackageFromDate("2020-01-01 00:00:00"));
            Assert.Equal("", Sqliter.GetInstance().GetServiceData("P5100").SN);
            Assert.Equal(0, Sqliter.GetInstance().GetUnitFactor("A", "ppbV"));
        }
    }
}
