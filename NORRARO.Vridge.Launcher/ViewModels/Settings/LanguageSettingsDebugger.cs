/*
 * Steps the WPFLocalizeExtension culture through the languages from App.GetSupportedLanguages,
 * wrapping at both ends. One lazily created instance keeps the list and the current index, so
 * calls to either method carry on from the last choice.
 */
using System.Collections.Generic;
using System.Globalization;

using WPFLocalizeExtension.Engine;

namespace NORRARO.Vridge.Launcher.ViewModels.Settings {
    public class LanguageSettingsDebugger {
        private static LanguageSettingsDebugger instance;

        public static LanguageSettingsDebugger Instance {
            get {
                if (instance == null) {
                    instance = new LanguageSettingsDebugger();
                }
                return instance;
            }
        }

        public List<CultureInfo> LanguagesList { get; private set; }

        private LanguageSettingsDebugger() {
            // Create a list of all the supported Languages for further Access
            LanguagesList = App.GetSupportedLanguages();
        }

        /// <summary>
        /// This starts at 0 without applying a culture, so the first NextLang selects index 1 and
        /// the first PrevLang selects the last entry.
        /// </summary>
        private int selectedIndex;
        public void NextLang() {
            selectedIndex = selectedIndex + 1;

            // With three languages, index 3 wraps to 0. The list must not be empty, or the indexer
            // throws.
            if (selectedIndex >= LanguagesList.Count) {
                selectedIndex = 0;
            }

            LocalizeDictionary.Instance.Culture = LanguagesList[selectedIndex];
        }

        public void PrevLang() {
            selectedIndex = selectedIndex - 1;

            // With three languages, index -1 wraps to 2.
            if (selectedIndex < 0) {
                selectedIndex = LanguagesList.Count - 1;
            }

            LocalizeDictionary.Instance.Culture = LanguagesList[selectedIndex];
        }
    }
}
