using MelveVo.Plugin.Payments.NetsEasyCheckout;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Localization;

namespace NetsEasyCheckout.Tests;

[Collection("plugin")]
public class LocaleResourcesTests
{
    private readonly PluginHost _host;

    public LocaleResourcesTests(PluginHost host) => _host = host;

    [Fact]
    public async Task InstallUpdateUninstall_PutInCompleteAndRemoveTheTexts()
    {
        var localization = _host.Services.GetRequiredService<ILocalizationService>();
        var keys = new[]
        {
            "Plugins.Payments.NetsEasyCheckout.Checkout.Warning.PaymentIsExpired", "Payment.Warning.ButtonText",
            "MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.Cart.Empty", "Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SecretKey",
            "Plugins.ZENDATRA.NetsEasy.SecretKeyNotSet", "NetsEasyCheckout.Connection.Success",
            NetsEasyDefaults.ResourcePrefix + NetsEasyLocales.CheckoutInvalid, NetsEasyDefaults.ResourcePrefix + NetsEasyPaymentDefaults.ERROR_CALC_TOTAL.Key
        };

        await InstallLocaleResources.InstallAsync();
        foreach (var key in keys)
            Assert.NotEqual(key, await localization.GetResourceAsync(key));
        Assert.Equal(NetsEasyPaymentDefaults.ERROR_CALC_TOTAL.Value, await localization.GetResourceAsync(keys[^1]));

        // an admin changed one text, another went missing
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["NetsEasyCheckout.Connection.Success"] = "Connected." });
        await localization.DeleteLocaleResourcesAsync(new List<string> { "Payment.Warning.ButtonText" });
        await InstallLocaleResources.UpdateAsync();
        Assert.Equal("Connected.", await localization.GetResourceAsync("NetsEasyCheckout.Connection.Success"));
        Assert.Equal("Go back", await localization.GetResourceAsync("Payment.Warning.ButtonText"));

        await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);
        foreach (var key in keys)
            Assert.Equal(key, await localization.GetResourceAsync(key));

        await InstallLocaleResources.InstallAsync();
    }
}
