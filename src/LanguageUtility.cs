/*
 * Caches the current language in statics backed by PlayerPrefs under "LanguageCode". The first
 * GetLanguageCode call loads the saved name, or else the first value of the type CSVUtility
 * resolves for "LanguageCode"; later calls return the cache. SetLanguageCode updates both the
 * cache and the prefs.
 */
using UnityEngine;

public class LanguageUtility
{
    private static bool _initLocale;
    private static LanguageCode _languageCode;

    public static LanguageCode GetLanguageCode()
    {
        if (_initLocale)
        {
            return _languageCode;
        }

        if (!PlayerPrefs.HasKey("LanguageCode"))
        {
            _languageCode = (LanguageCode)System.Enum.GetValues(CSVUtility.GetType("LanguageCode")).GetValue(0);
        }
        else
        {
            // Enum.Parse throws if the saved string is not a member name.
            _languageCode = (LanguageCode)System.Enum.Parse(typeof(LanguageCode), PlayerPrefs.GetString("LanguageCode"));
        }
        _initLocale = true;
        return _languageCode;
    }

    public static void SetLanguageCode(LanguageCode locale)
    {
        _languageCode = locale;
        PlayerPrefs.SetString("LanguageCode", locale.ToString());
    }
}
