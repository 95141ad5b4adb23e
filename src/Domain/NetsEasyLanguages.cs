/*
 * Gives each supported checkout language a named string constant, so callers pick a code by name
 * instead of typing the literal.
 */
namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;

/// <summary>
/// Language codes of the Nets hosted checkout.
/// </summary>
public static class NetsEasyLanguages
{
    public const string Danish = "da";
    public const string German = "de";
    /// <summary>
    /// English and Norwegian Bokmål are the only region-qualified codes here; all the others are
    /// bare two-letter codes.
    /// </summary>
    public const string English = "en-US";
    public const string Finnish = "fi";
    public const string French = "fr";
    public const string Italian = "it";
    public const string Latvian = "lv";
    public const string Lithuanian = "lt";
    public const string NorwegianBokmaal = "nb-NO";
    public const string Dutch = "nl";
    public const string Polish = "pl";
    public const string Swedish = "sv";
    public const string Spanish = "es";
    public const string Estonian = "et";
    public const string Ukrainian = "uk";
}
