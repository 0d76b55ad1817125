/*
 * Parsing and message helpers: invariant-culture number parsing, enum values read and matched
 * through their Description text with optional translation, and plain holders for a result with
 * its info and display message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace PelteTor.Common
{
    public static class StringExtension
    {
        /// <summary>
        /// Invariant culture means "1.5" parses the same on every machine locale; null or malformed
        /// text throws.
        /// </summary>
        public static double ToDouble(this string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Enum names by their [Description], translated where a language is given
    /// </summary>
    public static class EnumExtension
    {
        public static string GetDescription(this Enum value, LanguageDef lang = null, bool useDescription = true)
        {
            var field = value.GetType().GetField(value.ToString());
            var attr = field?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            // A value with no matching field, such as a combination of flags, or with no
            // attribute, or with useDescription false falls back to its ToString name.
            var desc = attr != null && useDescription ? attr.Description : value.ToString();
            return lang == null ? desc : lang.Translate(desc);
        }

        public static List<string> GetDescs<T>(LanguageDef lang) where T : Enum
        {
            return Enum.GetValues(typeof(T)).Cast<Enum>().Select(a => a.GetDescription(lang, true)).ToList();
        }

        public static T ParseFromDesc<T>(string desc, LanguageDef lang) where T : Enum
        {
            // Matches against the same translated text GetDescs produces; First throws when
            // nothing matches, and where descriptions repeat the first declared value wins.
            return Enum.GetValues(typeof(T)).Cast<T>().First(a => a.GetDescription(lang, true) == desc);
        }
    }

    public class DisplayMsg
    {
        public string Key { get; set; } = "";
        public object[] Args { get; set; } = new object[0];

        public static DisplayMsg Parse(string key, params object[] args)
        {
            return new DisplayMsg { Key = key, Args = args };
        }
    }

    public class RespMsg
    {
        public bool Result { get; set; }
        public string Info { get; set; } = "";
        public DisplayMsg Msg { get; set; }
    }
}
