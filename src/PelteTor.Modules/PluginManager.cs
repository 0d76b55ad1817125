/*
 * Checks a plugin folder by loading each DLL in it and reflecting over its types, collecting every
 * failure into one response.
 */
using System;
using System.IO;
using System.Reflection;
using PelteTor.Common;

namespace PelteTor.Modules
{
    public static class PluginManager
    {
        /// <summary>
        /// each assembly of the folder must load
        /// </summary>
        public static RespMsg CheckPluginVersions(string path)
        {
            var resp = new RespMsg { Result = true };
            // A missing folder counts as success.
            if (!Directory.Exists(path))
            {
                return resp;
            }
            foreach (var file in Directory.GetFiles(path, "*.dll"))
            {
                try
                {
                    // GetTypes makes every type resolve, so a missing or mismatched dependency
                    // fails here rather than at first use; each failure is appended to Info and
                    // the loop goes on.
                    Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception ex)
                {
                    resp.Result = false;
                    resp.Info += file + ": " + ex.Message + ";";
                }
            }
            return resp;
        }
    }
}
