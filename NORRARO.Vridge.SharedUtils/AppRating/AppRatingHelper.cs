/*
 * Keeps session counters in a JSON file and uses them to decide whether to show an app rating
 * prompt. OnVridgeQuit adds a session's frame count and counts long sessions.
 * ShouldDisplayRatingPrompt reads the same counters, and SetRatingPromptDisplayed marks the prompt
 * as shown so later checks return false. Each method reads the whole file through
 * ReadStoredCounters, changes it and writes it back, so the file is the only shared state.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.SharedUtils.AppRating
{
    public class AppRatingHelper
    {
        /// <summary>
        /// The relative path resolves against the process's current directory, and writes fail if
        /// the Config folder is absent.
        /// </summary>
        private static readonly string statFilePath = Path.Combine("Config", "counters.json");
        /// <summary>
        /// A session counts as long only when it is strictly above this value, e.g. 25200 frames
        /// does not count and 25201 does.
        /// </summary>
        public const long LongerSessionThreshold = 25200;

        public static void OnVridgeQuit(long totalFramesStreamed)
        {
            try
            {
                var sc = ReadStoredCounters();

                sc.TotalFramesCount += totalFramesStreamed;
                if (totalFramesStreamed > LongerSessionThreshold)
                {
                    sc.LongerSessionsCount++;
                }

                File.WriteAllText(statFilePath, JsonConvert.SerializeObject(sc));
            }
            catch (Exception)
            {
                // dgaf
            }
        }

        public static bool ShouldDisplayRatingPrompt()
        {
            try
            {
                var sc = ReadStoredCounters();

                // Apply only for Daydream
                if (VridgeSettings.Current.MostRecentDevice == null || VridgeSettings.Current.MostRecentDevice.Type != DeviceType.Daydream)
                {
                    return false;
                }

                // Track only longer sessions
                if (sc.LongerSessionsCount < 4)
                {
                    return false;
                }

                // Don't display the rating after we already did it
                if (sc.RatePromptShown)
                {
                    return false;
                }

                // Reached only for a Daydream device with at least four long sessions and no
                // prompt shown yet.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void SetRatingPromptDisplayed()
        {
            var sc = ReadStoredCounters();
            sc.RatePromptShown = true;
            // Unlike OnVridgeQuit, a read or write exception here propagates to the caller.
            File.WriteAllText(statFilePath, JsonConvert.SerializeObject(sc));
        }

        private static StoredCounters ReadStoredCounters()
        {
            if (!File.Exists(statFilePath))
            {
                return new StoredCounters();
            }

            try
            {
                return JsonConvert.DeserializeObject<StoredCounters>(File.ReadAllText(statFilePath));
            }
            catch (Exception x)
            {
                // A parse error falls through to zeroed counters, so the next write replaces the
                // unreadable file with counts starting from zero.
                Console.WriteLine(x);
            }

            return new StoredCounters();
        }
    }

    /// <summary>
    /// The short JSON names are the keys in the stored file, so changing them loses existing
    /// counts, while renaming the C# properties does not.
    /// </summary>
    public class StoredCounters
    {
        [JsonProperty("tfc", Required = Required.Default)]
        public long TotalFramesCount { get; set; }

        [JsonProperty("lsc", Required = Required.Default)]
        public long LongerSessionsCount { get; set; }

        [JsonProperty("rps", Required = Required.Default)]
        public bool RatePromptShown { get; set; }
    }
}
