/*
 * Plot helpers: event arguments for a click position and for a peak with its index, and a mouse
 * manipulator that passes the press position straight to a callback.
 */
using System;
using OxyPlot;
using PelteTor.DataDef;

namespace PelteTor.Chroma.Views
{
    public class ClickEventArgs : EventArgs
    {
        public ScreenPoint ClickPoint { get; set; }
    }

    public class PeakEventArgs : EventArgs
    {
        public int Index { get; set; }
        public PeakStruct Peak { get; set; }
    }

    /// <summary>
    /// Hands a click on the plot to its handler with the screen point
    /// </summary>
    public class MClickManipulator : MouseManipulator
    {
        private readonly Action<object, ClickEventArgs> _handler;

        public MClickManipulator(IPlotView view, Action<object, ClickEventArgs> handler)
            : base(view)
        {
            _handler = handler;
        }

        /// <summary>
        /// Runs when the mouse is pressed, with the plot view as sender; marking the event handled
        /// stops the same press from going on to other plot handling.
        /// </summary>
        public override void Started(OxyMouseEventArgs e)
        {
            base.Started(e);
            _handler(PlotView, new ClickEventArgs { ClickPoint = e.Position });
            e.Handled = true;
        }
    }
}
