/*
 * Fetches the current free premium offer in the user's language on a background task, publishes it
 * through ActivePromoUpdated and starts a one-minute timer. The timer callback clears the offer
 * and raises the event with null once its end time has passed.
 */
namespace NORRARO.Vridge.Launcher.Services
{
    public static class FreePromoService
    {
        // This timer observe if free promo has been expired
        public static System.Threading.Timer ActiveFreePromoObservingTimer;

        public static event NORRARO.Vridge.SharedUtils.SimpleEventHandler<NORRARO.WebAPI.Contracts.DTO.Responses.Premium.FreePromoDTO> ActivePromoUpdated;

        public static NORRARO.WebAPI.Contracts.DTO.Responses.Premium.FreePromoDTO ActivePromo { get; private set; }

        public static void TriggerPromoCheck()
        {
            // The whole check runs on a thread-pool thread, so listeners are invoked off the
            // calling thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                // Clearing first means no earlier offer survives a check that finds none.
                ActivePromo = null;
                // Used unchanged when reading the selected language throws.
                string languageIso2Code = "en";

                try
                {
                    languageIso2Code = NORRARO.Vridge.Launcher.Services.Config.ConfigStorageService.Instance.CurrentSettings.SelectedLanguage.TwoLetterISOLanguageName.ToLower();
                }
                catch (System.Exception ex)
                {
                    Logger.Warn("Failed to fetch current language: " + ex);
                }

                // Result blocks this background thread until the request finishes.
                NORRARO.WebAPI.Contracts.DTO.Responses.Premium.FreePromoDTO response = NORRARO.Vridge.Launcher.Utilities.APIClientHelper.Instance.Client
                    .Secure.GetVridgeFreePromoInfo(languageIso2Code).Result;

                // No offer: no event is raised and no timer is started.
                if (response == null) return;

                Logger.Debug("Free VRidge days promo is running.");

                ActivePromo = response;
                ActivePromoUpdated?.Invoke(ActivePromo);

                // Run once in a minute to check if promo is expired
                // (Sorry, this is cruel ;))
                ActiveFreePromoObservingTimer = new System.Threading.Timer(ObserveActiveFreePromo, null, 0, 60 * 1000);
            });
        }

        /// <summary>
        /// DateEnd is compared with UtcNow, so it must be in UTC; after expiry the timer keeps
        /// ticking but returns early.
        /// </summary>
        private static void ObserveActiveFreePromo(object state)
        {
            if (ActivePromo == null) return;

            if (ActivePromo.DateEnd < System.DateTime.UtcNow)
            {
                ActivePromo = null;
                ActivePromoUpdated?.Invoke(ActivePromo);
            }
        }
    }
}
