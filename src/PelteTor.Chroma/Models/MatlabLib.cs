using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.Statistics;

namespace PelteTor.Chroma.Models
{
    public static class MatlabLib
    {
        /// <summary>
        /// baseline under a signal: the signal, down-sampled by dsRate, is clipped again and again to the mean of its points
        /// half a window of winSigma points either side, so that peaks are cut off and the lower envelope stays
        /// </summary>
        public static void MyBaseline(double[] sig, int n, double incOffset, double slope, int winSigma, ref double[] baseline, int dsRate)
        {
            var m = (n + dsRate - 1) / dsRate;
            var b = new double[m];
            for (var i = 0; i < m; i++)
            {
                b[i] = sig[Math.Min(i * dsRate, n - 1)];
            }
            var half = Math.Max(winSigma / dsRate / 2, 1);
            for (var iter = 0; iter < 50; iter++)
            {
                var s = new double[m];
                for (var i = 0; i < m; i++)
                {
                    var lo = Math.Max(0, i - half);
                    var hi = Math.Min(m - 1, i + half);
                    s[i] = (b[lo] + b[hi]) / 2;
                }
                for (var i = 0; i < m; i++)
                {
                    b[i] = Math.Min(b[i], s[i]);
                }
            }
            for (var i = 0; i < n; i++)
            {
                var k = i / dsRate;
                var f = (double)(i % dsRate) / dsRate;
                baseline[i] = k + 1 < m ? b[k] * (1 - f) + b[k + 1] * f : b[m - 1];
            }
        }

        /// <summary>relative standard deviation in %</summary>
        public static double MyCalcRSD(double[] values, int n)
        {
            var v = values.Take(n).ToArray();
            var mean = v.Mean();
            return mean == 0 ? 0 : v.StandardDeviation() / mean * 100;
        }

        /// <summary>coefficients of the fitted polynomial, highest power first</summary>
        public static void MyCpolyfit(double[] x, double[] y, int n, int degree, ref double[] coef)
        {
            var p = Fit.Polynomial(x.Take(n).ToArray(), y.Take(n).ToArray(), degree);
            coef = p.Reverse().ToArray();
        }

        /// <summary>R² of the straight line fitted to the points</summary>
        public static double MyCpolyfitR2(double[] x, double[] y, int n)
        {
            var xs = x.Take(n).ToArray();
            var ys = y.Take(n).ToArray();
            var line = Fit.Line(xs, ys);
            return GoodnessOfFit.CoefficientOfDetermination(xs.Select(a => line.Item1 + line.Item2 * a), ys);
        }
    }
}
