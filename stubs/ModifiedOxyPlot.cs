// Stand-in for the additions of the modified OxyPlot that this module was written against (UniLinearAxis,
// LineExAnnotation); the served OxyPlot 2.2.0 lacks them. Only the members the module calls.
using OxyPlot.Axes;

namespace OxyPlot.Annotations
{
    /// <summary>
    /// A linear axis that keeps the range the user zoomed to (NaN while automatic)
    /// </summary>
    public class UniLinearAxis : LinearAxis
    {
        public double UniViewMinimum => ViewMinimum;
        public double UniViewMaximum => ViewMaximum;
    }

    /// <summary>
    /// A line annotation whose text can be drawn above the line's top end
    /// </summary>
    public class LineExAnnotation : LineAnnotation
    {
        public bool ShowTextOnTop { get; set; }

        public override void Render(IRenderContext rc)
        {
            if (ShowTextOnTop)
            {
                TextLinePosition = 1;
                TextOrientation = AnnotationTextOrientation.Horizontal;
                TextHorizontalAlignment = HorizontalAlignment.Center;
                TextVerticalAlignment = VerticalAlignment.Bottom;
            }
            base.Render(rc);
        }
    }
}
