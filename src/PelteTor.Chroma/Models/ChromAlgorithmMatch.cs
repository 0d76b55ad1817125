/*
 * Aligns each channel of a run onto the channel of the same name in a reference run. Align reads
 * both runs' Info.xml and pairs every run channel, taken from its .orig copy when there is one,
 * with its reference channel. If any pair is missing or has fewer than two points, it stops before
 * writing anything. Each pair is down-sampled and passed to a warp delegate, either COW or VPDTW.
 * The delegate returns, for each reference point, a fractional run position, and the run is
 * resampled there onto the reference's time axis. Exceptions are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.Statistics;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma.Models
{
    /// <summary>
    /// Retention-time alignment of a run onto a reference run, channel by channel. The aligned signal replaces the run's raw
    /// file; the original stays beside it as &lt;raw&gt;.orig, and an alignment always starts from the original. A run is left
    /// untouched when a channel is missing or empty on either side.
    /// </summary>
    public static class ChromAlgorithmMatch
    {
        public const string OriginalExt = ".orig";

        /// <summary>
        /// variable-penalty dynamic time warping: a path within maxShift points of the diagonal, each step off the diagonal
        /// costing vpCoef (signals scaled to the reference's range)
        /// </summary>
        public static void AutoRunVPDTW(string refPath, string runPath, int downSample, double vpCoef, int maxShift)
        {
            // The shift limit is given in full-resolution points and is converted to down-sampled
            // points, with a floor of 1. For example, maxShift 50 with downSample 2 gives a band
            // of 25.
            Align(refPath, runPath, downSample, (x, y) => WarpVPDTW(x, y, vpCoef, Math.Max(maxShift / Math.Max(downSample, 1), 1)));
        }

        /// <summary>
        /// correlation optimised warping: segments of the given length, each segment end moving by at most slack points,
        /// the warping with the largest sum of segment correlations found by dynamic programming
        /// </summary>
        public static void AutoRunCOW(string refPath, string runPath, int downSample, int segment, int slack)
        {
            // A segment needs at least two points for a correlation, and slack cannot be negative.
            // Slack 0 leaves a single state, so the warp is an even stretch.
            Align(refPath, runPath, downSample, (x, y) => WarpCOW(x, y, Math.Max(segment, 2), Math.Max(slack, 0)));
        }

        /// <param name="warp">for each point of the reference, its position in the run (both down-sampled)</param>
        private static void Align(string refPath, string runPath, int downSample, Func<double[], double[], double[]> warp)
        {
            try
            {
                // Both folders end up with forward slashes and one trailing slash, so file names
                // can be appended directly.
                refPath = refPath.Replace('\\', '/').TrimEnd('/') + "/";
                runPath = runPath.Replace('\\', '/').TrimEnd('/') + "/";
                var refInfo = mConfig.XmlRead<DataInfo>(refPath + "Info.xml", false);
                var runInfo = mConfig.XmlRead<DataInfo>(runPath + "Info.xml", false);
                if (refInfo == null || runInfo == null)
                {
                    return;
                }
                // All channels are loaded and checked before any file is written. This way an
                // early return leaves every channel of the run unchanged, rather than only some of
                // them aligned.
                var pairs = new List<(string raw, DateValues run, DateValues reference)>();
                foreach (var chan in runInfo.List)
                {
                    var refChan = refInfo.List.Find(a => a.Name == chan.Name);
                    var raw = runPath + chan.RawData;
                    // Reading the .orig copy when it exists means that aligning a second time does
                    // not warp an already warped signal.
                    var run = DataDefiner.File2DateValues(File.Exists(raw + OriginalExt) ? raw + OriginalExt : raw);
                    var reference = refChan == null ? null : DataDefiner.File2DateValues(refPath + refChan.RawData);
                    if (run == null || reference == null || run.List.Count < 2 || reference.List.Count < 2)
                    {
                        Log.Info($"[Align] {runPath} left as it is: channel {chan.Name} is missing or empty");
                        return;
                    }
                    pairs.Add((raw, run, reference));
                }
                // A down-sample of zero or less counts as 1, which keeps every point.
                var ds = Math.Max(downSample, 1);
                foreach (var (raw, run, reference) in pairs)
                {
                    // The run is resampled at full resolution. Only the warp path itself is
                    // computed on the down-sampled signals.
                    var y = run.List.Select(a => a.Value).ToArray();
                    var w = warp(DownSample(reference, ds), DownSample(run, ds));
                    var aligned = new DateValues();
                    for (var i = 0; i < reference.List.Count; i++)
                    {
                        // Reference point i maps to down-sampled index i/ds in w. That index is
                        // read between neighbours and scaled back by ds. For example, with ds 2, i
                        // 5, w[2] 3 and w[3] 4, pos is 3.5 × 2 = 7.
                        var pos = Interpolate(w, (double)i / ds) * ds;
                        // The output takes the reference's times and point count, so the aligned
                        // run can be laid directly over the reference.
                        aligned.List.Add(new DateValue { Time = reference.List[i].Time, Value = Interpolate(y, pos) });
                    }
                    // The copy is made only once, so the .orig file always keeps the signal as it
                    // was before the first alignment.
                    if (!File.Exists(raw + OriginalExt))
                    {
                        File.Copy(raw, raw + OriginalExt);
                    }
                    DataDefiner.DateValues2File(aligned, raw);
                }
                Log.Info($"[Align] {runPath} aligned onto {refPath}");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        private static double[] DownSample(DateValues vals, int ds)
        {
            // Keeps points 0, ds, 2ds and so on. For example, 7 points with ds 3 keep indexes 0, 3
            // and 6.
            return vals.List.Where((a, i) => i % ds == 0).Select(a => a.Value).ToArray();
        }

        /// <summary>the value at a fractional index, linear between points, the ends held</summary>
        private static double Interpolate(double[] v, double pos)
        {
            // Positions outside the array return the first or last value, so warp positions beyond
            // either end are clamped.
            if (pos <= 0)
            {
                return v[0];
            }
            if (pos >= v.Length - 1)
            {
                return v[v.Length - 1];
            }
            var i = (int)pos;
            return v[i] + (v[i + 1] - v[i]) * (pos - i);
        }

        private static double[] WarpCOW(double[] x, double[] y, int segment, int slack)
        {
            // There are n segments, at least one, and each boundary has 2·slack+1 states. State u
            // moves the boundary by u−slack run points. For example, a reference of 101 points
            // with segment 50 gives n = 2.
            int n = Math.Max((x.Length - 1) / segment, 1), states = 2 * slack + 1;
            // The boundaries are spread evenly over each signal. For 101 reference and 121 run
            // points with n = 2, xb is 0, 50, 100 and yb is 0, 60, 120.
            int[] xb = Enumerable.Range(0, n + 1).Select(k => (int)Math.Round((double)k * (x.Length - 1) / n)).ToArray();
            int[] yb = Enumerable.Range(0, n + 1).Select(k => (int)Math.Round((double)k * (y.Length - 1) / n)).ToArray();
            var score = new double[n + 1, states];
            var from = new int[n + 1, states];
            for (var k = 0; k <= n; k++)
            {
                for (var u = 0; u < states; u++)
                {
                    score[k, u] = double.NegativeInfinity;
                }
            }
            // The first boundary can only start with no shift, the middle state. Every other start
            // keeps −∞ and is skipped.
            score[0, slack] = 0;
            for (var k = 1; k <= n; k++)
            {
                // Takes the reference segment, both boundary points included.
                var xs = x.Skip(xb[k - 1]).Take(xb[k] - xb[k - 1] + 1).ToArray();
                for (var u = 0; u < states; u++)
                {
                    var end = yb[k] + u - slack;
                    // The last boundary must stay unshifted, so both signals end together. An end
                    // boundary must also fall inside the run, at index 1 or above.
                    if ((k == n && u != slack) || end < 1 || end > y.Length - 1)
                    {
                        continue;
                    }
                    for (var v = 0; v < states; v++)
                    {
                        var begin = yb[k - 1] + v - slack;
                        if (double.IsNegativeInfinity(score[k - 1, v]) || end - begin < 1)
                        {
                            continue;
                        }
                        // The run stretch from begin to end is resampled to the reference
                        // segment's length, so the two can be compared point by point.
                        var ys = xs.Select((a, i) => Interpolate(y, begin + (double)i * (end - begin) / (xs.Length - 1))).ToArray();
                        var r = Correlation.Pearson(xs, ys);
                        // A NaN correlation, as from a flat segment, adds nothing to the score.
                        var s = score[k - 1, v] + (double.IsNaN(r) ? 0 : r);
                        if (s > score[k, u])
                        {
                            score[k, u] = s;
                            from[k, u] = v;
                        }
                    }
                }
            }
            var w = new double[x.Length];
            // Works back from the unshifted last boundary, following from[] to the best earlier
            // state. Each reference index in a segment gets a position interpolated linearly
            // between that segment's run boundaries.
            for (int k = n, u = slack; k > 0; u = from[k, u], k--)
            {
                double begin = yb[k - 1] + from[k, u] - slack, end = yb[k] + u - slack;
                for (var i = xb[k - 1]; i <= xb[k]; i++)
                {
                    w[i] = begin + (end - begin) * (i - xb[k - 1]) / (xb[k] - xb[k - 1]);
                }
            }
            return w;
        }

        private static double[] WarpVPDTW(double[] x, double[] y, double vpCoef, int band)
        {
            int n = x.Length, m = y.Length;
            // The band is widened to at least the length difference plus one, so that the end cell
            // (n−1, m−1) lies inside it.
            band = Math.Max(band, Math.Abs(n - m) + 1);
            // Differences are divided by the reference's range, so vpCoef is on the same scale for
            // any signal amplitude. The 1e-12 floor covers a flat reference.
            double min = x.Min(), range = Math.Max(x.Max() - min, 1e-12);
            var d = new double[n, m];
            // the step taken into each cell: 0 diagonal, 1 from the previous reference point, 2 from the previous run point
            var step = new byte[n, m];
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < m; j++)
                {
                    d[i, j] = double.PositiveInfinity;
                    if (Math.Abs(i - j) > band)
                    {
                        continue;
                    }
                    var cost = Math.Pow((x[i] - y[j]) / range, 2);
                    if (i == 0 && j == 0)
                    {
                        d[i, j] = cost;
                        continue;
                    }
                    double diag = i > 0 && j > 0 ? d[i - 1, j - 1] : double.PositiveInfinity;
                    double up = i > 0 ? d[i - 1, j] + vpCoef : double.PositiveInfinity;
                    double left = j > 0 ? d[i, j - 1] + vpCoef : double.PositiveInfinity;
                    // On a tie the diagonal step is chosen first, then the step from the previous
                    // reference point.
                    step[i, j] = (byte)(diag <= up && diag <= left ? 0 : up <= left ? 1 : 2);
                    d[i, j] = cost + Math.Min(diag, Math.Min(up, left));
                }
            }
            var sum = new double[n];
            var count = new int[n];
            // Traces the path back from the end cell to (0, 0). Each step lowers i by at most one,
            // so every reference index is visited, count[i] is at least 1, and the division below
            // never divides by zero.
            for (int i = n - 1, j = m - 1; ;)
            {
                sum[i] += j;
                count[i]++;
                if (i == 0 && j == 0)
                {
                    break;
                }
                var taken = step[i, j];
                if (taken != 2)
                {
                    i--;
                }
                if (taken != 1)
                {
                    j--;
                }
            }
            // A reference point matched to several run points gets their mean index. For example,
            // run points 4, 5 and 6 give position 5.
            return sum.Select((a, i) => a / count[i]).ToArray();
        }
    }
}
