/*
 * Estimates a rider peak's time range by passing its begin and end times to
 * InteractiveSkimming.GuessTimeRangeOfPeak. When the rider lies left of the main peak, the two
 * times are swapped as search start and end.
 */
using PelteTor.DataDef;

namespace PelteTor.Chroma.Models.ChromAlgorithm {
    internal class ChromatogramEditor {

        public static void GetSafeTimeRangeOfPeak(IChromaAlgorithm model, PeakStruct mainPeak, PeakStruct peak, bool riderIsLeftOfMainPeak, out double start, out double end) {
            if (riderIsLeftOfMainPeak) {
                InteractiveSkimming.GuessTimeRangeOfPeak(model, mainPeak, peak.endTime, peak.beginTime, out start, out end);
            } else {
                InteractiveSkimming.GuessTimeRangeOfPeak(model, mainPeak, peak.beginTime, peak.endTime, out start, out end);
            }
        }
    }
}
