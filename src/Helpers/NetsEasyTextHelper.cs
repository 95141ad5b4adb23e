/*
 * Prepares customer data for Nets Easy by stripping characters, normalizing postal codes per
 * country, splitting phone numbers into country code and local part, and validating or generating
 * alphanumeric webhook secrets. Clean is the shared base step that CleanReference and the
 * non-Nordic postal branch build on. Every method is static and reads only fixed tables, so calls
 * share no mutable state.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.NetsEasyCheckout;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

/// <summary>
/// Text sanitation, secrets and phone parsing for Nets Easy Checkout.
/// </summary>
public static class NetsEasyTextHelper
{
    /// <summary>
    /// Characters that Clean removes in addition to every control character.
    /// </summary>
    private static readonly char[] _illegalChars = { '<', '>', '\'', '"', '&', '\\' };

    /// <summary>
    /// SplitPhone compares the first two digits after the '+' with this table, and a match makes
    /// the country code two digits long.
    /// </summary>
    private static readonly string[] _dkPrefixes = {
        "45", "46", "47", "48",
        "2020", "2121", "2525", "2626", "2727", "2828", "2929", "3131",
        "3232", "3333", "3434", "3535", "3636", "3737", "3838", "3939",
        "4041", "4242", "4343", "4444", "4545", "4646", "4747", "4848",
        "4949", "5151", "5252", "5353", "5454", "5555", "5656", "5757",
        "5858", "5959", "6060", "6161", "6262", "6363", "7172", "7474"
    };

    private static readonly string[] _dkFirstNumbers = { "25", "30" };

    /// <summary>
    /// Removes control/bracket characters Nets rejects and clamps to <paramref name="maxLength"/>.
    /// </summary>
    public static string Clean(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Drops illegal and control characters: "A<b>\tC" → "AbC".
        var cleaned = new string(value.Where(c => !_illegalChars.Contains(c) && !char.IsControl(c)).ToArray());
        // Collapses runs of two or more whitespace characters to one space: "a   b" → "a b".
        cleaned = Regex.Replace(cleaned, "[\\s]{2,}", " ").Trim();

        if (cleaned.Length > maxLength)
        {
            // Trimming after the cut means a value cut at a space ends up shorter than maxLength.
            cleaned = cleaned.Substring(0, maxLength).Trim();
        }

        // Returns null rather than an empty string, so "<>" yields null and CleanReference falls
        // back.
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Cleans the value, falling back to the cleaned fallback when nothing usable is left.
    /// </summary>
    public static string CleanReference(string value, string fallback, int maxLength)
    {
        // The fallback is cleaned as well, and when both are unusable the result is null.
        return Clean(value, maxLength) ?? Clean(fallback, maxLength);
    }

    public static bool IsAlphanumeric(string value)
    {
        // Accepts ASCII letters and digits only, unlike char.IsLetterOrDigit, which also admits
        // other scripts; null and empty give false.
        return !string.IsNullOrEmpty(value) && value.All(c =>
            (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'));
    }

    public static bool IsValidWebhookAuthorization(string value)
    {
        return IsAlphanumeric(value)
               && value.Length >= NetsEasyDefaults.WebhookAuthorizationMinLength
               && value.Length <= NetsEasyDefaults.WebhookAuthorizationMaxLength;
    }

    /// <summary>
    /// Cryptographically random alphanumeric secret.
    /// </summary>
    public static string GenerateSecret(int length)
    {
        // A zero or negative length falls back to the default secret length.
        if (length <= 0)
        {
            length = NetsEasyDefaults.WebhookSecretLength;
        }

        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var builder = new StringBuilder(length);
        for (var i = 0; i < length; i++)
        {
            // GetInt32 draws a uniform index from 0 to 61, so no modulo bias favours any
            // character.
            builder.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// BillingAddress.postalCode is digits only for DNK / SWE / NOR.
    /// </summary>
    /// <returns>Digits-only postalCode, an alphanumeric postalCode, or null when unusable.</returns>
    public static string NormalizePostalCode(string postalCode, string twoLetterIsoCode)
    {
        if (string.IsNullOrWhiteSpace(postalCode))
        {
            return null;
        }

        var iso = (twoLetterIsoCode ?? "").Trim().ToUpperInvariant();
        if (iso == "DK" || iso == "SE" || iso == "NO")
        {
            // The Nordic branch keeps digits only and needs exactly 4 for DK and NO or 5 for SE:
            // "SE-123 45" → "12345", while "1234" for SE → null.
            var digits = new string(postalCode.Where(char.IsDigit).ToArray());
            return digits.Length == (iso == "NO" ? 4 : iso == "SE" ? 5 : 4) ? digits : null;
        }

        // Other countries are cleaned with a generous limit and then rejected when longer than 12
        // characters.
        var cleaned = Clean(postalCode, 64);
        return (cleaned == null || cleaned.Length > 12) ? null : cleaned;
    }

    /// <summary>
    /// Splits a shop phone into Nets CountryCode (+45/+46/+47) and local number.
    /// </summary>
    /// <returns>(CountryCode, LocalPhoneNumber) or null when the phone cannot be parsed.</returns>
    public static (string CountryCode, string LocalPhoneNumber)? SplitPhone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        // Separators and whitespace are removed first: "+45 12-34 56 78" → "+4512345678".
        var cleaned = Regex.Replace(phone, "[.*@#\\-$%^&\\/\\(\\)\\s]+", "");

        // The international "00" prefix becomes "+": "004512345678" → "+4512345678".
        if (cleaned.StartsWith("00"))
        {
            cleaned = "+" + cleaned.Substring(2);
        }

        // Only +45, +46 or +47 followed by 3 to 11 digits passes, and anything else returns null.
        if (!Regex.IsMatch(cleaned, "^\\+(45|46|47)\\s?[0-9]{3,11}$"))
        {
            return null;
        }

        var digits = cleaned.Substring(1);
        // With "+4512345678" the digits are "4512345678", "45" is in the table, the prefix length
        // is 2, and the result is ("+45", "12345678"); with no table match three digits are taken.
        var prefixLength = _dkFirstNumbers.Contains(digits.Substring(0, 1))
            ? 1
            : _dkPrefixes.Contains(digits.Substring(0, 2)) ? 2 : 3;

        var local = digits.Substring(prefixLength);
        // A local part under four digits is rejected: "+45123" leaves "123" and returns null.
        if (local.Length < 4)
        {
            return null;
        }

        return ("+" + digits.Substring(0, prefixLength), local);
    }
}
