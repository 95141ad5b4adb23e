using System;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    /// <summary>
    /// Compares the string discriminators Nets sends back — state names, type names, error codes and
    /// reasons — which are effectively an enumerated vocabulary, and always case-insensitively. Pulled
    /// out so a call site reads as an intent (<c>Is(state, "Failed")</c>) rather than a
    /// <c>StringComparison</c> it must remember to pass. Note this is a <b>case-insensitive</b> compare;
    /// a plain <c>==</c> or <c>!=</c> on the same strings is case-sensitive, and the two are not
    /// interchangeable.
    /// </summary>
    public static class NetsEasyCode
    {
        /// <summary>True when <paramref name="value"/> equals <paramref name="expected"/>, ignoring case.</summary>
        public static bool Is(string value, string expected)
            => string.Equals((value ?? "").Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
