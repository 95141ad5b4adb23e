namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Represents Nets Easy Checkout plugin constants.
/// </summary>
public static class NetsEasyDefaults
{
    #region API

    /// <summary>
    /// Gets the Nets Easy production API base URL.
    /// </summary>
    public static string LiveApiBaseUrl => "https://api.dibspayment.eu";

    /// <summary>
    /// Gets the Nets Easy test API base URL.
    /// </summary>
    public static string TestApiBaseUrl => "https://test.api.dibspayment.eu";

    /// <summary>
    /// Gets the Nets Easy production checkout script URL.
    /// </summary>
    public static string LiveCheckoutScriptUrl => "https://checkout.dibspayment.eu/v1/checkout.js";

    /// <summary>
    /// Gets the Nets Easy test checkout script URL.
    /// </summary>
    public static string TestCheckoutScriptUrl => "https://test.checkout.dibspayment.eu/v1/checkout.js";

    /// <summary>
    /// Gets the Nets Easy API version path segment.
    /// </summary>
    public static string ApiVersionPath => "/v1";

    /// <summary>
    /// Gets the User-Agent sent on Nets Easy calls.
    /// </summary>
    public static string UserAgent => "fox-netsec-pl/1.0.0 (nopCommerce " + PluginLog.ReleaseVersion + ")";

    /// <summary>
    /// Gets the commerce platform tag.
    /// </summary>
    public static string CommercePlatformTag => "commercePlatformTag/nopCommerce";

    /// <summary>
    /// Gets the request timeout in seconds for Nets Easy API calls.
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Gets the secret key prefix for the test environment.
    /// </summary>
    public static string TestSecretKeyPrefix => "test-";

    /// <summary>
    /// Gets the secret key prefix for the production environment.
    /// </summary>
    public static string LiveSecretKeyPrefix => "live-";

    /// <summary>
    /// Gets the checkout key prefix for the test environment.
    /// </summary>
    public static string TestCheckoutKeyPrefix => "test-checkout-";

    /// <summary>
    /// Gets the checkout key prefix for the production environment.
    /// </summary>
    public static string LiveCheckoutKeyPrefix => "live-checkout-";

    /// <summary>
    /// Gets the ISO 4217 currency codes the Nets Easy checkout supports.
    /// </summary>
    public static string[] SupportedCurrencies => new[] { "AED", "DKK", "EUR", "GBP", "NOK", "SEK", "USD", "DKK", "CAD" };

    /// <summary>
    /// Gets the language codes the Nets hosted checkout supports.
    /// </summary>
    public static string[] SupportedLanguages => new[] { "cs", "da", "de", "en-US", "es", "et", "fi", "fr", "is-IS", "it", "lv", "nb-NO", "nl", "pl", "sv" };

    /// <summary>
    /// Gets the default hosted checkout language.
    /// </summary>
    public static string DefaultLanguage => "en-US";

    /// <summary>
    /// Gets the query parameter appended to the Nets hosted payment page URL carrying the customer language.
    /// </summary>
    public static string HostedPageLanguageParameter => "language";

    /// <summary>
    /// Gets the resource key of the test API mode text.
    /// </summary>
    public static string TestMode => "NetsEasyCheckout.ApiMode.Test";

    /// <summary>
    /// Gets the resource key of the live API mode text.
    /// </summary>
    public static string LiveMode => "NetsEasyCheckout.ApiMode.Live";

    #endregion

    #region Webhook events

    /// <summary>
    /// Gets the list of Nets webhook event names.
    /// </summary>
    public static string[] WebhookEvents => new[]
    {
        "payment.reservation.created",
        "payment.reservation.created.v2",
        "payment.charge.created",
        "payment.charge.created.v2",
        "payment.refund.initiated",
        "payment.refund.initiated.v2",
        "payment.refund.completed",
        "payment.refund.failed",
        "payment.cancel.created",
        "payment.cancel.created.v2"
    };

    /// <summary>
    /// Gets the generated webhook secret length.
    /// </summary>
    public static int WebhookSecretLength => 32;

    /// <summary>
    /// Gets the minimum accepted webhook Authorization value length.
    /// </summary>
    public static int WebhookAuthorizationMinLength => 8;

    /// <summary>
    /// Gets the maximum accepted webhook Authorization value length.
    /// </summary>
    public static int WebhookAuthorizationMaxLength => 64;

    /// <summary>
    /// Gets the maximum accepted webhook request body length in bytes.
    /// </summary>
    public static int WebhookMaxBodyLength => 262144;

    #endregion

    #region Callback routes

    /// <summary>
    /// Gets the embedded checkout container element id.
    /// </summary>
    public static string EmbeddedContainerId => "netsCheckoutContainer";

    /// <summary>
    /// Gets the loading image path displayed while the checkout loads.
    /// </summary>
    public static string LoadingImagePath => "/Plugins/Payments.NetsEasyCheckout/Content/payment-loading-image.jpg";

    /// <summary>
    /// Gets the query parameter carrying the Nets payment id.
    /// </summary>
    public static string PaymentIdQueryParameter => "paymentId";

    /// <summary>
    /// Gets the redirect handler route.
    /// </summary>
    public static string RedirectHandlerRoute => "MelveVoNetsEasyRedirect";

    /// <summary>
    /// Gets the redirect handler URL.
    /// </summary>
    public static string RedirectHandlerUrl => "IPayment/" + RedirectHandlerRoute;

    /// <summary>
    /// Gets the embedded checkout page route.
    /// </summary>
    public static string EmbeddedPageRoute => "MelveVoNetsEasyEmbedded";

    /// <summary>
    /// Gets the embedded checkout page URL.
    /// </summary>
    public static string EmbeddedPageUrl => "IPayment/" + EmbeddedPageRoute + "/{orderId}";

    /// <summary>
    /// Gets the return handler route the customer is redirected back to after the Nets checkout.
    /// </summary>
    public static string ReturnHandlerRoute => "FromNetsEasyReturn";

    /// <summary>
    /// Gets the return handler URL.
    /// </summary>
    public static string ReturnHandlerUrl => "IPayment/" + ReturnHandlerRoute;

    /// <summary>
    /// Gets the cancel handler route the customer is redirected to when canceling the Nets checkout.
    /// </summary>
    public static string CancelHandlerRoute => "MelveVoNetsEasyCancel";

    /// <summary>
    /// Gets the cancel handler URL.
    /// </summary>
    public static string CancelHandlerUrl => "IPayment/" + CancelHandlerRoute;

    /// <summary>
    /// Gets the webhook receiver route.
    /// </summary>
    public static string WebhookRoute => "FromNetsEasyWebhook";

    /// <summary>
    /// Gets the webhook receiver URL.
    /// </summary>
    public static string WebhookUrl => "IPayment/" + WebhookRoute;

    /// <summary>
    /// Gets the start payment route.
    /// </summary>
    public static string StartPaymentRoute => "MelveVoNetsEasyStart";

    /// <summary>
    /// Gets the start payment URL.
    /// </summary>
    public static string StartPaymentUrl => "IPayment/" + StartPaymentRoute;

    /// <summary>
    /// Gets the admin configuration page URL, relative to the store location.
    /// </summary>
    public static string ConfigurationRoute => "Admin/NetsEasyCheckoutSettings/Configure";

    /// <summary>
    /// Gets the route value key of the area.
    /// </summary>
    public static string AreaRouteKey => "area";

    /// <summary>
    /// Gets the route value key of the controller.
    /// </summary>
    public static string ControllerRouteKey => "controller";

    /// <summary>
    /// Gets the name of the controller that handles the customer's return from Nets.
    /// </summary>
    public static string ReturnControllerName => "NetsEasyCheckout";

    /// <summary>
    /// Gets the log prefix of the embedded return filter.
    /// </summary>
    public static string EmbeddedReturnFilterLogPrefix => "Nets Easy Checkout embedded return";

    #endregion

    #region Session

    /// <summary>
    /// Gets the session key storing the GUID of the pending checkout order being placed.
    /// </summary>
    public static string PendingOrderGuidSessionKey => "NetsEasy.SessionToken";

    /// <summary>
    /// Gets the customer attribute key storing the pending checkout state.
    /// </summary>
    public static string PendingCheckoutAttribute => "NetsEasy.PendingRefundCheckout";

    /// <summary>
    /// Gets the minimum minutes before a pending checkout attempt is not reused.
    /// </summary>
    public static int ReuseAttemptMinMinutes => 10;

    /// <summary>
    /// Gets the maximum number of pending checkout attribute reads.
    /// </summary>
    public static int PendingAttemptReadsMax => 3;

    /// <summary>
    /// Gets the customer attribute key storing the list of recent superseded Nets payment ids.
    /// </summary>
    public static string PreviousPaymentsAttribute => "NetsEasy.PreviousPayments";

    /// <summary>
    /// Gets the customer attribute key storing the amount in minor units.
    /// </summary>
    public static string AmountMinorAttribute => "NetsEasy.Refund.AmountMinor";

    /// <summary>
    /// Gets the customer attribute key storing the currency.
    /// </summary>
    public static string CurrencyAttribute => "NetsEasy.Refund.Currency";

    /// <summary>
    /// Gets the customer attribute key storing the exchange rate.
    /// </summary>
    public static string RateAttribute => "NetsEasy.Refund.Rate";

    /// <summary>
    /// Gets the customer attribute key storing the Nets hosted checkout url.
    /// </summary>
    public static string HostedPageUrlAttribute => "NetsEasy.Refund.HostedPageUrl";

    /// <summary>
    /// Gets the customer attribute key storing the refunded amount in minor units.
    /// </summary>
    public static string RefundedMinorAttribute => "NetsEasy.Refund.RefundedMinor";

    /// <summary>
    /// Gets the customer attribute key storing the created-after-payment flag.
    /// </summary>
    public static string CreatedAfterPaymentAttribute => "NetsEasy.Refund.CreatedAfterPayment";

    /// <summary>
    /// Gets the maximum number of recent superseded Nets payment ids retained.
    /// </summary>
    public static int PreviousPaymentsMax => 5;

    /// <summary>
    /// Gets the cache key marking a refund in progress.
    /// </summary>
    public static string RefundInProgressCacheKey => "NetsEasy.Refund.InProgress.{0}";

    /// <summary>
    /// Gets the cache key marking a capture in progress.
    /// </summary>
    public static string CaptureInProgressCacheKey => "NetsEasy.Capture.InProgress.{0}";

    /// <summary>
    /// Gets the key group of the customer attributes (the pending checkout).
    /// </summary>
    public static string CustomerAttributesKeyGroup => "Customer";

    #endregion

    #region Order lookup

    /// <summary>
    /// Gets the maximum number of attempts to look up an order.
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Gets the delay in milliseconds between order lookup attempts.
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    /// <summary>
    /// Gets the maximum number of status query attempts on return.
    /// </summary>
    public static int ReturnStatusRetries => 3;

    /// <summary>
    /// Gets the delay in milliseconds between return status query attempts.
    /// </summary>
    public static int ReturnStatusDelayMs => 1500;

    #endregion

    #region Validation

    /// <summary>
    /// Gets the maximum length of text fields.
    /// </summary>
    public static int TextMaxLength => 128;

    /// <summary>
    /// Gets the maximum length of the order reference field.
    /// </summary>
    public static int MyReferenceMaxLength => 36;

    /// <summary>
    /// Gets the maximum length of URL fields.
    /// </summary>
    public static int UrlMaxLength => 256;

    /// <summary>
    /// Gets the default order item unit value.
    /// </summary>
    public static string DefaultUnit => "pcs";

    /// <summary>
    /// Gets the order item reference of the order summary line.
    /// </summary>
    public static string SummaryItemReference => "order-summary";

    /// <summary>
    /// Gets the order item reference used when an item has none.
    /// </summary>
    public static string DefaultItemReference => "item";

    /// <summary>
    /// Gets the name of the order summary line when there is no order number.
    /// </summary>
    public static string DefaultOrderSummaryName => "Order";

    /// <summary>
    /// Gets the prefix of the order summary line name, followed by the order number.
    /// </summary>
    public static string SummaryItemNamePrefix => "Order";

    /// <summary>
    /// Gets the topic system name of the store terms and conditions page.
    /// </summary>
    public static string TermsTopicSystemName => "ConditionsOfUse";

    /// <summary>
    /// Gets the default path of the store terms and conditions page.
    /// </summary>
    public static string DefaultTermsPath => "/conditions-of-use";

    /// <summary>
    /// Gets the "Pay by" prefix.
    /// </summary>
    public static string PayByPrefix => "Pay by ";

    #endregion

    #region Resources

    /// <summary>
    /// Gets the prefix of the plugin resource names.
    /// </summary>
    public static string ResourcePrefix => "Plugins.Payments.NetsEasyCheckout.";

    /// <summary>
    /// Full resource keys read directly.
    /// </summary>
    public static class LocaleKeys
    {
        public static string CartTotalNotCalculatedMessage => "Plugins.ZENDATRA.NetsEasy.PaymentUnableCalculateTotal";
    }

    /// <summary>
    /// Resource names below <see cref="ResourcePrefix"/>.
    /// </summary>
    public static class Localization
    {
        public static string OrderPlaceErrorMessage => "Order.PlaceError";

        /// <summary>
        /// Format: {0} is the error message.
        /// </summary>
        public static string OrderPlaceErrorMessageStop => "Order.PlaceErrorStop";
    }

    /// <summary>
    /// Refund error messages.
    /// </summary>
    public static class RefundErrors
    {
        public static string MissingPaymentId => "The order has no Nets Easy payment id.";
        public static string RefundInProgress => "A refund of this order is already in progress.";
        public static string PaymentNotFound => "Nets Easy payment {0} was not found.";
        public static string NoCapturedAmount => "Nets Easy payment {0} has no captured amount to refund.";
        public static string RefundAmountMustBePositive => "The refund amount must be greater than zero.";
        public static string ExceedsRefundable => "The refund amount {0} exceeds the refundable amount.";
    }

    #endregion
}
