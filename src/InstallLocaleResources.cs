/*
 * Keeps the plugin's English texts in one dictionary and drives three lifecycle steps from it:
 * installing writes every entry, updating writes only entries whose stored text is absent, and
 * uninstalling deletes them by key and then by plugin prefix. The dictionary is rebuilt on each
 * read of Resources, so each step works from a fresh copy and none shares state with another. The
 * localization service comes from the engine container rather than injection because the class is
 * static. Most keys carry the plugin prefix, but many are full literal keys, and several texts are
 * reused under two keys.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Models;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Installs, completes and removes the plugin's locale resources (English texts).
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Gets the English text of every resource key the plugin reads. The keys come from:
    /// Controllers/NetsEasyCheckoutController.Handlers.cs (GetLocaleStringAsync adds "Plugins.Payments.NetsEasyCheckout.";
    /// GetReturnTextAsync reads "Payment.Warning.ButtonText" as it is), Controllers/NetsEasyCheckoutSettingsController.cs,
    /// Components/NetsEasyCheckoutViewComponent.cs, NetsEasyCheckoutProcessor.cs, Models/ConfigurationModel.cs,
    /// Models/ResourceKeys.cs, NetsEasyLocales.cs, NetsEasyDefaults.cs (LocaleKeys, Localization, TestMode, LiveMode),
    /// Services/NetsEasyPaymentManager*.cs (its GetResourceAsync adds NetsEasyDefaults.ResourcePrefix), TestDataPlugin.cs,
    /// and the select lists of the settings enums (Domain/NetsEasyCheckoutConstants.cs).
    /// </summary>
    private static Dictionary<string, string> Resources
    {
        // Runs the whole initializer on every read and returns a new dictionary each time; a
        // caller that edits the result changes only its own copy, and UnInstallAsync reading
        // Resources.Keys builds one more copy.
        get
        {
            // Only keys written as prefix plus a suffix follow NetsEasyDefaults.ResourcePrefix;
            // keys written as full literals, such as the Admin., Enums. and Plugins.ZENDATRA.
            // ones, stay fixed whatever the prefix value is.
            var prefix = NetsEasyDefaults.ResourcePrefix;
            // Shared by the Checkout.Warning and Payment.Warning error keys so both show the same
            // text; because of the {0} placeholder, a string.Format call on it needs at least one
            // argument or it throws FormatException.
            var errorProcessingPayment = "An error occurred while processing the payment: {0}";
            // Shared by the prefixed and the unprefixed Payment.Warning.ButtonText keys, so the
            // return button reads the same whichever key is looked up.
            var returnText = "Go back";
            // Index initializers call the indexer setter, so a key produced twice, for example if
            // two constants resolved to the same string, keeps the later text without an error;
            // the default comparer is ordinal and case-sensitive, so keys differing only in letter
            // case would be two entries.
            var resources = new Dictionary<string, string>
            {
                // Licence and trial (TestDataPlugin, settings controller)
                [prefix + "Licence.Trial"] = "The plugin runs in its trial period, which ends on {0}.",
                [prefix + "Licence.TrialExpired"] = "The trial period ended on {0}. The payment method is not offered until the plugin is registered with a serial number.",
                [prefix + "Licence.Refused"] = "The licence server refused the request.",
                [prefix + "Licence.ServerUnreachable"] = "The licence server could not be reached: {0}",
                ["NetsEasyCheckout.ExtensionMessage"] = "The trial period has been extended.",

                // Storefront pages (NetsEasyCheckoutController.Handlers.cs)
                [prefix + "Checkout.Warning.PaymentIsNotCompleted"] = "The payment has not been completed.",
                [prefix + "Checkout.Warning.PaymentIsExpired"] = "The payment has expired.",
                [prefix + "Checkout.Warning.PaymentIsCancelled"] = "The payment has been cancelled.",
                [prefix + "Checkout.Warning.StatusIsUnknown"] = "The payment status is unknown.",
                [prefix + "Checkout.Button.Retry"] = "Retry",
                [prefix + "Checkout.Warning.OrderIsProcessed"] = "Order {0} has already been processed or cannot be paid ({1}).",
                [prefix + "Checkout.Warning.ErrorProcessingPayment"] = errorProcessingPayment,
                [prefix + "Payment.Warning.ErrorProcessingPayment"] = errorProcessingPayment,
                [prefix + "Checkout.Warning.EmbeddedKeyMissing"] = "The embedded checkout cannot be shown because the checkout key is not set.",
                [prefix + "Checkout.Warning.OrderIsDeleted"] = "Order {0} has been deleted.",
                [prefix + "Checkout.Warning.OrderIsCancelled"] = "The payment of the order has been cancelled.",
                [prefix + "Payment.CheckoutPayment.Retry"] = "The payment was not completed. You can try to pay again.",
                [prefix + "Payment.Warning.ButtonText"] = returnText,
                ["Payment.Warning.ButtonText"] = returnText,

                // Payment manager
                [prefix + "UnsupportedCurrency"] = "The currency {0} is not supported by Nets Easy.",
                [prefix + NetsEasyLocales.CheckoutInvalid] = "The checkout is not valid.",
                [prefix + NetsEasyLocales.CheckoutAttemptReleased] = "Payment {0} belongs to a checkout attempt that has been released.",
                [prefix + NetsEasyLocales.CheckoutPaymentNotComplete] = "The payment has not been completed yet.",
                [prefix + NetsEasyLocales.CheckoutOrderCreationFailed] = "The order could not be created.",
                [prefix + NetsEasyLocales.CheckoutCartEmpty] = "The shopping cart is empty.",
                [prefix + NetsEasyLocales.CheckoutTotalsUnavailable] = "The order totals could not be calculated.",
                [prefix + NetsEasyLocales.CheckoutOrderCreationFailedWithError] = "The order could not be created: {0}",
                [prefix + NetsEasyDefaults.Localization.OrderPlaceErrorMessage] = "The order could not be placed.",
                [prefix + NetsEasyDefaults.Localization.OrderPlaceErrorMessageStop] = "The order could not be placed: {0}",
                ["Customer.Account.Orders.NotYetFound.PaymentFound"] = "Payment {0} has been received, but the order has not been created yet.",
                ["Payment.PaymentMethod"] = "Payment method",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.Cart.Empty"] = "The shopping cart is empty.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.AnonymousNotAllowed"] = "Anonymous checkout is not allowed.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.MinOrderSubtotalAmount"] = "The minimum order subtotal amount is {0}.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.MinOrderTotalAmount"] = "The minimum order total amount is {0}.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShoppingCartRecurring"] = "Recurring products cannot be paid with this payment method.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.BillingAddress"] = "A billing address is required.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.EmailValidaton"] = "The email address is not valid.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.CountryNotAllowedForBilling"] = "Billing to {0} is not allowed.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShippingAddress"] = "A shipping address is required.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.CountryNotAllowedForShipping"] = "Shipping to {0} is not allowed.",
                ["MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShoppingCartPriceRange"] = "The shipping or order total could not be calculated.",

                // Payment method and payment step (processor, view component, ResourceKeys, LocaleKeys)
                ["Plugins.ZENDATRA.NetsEasy.PaymentMethodDescription"] = NetsEasyDefaults.PayByPrefix + "Nets Easy",
                ["Plugins.ZENDATRA.NetsEasy.ProcessPayment.OrderError"] = "The order does not match the started payment.",
                ["Plugins.ZENDATRA.NetsEasy.ProcessPayment.Error"] = "An error occurred while processing the payment.",
                ["Plugins.ZENDATRA.NetsEasy.RedirectionTip"] = "You will be redirected to the Nets Easy payment page to complete the payment.",
                ["Plugins.ZENDATRA.NetsEasy.RedirectionTip.EmbeddedBeforePayment"] = "After the order is placed, the payment window opens on the next page.",
                ["Plugins.ZENDATRA.NetsEasy.RedirectionTip.EmbeddedAfterPayment"] = "The payment window opens on this page. The order is created once the payment is completed.",
                [ResourceKeys.ErrorApiKey] = "The Nets Easy secret key is not set.",
                [ResourceKeys.ErrorCheckoutKeyMissing] = "The Nets Easy checkout key is not set.",
                ["Plugins.ZENDATRA.NetsEasy.NoBillingAddress"] = "A billing address is required.",
                ["Plugins.ZENDATRA.NetsEasy.PaymentNoCartItems"] = "The shopping cart is empty.",
                [NetsEasyDefaults.LocaleKeys.CartTotalNotCalculatedMessage] = "The order total could not be calculated.",
                ["Plugins.ZENDATRA.NetsEasy.MinOrderSubtotalAmount.NotReached"] = "The minimum order subtotal amount is {0}.",
                ["Plugins.ZENDATRA.NetsEasy.MinOrderTotalAmount.NotReached"] = "The minimum order total amount is {0}.",

                // Settings page (settings controller, ConfigurationModel)
                ["NetsEasyCheckout.Fields.WebhookUrl.Warning"] = "The webhook URL is not a public HTTPS address, so Nets Easy cannot send webhooks to it.",
                ["NetsEasyCheckout.CheckoutKeyMissing.Warning"] = "The embedded checkout needs a checkout key.",
                ["NetsEasyCheckout.CurrencyWarning"] = "The primary store currency {0} is not supported by Nets Easy.",
                ["NetsEasyCheckout.TermsPageMissing.Title"] = "The terms and conditions page {0} was not found.",
                ["NetsEasyCheckout.Missing.Prefix.Sandbox"] = "The secret key had no prefix; it is a test key and was saved with its prefix.",
                ["NetsEasyCheckout.Missing.Prefix.Live"] = "The secret key had no prefix; it is a live key and was saved with its prefix.",
                ["NetsEasyCheckout.API.Unrecognized"] = "The secret key was accepted neither in the test nor in the live environment.",
                ["NetsEasyCheckout.WrongEnv"] = "The environment of the secret key could not be determined.",
                ["NetsEasyCheckout.WrongSettings"] = "The secret key does not belong to the selected environment.",
                ["NetsEasyCheckout.Keys"] = "The checkout key and the secret key belong to different environments.",
                ["NetsEasyCheckout.RegenerateWebhookSecret.Success"] = "A new webhook secret has been generated.",
                ["NetsEasyCheckout.APIKey.NotSet"] = "The secret key is not set.",
                ["NetsEasyCheckout.Connection.Success"] = "The connection to Nets Easy works.",
                ["NetsEasyCheckout.Connection.EnvironmentMismatch"] = "Nets Easy refused the secret key in the selected environment.",
                ["NetsEasyCheckout.Connection.Failed"] = "The connection to Nets Easy failed: {0}",
                [NetsEasyDefaults.TestMode] = "Test",
                [NetsEasyDefaults.LiveMode] = "Live",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.UseSandbox"] = "Use sandbox",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SecretKey"] = "Secret key",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.CheckoutKey"] = "Checkout key",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.WebhookUrl"] = "Webhook URL",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.WebhookSecret"] = "Webhook secret",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.CreateOrderMode"] = "Create the order",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.IntegrationType"] = "Integration type",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.TransactMode"] = "Transaction mode",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SupportMultiCurrency"] = "Support multiple currencies",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SkipPaymentInfo"] = "Skip the payment information page",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.RedirectionTip"] = "Redirection tip",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.AdditionalFee"] = "Additional fee",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.AdditionalFeePercentage"] = "Additional fee. Use percentage",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.showDebugInfo"] = "Show debug information",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.StoreUrl"] = "Store URL",
                ["Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SerialNumber"] = "Serial number",
                ["Enums.MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.NetsEasyIntegrationType.HostedPaymentPage"] = "Hosted payment page",
                ["Enums.MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.NetsEasyIntegrationType.EmbeddedCheckout"] = "Embedded checkout",
                ["Enums.MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.CreateOrderMode.BeforePayment"] = "Before payment",
                ["Enums.MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.CreateOrderMode.AfterPayment"] = "After payment",
                ["Enums.MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.TransactMode.Authorize"] = "Authorize",
                ["Enums.MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.TransactMode.AuthorizeAndCapture"] = "Authorize and capture"
            };

            // Adds four error entries from NetsEasyPaymentDefaults after the initializer, each
            // under prefix plus the error's Key with its Value as text; being indexer writes, any
            // of them whose key equals an earlier prefixed key replaces that earlier text instead
            // of throwing.
            foreach (var error in new[] { NetsEasyPaymentDefaults.ERROR_CART_EMPTY, NetsEasyPaymentDefaults.ERROR_MISSING_CREDENTIALS,
                NetsEasyPaymentDefaults.ERROR_MISSING_CHECKOUT_KEY, NetsEasyPaymentDefaults.ERROR_CALC_TOTAL })
                resources[prefix + error.Key] = error.Value;

            // Each call hands out the only reference to the dictionary it built.
            return resources;
        }
    }

    /// <summary>
    /// The class is static and cannot take constructor injection, so the service is resolved from
    /// EngineContext on every access; UpdateAsync and UnInstallAsync copy it into a local so each
    /// of those methods resolves it once.
    /// </summary>
    private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

    /// <summary>
    /// Installs the texts.
    /// </summary>
    public static async Task InstallAsync()
    {
        // Passes every entry unfiltered in a single call, so texts already stored under these keys
        // are handed over again, unlike UpdateAsync, which sends only entries found absent.
        await LocalizationService.AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Adds the texts that are missing; texts that exist (an admin may have changed them) are kept.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Resolved once here, rather than once per key through the property inside the loop.
        var localizationService = LocalizationService;
        // Gets only entries whose stored text is absent; for example, if two keys of the set have
        // no stored text, only those two entries are written.
        var missing = new Dictionary<string, string>();
        // Reads Resources once, so the loop works over a single freshly built dictionary.
        foreach (var (key, text) in Resources)
        {
            // Lookups run one after another, each awaited, so the number of calls equals the
            // number of entries.
            var current = await localizationService.GetResourceAsync(key);
            // An entry counts as absent when the lookup gives null, empty, or the key itself
            // compared ignoring case: looking up "Payment.PaymentMethod" and getting
            // "payment.paymentmethod" marks it absent, while getting "Payment method" or any other
            // text leaves the stored one untouched.
            if (string.IsNullOrEmpty(current) || current.Equals(key, StringComparison.OrdinalIgnoreCase))
                missing[key] = text;
        }

        // When every text already exists, no write call is made at all.
        if (missing.Any())
            await localizationService.AddOrUpdateLocaleResourceAsync(missing);
    }

    /// <summary>
    /// Removes the texts, and any other text below "Plugins.{systemName}.".
    /// </summary>
    /// <param name="systemName">The plugin system name.</param>
    public static async Task UnInstallAsync(string systemName)
    {
        // Resolved once and used for both deletions.
        var localizationService = LocalizationService;
        // Deletes by exact key, which reaches the keys that do not begin with "Plugins.", such as
        // the Admin., Enums. and Customer. entries that the prefix deletion below cannot match;
        // ToList copies the keys into a list for that call.
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
        // For systemName "X" the prefix is "Plugins.X.", so "Plugins.X.Any" is removed but
        // "Plugins.XY.Any" stays thanks to the trailing dot; a null systemName concatenates as
        // empty, giving the prefix "Plugins..".
        await localizationService.DeleteLocaleResourcesAsync("Plugins." + systemName + ".");
    }
}
