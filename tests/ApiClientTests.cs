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

    private static NetsEasyCreatePaymentRequest Request(long amount, string returnUrl, string embeddedUrl, bool charge = false) => new()
    {
        Order = new NetsEasyOrder { Amount = (int)amount, Currency = "DKK", Reference = "1001", Items = NetsEasyOrderItemsBuilder.MakeSummaryItems("1001", amount) },
        Checkout = new NetsEasyCheckoutSection { ReturnUrl = returnUrl, Url = embeddedUrl, CancelUrl = returnUrl == null ? null : "https://shop.test/cancel", Charge = charge },
        MyReference = Guid.NewGuid().ToString("D")
    };

    [Fact]
    public async Task HostedPayment_IsCreatedReadPaidChargedRefundedAndReferenced()
    {
        using var scope = await _host.ScopeAsync(_settings);
        var client = Client(scope);
        var request = Request(20000, "https://shop.test/return", null);

        var created = await client.CreatePaymentAsync(request, _settings);
        Assert.StartsWith("https://", created.HostedPaymentPageUrl);

        var payment = await client.GetPaymentAsync(created.PaymentId, _settings);
        Assert.Equal((20000L, "DKK", request.MyReference, 0L), (payment.OrderDetails.Amount, payment.Currency, payment.MyReference, payment.Reserved));
        Assert.Equal("https://shop.test/return", payment.Checkout.Url);
        Assert.True(payment.ExpiresAt > DateTime.UtcNow);

        Assert.Equal("https://shop.test/return?paymentId=" + created.PaymentId, await PluginHost.PayAsync(created.HostedPaymentPageUrl));
        Assert.Equal(20000L, (await client.GetPaymentAsync(created.PaymentId, _settings)).Reserved);

        var first = await client.ChargeAsync(created.PaymentId, new NetsEasyChargeRequest { Amount = 5000 }, _settings, "charge-1");
        var again = await client.ChargeAsync(created.PaymentId, new NetsEasyChargeRequest { Amount = 5000 }, _settings, "charge-1");
        Assert.Equal(first.ChargeId, again.ChargeId);
        await client.ChargeAsync(created.PaymentId, new NetsEasyChargeRequest { Amount = 15000 }, _settings, "charge-2");

        await client.RefundChargeAsync(first.ChargeId, new NetsEasyRefundRequest { Amount = 5000 }, _settings, "refund-1");
        await client.RefundPaymentAsync(created.PaymentId, new NetsEasyRefundRequest { Amount = 1000 }, _settings, "refund-2");
        await client.UpdateReferenceInformationAsync(created.PaymentId, new NetsEasyReferenceInformationRequest { Reference = "1002", CheckoutUrl = "https://shop.test/order/1002" }, _settings);

        payment = await client.GetPaymentAsync(created.PaymentId, _settings);
        Assert.Equal((20000L, 6000L, 2, "1002"), (payment.Charged, payment.Refunded, payment.Refunds.Count, payment.OrderDetails.Reference));
        Assert.True(payment.HasCharge(first.ChargeId));
    }

    [Fact]
    public async Task EmbeddedPayment_HasNoHostedUrl_IsPaidAndTheRestCancelled()
    {
        using var scope = await _host.ScopeAsync(_settings);
        var client = Client(scope);

        var created = await client.CreatePaymentAsync(Request(10000, null, "https://shop.test/checkout"), _settings);
        Assert.Null(created.HostedPaymentPageUrl);

        Assert.Equal("https://shop.test/checkout?paymentId=" + created.PaymentId, await PluginHost.PayAsync(_host.HostedPageBase + created.PaymentId));

        await client.ChargeAsync(created.PaymentId, new NetsEasyChargeRequest { Amount = 4000 }, _settings, null);
        var ex = await Assert.ThrowsAsync<NetsEasyException>(() => client.CancelAsync(created.PaymentId, new NetsEasyCancelRequest { Amount = 6000 }, _settings));
        Assert.True(ex.IsBadRequest);

        var reserved = await client.CreatePaymentAsync(Request(3000, "https://shop.test/r", null), _settings);
        await PluginHost.PayAsync(reserved.HostedPaymentPageUrl);
        await client.CancelAsync(reserved.PaymentId, new NetsEasyCancelRequest { Amount = 3000 }, _settings);
        Assert.Equal(3000L, (await client.GetPaymentAsync(reserved.PaymentId, _settings)).Cancelled);
    }

    [Fact]
    public async Task ChargeOnCreate_ChargesWhenTheCustomerPays()
    {
        using var scope = await _host.ScopeAsync(_settings);
        var client = Client(scope);
        var created = await client.CreatePaymentAsync(Request(2500, "https://shop.test/return", null, charge: true), _settings);
        await PluginHost.PayAsync(created.HostedPaymentPageUrl);
        Assert.Equal(2500L, (await client.GetPaymentAsync(created.PaymentId, _settings)).Charged);
    }

    [Fact]
    public async Task CancelOnTheHostedPage_SendsToCancelUrl_AndTerminates()
    {
        using var scope = await _host.ScopeAsync(_settings);
        var client = Client(scope);
        var created = await client.CreatePaymentAsync(Request(2500, "https://shop.test/return", null), _settings);
        Assert.Equal("https://shop.test/cancel", await PluginHost.PayAsync(created.HostedPaymentPageUrl, "cancel"));
        Assert.NotNull((await client.GetPaymentAsync(created.PaymentId, _settings)).Terminated);
    }

    [Fact]
    public async Task ErrorAnswers_AreRaisedAsTheExceptionTheCallersBranchOn()
    {
        using var scope = await _host.ScopeAsync(_settings);
        var client = Client(scope);

        var wrongKey = new NetsEasyCheckoutSettings { SecretKey = "test-secret-key-unknown" };
        var unauthorized = await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync(Guid.NewGuid().ToString(), wrongKey));
        Assert.True(unauthorized.IsUnauthorized);

        var liveKeyOnTest = new NetsEasyCheckoutSettings { SecretKey = PluginHost.LiveSecretKey.Replace("live-", "test-") };
        Assert.True((await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync(Guid.NewGuid().ToString(), liveKeyOnTest))).IsUnauthorized);

        var notFound = await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync(Guid.NewGuid().ToString("N"), _settings));
        Assert.True(notFound.IsNotFound);

        var live = new NetsEasyCheckoutSettings { SecretKey = PluginHost.LiveSecretKey };
        var created = await client.CreatePaymentAsync(Request(1000, "https://shop.test/return", null), live);
        await PluginHost.PayAsync(created.HostedPaymentPageUrl);
        var tooMuch = await Assert.ThrowsAsync<NetsEasyException>(() => client.ChargeAsync(created.PaymentId, new NetsEasyChargeRequest { Amount = 1001 }, live, "k"));
        Assert.True(tooMuch.IsBadRequest);
        Assert.Contains("amount", tooMuch.Message);

        var missingKey = await Assert.ThrowsAsync<NetsEasyException>(() => client.GetPaymentAsync("x", new NetsEasyCheckoutSettings()));
        Assert.True(missingKey.IsUnauthorized);
    }
}
