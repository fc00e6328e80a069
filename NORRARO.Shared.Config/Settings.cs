/*
 * Build-wide constants for server and update addresses, UI flags, HTTP header names and client
 * identity, plus a few mutable static values. The const members are copied into every assembly
 * that reads them at build time, so changing one needs those assemblies rebuilt. The static fields
 * are read at run time and can be reassigned.
 */
using System;
namespace NORRARO.Shared.Config
{
    public static class Settings
    {
        /* Server settings */
        public const string ServerBaseAddress = "https://server.example/";
        public const bool UseStorageEmulator = false;  


        /* UI settings */
        public const bool ShouldDisplayConnectionInfo = false;

        /* Updates */
        public const string ManifestSource = "https://updates.example/updates/updatesFeedv2.xml";

        /* Misc. App Settings */
        public static string CyvovexClientBroadcastHelloMessage    = "Vridge10";
        public const bool          IsDebug                         = false;
        public const string        AzureCDNBasePath                = "https://cdn.example/";
        public const int           AvatarMaxWidthHeight            = 150;            // max avatar width/height in pixels
        public const int           MaximumPasswordLength           = 50;
        public const string        InAppBrowserUserAgent           = "Mozilla/5.0 (Windows NT 6.2; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/43.0.2357.130 Safari/537.36 CyvoVex";
        public const string        HeaderAPIVersion                = "RC-APIV";
        public const string        HeaderVersion                   = "RC-V";
        public const string        ClientVersion                   = "1.5.0f";

        /// <summary>
        /// Marked obsolete, so any remaining use draws a build warning.
        /// </summary>
        [Obsolete]
        public static int ServerToClientListenPort                 = 38206;

    }
}
