/*
 * Joins the parts with '|', with null parts and a null sequence treated as empty, and returns the
 * lowercase 64-character hex SHA-256 of the UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

public static class NetsEasyCartFingerprint
{
    public static string Compute(IEnumerable<string> parts)
    {
        var joined = string.Join("|", (parts ?? Enumerable.Empty<string>()).Select(p => p ?? string.Empty));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
