// Stand-in for the additions of the modified OxyPlot that this module was written against (UniLinearAxis,
// LineExAnnotation, OxyTouchCommands); the served OxyPlot 2.2.0 lacks them. Only the members the module calls.
using OxyPlot.Axes;

namespace OxyPlot.Annotations
{
    /// <summary>
    /// A linear axis that keeps the range the user zoomed to (NaN while automatic)
    /// </summary>
    public class UniLinearAxis : LinearAxis
    {
        public double UniViewMinimum => IsZoomed() ? ActualMinimum : double.NaN;
        public double UniViewMaximum => IsZoomed() ? ActualMaximum : double.NaN;

        private bool IsZoomed()
        {
            return !double.IsNaN(ViewMinimum) || !double.IsNaN(ViewMaximum);
        }
    }

    /// <summary>
    /// A line annotation whose text can be drawn above the line's top end
    /// </summary>
    public class LineExAnnotation : LineAnnotation
    {
        public bool ShowTextOnTop { get; set; }
    }
}

namespace OxyPlot
{
    public static class OxyTouchCommands
    {
        public static IViewCommand<OxyTouchEventArgs> Zoom { get; } = PlotCommands.PanZoomByTouch;
    }
}
