/*
 * Provides tolerance-based comparisons of doubles, with a fixed absolute tolerance of 1e-12 by
 * default, so values that differ only by rounding count as equal, ordered or inside a range.
 */
using System;

namespace PelteTor.Chroma.Models.ChromAlgorithm {
    internal static class Accuracy {
        public const double Epsilon = 1e-12;

        public static bool EpsilonEquals(double a, double b) => EpsilonEquals(a, b, Epsilon);

        public static bool EpsilonEquals(double a, double b, double epsilon) => Math.Abs(a - b) < epsilon;

        public static bool IsEpsilonZero(double a) => EpsilonEquals(a, 0.0);

        public static bool IsInRange(double v, double min, double max)
            => v >= min - Epsilon && v <= max + Epsilon;

        /// <summary>
        /// Snaps v onto min or max only when it lies outside by at most Epsilon, and then returns
        /// true; otherwise v is left unchanged and the result says whether it is already inside
        /// [min, max]. For example, with min 0, v -1e-13 becomes 0, while v -1 stays -1 and returns
        /// false.
        /// </summary>
        public static bool ClampToRange(ref double v, double min, double max) {
            if (v < min && v >= min - Epsilon) {
                v = min;
                return true;
            } else if (v > max && v <= max + Epsilon) {
                v = max;
                return true;
            }

            return v >= min && v <= max;
        }

        public static bool IsOutsideOpenRange(double v, double min, double max)
            => v <= min + Epsilon || max <= v + Epsilon;

        public static bool LessOrEqual(double lhs, double rhs) => lhs < rhs + Epsilon;

        public static bool GreaterOrEqual(double lhs, double rhs) => lhs > rhs - Epsilon;

        /// <summary>
        /// An absolute difference below epsilon is accepted first, so values near zero compare
        /// equal; otherwise epsilon is scaled by the larger magnitude.
        /// </summary>
        public static bool RelativeEpsilonEquals(double lhs, double rhs, double epsilon = Epsilon) {
            var diff = Math.Abs(lhs - rhs);
            if (diff < epsilon) {
                return true;
            }

            var largest = Math.Max(Math.Abs(lhs), Math.Abs(rhs));
            return diff < largest * epsilon;
        }
    }
}
