/// <summary>
/// Supported language codes, saved by name in PlayerPrefs.
/// </summary>
public enum LanguageCode
{
	KR,
    CN,
    EN,
    PT,
    DE,
    ES,
    FR,
    ID,
    IT,
    JP,
    RU,
    AR,
    TH,
    TR,
    TW,
    HK
}
