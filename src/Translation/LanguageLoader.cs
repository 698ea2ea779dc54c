/*
 * Chooses en, ja or de from the current UI culture, falling back to en. It formats text taken from
 * the Strings section of the matching embedded INI resource.
 */
using MovieMaker.Common.Config;
using System.Globalization;
using System.Linq;

namespace MovieMaker.Translation
{
    public static class LanguageLoader
    {
        private static readonly string[] Aliases = { "en", "ja", "de" };

        /// <summary>
        /// 界面语言：en、ja、de，其余为 en
        /// </summary>
        public static Language GetCurrentLanguage()
        {
            // For example, "ja-JP" gives "ja" and is kept, while "fr-FR" gives "fr", which is not
            // listed, so the result is "en".
            var alias = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return new Language { Alias = Aliases.Contains(alias) ? alias : "en" };
        }

        /// <summary>
        /// 当前语言的文本，按 args 格式化
        /// </summary>
        public static string _T(string key, params object[] args)
        {
            // The resource is parsed again on every call, so a change of UI culture takes effect
            // on the next lookup.
            var strings = new INIConfigSource();
            strings.Load(typeof(LanguageLoader).Assembly.GetManifestResourceStream(GetCurrentLanguage().Alias + ".ini"));
            // A key missing from the section yields a null format, and string.Format then throws
            // ArgumentNullException.
            return string.Format(strings.Reader("Strings", key), args);
        }
    }
}
