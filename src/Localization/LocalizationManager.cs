using System.Globalization;
using OneNoteSearch.AddIn;

namespace OneNoteSearch.Localization
{
    /// <summary>
    /// Holds the interface language, "zh" or "en", that Loc, HelpContent and UiStyle read.
    /// </summary>
    internal static class LocalizationManager
    {
        private static volatile string _currentLanguage = Resolve("auto");

        public static string CurrentLanguage { get { return _currentLanguage; } }

        public static void Initialize(string setting)
        {
            SetLanguage(setting);
        }

        /// <summary>
        /// The ribbon is invalidated so the host reads its labels again in the new language.
        /// </summary>
        public static void SetLanguage(string setting)
        {
            _currentLanguage = Resolve(setting);
            RibbonState.InvalidateRibbon();
        }

        /// <summary>
        /// "zh" and "en" stand as given; "auto" and anything else follow the system UI culture, so
        /// Chinese gives "zh" and every other culture "en".
        /// </summary>
        private static string Resolve(string setting)
        {
            if (setting == "zh" || setting == "en") return setting;
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh" : "en";
        }
    }
}
