/*
 * Integration, quantification, calibration, manual-edit, export and point-search tests of the
 * chromatogram algorithm, each on a fresh run folder written by RunFolder. Helpers load a run,
 * reintegrate a channel through UniChroma.UpdateChannel, build timed events and compare peaks by
 * rounded apex time or by boundaries. Many tests reuse one channel and replace its event list
 * between integrations, so each assertion sees only the events set just before it. The Integrate
 * helper drops zero-area peaks, so checks on forced or absent peaks read chan.Results.List
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OxyPlot;
using PelteTor.Chroma.Algorithm;
using PelteTor.Chroma.Models.ChromAlgorithm;
using PelteTor.Common;
using PelteTor.DataDef;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class AlgorithmTests
    {
        /// <summary>
        /// Without calibs the run gets entries A at 2.0 and B at 5.0 over the RunFolder.Peaks
        /// signal; the returned path is the run folder and serves as a prefix for its files.
        /// </summary>
        private static (string path, ChromDataPackage data) Load((string, double, double, double)[] calibs = null)
        {
            var root = RunFolder.NewRoot();
            var path = RunFolder.Write(root, "Run1", RunFolder.Peaks, calibs ?? [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);
            return (path, UniChroma.GetDataParamsFromPath(path));
        }

        private static List<PeakStruct> Integrate(string path, ChannelDataPackage chan)
        {
            // chan is passed by ref, so the caller's channel holds the new result; tests fetch
            // chan.Algorithm again afterwards rather than keep an older reference.
            UniChroma.UpdateChannel(path, chan.Info, ref chan, true);
            return chan.Results.List.Where(a => a.area != 0).OrderBy(a => a.apexTime).ToList();
        }

        private static IntegEvent Event(IChromaEventID id, double time, object value)
        {
            // Values become invariant-culture strings, so 1.5 turns into "1.5" and true into
            // "True" whatever the locale.
            return new IntegEvent { Name = id.ToString(), Time = time, Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) };
        }

        private static bool Spans(PeakStruct peak, double begin, double end)
        {
            // Allows up to two sample steps of difference at each end.
            return Math.Abs(peak.beginTime - begin) <= 2 * RunFolder.Step && Math.Abs(peak.endTime - end) <= 2 * RunFolder.Step;
        }

        private static List<double> Times(List<PeakStruct> peaks)
        {
            // Rounding to one decimal lets apexes that fall between samples still compare equal to
            // 2.0, 5.0 or 8.0.
            return peaks.Select(a => Math.Round(a.apexTime, 1)).ToList();
        }

        [Fact]
        public void IntegrateComputesPeakValuesWithTheColumn()
        {
            var (path, data) = Load();
            var chan = data.Channels[0];
            // The DriftWindow pair opens at 1.5 and closes at 2.5; BaseDrift is then compared with
            // precision 0, so it must round to 100.
            chan.Events.List.AddRange([Event(IChromaEventID.DriftWindow, 1.5, true), Event(IChromaEventID.DriftWindow, 2.5, false)]);
            var found = Integrate(path, chan);
            Assert.Equal(100, chan.Results.BaseDrift, 0);

            Assert.Equal([2.0, 5.0, 8.0], Times(found));
            Assert.InRange(found[0].tailingFactor, 0.95, 1.05);
            Assert.InRange(found[1].resolution, 10, 14);
            Assert.InRange(found[0].Neff, 1400, 2000);
            // NeffMeter must equal Neff scaled by 100/3000, e.g. 1500 plates give 50.
            Assert.Equal(found[0].Neff * 100 / 3000.0, found[0].NeffMeter, 6);
            Assert.Equal(1.5, found[1].K, 6);
            // The dead time is checked against the closed form π·3000·0.016²/1.5 computed from the
            // channel's column status.
            Assert.Equal(Math.PI * 3000 * 0.016 * 0.016 / 1.5, ChromAlgorithm.CalcT0(chan.Info.ColStatus), 6);
        }

        [Fact]
        public void TimedEventsSwitchIntegrationAndFilterPeaks()
        {
            var (path, data) = Load();
            var chan = data.Channels[0];
            // Integration switched off at 4.5 and on again at 5.5 removes the 5.0 peak while 2.0
            // and 8.0 stay.
            chan.Events.List.AddRange([Event(IChromaEventID.Integration, 4.5, false), Event(IChromaEventID.Integration, 5.5, true)]);
            Assert.Equal([2.0, 8.0], Times(Integrate(path, chan)));

            // Assigning a new list drops the earlier events; time 0 applies the threshold from the
            // start. Minimum height 60 drops only the 8.0 peak, minimum area 1000 keeps only 5.0,
            // minimum width 1.0 keeps only 8.0.
            chan.Events.List = [Event(IChromaEventID.MinHeight, 0, 60)];
            Assert.Equal([2.0, 5.0], Times(Integrate(path, chan)));

            chan.Events.List = [Event(IChromaEventID.MinArea, 0, 1000)];
            Assert.Equal([5.0], Times(Integrate(path, chan)));

            chan.Events.List = [Event(IChromaEventID.MinWidth, 0, 1.0)];
            Assert.Equal([8.0], Times(Integrate(path, chan)));
        }
    
        [Fact]
        public void NegativeForcedAndAreaSumEventsMakePeaks()
        {
            var root = RunFolder.NewRoot();
            // One positive peak at 2.0 and one negative at 6.5, with no calibration entries; by
            // default only the positive one is integrated.
            var path = RunFolder.Write(root, "Run1", [(2.0, 100.0, 0.05), (6.5, -80.0, 0.05)], []);
            var chan = UniChroma.GetDataParamsFromPath(path).Channels[0];
            Assert.Equal([2.0], Times(Integrate(path, chan)));

            // Enabling negative peaks from 6.0 to 7.0 brings the dip at 6.5 in, with a negative
            // area.
            chan.Events.List = [Event(IChromaEventID.NegativePeak, 6.0, true), Event(IChromaEventID.NegativePeak, 7.0, false)];
            var found = Integrate(path, chan);
            Assert.Equal([2.0, 6.5], Times(found));
            Assert.True(found[1].area < 0);

            // Checked on chan.Results.List, since the forced 3.0–4.0 stretch holds no peak of the
            // signal and its area may be zero, which the helper would drop.
            chan.Events.List = [Event(IChromaEventID.ForcePeak, 3.0, true), Event(IChromaEventID.ForcePeak, 4.0, false)];
            Integrate(path, chan);
            Assert.Contains(chan.Results.List, a => Spans(a, 3.0, 4.0));

            // AreaSum over 1.5–2.5 turns that window into one peak whose boundaries match it.
            chan.Events.List = [Event(IChromaEventID.AreaSum, 1.5, true), Event(IChromaEventID.AreaSum, 2.5, false)];
            found = Integrate(path, chan);
            Assert.True(Spans(found[0], 1.5, 2.5) && found[0].area > 751.9);
        }
    
        [Fact]
        public void FusedPeaksSplitAtTheValleyOrRideTheMainPeak()
        {
            var root = RunFolder.NewRoot();
            // A small peak at 4.45 on the tail of a large one at 4.0: the default split gives two
            // peaks, the small one starting at the valley and ending on the baseline, type VB.
            var path = RunFolder.Write(root, "Run1", [(4.0, 300.0, 0.1), (4.45, 30.0, 0.04)], []);
            var chan = UniChroma.GetDataParamsFromPath(path).Channels[0];
            var found = Integrate(path, chan);
            Assert.Equal(2, found.Count);
            Assert.InRange(found[1].apexTime, 4.4, 4.5);
            Assert.Equal("VB", ChromAlgorithm.ConvertPeakType(found[1]));

            // A rider ratio of 0.5 makes the same small peak ride on the large one instead.
            chan.Events.List = [Event(IChromaEventID.RiderRatio, 0, 0.5)];
            found = Integrate(path, chan);
            Assert.True(found[1].IsRider);
        }
    
        private static PeakStruct Named(List<PeakStruct> peaks, string name)
        {
            // Single throws when the name is missing or repeated, so each lookup also asserts
            // uniqueness.
            return peaks.Single(a => a.name == name);
        }

        [Fact]
        public void QuantifyByCurvesFormulasAndTheUnknownRule()
        {
            // C is calibrated at 9.0, where the signal has no peak, so it stays in the result with
            // zero area.
            var (path, data) = Load([("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000), ("C", 9.0, 1, 100)]);
            var chan = data.Channels[0];
            var peaks = chan.Results.List;
            Assert.Equal(Named(peaks, "A").area / 100, Named(peaks, "A").rawCon, 6);
            Assert.Equal(0, Named(peaks, "C").area);

            // Square brackets sum areas and angle brackets sum concentrations, as the AreaSum and
            // ConSum assertions below check.
            chan.Calibs.List.AddRange([
                new PeakStruct { name = "AreaSum", formula = "[A]+[B]" },
                new PeakStruct { name = "ConSum", formula = "<A>+<B>" }]);
            // Internal-standard mode with A as the standard and B referenced to it; unknown peaks
            // use the Right rule with factor 0.5, and the dilution ratio of 2 applies throughout.
            chan.Calibs.Curve.ForEach(c => c.MtdType = CalibMtdType.ISTD);
            chan.Calibs.Curve.Single(c => c.Name == "A").IsStd = true;
            chan.Calibs.Curve.Single(c => c.Name == "B").StdCpd = "A";
            chan.Calibs.UnkownCpdCfg.CalibType = UnknownCpdCalibType.Right;
            chan.Calibs.UnkownCpdCfg.Factor = 0.5;
            chan.Calibs.SampleCoefCfg.DilutionRatio = 2;
            UniChroma.UpdateChannel(path, chan.Info, ref chan, true);
            peaks = chan.Results.List;
            var a = Named(peaks, "A");
            var b = Named(peaks, "B");
            // Both come out at 10 times the dilution ratio, i.e. 20.
            Assert.Equal(10 * 2, a.rawCon, 6);
            Assert.Equal(10 * 2, b.rawCon, 6);
            Assert.Equal(a.area + b.area, Named(peaks, "AreaSum").area, 4);
            Assert.Equal(a.rawCon + b.rawCon, Named(peaks, "ConSum").rawCon, 4);
            // The unnamed peak with positive area is the unidentified one; its concentration is
            // area × 0.5 × 2, so an area of 400 gives 400.
            var unknown = peaks.Single(p => p.name == "" && p.area > 0);
            Assert.Equal(unknown.area * 0.5 * 2, unknown.rawCon, 6);
            Assert.True(ChromAlgorithm.CalcUnknownCpd(chan.Calibs.UnkownCpdCfg, [chan.Results], chan.Calibs.List));
            Assert.True(ChromAlgorithm.InitSampleCoefCfg(data.ChromInfo, chan.Calibs));

            // Area normalisation with AreaSum excluded, so the normalised concentrations of the
            // other peaks total 100.
            var cfg = new CalibNormalCfg { Enable = true, NormalType = CalibNormalType.Area, ExcludedDatas = ["AreaSum"] };
            ChromAlgorithm.CalcNormal(cfg, [chan.Results]);
            Assert.Equal(100, peaks.Where(p => p.name != "AreaSum").Sum(p => p.normalCon), 6);
        }
    
        [Fact]
        public void CalibrationCurvesFitTheLevelsAndInvert()
        {
            var (path, data) = Load();
            var chan = data.Channels[0];
            var alg = (ChromAlgorithm)chan.Algorithm;
            // The calib object is edited in place; A's entry is replaced by three levels at
            // concentrations 5, 10 and 20.
            var calib = alg.GetIntegCalibs();
            calib.List.RemoveAll(a => a.name == "A");
            double[] cons = [5, 10, 20];
            calib.List.AddRange(cons.Select((c, i) => new PeakStruct { name = "A", level = i + 1, rawCon = c, apexTime = 2.0 }));
            alg.SetCalibCurve("A", CalibCurveZero.INTERCEPT);

            // Areas rewrites each level's area from its concentration; Invert sets the curve type,
            // refits and maps an area back to a concentration.
            void Areas(Func<double, double> f) => calib.List.Where(a => a.name == "A").ToList().ForEach(a => a.area = f(a.rawCon));
            double Invert(CalibCurveType type, double area) { alg.SetCalibCurve("A", type); return ChromAlgorithm.CalcCalibRawCon(alg.CalcCalibCurve("A"), area); }

            // Linear: area 100c+7 gives 1507 at c = 15, and the exact line gives R² = 1.
            Areas(c => 100 * c + 7);
            Assert.Equal(15, Invert(CalibCurveType.Linear, 1507), 6);
            Assert.Equal(1, alg.CalcR2("A"), 6);
            // Quadratic: c²+10c at 15 is 225+150 = 375.
            Areas(c => c * c + 10 * c);
            Assert.Equal(15, Invert(CalibCurveType.Quadratic, 375), 6);
            // Polyline: points (5, 500), (10, 1000), (20, 3000); 2000 lies halfway along the last
            // segment, giving 10 + 0.5·10 = 15.
            Areas(c => c == 20 ? 3000 : 100 * c);
            Assert.Equal(15, Invert(CalibCurveType.Polyline, 2000), 6);
            // Double log: 10·c^1.5 is a straight line on log–log axes, so the inverse recovers 15.
            Areas(c => 10 * Math.Pow(c, 1.5));
            Assert.Equal(15, Invert(CalibCurveType.DoubleLog, 10 * Math.Pow(15, 1.5)), 6);

            var model = new OxyPlot.PlotModel();
            Assert.True(alg.RefreshCalibCurvePlot(model, "A", true).Result);
            Assert.NotEmpty(model.Series);
            // RSD of 1, 2, 3: mean 2, sample standard deviation 1, so 50 %.
            Assert.Equal(50, ChromAlgorithm.GetRSD([1, 2, 3]), 6);
        }
    
        [Fact]
        public void ManualEditsSurviveReintegrationAndStepBackUndoesTheLast()
        {
            var (path, data) = Load();
            var chan = data.Channels[0];
            var alg = (ChromAlgorithm)chan.Algorithm;
            // The split is expected to start a peak at 5.055, not at the requested 5.05.
            bool SplitAt505(IEnumerable<PeakStruct> peaks) => peaks.Any(a => Math.Abs(a.beginTime - 5.055) < 1e-6);

            // Three manual events: erase the 8.0 peak, add one from 7.5 to 8.5 on a base of 10,
            // split at 5.05; all must be reapplied by reintegration.
            Assert.True(alg.ManualErasePeak(8.0));
            Assert.True(alg.ManualAddPeak(new PeakStruct { beginTime = 7.5, beginBase = 10, endTime = 8.5, endBase = 10 }));
            Assert.True(alg.ManualSplitPeak(5.05));
            var found = Integrate(path, chan);
            Assert.True(Spans(found.Last(), 7.5, 8.5) && found.Last().area > 0);
            Assert.True(SplitAt505(chan.Results.List));
            Assert.Equal(3, chan.Manuals.List.Count);

            alg = (ChromAlgorithm)chan.Algorithm;
            // Stepping back removes the last event, the split, and returns the 2 that remain.
            Assert.Equal(2, alg.ManualStepBack());
            Assert.False(SplitAt505(alg.GetResult().List));
            // Clearing every manual event restores the automatic peaks, with the 8.0 peak back in
            // place of the added one.
            alg.ManualClear();
            Assert.Equal([2.0, 5.0, 8.0], Times(Integrate(path, chan)));
            Assert.False(Spans(chan.Results.List.Last(), 7.5, 8.5));
        }
    
        [Fact]
        public void ManualRiderShoulderAndRangeEdits()
        {
            var root = RunFolder.NewRoot();
            // Peaks at 2.0 and 4.0 plus a small one at 4.45 on the tail of the 4.0 peak.
            var path = RunFolder.Write(root, "Run1", [(2.0, 100.0, 0.05), (4.0, 300.0, 0.1), (4.45, 30.0, 0.04)], []);
            var chan = UniChroma.GetDataParamsFromPath(path).Channels[0];
            var alg = (ChromAlgorithm)chan.Algorithm;
            // The small peak is taken from the automatic result before any manual edit.
            var small = alg.GetResult().List.Single(a => a.apexTime > 4.3);

            Assert.True(alg.ManualRiderPeak(small));
            Assert.Contains(alg.GetResult().List, a => a.IsRider);
            Assert.True(alg.ManualShoulderPeak(4.2));
            Assert.True(alg.ManualErasePeaks(1.5, 2.5));
            Assert.True(alg.ManualAddText(new TextEvent { Time = 3, Text = "note" }));
            // Kinds are read before reintegration; the text note goes to Manuals.Texts, not to the
            // event list, so three kinds appear.
            var kinds = chan.Manuals.List.Select(a => a.EventType).ToList();
            Integrate(path, chan);
            Assert.Contains(chan.Results.List, a => a.IsRider);
            Assert.DoesNotContain(chan.Results.List, a => Math.Abs(a.apexTime - 2.0) < 0.1);
            Assert.Equal([ManualEventType.Rider, ManualEventType.ShapeShoulder, ManualEventType.ErasePeaks], kinds);
            Assert.Single(chan.Manuals.Texts);
        }
    
        [Fact]
        public void RawExportAndReferenceBaseline()
        {
            var (path, data) = Load();
            var alg = (ChromAlgorithm)data.Channels[0].Algorithm;

            // Exports the raw file as tab-separated text with the "s" argument and the two number
            // formats; line index 2 must read 0.60 and 10.000.
            ChromAlgorithm.ChangeRaw2Txt(path + "FID.raw", path + "FID.txt", "s", "0.00", "0.000");
            Assert.Equal("0.60\t10.000", File.ReadLines(path + "FID.txt").ElementAt(2));
            alg.SaveRawData2Txt(path + "a.txt");
            alg.SaveRawData2Txt(path + "b.txt", 1, new DateTime(2026, 1, 1), true);
            alg.SaveRawDataWithoutBase2Txt(path + "c.txt");
            // One line per sample: the run has 2000 points.
            Assert.Equal(2000, File.ReadLines(path + "a.txt").Count());
            // The dated export's second line begins with the given start date, a padded index and
            // a separator.
            Assert.StartsWith("2026-01-01 00:00:00 |     0|", File.ReadLines(path + "b.txt").ElementAt(1));
            // With the baseline subtracted, the first exported value is 0.
            Assert.Equal(0, double.Parse(File.ReadLines(path + "c.txt").First().Split('\t')[1]), 6);

            // A flat reference signal of 4.0 over the same 2000 points.
            RunFolder.WriteRaw(path + "ref.raw", Enumerable.Repeat(4.0, 2000).ToArray());
            Assert.False(alg.IsUseRefBaseline());
            Assert.True(alg.SaveRefBaseline(path + "ref.raw"));
            Assert.True(File.Exists(path + "FID_baseline.raw"));
            // The saved reference baseline is checked on a channel loaded again from the folder.
            var reloaded = (ChromAlgorithm)UniChroma.GetDataParamsFromPath(path).Channels[0].Algorithm;
            Assert.True(reloaded.IsUseRefBaseline());
            Assert.Equal(6, reloaded.GetRawLine().Points[0].Y, 6);
        }
    
        [Fact]
        public void BaselineHoldCarriesThePeakOverARisingBaseline()
        {
            var root = RunFolder.NewRoot();
            var path = RunFolder.Write(root, "Run1", [(5.0, 200.0, 0.05)], []);
            // The same peak, with the signal raised by 10 for every sample past 5.15.
            RunFolder.WriteRaw(path + "FID.raw", RunFolder.Signal([(5.0, 200.0, 0.05)]).Select((v, i) => i * RunFolder.Step > 5.15 ? v + 10 : v).ToArray());
            var chan = UniChroma.GetDataParamsFromPath(path).Channels[0];
            // Without a hold, the peak ends before 5.2, just after the step.
            Assert.True(Integrate(path, chan).Single(a => Math.Abs(a.apexTime - 5) < 0.01).endTime < 5.2);

            // Holding the baseline from 4.0 to 5.0 carries the peak's baseline across the step, so
            // it ends only after 9.9.
            chan.Events.List = [Event(IChromaEventID.BaselineHold, 4.0, true), Event(IChromaEventID.BaselineHold, 5.0, false)];
            Assert.True(Integrate(path, chan).Single(a => Math.Abs(a.apexTime - 5) < 0.01).endTime > 9.9);
        }

        [Fact]
        public void AnAllZeroSignalKeepsAFullBaseline()
        {
            var root = RunFolder.NewRoot();
            var path = RunFolder.Write(root, "Run1", [], []);
            // 2000 zero samples; the baseline must still hold a point for every sample.
            RunFolder.WriteRaw(path + "FID.raw", new double[2000]);
            var alg = (ChromAlgorithm)UniChroma.GetDataParamsFromPath(path).Channels[0].Algorithm;
            Assert.Equal(2000, alg.GetBaseLine().Points.Count);
        }

        [Fact]
        public void PointSearchesReachTheLastPoint()
        {
            var (path, data) = Load();
            var alg = (ChromAlgorithm)data.Channels[0].Algorithm;
            var points = new UniDataPointList(alg.GetRawLine().Points);
            // Lookups at the last point's x must return the last index and a segment that ends on
            // it.
            var last = points[^1];
            Assert.Equal(points.Count - 1, alg.IndexAtOrBefore(points, last.X));
            Assert.Equal(last, DataPointLine.GetSegmentContaining(points, last.X)?.End);
            // An x range lying wholly past the data integrates to 0.
            Assert.Equal(0, DataPointListUtilities.Integrate(points, last.X + 1, last.X + 2));

            // Values 1, 1, 1, −1: the sign change between indexes 2 and 3 is reported as 2.
            var signs = new UniDataPointList([new DataPoint(0, 1), new DataPoint(1, 1), new DataPoint(2, 1), new DataPoint(3, -1)]);
            Assert.Equal(2, DataPointListUtilities.DetectZeroCrossing(signs, 0, 3));
        }
    }
}
