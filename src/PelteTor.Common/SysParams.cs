using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OxyPlot.Series;
using PelteTor.DataDef;

namespace PelteTor.Common
{
    /// <summary>
    /// Folders below the root folder
    /// </summary>
    public static class SysParams
    {
        /// <summary>the default processing method: a run folder</summary>
        public static string DataCalibPath { get; set; } = "/UsrCfg/DefaultIntergParam/";
        public static string DefaultProcessMtd { get; set; } = "DefaultMtd";
        /// <summary>saved processing methods</summary>
        public static string ProcessMtdPath { get; set; } = "/ProcessMtd/";
        public static object DataPathLock { get; } = new object();
    }

    public static class SysFunc
    {
        /// <summary>set by the host that can decompress .z data; null otherwise</summary>
        public static Func<CompressParam, RespMsg> DecompressDataFunc { get; set; }
    }

    public static class OxyPlotAccessory
    {
        /// <summary>
        /// peak-to-peak value of the line between two indexes
        /// </summary>
        public static double CalcLineNoise(LineSeries line, int begin, int end)
        {
            var values = line.Points.Skip(begin).Take(end - begin).Select(a => a.Y).ToList();
            return values.Count == 0 ? 0 : values.Max() - values.Min();
        }
    }

    public class ViewConfigs
    {
        private static ViewConfigs _self;

        public static ViewConfigs GetInstance()
        {
            return _self ??= new ViewConfigs();
        }

        /// <summary>
        /// applies the column layout saved for that control in UsrCfg/&lt;ctrlname&gt;.xml, when there is one
        /// </summary>
        public void UpdateTableColumnConfig(string ctrlname, List<TableColParam> cols)
        {
            var saved = mConfig.XmlRead<List<TableColParam>>(mConfig.GetRootPath() + "/UsrCfg/" + ctrlname + ".xml", false);
            if (saved == null)
            {
                return;
            }
            foreach (var col in cols)
            {
                var s = saved.Find(a => a.Name == col.Name);
                if (s != null)
                {
                    col.Visible = s.Visible;
                    col.Width = s.Width;
                }
            }
        }
    }
}
