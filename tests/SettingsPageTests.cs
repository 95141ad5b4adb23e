/*
 * Drives the plug-in's admin settings page over HTTP through the shared shop fixture, as an
 * admin's browser would, and checks both the page that comes back and the settings stored through
 * ISettingService. SubmitAsync posts a complete form filled with the test merchant's keys and zero
 * mode ids, names the pressed button as one more field, and follows a single redirect, so each
 * call returns the page shown next. OpenAsync does the same for a GET. All classes in the "shop"
 * collection run against one shop and one settings store, so values saved here are seen by later
 * tests.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace NetsEasyCheckout.Tests;

/// <summary>The admin settings page of the plug-in, used in the started shop as the admin does.</summary>
[Collection("shop")]
public class SettingsPageTests
{
    /// <summary>
    /// Relative to the client's base address; a store scope is chosen by appending a query such as
    /// "?storeScope=1".
    /// </summary>
    private const string Page = "Admin/NetsEasyCheckoutSettings/Configure";
    private const string TestSecretKey = ShopHost.TestSecretKey;
    private const string TestCheckoutKey = ShopHost.TestCheckoutKey;
    private readonly ShopHost _shop;

    public SettingsPageTests(ShopHost shop) => _shop = shop;

    /// <summary>
    /// Resolved from the root provider on each access, so every read goes back to the settings
    /// service rather than to a copy held by the test.
    /// </summary>
    private ISettingService Settings => _shop.Services.GetRequiredService<ISettingService>();

    /// <summary>Posts the settings form with a button; the answer is the page shown next.</summary>
    private async Task<string> SubmitAsync(string button, string secretKey = TestSecretKey, string checkoutKey = TestCheckoutKey,
        bool sandbox = true, string query = "", params (string Name, string Value)[] more)
    {
        // The pressed button is posted as a field named after itself, for example save=save, as a
        // submit button's name and value would be sent.
        var form = new Dictionary<string, string>
        {
            ["UseSandbox"] = sandbox.ToString(), ["SecretKey"] = secretKey, ["CheckoutKey"] = checkoutKey,
            ["CreateOrderModeId"] = "0", ["IntegrationTypeId"] = "0", ["TransactModeId"] = "0", ["AdditionalFee"] = "0",
            [button] = button
        };
        // Extra fields replace defaults of the same name, so ("AdditionalFee", "5") posts 5
        // instead of 0.
        foreach (var (name, value) in more)
            form[name] = value;
        var response = await _shop.Client.PostAsync(Page + query, new FormUrlEncodedContent(form));
        // The client never follows redirects itself, so one redirect is followed here; a page that
        // redirects again would come back as the body of that second redirect.
        if (response.Headers.Location != null)
            response = await _shop.Client.GetAsync(response.Headers.Location);
        return await response.Content.ReadAsStringAsync();
    }

    private async Task<string> OpenAsync(string url = Page)
    {
        var response = await _shop.Client.GetAsync(url);
        if (response.Headers.Location != null)
            response = await _shop.Client.GetAsync(response.Headers.Location);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Configure_ShowsTheSettingsLicenceAndWarnings_ForAllStoresAndOneStore()
    {
        // A save first, so the page shows the stored test secret key and reports the test API
        // mode.
        await SubmitAsync("save");
        var page = await OpenAsync();
        Assert.Contains("IPayment/FromNetsEasyWebhook", page);
        Assert.Contains("id=\"api-mode\">Test", page);
        Assert.Contains("id=\"licence-status\">Unregistered", page);
        Assert.Contains(">Hosted payment page</option>", page);
        Assert.Contains(await TextAsync("NetsEasyCheckout.Fields.WebhookUrl.Warning"), page);
        // Scope "all stores" renders no per-store override checkboxes; scope 1 renders one for the
        // secret key.
        Assert.DoesNotContain("_OverrideForStore", page);

        Assert.Contains("SecretKey_OverrideForStore", await OpenAsync(Page + "?storeScope=1"));
    }

    [Fact]
    public async Task Save_KeepsPerStoreValuesApart_AndSavesTheLocalizedTip()
    {
        // The localized tip for language 1 is sent as an indexed Locales entry next to the default
        // tip.
        await SubmitAsync("save", more: new[] { ("RedirectionTip", "You pay at Nets Easy"), ("Locales[0].LanguageId", "1"), ("Locales[0].RedirectionTip", "Sie zahlen bei Nets Easy") });
        await SubmitAsync("save", query: "?storeScope=1", more: new[] { ("AdditionalFee", "5"), ("AdditionalFee_OverrideForStore", "true") });
        // A fee that is not a number comes back with the validation summary instead of being
        // saved.
        Assert.Contains("validation-summary-errors", await SubmitAsync("save", query: "?storeScope=1", more: new[] { ("AdditionalFee", "abc"), ("AdditionalFee_OverrideForStore", "true") }));

        // The rejected post left both values as they were: 0 for all stores and 5 for store 1.
        Assert.Equal(0m, (await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>()).AdditionalFee);
        Assert.Equal(5m, (await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>(1)).AdditionalFee);
        using var scope = _shop.Services.CreateScope();
        var localization = scope.ServiceProvider.GetRequiredService<Nop.Services.Localization.ILocalizationService>();
        Assert.Equal("Sie zahlen bei Nets Easy", await localization.GetLocalizedSettingAsync(new NetsEasyCheckoutSettings(), x => x.RedirectionTip, 1, 0, false, false));

        // The storefront's payment step shows the tip saved for all stores.
        Assert.Contains("You pay at Nets Easy", await PaymentStepAsync());
        await SubmitAsync("save", query: "?storeScope=1");
    }

    [Fact]
    public async Task Save_DetectsTheEnvironmentOfAKeyWithoutPrefix_AndWarnsOfWrongEnvironmentAndMismatchedKeys()
    {
        // The test key without its "test-" prefix, posted with sandbox off: the page warns about
        // the missing prefix, and the stored key gets the prefix back with UseSandbox switched on.
        var detected = await SubmitAsync("save", secretKey: TestSecretKey["test-".Length..], sandbox: false);
        Assert.Contains(await TextAsync("NetsEasyCheckout.Missing.Prefix.Sandbox"), detected);
        var saved = await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>();
        Assert.Equal((TestSecretKey, true), (saved.SecretKey, saved.UseSandbox));

        // A key with neither known prefix is reported as unrecognized.
        Assert.Contains(await TextAsync("NetsEasyCheckout.API.Unrecognized"), await SubmitAsync("save", secretKey: "secret-key-unknown"));
        // A test key posted with sandbox off triggers the wrong-settings warning, and a live
        // checkout key beside a test secret key triggers the key-mismatch warning.
        Assert.Contains(await TextAsync("NetsEasyCheckout.WrongSettings"), await SubmitAsync("save", sandbox: false));
        Assert.Contains(await TextAsync("NetsEasyCheckout.Keys"), await SubmitAsync("save", checkoutKey: "live-checkout-key-9e4c2a7f1b3d5c7e9a1f3b5d7c9e1a3f"));
        // A save with the default test keys and sandbox on shows neither warning.
        var clean = await SubmitAsync("save");
        Assert.DoesNotContain(await TextAsync("NetsEasyCheckout.WrongSettings"), clean);
        Assert.DoesNotContain(await TextAsync("NetsEasyCheckout.Keys"), clean);
    }

    /// <summary>
    /// HTML-encoded by the shop host, so the text compares equal to what the page renders.
    /// </summary>
    private Task<string> TextAsync(string key) => _shop.TextAsync(key);

    /// <summary>A cart with the plug-in chosen as payment method; the answer is the checkout's payment step.</summary>
    private async Task<string> PaymentStepAsync()
    {
        await _shop.Client.PostAsync("cart/add/1", null);
        await _shop.Client.PostAsync("checkout", new FormUrlEncodedContent(new Dictionary<string, string> { ["paymentMethod"] = PluginLog.SystemName }));
        return await OpenAsync("checkout/paymentinfo");
    }

    [Fact]
    public async Task RegenerateWebhookSecret_SavesANewSecret()
    {
        await SubmitAsync("save");
        var before = (await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>()).WebhookSecret;
        await SubmitAsync("regeneratewebhooksecret");
        var after = (await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>()).WebhookSecret;
        Assert.NotEqual(before, after);
        Assert.Equal(32, after.Length);
    }

    [Fact]
    public async Task TestConnection_KeyNotSet_Success_EnvironmentMismatch()
    {
        // An empty secret key is saved first, so testing the connection reports that the key is
        // not set.
        await SubmitAsync("save", secretKey: "");
        Assert.Contains(await TextAsync("NetsEasyCheckout.APIKey.NotSet"), await SubmitAsync("testconnection"));

        await SubmitAsync("save");
        Assert.Contains(await TextAsync("NetsEasyCheckout.Connection.Success"), await SubmitAsync("testconnection"));

        // The key is changed through the settings service, which skips the form's prefix check;
        // the connection test then reports an environment mismatch.
        var settings = await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>();
        settings.SecretKey = "test-secret-key-of-another-merchant";
        await Settings.SaveSettingAsync(settings);
        Assert.Contains(await TextAsync("NetsEasyCheckout.Connection.EnvironmentMismatch"), await SubmitAsync("testconnection"));
        // Puts the test merchant's key back for later tests.
        await SubmitAsync("save");
    }

    [Fact]
    public async Task Log_IsWrittenWithDebugInfo_KeysAndWebhookSecretsMasked_DownloadedAndCleared()
    {
        // With debug info on, both the connection test and the direct API call below are written
        // to the log.
        await SubmitAsync("save", more: ("showDebugInfo", "true"));
        await SubmitAsync("testconnection");
        using (var scope = _shop.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<INetsEasyApiClient>().CreatePaymentAsync(new NetsEasyCreatePaymentRequest
            {
                Order = new NetsEasyOrder { Amount = 100, Currency = "DKK", Items = NetsEasyOrderItemsBuilder.MakeSummaryItems("1", 100) },
                Checkout = new NetsEasyCheckoutSection { ReturnUrl = "https://shop.test/return" },
                Notifications = new NetsEasyNotifications { WebHooks = new() { new NetsEasyWebhook { EventName = "payment.charge.created", Url = "https://shop.test/hook", Authorization = "WebhookSecretValue42" } } }
            }, await Settings.LoadSettingAsync<NetsEasyCheckoutSettings>());
        // The log's content is read from the admin download action.
        var log = await (await _shop.Client.GetAsync("Admin/NetsEasyCheckoutSettings/GetLogFile")).Content.ReadAsStringAsync();
        Assert.Contains("Nets Easy request: GET https://test.api.dibspayment.eu/v1/payments/", log);
        // Neither the secret key nor the webhook's authorization value may appear in the log; the
        // authorization field is written as asterisks.
        Assert.DoesNotContain(TestSecretKey, log);
        Assert.DoesNotContain("WebhookSecretValue42", log);
        Assert.Contains("\"authorization\":\"*****\"", log);

        // Debug info is switched off again and the log is cleared; afterwards the download answers
        // with a redirect instead of a file.
        await SubmitAsync("save", more: ("showDebugInfo", "false"));
        await _shop.Client.GetAsync("Admin/NetsEasyCheckoutSettings/ClearLogFile");
        Assert.NotNull((await _shop.Client.GetAsync("Admin/NetsEasyCheckoutSettings/GetLogFile")).Headers.Location);
    }

    [Fact]
    public async Task AnInstallation31DaysOld_ShowsTrialExpired_OnThePageAndThePaymentStep()
    {
        await OpenAsync();
        // The trial start file is resolved through the shop's file provider.
        var trialFile = _shop.Services.GetRequiredService<INopFileProvider>().MapPath(TestDataPlugin.TrialStartPath);
        var recorded = await File.ReadAllTextAsync(trialFile);
        // Moves the recorded trial start 31 days back, written in round-trip format.
        await File.WriteAllTextAsync(trialFile, DateTimeOffset.UtcNow.AddDays(-31).ToString("O"));
        try
        {
            Assert.Contains("id=\"licence-status\">TrialExpired", await OpenAsync());
            Assert.Contains("The trial period ended on ", await PaymentStepAsync());
        }
        finally
        {
            // Restored in finally, so a failed assertion still leaves the original start date for
            // later tests.
            await File.WriteAllTextAsync(trialFile, recorded);
        }
    }

    [Fact]
    public async Task ExtendTrial_IsRefused_AndTheLicenceMessageIsASystemWarning()
    {
        // Extending the trial is refused, and the licence message appears under the system
        // warnings, prefixed with the plug-in's system name.
        Assert.Contains("The trial period of this store cannot be extended.", await OpenAsync("Admin/NetsEasyCheckoutSettings/ExtendTrial"));
        Assert.Contains(PluginLog.SystemName + ": ", await OpenAsync("Admin/System/Warnings"));
    }
}
