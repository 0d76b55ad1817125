/*
 * Extension methods that query peak lists by their PeakType flags and positions. Riders are tied
 * to main peaks by index containment. GetRiders collects riders strictly inside a main peak, and
 * GetMainPeak finds the non-rider whose range holds a rider's apex. The previous/next lookups walk
 * the list order and skip riders.
 */
using System.Collections.Generic;
using PelteTor.DataDef;
using OxyPlot;
using OxyPlot.Series;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    public static class PeakListHelper
    {
        /// <summary>
        /// True only when every bit of peakType is set on the peak, so a combined flag requires all
        /// of its parts.
        /// </summary>
        public static bool ContainType(this PeakStruct peak, PeakType peakType)
        {
            return (peak.peakType & peakType) == peakType ? true : false;
        }

        /// <summary>
        /// A main peak that is itself a rider gets an empty list. Containment is strict, so riders
        /// that share a begin or end index with the main peak are left out.
        /// </summary>
        public static List<PeakStruct> GetRiders(this List<PeakStruct> peaks, PeakStruct mainPeak)
        {
            List<PeakStruct> result = new List<PeakStruct>();

            if (mainPeak.ContainType(PeakType.IsRider))
            {
                return result;
            }

            foreach(var peak in peaks)
            {
                if (peak.ContainType(PeakType.IsRider) &&
                    peak.beginIndex>mainPeak.beginIndex &&
                    peak.endIndex<mainPeak.endIndex)
                {
                    result.Add(peak);
                }
            }
                return result;
        }

        /// <summary>
        /// FindIndex returns -1 when no point has X at or after the given time.
        /// </summary>
        public static int GetIndex(this LineSeries l, double time)
        {
            return l.Points.FindIndex(a => a.X >= time);
        }
        /// <summary>
        /// A peak that is not a rider is returned unchanged. Otherwise this returns the first peak,
        /// in enumeration order, that is Regular or not a rider and whose begin..end index range
        /// includes the rider's apex (bounds inclusive). It returns null when no peak matches.
        /// </summary>
        public static PeakStruct GetMainPeak(this IEnumerable<PeakStruct> peaks, PeakStruct riderPeak)
        {
            if (!riderPeak.ContainType(PeakType.IsRider))
            {
                return riderPeak;
            }
            foreach(var peak in peaks)
            {
                if ((peak.ContainType(PeakType.Regular)||!peak.IsRider) 
                    && riderPeak.apexIndex >= peak.beginIndex 
                    && riderPeak.apexIndex <= peak.endIndex)
                {
                    return peak;
                }
            }
            return null;
        }


        /// <summary>
        /// Relies on list order and lookup by IndexOf. Returns null when the peak is absent or no
        /// non-rider comes before it.
        /// </summary>
        public static PeakStruct GetPreviousMainPeak(this List<PeakStruct>peaks, PeakStruct peak)
        {
            int index = peaks.IndexOf(peak);
            if (index < 0) { return null; }
            index--;
            while (index >= 0)
            {
                var p = peaks[index];
                if (!p.IsRider)
                {
                    return p;
                }
                index--;
            }
            return null;
        }

        /// <summary>
        /// Mirror of GetPreviousMainPeak, walking toward the end of the list.
        /// </summary>
        public static PeakStruct GetNextMainPeak(this List<PeakStruct> peaks, PeakStruct peak)
        {
            int index = peaks.IndexOf(peak);
            if (index < 0) { return null; }

            index++;
            while (index < peaks.Count)
            {
                var p = peaks[index];
                if (!p.IsRider)
                {
                    return p;
                }
                index++;
            }
            return null;
        }

        public static double GetCenterTime(this PeakStruct peak)
        {
            return (peak.beginTime + peak.endTime) / 2;
        }
    }
}
