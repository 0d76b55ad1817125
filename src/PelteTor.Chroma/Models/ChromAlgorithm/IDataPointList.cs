/*
 * Contracts for indexed point access with index lookups by x, for reading a signal value at any x,
 * and an empty rider-baseline marker.
 */
using OxyPlot;

namespace PelteTor.Chroma.Models.ChromAlgorithm
{
    public interface IDataPointList
    {
        int Count { get; }
        DataPoint this[int index] { get; }
        int IndexAtOrBefore(double x);
        int IndexAtOrAfter(double x);
    }

    public interface IDataPointInterpolation
    {
        double SignalValue(double x);
    }

    public interface IRiderBaseline
    {
    }
}
