/*
 * Defines the selectable speech-source and translation-target languages, with names in English,
 * simplified and traditional Chinese. It also picks the interface language from a culture and maps
 * target ids to speech-recognition locales. Source ids are full locale tags while target ids are
 * short codes, and RecognitionLocale bridges the two.
 */
using System.Globalization;

namespace Simul.Core;

public sealed record LanguageOption(string Id, string EnglishName, string SimplifiedName, string TraditionalName)
{
    /// <summary>
    /// Any interface language other than the two Chinese variants falls back to the English name.
    /// </summary>
    public string DisplayName(UiLanguage ui) => ui switch
    {
        UiLanguage.SimplifiedChinese => SimplifiedName,
        UiLanguage.TraditionalChinese => TraditionalName,
        _ => EnglishName
    };
}

public static class Languages
{
    /// <summary>
    /// Cantonese (yue-CN) appears only here and has no target entry.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> Sources =
    [
        new("en-US","English","英语","英語"),new("zh-CN","Mandarin","普通话","普通話"),new("yue-CN","Cantonese","粤语","粵語"),
        new("ja-JP","Japanese","日语","日語"),new("ko-KR","Korean","韩语","韓語"),new("es-ES","Spanish","西班牙语","西班牙語"),
        new("fr-FR","French","法语","法語"),new("de-DE","German","德语","德語"),new("it-IT","Italian","意大利语","義大利語"),
        new("pt-BR","Portuguese","葡萄牙语","葡萄牙語")
    ];

    public static readonly IReadOnlyList<LanguageOption> Targets =
    [
        new("zh-Hans","Simplified Chinese","简体中文","簡體中文"),new("zh-Hant","Traditional Chinese","繁体中文","繁體中文"),
        new("en","English","英语","英語"),new("ja","Japanese","日语","日語"),new("ko","Korean","韩语","韓語"),
        new("es","Spanish","西班牙语","西班牙語"),new("fr","French","法语","法語"),new("de","German","德语","德語"),new("it","Italian","意大利语","義大利語")
    ];

    /// <summary>
    /// By default the current UI culture is used. Traditional is checked first: zh-Hant-prefixed
    /// names or any name containing TW or HK, such as zh-HK. Other zh names such as zh-CN give
    /// simplified, and everything else gives English.
    /// </summary>
    public static UiLanguage DetectUiLanguage(CultureInfo? culture = null)
    {
        var name = (culture ?? CultureInfo.CurrentUICulture).Name;
        if (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase) || name.Contains("TW", StringComparison.OrdinalIgnoreCase) || name.Contains("HK", StringComparison.OrdinalIgnoreCase))
            return UiLanguage.TraditionalChinese;
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return UiLanguage.SimplifiedChinese;
        return UiLanguage.English;
    }

    /// <summary>
    /// Target ids map to a regional locale, so zh-Hant gives zh-TW. Any other id, including source
    /// ids like yue-CN, is returned unchanged.
    /// </summary>
    public static string RecognitionLocale(string id) => id switch
    {
        "zh-Hans" => "zh-CN",
        "zh-Hant" => "zh-TW",
        "en" => "en-US",
        "ja" => "ja-JP",
        "ko" => "ko-KR",
        "es" => "es-ES",
        "fr" => "fr-FR",
        "de" => "de-DE",
        "it" => "it-IT",
        _ => id
    };
}
