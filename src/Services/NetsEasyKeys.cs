using System;
using System.Linq;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    public static class NetsEasyKeys
    {
        /// <summary>
        /// Whether the plugin is running against Nets' test environment. Derived from the secret-key
        /// prefix when the key carries a test or live prefix, and from the sandbox switch otherwise;
        /// without settings it counts as test mode.
        /// </summary>
        public static bool IsTestMode(NetsEasyCheckoutSettings settings)
        {
            var key = settings?.SecretKey?.Trim() ?? "";
            if (key.StartsWith(NetsEasyDefaults.TestSecretKeyPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            if (key.StartsWith(NetsEasyDefaults.LiveSecretKeyPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            return settings?.UseSandbox ?? true;
        }

        /// <summary>
        /// The key normalised for storage and comparison: whitespace, straight quotes and zero-width / BOM
        /// characters removed, so a value copied out of the Nets portal with a newline or quotes around it is
        /// saved as the key it appears. Returns an empty string for a null or empty key.
        /// </summary>
        public static string CleanKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            return new string(key.Where(c => !char.IsWhiteSpace(c)
                                             && c != '"'
                                             && c != '\''
                                             && c != '\u200B' && c != '\uFEFF').ToArray());
        }

        /// <summary>True when the key carries a Nets environment prefix (test or live, secret or checkout key).</summary>
        public static bool HasPrefix(string key)
        {
            key = (key ?? "").Trim();
            return new[] { NetsEasyDefaults.TestSecretKeyPrefix, NetsEasyDefaults.LiveSecretKeyPrefix,
                           NetsEasyDefaults.TestCheckoutKeyPrefix, NetsEasyDefaults.LiveCheckoutKeyPrefix }
                .Any(prefix => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prepends the Nets environment/kind prefix to a bare key for the chosen environment and kind —
        /// from the test-environment flag and the checkout-vs-secret distinction — and returns an
        /// already-prefixed key unchanged. Null, empty and whitespace-only input pass through untouched
        /// (they stay the "key not entered" state).
        /// </summary>
        public static string AddPrefix(string key, bool testEnvironment, bool checkoutKey)
        {
            if (string.IsNullOrWhiteSpace(key) || HasPrefix(key)) return key;
            var prefix = checkoutKey
                ? (testEnvironment ? NetsEasyDefaults.TestCheckoutKeyPrefix : NetsEasyDefaults.LiveCheckoutKeyPrefix)
                : (testEnvironment ? NetsEasyDefaults.TestSecretKeyPrefix : NetsEasyDefaults.LiveSecretKeyPrefix);
            return prefix + key.Trim();
        }

        /// <summary>
        /// Display variant of a key with blanked middle. A known Nets environment/kind prefix is kept in full,
        /// since it is what identifies the key; of the rest only the first two and last four characters are
        /// shown, and nothing for a short key. An empty string when there is no key.
        /// </summary>
        public static string MaskKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";
            key = key.Trim();
            var prefix = "";
            foreach (var known in new[] { NetsEasyDefaults.TestSecretKeyPrefix, NetsEasyDefaults.LiveSecretKeyPrefix,
                                          NetsEasyDefaults.TestCheckoutKeyPrefix, NetsEasyDefaults.LiveCheckoutKeyPrefix })
            {
                if (key.StartsWith(known, StringComparison.OrdinalIgnoreCase))
                {
                    prefix = key.Substring(0, known.Length);
                    key = key.Substring(known.Length);
                    break;
                }
            }
            return prefix + (key.Length <= 9 ? "•••" : key.Substring(0, 2) + "•••" + key.Substring(key.Length - 4));
        }

    }
}
