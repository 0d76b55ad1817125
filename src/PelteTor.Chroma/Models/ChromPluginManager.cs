/*
 * Loads chromatography plug-ins as a process-wide singleton. InitPlugins scans the CPlugins folder
 * under the root and instantiates every concrete IChromPluginModel type found in its DLLs. A DLL
 * that fails to load is logged and the scan moves on. The apply and save delegates are only
 * stored; the four update and save hooks return success without using them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Chroma.Models
{
    /// <summary>
    /// The IChromPluginModel implementations found in the assemblies of &lt;root&gt;/CPlugins
    /// </summary>
    public class ChromPluginManager
    {
        private static ChromPluginManager _self;
        /// <summary>
        /// Stored by SetApplyFunc and SetSaveFunc. Nothing in the shown code calls them.
        /// </summary>
        private Func<IChromPluginModel, ChromDataPackage, int, RespMsg> _applyFunc;
        private Func<IChromPluginModel, ChromDataPackage, int, RespMsg> _saveFunc;

        public List<IChromPluginModel> Models { get; } = new List<IChromPluginModel>();

        public static ChromPluginManager GetInstance()
        {
            // Created on first use. Later calls return the same instance.
            return _self ??= new ChromPluginManager();
        }

        public void InitPlugins(object host, ProChromSysCfg sysCfg, ProChromUsrCfg usrCfg)
        {
            // Clearing first means a second call rebuilds the list instead of adding duplicates. A
            // missing CPlugins folder leaves the list empty.
            Models.Clear();
            var dir = mConfig.GetRootPath() + "/CPlugins";
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (var file in Directory.GetFiles(dir, "*.dll"))
            {
                try
                {
                    // Activator.CreateInstance(Type) needs a public parameterless constructor. A
                    // type without one throws, and the whole file is logged as failed.
                    var types = Assembly.LoadFrom(file).GetTypes().Where(a => typeof(IChromPluginModel).IsAssignableFrom(a) && !a.IsAbstract);
                    Models.AddRange(types.Select(a => (IChromPluginModel)Activator.CreateInstance(a)));
                }
                catch (Exception ex)
                {
                    Log.Error(file + ": " + ex.Message);
                }
            }
        }

        public void SetApplyFunc(Func<IChromPluginModel, ChromDataPackage, int, RespMsg> func)
        {
            _applyFunc = func;
        }

        public void SetSaveFunc(Func<IChromPluginModel, ChromDataPackage, int, RespMsg> func)
        {
            _saveFunc = func;
        }

        /// <summary>
        /// IChromPluginModel offers no update or save hook, so the hooks answer success; the apply and save functions
        /// are kept for the plug-ins to call back into the host
        /// </summary>
        public RespMsg BeforeUpdateData(ChromDataPackage data, int index)
        {
            return new RespMsg { Result = true };
        }

        public RespMsg AfterUpdateData(ChromDataPackage data, int index)
        {
            return new RespMsg { Result = true };
        }

        public RespMsg BeforeSaveData(ChromDataPackage data, int index)
        {
            return new RespMsg { Result = true };
        }

        public RespMsg AfterSaveData(ChromDataPackage data, int index)
        {
            return new RespMsg { Result = true };
        }
    }
}
