/*
 * Turns a culture name into a code from the NetsEasy language set and adds a language code to a
 * hosted payment page URL as a query parameter. Map tries an exact match against the supported
 * list first, then falls back to the primary subtag, and returns null when neither matches. A null
 * or blank language makes AppendToHostedUrl return the URL unchanged.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

public static class NetsEasyLanguageHelper
{
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
        {
            return null;
        }

        // Example: " en_GB " becomes "en-GB" before the lookup.
        var normalized = languageCulture.Trim().Replace('_', '-');
        // The match ignores case but returns the entry as it is written in SupportedLanguages.
        var supported = NetsEasyDefaults.SupportedLanguages.FirstOrDefault(l =>
            l.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (supported != null)
        {
            return supported;
        }

        // Falls back to the text before the first hyphen, so an unsupported "sv-FI" gives "sv",
        // and a culture without a hyphen is used whole; several subtags share one code.
        var primary = normalized.Split('-')[0].ToLowerInvariant();
        return primary switch
        {
            "da" => NetsEasyLanguages.Danish,
            "de" => NetsEasyLanguages.German,
            "en" => NetsEasyLanguages.English,
            "fi" => NetsEasyLanguages.Finnish,
            "fr" => NetsEasyLanguages.French,
            "it" => NetsEasyLanguages.Italian,
            "lv" => NetsEasyLanguages.Latvian,
            "lt" => NetsEasyLanguages.Lithuanian,
            "nb" => NetsEasyLanguages.NorwegianBokmaal,
            "nn" => NetsEasyLanguages.NorwegianBokmaal,
            "no" => NetsEasyLanguages.NorwegianBokmaal,
            "nl" => NetsEasyLanguages.Dutch,
            "pl" => NetsEasyLanguages.Polish,
            "sv" => NetsEasyLanguages.Swedish,
            "es" => NetsEasyLanguages.Spanish,
            "et" => NetsEasyLanguages.Estonian,
            "ee" => NetsEasyLanguages.Estonian,
            "uk" => NetsEasyLanguages.Ukrainian,
            _ => null
        };
    }

    public static string AppendToHostedUrl(string hostedUrl, string language)
    {
        if (string.IsNullOrWhiteSpace(hostedUrl) || string.IsNullOrWhiteSpace(language))
        {
            return hostedUrl;
        }

        // Appends with '&' when a query string already exists, otherwise starts one with '?'.
        var separator = hostedUrl.Contains('?') ? "&" : "?";
        return $"{hostedUrl}{separator}{NetsEasyDefaults.HostedPageLanguageParameter}={Uri.EscapeDataString(language)}";
    }
}
