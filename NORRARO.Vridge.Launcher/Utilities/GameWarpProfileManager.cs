/*
 * Gamewarp profiles: the Gamewarp settings saved to, and loaded from, a JSON file that the user
 * picks.
 */
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;

namespace NORRARO.Vridge.Launcher.Utilities
{
    public static class GameWarpProfileManager
    {
        private const string Filter = "Gamewarp profile (*.json)|*.json";

        public static void SaveProfile(GamewarpSettings settings)
        {
            var dialog = new SaveFileDialog { Filter = Filter, DefaultExt = ".json" };
            if (dialog.ShowDialog() == true)
                File.WriteAllText(dialog.FileName, JsonConvert.SerializeObject(settings, Formatting.Indented, new StringEnumConverter()));
        }

        /// <summary>The profile the user picks; null when none is picked. A file that holds no profile throws.</summary>
        public static GamewarpSettings LoadProfile()
        {
            var dialog = new OpenFileDialog { Filter = Filter };
            return dialog.ShowDialog() == true
                ? JsonConvert.DeserializeObject<GamewarpSettings>(File.ReadAllText(dialog.FileName), new StringEnumConverter())
                : null;
        }
    }
}
