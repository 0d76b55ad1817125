using System;

namespace PelteTor.Chroma.Models
{
    /// <summary>
    /// Retention-time alignment of a run onto a reference run
    /// </summary>
    public static class ChromAlgorithmMatch
    {
        public static void AutoRunVPDTW(string refPath, string runPath, int downSample, double vpCoef, int maxShift)
        {
            throw new NotImplementedException();
        }

        public static void AutoRunCOW(string refPath, string runPath, int downSample, int segment, int slack)
        {
            throw new NotImplementedException();
        }
    }
}
