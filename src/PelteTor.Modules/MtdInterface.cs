/*
 * Reads and writes method and sequence XML files under the configured root path through
 * mConfig.XmlRead and XmlWrite, with one lazily created shared instance per class. Methods are
 * stored by name, and saving can rename the method before writing. ParamToString builds a
 * localized one-line summary of a method value.
 */
using System.Linq;
using PelteTor.Common;
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// Instrument methods: &lt;root&gt;/Method/&lt;name&gt;.xml (MtdValues)
    /// </summary>
    public class MtdInterface
    {
        private static MtdInterface _self;

        public static string MtdPath => mConfig.GetRootPath() + "/Method/";

        public static MtdInterface GetInstance()
        {
            return _self ??= new MtdInterface();
        }

        public MtdValues LoadFromName(string name, bool logError = true)
        {
            return mConfig.XmlRead<MtdValues>(MtdPath + name + ".xml", logError);
        }

        /// <summary>
        /// saves the method under the name given, or under its own name when none is given
        /// </summary>
        public bool Save(string name, MtdValues mtd)
        {
            if (!string.IsNullOrEmpty(name))
            {
                // The name is set on the caller's object, so the rename persists after the call. A
                // null or empty name keeps mtd.Name: Save("", m) with m.Name "A" writes A.xml.
                mtd.Name = name;
            }
            return mConfig.XmlWrite(MtdPath + mtd.Name + ".xml", mtd);
        }

        public string GetMtdName(string path)
        {
            // A null result from the read yields an empty string instead of null.
            return mConfig.XmlRead<MtdValues>(path, false)?.Name ?? "";
        }

        public static string ParamToString(MtdValue item, PelteTorLocalizer localizer)
        {
            // Gives text like "Column1: Length=30, Diam=250", with the localizer translating each
            // name. Values use default double formatting in the current culture.
            return localizer[item.Name] + ": " + string.Join(", ", item.Params.Select(a => localizer[a.Name] + "=" + a.Value));
        }
    }

    /// <summary>
    /// Sequences: &lt;root&gt;/Sequence/&lt;name&gt;.xml (Sequence)
    /// </summary>
    public class SeqInterface
    {
        private static SeqInterface _self;

        public Sequence CurSeq { get; set; } = new Sequence();

        public static SeqInterface GetInstance()
        {
            return _self ??= new SeqInterface();
        }

        public Sequence LoadFromName(string name, bool logError = true)
        {
            return mConfig.XmlRead<Sequence>(mConfig.GetRootPath() + "/Sequence/" + name + ".xml", logError);
        }
    }
}
