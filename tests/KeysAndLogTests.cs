using System.Text;
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.Extensions.DependencyInjection;

namespace NetsEasyCheckout.Tests;

[Collection("plugin")]
public class KeysAndLogTests
{
    private readonly PluginHost _host;

    public KeysAndLogTests(PluginHost host) => _host = host;

    [Fact]
    public void Keys_EnvironmentPrefixesAndMasking()
    {
        Assert.True(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "test-secret-key-1", UseSandbox = false }));
        Assert.False(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "LIVE-secret-key-1", UseSandbox = true }));
        Assert.True(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "secret-key-1", UseSandbox = true }));
        Assert.False(NetsEasyKeys.IsTestMode(new NetsEasyCheckoutSettings { SecretKey = "secret-key-1", UseSandbox = false }));

        Assert.Equal("test-secret-key-1", NetsEasyKeys.AddPrefix(" secret-key-1 ", true, false));
        Assert.Equal("live-checkout-key-1", NetsEasyKeys.AddPrefix("key-1", false, true));
        Assert.Equal("live-secret-key-1", NetsEasyKeys.AddPrefix("live-secret-key-1", true, false));
        Assert.Equal("  ", NetsEasyKeys.AddPrefix("  ", true, false));

        Assert.Equal("test-ab•••cdef", NetsEasyKeys.MaskKey("test-ab123456789cdef"));
        Assert.Equal("live-•••", NetsEasyKeys.MaskKey("live-short"));
        Assert.Equal("", NetsEasyKeys.MaskKey(null));
        Assert.Equal("test-key", NetsEasyKeys.CleanKey("\"test-\u200Bkey\"\n"));
    }

    [Fact]
    public async Task Log_IsWrittenWhenDebugIsOn_ReadBackAndCleared()
    {
        var secret = PluginHost.TestSecretKey;
        using (var quiet = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SecretKey = secret }))
        {
            var logger = quiet.ServiceProvider.GetRequiredService<ZENDATRALogger>();
            logger.ClearLogFile();
            await Assert.ThrowsAsync<NetsEasyException>(() => quiet.ServiceProvider.GetRequiredService<INetsEasyApiClient>()
                .GetPaymentAsync(Guid.NewGuid().ToString(), new NetsEasyCheckoutSettings { SecretKey = secret }));
            await logger.DebugAsync("not written");
            Assert.Null(await logger.ReadAllBytesAsync());
        }

        using var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SecretKey = secret, showDebugInfo = true });
        var log = scope.ServiceProvider.GetRequiredService<ZENDATRALogger>();
        await Assert.ThrowsAsync<NetsEasyException>(() => scope.ServiceProvider.GetRequiredService<INetsEasyApiClient>()
            .GetPaymentAsync("5b0c1a6e3f2d4c8b9a7e6d5c4b3a2910", new NetsEasyCheckoutSettings { SecretKey = secret }));

        await scope.ServiceProvider.GetRequiredService<INetsEasyApiClient>().CreatePaymentAsync(new NetsEasyCreatePaymentRequest
        {
            Order = new NetsEasyOrder { Amount = 100, Currency = "DKK", Items = NetsEasyOrderItemsBuilder.MakeSummaryItems("1", 100) },
            Checkout = new NetsEasyCheckoutSection { ReturnUrl = "https://shop.test/return" },
            Notifications = new NetsEasyNotifications { WebHooks = new() { new NetsEasyWebhook { EventName = "payment.charge.created", Url = "https://shop.test/hook", Authorization = "WebhookSecretValue42" } } }
        }, new NetsEasyCheckoutSettings { SecretKey = secret });

        Assert.StartsWith(_host.FileRoot, log.GetLogFilePath());
        var text = Encoding.UTF8.GetString(await log.ReadAllBytesAsync());
        Assert.Contains("Nets Easy request: GET https://test.api.dibspayment.eu/v1/payments/5b0c1a6e3f2d4c8b9a7e6d5c4b3a2910", text);
        Assert.Contains("HTTP 404", text);
        Assert.DoesNotContain(secret, text);
        Assert.DoesNotContain("WebhookSecretValue42", text);
        Assert.Contains("\"authorization\":\"*****\"", text);

        log.ClearLogFile();
        Assert.Null(await log.ReadAllBytesAsync());
    }
}
