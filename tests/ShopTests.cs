/*
 * Runs the storefront checkout, the gateway's webhook, and the admin order and plug-in actions
 * against the shared shop fixture, with a cookie-keeping client acting as the customer's browser.
 * SettingsAsync stores the test merchant's keys together with the order mode, integration type and
 * transact mode of each case, then applies an optional override. FollowAsync walks redirects until
 * it reaches a page or leaves the shop; at that point PluginHost.PayAsync acts on the gateway's
 * page and returns the address it sends the browser back to. Orders are found from the id at the
 * end of the completed page's address. GatewayApi and NotifyAsync act as the gateway's side,
 * changing a payment and then posting webhook events to the shop.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace NetsEasyCheckout.Tests;

/// <summary>The storefront and admin order jobs, run in the started shop as a customer's browser and an admin do.</summary>
[Collection("shop")]
public class ShopTests
{
    private const string TestSecretKey = ShopHost.TestSecretKey;
    private readonly ShopHost _shop;

    public ShopTests(ShopHost shop) => _shop = shop;

    /// <summary>
    /// The settings are loaded, given the test merchant's keys with payment info shown and debug
    /// info off, then passed to more and saved. Because more runs last, a case can still override
    /// any of these values, for example by clearing SecretKey.
    /// </summary>
    private async Task<NetsEasyCheckoutSettings> SettingsAsync(CreateOrderMode mode, NetsEasyIntegrationType type = NetsEasyIntegrationType.HostedPaymentPage,
        TransactMode transact = TransactMode.Authorize, Action<NetsEasyCheckoutSettings> more = null)
    {
        var service = _shop.Services.GetRequiredService<ISettingService>();
        var settings = await service.LoadSettingAsync<NetsEasyCheckoutSettings>();
        (settings.CreateOrderMode, settings.IntegrationType, settings.TransactMode) = (mode, type, transact);
        (settings.SecretKey, settings.CheckoutKey, settings.SkipPaymentInfo, settings.showDebugInfo) = (TestSecretKey, ShopHost.TestCheckoutKey, false, false);
        more?.Invoke(settings);
        await service.SaveSettingAsync(settings);
        return settings;
    }

    /// <summary>
    /// Each tuple becomes one urlencoded form field; with no tuples an empty form is posted.
    /// </summary>
    private Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] form) =>
        _shop.Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value))));

    /// <summary>Follows the redirects inside the shop; stops at a page or at an address outside the shop.</summary>
    private async Task<(string Url, string Body)> FollowAsync(HttpResponseMessage response)
    {
        // Starts at the address that was requested, so a response that is not a redirect returns
        // that address with its body.
        var url = response.RequestMessage.RequestUri.ToString();
        // Only 301 and 302 are followed (Redirect and Found are the same code); any other status
        // ends the loop and its body is returned.
        while (response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found or HttpStatusCode.MovedPermanently)
        {
            // A relative Location is resolved against the address that produced it.
            url = new Uri(response.RequestMessage.RequestUri, response.Headers.Location).ToString();
            // An address outside the shop, such as the gateway's hosted page, is returned with a
            // null body, so the test can act on it there.
            if (!url.StartsWith(_shop.BaseAddress))
                return (url, null);
            response = await _shop.Client.GetAsync(url);
        }

        return (url, await response.Content.ReadAsStringAsync());
    }

    private async Task<(string Url, string Body)> BrowseAsync(string url) => await FollowAsync(await _shop.Client.GetAsync(url));

    /// <summary>A cart with the given product and the plug-in chosen as payment method.</summary>
    private async Task CartAsync(int productId = 1)
    {
        // Product 1 unless given; CartAsync(2) adds product 2 to whatever the cart already holds.
        await PostAsync($"cart/add/{productId}");
        await PostAsync("checkout", ("paymentMethod", PluginLog.SystemName));
    }

    private async Task<Order> OrderAsync(string completedUrl)
    {
        using var scope = _shop.Services.CreateScope();
        // The order id is the last path segment, for example ".../checkout/completed/17" gives 17.
        return await scope.ServiceProvider.GetRequiredService<IOrderService>().GetOrderByIdAsync(int.Parse(completedUrl.Split('/').Last()));
    }

    /// <summary>The customer pays (or cancels) on the gateway's page and comes back to the shop.</summary>
    private async Task<(string Url, string Body)> PayAsync(string gatewayPage, string action = "pay") =>
        await BrowseAsync(await PluginHost.PayAsync(gatewayPage.Split('?')[0], action));

    /// <summary>The gateway's API as the merchant's own tools call it (a change made at the gateway).</summary>
    private HttpClient GatewayApi()
    {
        // Calls go straight to the gateway's loopback address, outside the shop's cookie client.
        var gateway = new HttpClient { BaseAddress = new Uri(_shop.GatewayUrl) };
        // The Host header names the gateway's test API host.
        gateway.DefaultRequestHeaders.Host = "test.api.dibspayment.eu";
        // The secret key is sent as the raw Authorization header, with no scheme.
        gateway.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", TestSecretKey);
        return gateway;
    }

    /// <summary>The gateway notifies the shop's webhook of an event of the payment.</summary>
    private async Task<HttpStatusCode> NotifyAsync(string paymentId, string secret, string eventName = "payment.reservation.created.v2")
    {
        // Posted by a separate client without cookies, so the call carries no customer session.
        using var request = new HttpRequestMessage(HttpMethod.Post, "IPayment/FromNetsEasyWebhook")
        {
            Content = new StringContent($"{{\"id\":\"{Guid.NewGuid():N}\",\"event\":\"{eventName}\",\"data\":{{\"paymentId\":\"{paymentId}\"}}}}")
        };
        request.Headers.TryAddWithoutValidation("Authorization", secret);
        using var gateway = new HttpClient { BaseAddress = new Uri(_shop.BaseAddress) };
        return (await gateway.SendAsync(request)).StatusCode;
    }

    /// <summary>The payment id at the end of a gateway page's address.</summary>
    private static string PaymentIdOf(string gatewayPage) => gatewayPage.Split('?')[0].Split('/').Last();

    /// <summary>
    /// The answer is JSON; the cases read redirectUrl, paymentId or error from it.
    /// </summary>
    private async Task<JsonNode> StartPaymentAsync() =>
        JsonNode.Parse(await (await PostAsync("IPayment/MelveVoNetsEasyStart", ("pageUrl", _shop.BaseAddress + "checkout/paymentinfo"))).Content.ReadAsStringAsync());

    [Fact]
    public async Task OrderBeforePayment_HostedPage_ReopenedAttemptReused_AndCompletedOneGoesToCheckoutCompleted()
    {
        // Debug info is on, so the payment request can be checked in the log below.
        await SettingsAsync(CreateOrderMode.BeforePayment, more: s => s.showDebugInfo = true);
        await CartAsync();

        // The confirm response's Location is the shop's redirect handler; following it ends on the
        // gateway's hosted page, whose address ends with the language parameter.
        var confirm = await PostAsync("checkout/confirm");
        var redirectHandler = confirm.Headers.Location.ToString();
        var (hostedPage, _) = await FollowAsync(confirm);
        Assert.StartsWith(_shop.HostedPageBase, hostedPage);
        Assert.EndsWith("language=en-US", hostedPage);
        var log = await _shop.Client.GetStringAsync("Admin/NetsEasyCheckoutSettings/GetLogFile");
        // The logged request carries the customer's phone split into prefix and number.
        Assert.Contains("\"phoneNumber\":{\"prefix\":\"+45\",\"number\":\"12345678\"}", log);
        // Opening the handler again before payment returns the same hosted page, so the attempt is
        // reused instead of a new payment being created.
        Assert.Equal(hostedPage, (await BrowseAsync(redirectHandler)).Url);

        // Paid at the gateway with no return to the shop; a later visit to the handler finds the
        // payment and goes to checkout completed.
        await PluginHost.PayAsync(hostedPage.Split('?')[0], cardNumber: "5500 0000 0000 0004");
        var (completed, body) = await BrowseAsync(redirectHandler);
        Assert.Contains("/checkout/completed/", completed);
        Assert.Contains("Authorized", body);
        var order = await OrderAsync(completed);
        // The order records the payment id and the transaction code the test expects for the card
        // used.
        Assert.Equal((PaymentIdOf(hostedPage), "MasterCard"), (order.AuthorizationTransactionId, order.AuthorizationTransactionCode));
    }

    [Fact]
    public async Task OrderBeforePayment_Embedded_RendersTheCheckout_AndAChargedPaymentMarksThePaid()
    {
        await SettingsAsync(CreateOrderMode.BeforePayment, NetsEasyIntegrationType.EmbeddedCheckout, TransactMode.AuthorizeAndCapture);
        await CartAsync();

        // With the embedded type, confirm ends on the shop's embedded page, which holds the 32-hex
        // payment id, the checkout key and the gateway's script.
        var (embeddedPage, body) = await FollowAsync(await PostAsync("checkout/confirm"));
        Assert.Contains("IPayment/MelveVoNetsEasyEmbedded/", embeddedPage);
        var paymentId = System.Text.RegularExpressions.Regex.Match(body, "paymentId: \"([0-9a-f]{32})\"").Groups[1].Value;
        Assert.Contains(ShopHost.TestCheckoutKey, body);
        // GetLeftPart(UriPartial.Authority) drops "/hpp/", leaving the gateway's https scheme,
        // host and port.
        Assert.Contains(new Uri(_shop.HostedPageBase).GetLeftPart(UriPartial.Authority) + "/v1/checkout.js", body);

        var (completed, _) = await PayAsync(_shop.HostedPageBase + paymentId);
        // AuthorizeAndCapture with the order made before payment marks the order Paid.
        Assert.Equal(PaymentStatus.Paid, (await OrderAsync(completed)).PaymentStatus);
    }

    [Fact]
    public async Task OrderAfterPayment_HostedPage_ReusesTheAttempt_AndCreatesTheOrderOnReturn()
    {
        await SettingsAsync(CreateOrderMode.AfterPayment, transact: TransactMode.AuthorizeAndCapture);
        await CartAsync();
        // With the order made after payment, the payment info page shows the start element instead
        // of redirecting.
        Assert.Contains("nets-easy-start", (await BrowseAsync("checkout/paymentinfo")).Body);

        var first = (string)(await StartPaymentAsync())["redirectUrl"];
        // A second start with the same cart returns the same hosted page address.
        Assert.Equal(first, (string)(await StartPaymentAsync())["redirectUrl"]);

        var (completed, body) = await PayAsync(first);
        Assert.Contains("Paid", body);
        var order = await OrderAsync(completed);
        Assert.Equal(PaymentIdOf(first), order.AuthorizationTransactionId);
    }

    [Fact]
    public async Task OrderAfterPayment_Embedded_ReturnWithPaymentIdOnTheShopPageCreatesTheOrder()
    {
        await SettingsAsync(CreateOrderMode.AfterPayment, NetsEasyIntegrationType.EmbeddedCheckout);
        await CartAsync();
        var started = await StartPaymentAsync();

        // The embedded checkout returns to the shop's payment info page with the payment id as a
        // query parameter; browsing there creates the order.
        var back = await PluginHost.PayAsync(_shop.HostedPageBase + (string)started["paymentId"]);
        Assert.Equal(_shop.BaseAddress + "checkout/paymentinfo?paymentId=" + started["paymentId"], back);
        var (completed, _) = await BrowseAsync(back);
        Assert.Equal(PaymentStatus.Authorized, (await OrderAsync(completed)).PaymentStatus);
    }

    [Fact]
    public async Task OrderAfterPayment_Embedded_AnOlderAttemptPaidInAnotherTabCreatesItsOrder()
    {
        await SettingsAsync(CreateOrderMode.AfterPayment, NetsEasyIntegrationType.EmbeddedCheckout);
        await CartAsync();
        var older = (string)(await StartPaymentAsync())["paymentId"];
        // Adding product 2 changes the cart, and the next start returns a different payment id.
        await CartAsync(2);
        Assert.NotEqual(older, (string)(await StartPaymentAsync())["paymentId"]);

        // A random payment id that is not one of the customer's attempts leaves the browser on the
        // payment info page.
        var notTheCustomers = "checkout/paymentinfo?paymentId=" + Guid.NewGuid().ToString("N");
        Assert.Equal(_shop.BaseAddress + notTheCustomers, (await BrowseAsync(notTheCustomers)).Url);

        // Paying the older attempt still creates an order for it.
        var (completed, _) = await BrowseAsync(await PluginHost.PayAsync(_shop.HostedPageBase + older));
        var order = await OrderAsync(completed);
        using var gateway = GatewayApi();
        // The gateway's amount in minor units; the order's stored amount must equal it, so the
        // order reflects the older attempt rather than the current cart.
        var amount = (long)JsonNode.Parse(await gateway.GetStringAsync($"v1/payments/{older}"))!["payment"]!["orderDetails"]!["amount"];
        using var scope = _shop.Services.CreateScope();
        var paidAmount = await scope.ServiceProvider.GetRequiredService<IGenericAttributeService>().GetAttributeAsync<string>(order, NetsEasyDefaults.AmountMinorAttribute);
        Assert.Equal((older, amount.ToString()), (order.AuthorizationTransactionId, paidAmount));
    }

    [Fact]
    public async Task Cancel_ShowsTheWarningOrTheRetryNotification_OrGoesToTheReturnOfACompletedPayment()
    {
        await SettingsAsync(CreateOrderMode.BeforePayment);
        await CartAsync();
        var (hostedPage, _) = await FollowAsync(await PostAsync("checkout/confirm"));
        // With the order made before payment, a cancel on the gateway's page returns to a shop
        // page whose text contains "cancelled".
        var (_, warning) = await PayAsync(hostedPage, "cancel");
        Assert.Contains("cancelled", warning);

        await SettingsAsync(CreateOrderMode.AfterPayment);
        await CartAsync();
        // With the order made after payment, a cancel returns to the home page with a warning
        // notification.
        var (home, notification) = await PayAsync((string)(await StartPaymentAsync())["redirectUrl"], "cancel");
        Assert.Equal(_shop.BaseAddress, home);
        Assert.Contains("notification warning", notification);

        //paid after all (another tab), then cancelled on the gateway's page
        var paidPage = (string)(await StartPaymentAsync())["redirectUrl"];
        // Paid at the gateway first, then cancelled on the same page: the return still goes to the
        // completed order of that payment.
        await PluginHost.PayAsync(paidPage.Split('?')[0]);
        var (completed, _) = await PayAsync(paidPage, "cancel");
        Assert.Equal(PaymentIdOf(paidPage), (await OrderAsync(completed)).AuthorizationTransactionId);
    }

    [Fact]
    public async Task PaymentMethod_HiddenWithoutSecretKey_WithItsFeeAndDescription()
    {
        // A fee of 10 marked as a percentage; the listed method shows its description and a "(fee
        // " label.
        await SettingsAsync(CreateOrderMode.BeforePayment, more: s => (s.AdditionalFee, s.AdditionalFeePercentage) = (10m, true));
        await PostAsync("cart/add/1");
        var listed = (await BrowseAsync("checkout")).Body;
        Assert.Contains(await _shop.TextAsync("Plugins.ZENDATRA.NetsEasy.PaymentMethodDescription"), listed);
        Assert.Contains("(fee ", listed);

        // With an empty secret key the plug-in is not listed, and the page falls back to its
        // no-payment-methods state.
        await SettingsAsync(CreateOrderMode.BeforePayment, more: s => s.SecretKey = "");
        Assert.Contains("no-payment-methods", (await BrowseAsync("checkout")).Body);
    }

    [Fact]
    public async Task ErrorPaths_ExpiredPayment_MissingCheckoutKey_CartWithWarnings_GatewayRefusal()
    {
        await SettingsAsync(CreateOrderMode.BeforePayment);
        await CartAsync();
        // The confirm response is kept while the secret key is switched to one the gateway
        // refuses, so following its redirect creates the payment with that key and shows the
        // formatted processing error.
        var confirm = await PostAsync("checkout/confirm");
        await SettingsAsync(CreateOrderMode.BeforePayment, more: s => s.SecretKey = "test-secret-key-of-another-merchant");
        var (_, refused) = await FollowAsync(confirm);
        Assert.Contains(string.Format(await _shop.TextAsync("Plugins.Payments.NetsEasyCheckout.Checkout.Warning.ErrorProcessingPayment"), "The Nets Easy secret key was rejected"), refused);

        await SettingsAsync(CreateOrderMode.AfterPayment);
        await CartAsync();
        // A hosted page cancelled at the gateway is not reused; the next start returns a new
        // address.
        var hostedPage = (string)(await StartPaymentAsync())["redirectUrl"];
        await PluginHost.PayAsync(hostedPage.Split('?')[0], "cancel");
        var pending = await StartPaymentAsync();
        Assert.NotEqual(hostedPage, (string)pending["redirectUrl"]);

        // Embedded checkout without a checkout key makes the payment info page name the missing
        // key.
        await SettingsAsync(CreateOrderMode.AfterPayment, NetsEasyIntegrationType.EmbeddedCheckout, more: s => s.CheckoutKey = "");
        Assert.Contains("checkout key", (await BrowseAsync("checkout/paymentinfo")).Body);

        await SettingsAsync(CreateOrderMode.AfterPayment);
        using (var scope = _shop.Services.CreateScope())
        {
            var settings = scope.ServiceProvider.GetRequiredService<ISettingService>();
            // A minimum order total of 100000 makes the start answer with an error instead of a
            // payment.
            await settings.SaveSettingAsync(new OrderSettings { MinOrderTotalAmount = 100000m, TermsOfServiceOnOrderConfirmPage = true });
            var error = (string)(await StartPaymentAsync())["error"];
            // The order settings are reset before the assertion, so a failure does not leave the
            // high minimum for later tests.
            await settings.SaveSettingAsync(new OrderSettings { TermsOfServiceOnOrderConfirmPage = true });
            Assert.StartsWith("The minimum order total amount is ", error);
        }
    }

    [Fact]
    public async Task Webhook_RefusesAWrongSecret_AndAppliesThePaymentToThePendingCheckout()
    {
        var settings = await SettingsAsync(CreateOrderMode.AfterPayment, transact: TransactMode.AuthorizeAndCapture);
        await CartAsync();
        // The payment id is the last segment of the hosted page address, before the query.
        var paymentId = PaymentIdOf((string)(await StartPaymentAsync())["redirectUrl"]);
        await PluginHost.PayAsync(_shop.HostedPageBase + paymentId);

        // A wrong secret in the Authorization header is answered 401; the installed webhook secret
        // is answered 200 and creates the order of the pending checkout.
        Assert.Equal(HttpStatusCode.Unauthorized, await NotifyAsync(paymentId, "WrongSecret0123456789"));
        Assert.Equal(HttpStatusCode.OK, await NotifyAsync(paymentId, settings.WebhookSecret));

        using var scope = _shop.Services.CreateScope();
        var orderService = scope.ServiceProvider.GetRequiredService<IOrderService>();
        // Single requires exactly one order with this payment id, so a duplicate order created by
        // the webhook would fail the test.
        var order = (await orderService.SearchOrdersAsync()).Single(o => o.AuthorizationTransactionId == paymentId);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        //refunds made at the gateway reach the order at the next notification
        using var gateway = GatewayApi();
        // Order total in minor units, for example 25.50 gives 2550.
        var total = (long)(order.OrderTotal * 100);
        // A refund of 1000 made at the gateway shows as PartiallyRefunded after the next
        // notification; refunding the rest, total minus 1000 (1550 in the example), shows as
        // Refunded.
        await gateway.PostAsJsonAsync($"v1/payments/{paymentId}/refunds", new { amount = 1000 });
        Assert.Equal(HttpStatusCode.OK, await NotifyAsync(paymentId, settings.WebhookSecret, "payment.refund.completed"));
        Assert.Equal(PaymentStatus.PartiallyRefunded, (await orderService.GetOrderByIdAsync(order.Id)).PaymentStatus);
        await gateway.PostAsJsonAsync($"v1/payments/{paymentId}/refunds", new { amount = total - 1000 });
        Assert.Equal(HttpStatusCode.OK, await NotifyAsync(paymentId, settings.WebhookSecret, "payment.refund.completed"));
        Assert.Equal(PaymentStatus.Refunded, (await orderService.GetOrderByIdAsync(order.Id)).PaymentStatus);
    }

    [Fact]
    public async Task Webhook_AppliesACancelAtTheGatewayToAnOrderMadeBeforePayment()
    {
        var settings = await SettingsAsync(CreateOrderMode.BeforePayment);
        await CartAsync();
        var (hostedPage, _) = await FollowAsync(await PostAsync("checkout/confirm"));
        var (completed, _) = await PayAsync(hostedPage);
        var order = await OrderAsync(completed);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        using var gateway = GatewayApi();
        // The whole authorized amount is cancelled at the gateway; the cancel notification then
        // voids the order that was created before payment.
        await gateway.PostAsJsonAsync($"v1/payments/{order.AuthorizationTransactionId}/cancels", new { amount = (long)(order.OrderTotal * 100) });
        Assert.Equal(HttpStatusCode.OK, await NotifyAsync(order.AuthorizationTransactionId, settings.WebhookSecret, "payment.cancel.created"));
        Assert.Equal(PaymentStatus.Voided, (await OrderAsync(completed)).PaymentStatus);
    }

    [Fact]
    public async Task PluginList_UninstallInstallAndUpdate()
    {
        using var scope = _shop.Services.CreateScope();
        var services = scope.ServiceProvider;
        var localization = services.GetRequiredService<Nop.Services.Localization.ILocalizationService>();
        var settings = services.GetRequiredService<ISettingService>();
        // Resource keys from several name groups, ending with one built from the resource prefix
        // and a default's key, whose default value is checked after install.
        var keys = new[]
        {
            "Plugins.Payments.NetsEasyCheckout.Checkout.Warning.PaymentIsExpired", "Payment.Warning.ButtonText",
            "MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.Cart.Empty", "Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SecretKey",
            "Plugins.ZENDATRA.NetsEasy.SecretKeyNotSet", "NetsEasyCheckout.Connection.Success",
            NetsEasyDefaults.ResourcePrefix + NetsEasyLocales.CheckoutInvalid, NetsEasyDefaults.ResourcePrefix + NetsEasyPaymentDefaults.ERROR_CALC_TOTAL.Key
        };

        // After uninstall, every key resolves to itself, which means no text is stored for it; the
        // plug-in also leaves the system warnings and the active payment methods, and its webhook
        // secret is gone.
        await PostAsync("Admin/Plugin/Uninstall", ("systemName", PluginLog.SystemName));
        foreach (var key in keys)
            Assert.Equal(key, await localization.GetResourceAsync(key));
        Assert.DoesNotContain(PluginLog.SystemName + ":", (await BrowseAsync("Admin/System/Warnings")).Body);
        Assert.DoesNotContain(PluginLog.SystemName, (await settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
        Assert.Null((await settings.LoadSettingAsync<NetsEasyCheckoutSettings>()).WebhookSecret);

        // Install stores a text for every key, makes the method active again and creates a
        // 32-character webhook secret.
        await PostAsync("Admin/Plugin/Install", ("systemName", PluginLog.SystemName));
        foreach (var key in keys)
            Assert.NotEqual(key, await localization.GetResourceAsync(key));
        Assert.Equal(NetsEasyPaymentDefaults.ERROR_CALC_TOTAL.Value, await localization.GetResourceAsync(keys[^1]));
        Assert.Contains(PluginLog.SystemName, (await settings.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
        var installed = await settings.LoadSettingAsync<NetsEasyCheckoutSettings>();
        Assert.Equal(32, installed.WebhookSecret.Length);

        //an admin changed one text, another went missing, the webhook secret is not valid
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["NetsEasyCheckout.Connection.Success"] = "Connected." });
        await localization.DeleteLocaleResourcesAsync(new List<string> { "Payment.Warning.ButtonText" });
        installed.WebhookSecret = "short";
        await settings.SaveSettingAsync(installed);
        // The update keeps the admin's text, restores the deleted one to its default and replaces
        // the short secret with a 32-character one.
        await PostAsync("Admin/Plugin/Update", ("systemName", PluginLog.SystemName));
        Assert.Equal("Connected.", await localization.GetResourceAsync("NetsEasyCheckout.Connection.Success"));
        Assert.Equal("Go back", await localization.GetResourceAsync("Payment.Warning.ButtonText"));
        Assert.Equal(32, (await settings.LoadSettingAsync<NetsEasyCheckoutSettings>()).WebhookSecret.Length);
    }

    [Fact]
    public async Task Admin_CapturesRefundsAndVoids()
    {
        await SettingsAsync(CreateOrderMode.BeforePayment);
        await CartAsync();
        // Following confirm stops at the hosted page, whose address is passed on to pay.
        var (completed, _) = await PayAsync((await FollowAsync(await PostAsync("checkout/confirm"))).Url);
        var order = await OrderAsync(completed);

        // Capture turns Authorized into Paid; a partial refund of 10.00 gives PartiallyRefunded,
        // and a full refund gives Refunded.
        await PostAsync($"Admin/Order/Capture/{order.Id}");
        Assert.Equal(PaymentStatus.Paid, (await OrderAsync(completed)).PaymentStatus);
        await PostAsync($"Admin/Order/PartialRefund/{order.Id}", ("amount", "10.00"));
        Assert.Equal(PaymentStatus.PartiallyRefunded, (await OrderAsync(completed)).PaymentStatus);
        await PostAsync($"Admin/Order/Refund/{order.Id}");
        Assert.Equal(PaymentStatus.Refunded, (await OrderAsync(completed)).PaymentStatus);

        // A second order, paid in the same way, is voided from admin while it is still authorized.
        await CartAsync();
        var (second, _) = await PayAsync((await FollowAsync(await PostAsync("checkout/confirm"))).Url);
        var secondOrder = await OrderAsync(second);
        await PostAsync($"Admin/Order/Void/{secondOrder.Id}");
        Assert.Equal(PaymentStatus.Voided, (await OrderAsync(second)).PaymentStatus);
    }
}
