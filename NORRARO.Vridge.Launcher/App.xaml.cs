/*
 * The launcher's start. A second launcher brings the first one's window to the front and ends.
 * Otherwise: logging, diagnostics and the stream settings (Config/vridge.cfg, watched for edits)
 * through StartupCommon; the launcher's own config and the language it names; the account's
 * licence state, which the view-models read while they are built; the free promo check; then the
 * main window, which builds the view-models.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Services.Config;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using WPFLocalizeExtension.Engine;

namespace NORRARO.Vridge.Launcher
{
    public partial class App : Application
    {
        /// <summary>The cultures the launcher holds strings for (Resources/Strings.resx: English).</summary>
        public static List<CultureInfo> GetSupportedLanguages()
        {
            return new List<CultureInfo> { CultureInfo.GetCultureInfo("en") };
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var current = Process.GetCurrentProcess();
            var running = Process.GetProcessesByName(current.ProcessName).FirstOrDefault(p => p.Id != current.Id);
            if (running != null)
            {
                WindowHelper.BringProcessToFront(running);
                Shutdown();
                return;
            }

            StartupCommon.Init(AppType.Launcher);
            var language = ConfigStorageService.Instance.CurrentSettings.SelectedLanguage;
            LocalizeDictionary.Instance.Culture = GetSupportedLanguages().FirstOrDefault(c => c.TwoLetterISOLanguageName == language?.TwoLetterISOLanguageName)
                                                  ?? GetSupportedLanguages().First();
            await AccountService.RefreshPremiumData();
            FreePromoService.TriggerPromoCheck();
            new MainWindow().Show();
        }
    }
}
