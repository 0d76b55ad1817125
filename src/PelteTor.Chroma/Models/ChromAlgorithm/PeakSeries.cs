/*
 * Two LineSeries subclasses with no added behaviour, so rider lines and peak-name series can be
 * told apart from other series by type.
 */
using OxyPlot;
using OxyPlot.Series;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    public class RiderLineSeries : LineSeries
    {
        public RiderLineSeries()
            : base()
        {
        }
    }

    public class PeakNameSeries : LineSeries
    {
        public PeakNameSeries()
            : base()
        {
        }
    }
}
