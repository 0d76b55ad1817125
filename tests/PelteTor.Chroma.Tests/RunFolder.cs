/*
 * Builds synthetic chromatography runs on disk for the tests. NewRoot creates an empty temporary
 * root and points mConfig at it. Signal computes a sampled trace and WriteRaw stores it. Write
 * lays out a run folder with Info.xml, Method.xml, raw data, empty integration events and one
 * linear calibration per compound. WriteDefault reuses Write and then moves the folder to the
 * default method location, so NewRoot has to run first for each test that wants its own files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Chroma.Tests
{
    /// <summary>
    /// Writes run folders under &lt;root&gt;/Data: one channel FID holding Gaussian peaks on a flat baseline
    /// </summary>
    public static class RunFolder
    {
        /// <summary>
        /// Sampling interval in minutes; a 10-minute trace has 10 / 0.005 = 2000 samples.
        /// </summary>
        public const double Step = 0.005;

        /// <summary>the standard run's peaks: (time in minutes, height, sigma in minutes)</summary>
        public static readonly (double, double, double)[] Peaks = [(2.0, 100.0, 0.05), (5.0, 200.0, 0.05), (8.0, 50.0, 0.08)];

        public static string NewRoot()
        {
            // A fresh GUID-named folder per call keeps tests from sharing files.
            var root = Path.Combine(Path.GetTempPath(), "chroma-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Later mConfig reads and writes resolve against this root, so calling NewRoot again
            // redirects them.
            mConfig.SetRootPath(root);
            return root;
        }

        /// <summary>peaks: (time in minutes, height, sigma in minutes)</summary>
        public static double[] Signal((double t, double h, double s)[] peaks, double minutes = 10)
        {
            var n = (int)(minutes / Step);
            // Each sample is a flat baseline of 10 plus every peak's Gaussian h·exp(-(t-tp)²/2s²).
            // At t = 2.0 with the standard peaks, the value is about 10 + 100 = 110.
            return Enumerable.Range(0, n).Select(i => 10 + peaks.Sum(p => p.h * Math.Exp(-Math.Pow(i * Step - p.t, 2) / (2 * p.s * p.s)))).ToArray();
        }

        public static void WriteRaw(string path, double[] values)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                for (var i = 0; i < values.Length; i++)
                {
                    // Each sample is stored as a pair of doubles, time then value, which is 16
                    // bytes per point.
                    writer.Write(i * Step);
                    writer.Write(values[i]);
                }
            }
        }

        /// <summary>calibs: (name, retention time, concentration, area) of level 1</summary>
        public static string Write(string root, string name, (double t, double h, double s)[] peaks, (string name, double t, double con, double area)[] calibs,
            string time = "2026-12-01 10:00:00")
        {
            // Backslashes become forward slashes, and the returned path always ends in '/', so
            // file names can be appended directly.
            var path = root.Replace('\\', '/') + "/Data/" + name + ".data/";
            Directory.CreateDirectory(path);
            var info = new DataInfo { Time = time, Sample = name, Operator = "test" };
            info.List.Add(new ChannelInfo { Name = "FID", RawData = "FID.raw", IntegEvents = "FID_Events.xml", IntegCalibs = "FID_Calibs.xml", Peaks = "FID_Peaks.xml", YUnit = "pA" });
            mConfig.XmlWrite(path + "Info.xml", info);
            var mtd = new MtdValues { Name = "Method1", Time = 10 };
            mtd.List.Add(new MtdValue { Name = "Column1", Params = [new MtdParam { Value = 3000 }, new MtdParam { Value = 320 }, new MtdParam { Value = 1.5 }] });
            mConfig.XmlWrite(path + "Method.xml", mtd);
            WriteRaw(path + "FID.raw", Signal(peaks));
            mConfig.XmlWrite(path + "FID_Events.xml", new IntegEvents());
            var cal = new IntegCalibs();
            foreach (var c in calibs)
            {
                cal.List.Add(new PeakStruct { name = c.name, apexTime = c.t, level = 1, rawCon = c.con, area = c.area, RToffset = 5, tailingFactor = 0.05, unit = "ppmV", unitFactor = 1 });
                // A linear curve through zero whose slope is area per unit concentration. For
                // example, an area of 1000 at concentration 10 gives a slope of 1000 / 10 = 100.
                cal.Curve.Add(new CalibCurve { Name = c.name, Type = CalibCurveType.Linear, Zero = CalibCurveZero.On, Values = new List<double> { c.area / c.con, 0 } });
            }
            mConfig.XmlWrite(path + "FID_Calibs.xml", cal);
            return path;
        }

        /// <summary>the default processing method, written at root + SysParams.DataCalibPath</summary>
        public static string WriteDefault(string root, (double t, double h, double s)[] peaks, (string name, double t, double con, double area)[] calibs)
        {
            var path = root + SysParams.DataCalibPath;
            // Trimming the trailing slash makes GetDirectoryName return the target's parent, which
            // must exist before Directory.Move, while the target itself must not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(path.TrimEnd('/')));
            Directory.Move(Write(root, "DefaultMtd", peaks, calibs), path);
            return path;
        }
    }
}
