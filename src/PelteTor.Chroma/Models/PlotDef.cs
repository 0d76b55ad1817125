/*
 * Holds the font settings for plots and builds every new PlotModel with the current default font,
 * a white background and a gray plot-area border.
 */
using OxyPlot;

namespace PelteTor.Chroma.Models
{
    public static class PlotDef
    {
        /// <summary>tried in order against the machine's fonts at start</summary>
        public static string[] AvailableFonts { get; } = ["Microsoft YaHei", "Noto Sans CJK SC", "DejaVu Sans", "Liberation Sans", "Arial"];

        /// <summary>
        /// Read each time ModelCreate runs, so a change here applies only to plots created
        /// afterwards.
        /// </summary>
        public static string DefaultFont { get; set; } = "Arial";

        public static PlotModel ModelCreate()
        {
            return new PlotModel
            {
                DefaultFont = DefaultFont,
                Background = OxyColors.White,
                PlotAreaBorderColor = OxyColors.Gray,
            };
        }
    }
}
