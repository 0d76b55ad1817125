/*
 * Writes a run with three generated peaks, two of them at the table's compound times, then loads
 * and integrates it. The checks are the count of peaks with area, apex times within one sample
 * step, names A, B and empty, and area ratios. Expected areas are height times width, so B over A
 * is 200·0.05 / 100·0.05 = 2.
 */
using System;
using System.Linq;
using Xunit;

namespace PelteTor.Chroma.Tests
{
    public class LoadRunTests
    {
        [Fact]
        public void LoadAndIntegrateFindsTheGeneratedPeaksNamedAndInRatio()
        {
            var root = RunFolder.NewRoot();
            var peaks = new[] { (2.0, 100.0, 0.05), (5.0, 200.0, 0.05), (8.0, 50.0, 0.08) };
            var path = RunFolder.Write(root, "Run1", peaks, [("A", 2.0, 10, 1000), ("B", 5.0, 10, 2000)]);

            var data = UniChroma.GetDataParamsFromPath(path);

            var found = data.Channels[0].Results.List.Where(a => a.area > 0).OrderBy(a => a.apexTime).ToList();
            Assert.Equal(3, found.Count);
            for (var i = 0; i < 3; i++)
            {
                Assert.InRange(found[i].apexTime, peaks[i].Item1 - RunFolder.Step, peaks[i].Item1 + RunFolder.Step);
            }
            Assert.Equal(["A", "B", ""], found.Select(a => a.name));
            var expected = peaks.Select(p => p.Item2 * p.Item3).ToArray();
            Assert.Equal(expected[1] / expected[0], found[1].area / found[0].area, 2);
            Assert.Equal(expected[2] / expected[0], found[2].area / found[0].area, 2);
        }
    }
}
