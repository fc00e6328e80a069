/*
 * Translates a text key into the given target locale.
 */
namespace NORRARO.WebAPI.Contracts.i18n
{
    public interface ITranslationService
    {
        string TranslateKey(string key, string toLocale);
    }
}
