/*
 * Singleton holding the system and user settings, each loaded once from XML under the root folder.
 * A default object is used when a file is missing or cannot be read.
 */
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Chroma.Models
{
    /// <summary>
    /// SysCfg/ProChromSysCfg.xml and UsrCfg/ProChromUsrCfg.xml under the root folder; defaults when absent
    /// </summary>
    public class ProChromCfg
    {
        private static ProChromCfg _self;

        public ProChromSysCfg SysCfg { get; private set; }
        public ProChromUsrCfg UsrCfg { get; private set; }

        private static string SysCfgPath => mConfig.GetRootPath() + "/SysCfg/ProChromSysCfg.xml";
        private static string UsrCfgPath => mConfig.GetRootPath() + "/UsrCfg/ProChromUsrCfg.xml";

        public static ProChromCfg GetInstance()
        {
            // Both files are read only on the first call. A later change of root folder does not
            // reload them.
            return _self ??= new ProChromCfg
            {
                SysCfg = mConfig.XmlRead<ProChromSysCfg>(SysCfgPath, false) ?? new ProChromSysCfg(),
                UsrCfg = mConfig.XmlRead<ProChromUsrCfg>(UsrCfgPath, false) ?? new ProChromUsrCfg(),
            };
        }

        /// <summary>
        /// Only the user settings are written back. The system settings are never saved.
        /// </summary>
        public void SaveUsrCfg()
        {
            mConfig.XmlWrite(UsrCfgPath, UsrCfg);
        }
    }
}
