/*
 * Checks the static key helpers: test-mode detection from the key prefix, adding the environment
 * and key-kind prefix to a bare key, masking a key for display, and cleaning a pasted key.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

namespace NetsEasyCheckout.Tests;

public class KeysTests
{
    [Fact]
    public void Keys_EnvironmentPrefixesAndMasking()
    {
        // A test or live prefix wins over the sandbox flag in either direction. Only an unprefixed
        // key falls back to the flag.
        Assert.True(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "test-secret-key-1", UseSandbox = false }));
        Assert.False(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "LIVE-secret-key-1", UseSandbox = true }));
        Assert.True(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "secret-key-1", UseSandbox = true }));
        Assert.False(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "secret-key-1", UseSandbox = false }));

        // The second argument picks the test or live prefix and the third the checkout kind. Input
        // is trimmed first, a key that already has a prefix is kept, and whitespace-only input
        // comes back unchanged.
        Assert.Equal("test-secret-key-1", NetsEasyKeys.AddPrefix(" secret-key-1 ", true, false));
        Assert.Equal("live-checkout-key-1", NetsEasyKeys.AddPrefix("key-1", false, true));
        Assert.Equal("live-secret-key-1", NetsEasyKeys.AddPrefix("live-secret-key-1", true, false));
        Assert.Equal("  ", NetsEasyKeys.AddPrefix("  ", true, false));

        Assert.Equal("test-ab•••cdef", NetsEasyKeys.MaskKey("test-ab123456789cdef"));
        Assert.Equal("live-•••", NetsEasyKeys.MaskKey("live-short"));
        Assert.Equal("", NetsEasyKeys.MaskKey(null));
        Assert.Equal("test-key", NetsEasyKeys.CleanKey("\"test-\u200Bkey\"\n"));
    }
}
