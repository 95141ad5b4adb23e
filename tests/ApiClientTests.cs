/*
 * Checks the gateway API client against the local gateway of the shared host: each kind of error
 * answer must arrive as the client's exception, with the flag callers test. The client comes from
 * a scope opened with saved settings, but every call passes its own settings with the secret key,
 * so one client serves both the test and the live merchant.
 */
using System.Net;
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.Extensions.DependencyInjection;

namespace NetsEasyCheckout.Tests;

[Collection("plugin")]
public class ApiClientTests
{
    private readonly PluginHost _host;
    private readonly NetsEasyCheckoutSettings _settings = new() { SecretKey = PluginHost.TestSecretKey };

    public ApiClientTests(PluginHost host) => _host = host;

    private INetsEasyApiClient Client(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<INetsEasyApiClient>();

    /// <summary>
    /// The order amount and its summary items are both built from amount, so they agree. The
    /// merchant reference is a fresh GUID on every call.
    /// </summary>
    private static NetsEasyCreatePaymentRequest Request(long amount) => new()
    {
        Order = new NetsEasyOrder { Amount = (int)amount, Currency = "DKK", Reference = "1001", Items = NetsEasyOrderItemsBuilder.MakeSummaryItems("1001", amount) },
        Checkout = new NetsEasyCheckoutSection { ReturnUrl = "https://shop.test/return", CancelUrl = "https://shop.test/cancel" },
        MyReference = Guid.NewGuid().ToString("D")
    };

    [Fact]
    public async Task ErrorAnswers_AreRaisedAsTheExceptionTheCallersBranchOn()
    {
        using var scope = await _host.ScopeAsync(_settings);
        var client = Client(scope);

        var wrongKey = new NetsEasyCheckoutSettings { SecretKey = "test-secret-key-unknown" };
        var unauthorized = await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync(Guid.NewGuid().ToString(), wrongKey));
        Assert.True(unauthorized.IsUnauthorized);

        // A live key with its prefix swapped to test is not a known test key, so the gateway
        // refuses it just as it refuses an unknown key.
        var liveKeyOnTest = new NetsEasyCheckoutSettings { SecretKey = PluginHost.LiveSecretKey.Replace("live-", "test-") };
        Assert.True((await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync(Guid.NewGuid().ToString(), liveKeyOnTest))).IsUnauthorized);

        var notFound = await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync(Guid.NewGuid().ToString("N"), _settings));
        Assert.True(notFound.IsNotFound);

        var live = new NetsEasyCheckoutSettings { SecretKey = PluginHost.LiveSecretKey };
        // Creates a live payment of 1000 and pays it on the hosted page. It then charges 1001, one
        // more than was reserved, to get a bad request whose message names the amount.
        var created = await client.CreatePaymentAsync(Request(1000), live);
        await PluginHost.PayAsync(created.HostedPaymentPageUrl);
        var tooMuch = await Assert.ThrowsAsync<NetsEasyException>(() => client.ChargeAsync(created.PaymentId, new NetsEasyChargeRequest { Amount = 1001 }, live, "k"));
        Assert.True(tooMuch.IsBadRequest);
        Assert.Contains("amount", tooMuch.Message);

        // Settings with no secret key at all are also reported as unauthorized.
        var missingKey = await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync("x", new NetsEasyCheckoutSettings()));
        Assert.True(missingKey.IsUnauthorized);
    }
}
