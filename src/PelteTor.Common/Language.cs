using System.Collections.Generic;

namespace PelteTor.Common
{
    public class LanguageItem
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// A language: SysCfg/Language/&lt;Name&gt;.xml holds its translations
    /// </summary>
    public class LanguageDef
    {
        public string Name { get; set; } = "";
        public List<LanguageItem> Items { get; set; } = new List<LanguageItem>();

        public string Translate(string text)
        {
            return Items.Find(a => a.Key == text)?.Value ?? text;
        }
    }

    public class PelteTorLocalizer
    {
        public static LanguageDef CurrentLanguage { get; set; }

        private readonly LanguageDef _lang;

        /// <summary>
        /// translations from SysCfg/Language/&lt;name&gt;.xml when there is one, else from the language given or the current one
        /// </summary>
        public PelteTorLocalizer(string name, LanguageDef lang = null)
        {
            _lang = mConfig.XmlRead<LanguageDef>(mConfig.GetRootPath() + "/SysCfg/Language/" + name + ".xml", false) ?? lang ?? CurrentLanguage;
        }

        public string this[string text] => _lang == null ? text : _lang.Translate(text);
    }
}
