/*
 * Builds the paths of a run folder's per-channel files, saves integration results to XML or
 * through Sqliter, and collects the .data run folders named by a list of paths. Paths are
 * normalised to forward slashes with no trailing slash before file names are appended.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Chroma.Models
{
    public static class ChromDataDeal
    {
        /// <summary>
        /// the manual edits of a channel: &lt;chan&gt;_Manuals.xml in the run folder
        /// </summary>
        public static string GetIntegManualFile(string path, ChannelInfo chanInfo)
        {
            return path.Replace('\\', '/').TrimEnd('/') + "/" + chanInfo.Name + "_Manuals.xml";
        }

        /// <summary>
        /// the channel's Peaks file, &lt;chan&gt;_Peaks.xml where it has none
        /// </summary>
        public static bool SaveResult2File(string path, DataInfo info, ChannelInfo chanInfo, IntegResult results)
        {
            // The channel's Peaks field is filled in on the object passed in, so the caller's
            // ChannelInfo records the file name that was used.
            if (string.IsNullOrEmpty(chanInfo.Peaks))
            {
                chanInfo.Peaks = chanInfo.Name + "_Peaks.xml";
            }
            // Returns mConfig.XmlWrite's result: false, with the error logged, when writing fails.
            return mConfig.XmlWrite(path.Replace('\\', '/').TrimEnd('/') + "/" + chanInfo.Peaks, results);
        }

        public static bool SaveResult2DB(DataInfo info, ChannelInfo chanInfo, List<PeakStruct> peaks)
        {
            return Sqliter.GetInstance().SaveRecord(info, chanInfo, peaks);
        }

        /// <summary>
        /// each .data folder given, or found below a folder given
        /// </summary>
        public static List<string> GetDataFilesFromPaths(List<string> paths)
        {
            var files = new List<string>();
            // Each path is normalised first, so the .data test and the Directory search both see
            // forward slashes.
            foreach (var path in paths.Select(a => a.Replace('\\', '/').TrimEnd('/')))
            {
                // A path ending in .data is kept without checking that it exists.
                if (path.EndsWith(".data"))
                {
                    files.Add(path + "/");
                }
                else if (Directory.Exists(path))
                {
                    // Searches every level below the folder, then sorts the results, so runs come
                    // back in name order within each folder given.
                    files.AddRange(Directory.GetDirectories(path, "*.data", SearchOption.AllDirectories).Select(a => a.Replace('\\', '/') + "/").Order());
                }
            }
            return files;
        }
    }
}
