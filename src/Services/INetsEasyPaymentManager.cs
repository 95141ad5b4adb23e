using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using System.Net.Http.Json;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

#region Interfaces

/// <summary>
/// Defines the business-level operations that the plugin performs against Nets Easy.
/// </summary>
public interface INetsEasyPaymentManager
{
    /// <summary>
    /// Loads the Nets Easy checkout settings for the given store.
    /// </summary>
    /// <param name="storeId">Store id</param>
    /// <returns>Nets Easy checkout settings</returns>
    Task<NetsEasyCheckoutSettings> LoadSettingsAsync(int storeId);

    /// <summary>
    /// Determines whether the plugin is configured in test mode for the given settings.
    /// </summary>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>True when test mode is enabled</returns>
    bool IsTestMode(NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Returns the active secret key for the given settings (test or live, depending on <see cref="IsTestMode"/>).
    /// </summary>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Secret key</returns>
    string GetSecretKey(NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Returns the Nets Easy checkout JavaScript URL for the given settings.
    /// </summary>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Checkout script URL</returns>
    string GetCheckoutScriptUrl(NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Returns the webhook URL configured for Nets Easy.
    /// </summary>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Absolute URL to the plugin webhook endpoint</returns>
    string GetWebhookUrl(NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Returns the URL to the shop's terms and conditions page.
    /// </summary>
    /// <returns>Terms URL</returns>
    Task<string> GetTermsUrlAsync();

    /// <summary>
    /// Determines whether the value of an <c>Authorization</c> header corresponds to the webhook
    /// secret configured for the plugin.
    /// </summary>
    /// <param name="authorizationHeader">Raw value of the Authorization header, or null</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>True when the header matches the configured webhook secret</returns>
    bool IsWebhookAuthorization(string authorizationHeader, NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Determines whether the value of an <c>Authorization</c> header corresponds to any webhook
    /// secret configured for the plugin, regardless of store.
    /// </summary>
    /// <param name="authorizationHeader">Raw value of the Authorization header, or null</param>
    /// <returns>True when the header matches the configured webhook secret of any store</returns>
    Task<bool> IsKnownWebhookAuthorizationAsync(string authorizationHeader);

    /// <summary>
    /// Determines the currency used when communicating with Nets Easy.
    /// </summary>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <param name="customerCurrencyCode">Customer's current currency code</param>
    /// <returns>The currency to send to Nets Easy</returns>
    Task<Currency> GetPaymentCurrencyAsync(NetsEasyCheckoutSettings settings, string customerCurrencyCode);

    /// <summary>
    /// Converts an amount in the store's primary currency to minor units in the currency used
    /// on the payment.
    /// </summary>
    /// <param name="amountInPrimaryCurrency">Amount in the primary store currency</param>
    /// <param name="order">Order whose customer currency should be used for conversion</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <param name="knownRate">Pre-resolved exchange rate of the payment currency</param>
    /// <param name="knownCurrency">Pre-resolved payment currency ISO code</param>
    /// <returns>Minor amount, payment currency, and exchange rate</returns>
    Task<(long minor, Currency paymentCurrency, decimal rate)> GetMinorAmountFromOrderAsync(
        decimal amountInPrimaryCurrency,
        Order order,
        NetsEasyCheckoutSettings settings,
        decimal? knownRate = null,
        string knownCurrency = null);

    /// <summary>
    /// Converts an amount in the store's primary currency to minor units in the currency used on
    /// the payment, resolved from the customer's current working currency.
    /// </summary>
    /// <param name="amountInPrimaryCurrency">Amount in the primary store currency</param>
    /// <param name="workingCurrencyCode">Customer's current working currency code</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Minor amount, payment currency, and exchange rate</returns>
    Task<(long minor, Currency paymentCurrency, decimal rate)> GetMinorAmountForCartAsync(
        decimal amountInPrimaryCurrency,
        string workingCurrencyCode,
        NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Creates a Nets Easy payment for the given nopCommerce order.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <param name="customer">Customer</param>
    /// <param name="store">Store</param>
    /// <param name="returnUrl">Absolute URL Nets redirects to after a successful payment</param>
    /// <param name="cancelUrl">Absolute URL Nets redirects to if the customer aborts</param>
    /// <param name="embeddedPageUrl">Absolute URL of the embedded checkout page</param>
    /// <returns>Created payment summary</returns>
    Task<NetsEasyCreatePaymentResponse> CreatePaymentForOrderAsync(
        Order order,
        Customer customer,
        Store store,
        string returnUrl,
        string cancelUrl,
        string embeddedPageUrl);

    /// <summary>
    /// Retrieves the payment from Nets Easy using the store's configured API keys.
    /// </summary>
    /// <param name="paymentId">Nets Easy payment id</param>
    /// <param name="storeId">Store id used to resolve the API keys</param>
    /// <returns>Nets Easy payment detail</returns>
    Task<NetsEasyPayment> GetPaymentAsync(string paymentId, int storeId);

    /// <summary>
    /// Resolves a payment's domain state.
    /// </summary>
    /// <param name="payment">Nets Easy payment detail</param>
    /// <returns>Resolved state</returns>
    NetsEasyPaymentState ResolveState(NetsEasyPayment payment);

    /// <summary>
    /// Checks the integrity of a response object.
    /// </summary>
    /// <param name="payment">Nets Easy payment</param>
    /// <param name="order">Nets Order</param>
    /// <returns>Asynchronous task result</returns>
    Task CheckPaymentAsync(NetsEasyPayment payment, Order order);

    /// <summary>
    /// Finds the nopCommerce order that the given Nets Easy payment belongs to.
    /// </summary>
    /// <param name="payment">Nets Easy payment</param>
    /// <param name="waitForOrder">Whether to wait for the order to appear</param>
    /// <returns>Matching nopCommerce order, or null</returns>
    Task<Order> GetNopOrderForPaymentAsync(NetsEasyPayment payment, bool waitForOrder = true);

    /// <summary>
    /// Loads the pending express-checkout snapshot for the given customer and store, or null.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="storeId">Store id</param>
    /// <returns>Snapshot, or null</returns>
    Task<NetsEasyPendingCheckout> GetPendingCheckoutAsync(Customer customer, int storeId);

    /// <summary>
    /// Stores the express-checkout snapshot of the current cart for the given customer.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="pending">Snapshot to store</param>
    /// <returns>Asynchronous task</returns>
    Task SavePendingCheckoutAsync(Customer customer, NetsEasyPendingCheckout pending);

    /// <summary>
    /// Clears the pending express-checkout snapshot of the given customer.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="storeId">Store id</param>
    /// <returns>Asynchronous task</returns>
    Task ClearPendingCheckoutAsync(Customer customer, int storeId);

    /// <summary>
    /// Given the nopCommerce order guid of a payment, finds the customer whose pending
    /// express-checkout snapshot holds it, together with that snapshot.
    /// </summary>
    /// <param name="orderGuid">nopCommerce order guid carried by the payment</param>
    /// <returns>Owning customer and snapshot</returns>
    Task<(Customer customer, NetsEasyPendingCheckout pending)> FindPendingCheckoutByOrderGuidAsync(Guid orderGuid);

    /// <summary>
    /// Checks whether the payment was reserved or captured (charged).
    /// </summary>
    /// <param name="payment">Nets Easy payment detail</param>
    /// <returns>True if the payment is completed</returns>
    bool IsCompletedForOrder(NetsEasyPayment payment);

    /// <summary>
    /// Validates the customer's cart for checkout and returns any validation warnings.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="store">Current store</param>
    /// <param name="cart">Cart items to validate</param>
    /// <returns>Validation warnings (empty if the cart is valid)</returns>
    Task<IList<string>> ValidateCartForCheckoutAsync(Customer customer, Store store, IList<ShoppingCartItem> cart);

    /// <summary>
    /// Computes a fingerprint of the cart contents and totals, so a payment can be tied
    /// to the cart state that created it.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="storeId">Store id</param>
    /// <param name="cart">Cart items</param>
    /// <param name="orderTotal">Order total</param>
    /// <returns>Fingerprint</returns>
    Task<string> ComputeCartFingerprintAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart, decimal orderTotal);

    /// <summary>
    /// Starts an express payment for the current cart.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="store">Current store</param>
    /// <param name="cart">Cart items</param>
    /// <param name="buildUrls">
    /// Callback invoked once the checkout GUID is known, to produce the shop URLs the
    /// payment should reference (return, cancel, embedded page)
    /// </param>
    /// <returns>Start payment result</returns>
    Task<NetsEasyStartPaymentResult> StartCartPaymentAsync(
        Customer customer,
        Store store,
        IList<ShoppingCartItem> cart,
        Func<Guid, NetsEasyCheckoutUrls> buildUrls);

    /// <summary>
    /// Creates a Nets Easy payment for the current cart, tagged with the order guid.
    /// </summary>
    /// <param name="cart">Cart items</param>
    /// <param name="customer">Customer</param>
    /// <param name="store">Current store</param>
    /// <param name="orderGuid">Order guid</param>
    /// <param name="urls">Shop URLs the payment should reference (return, cancel, embedded page)</param>
    /// <returns>Created payment, minor amount, currency code, and exchange rate</returns>
    Task<(NetsEasyCreatePaymentResponse payment, long minor, string currency, decimal rate)>
        CreatePaymentForCartAsync(
            IList<ShoppingCartItem> cart,
            Customer customer,
            Store store,
            Guid orderGuid,
            NetsEasyCheckoutUrls urls);

    /// <summary>
    /// Finds a completed pending payment attempt for the given snapshot.
    /// </summary>
    /// <param name="pending">Stored snapshot</param>
    /// <param name="storeId">Store id</param>
    /// <param name="skipPaymentId">Payment id to skip</param>
    /// <returns>Payment and its attempt</returns>
    Task<(NetsEasyPayment payment, NetsEasyPendingAttempt attempt)> FindCompletedPendingAttemptAsync(
        NetsEasyPendingCheckout pending,
        int storeId,
        string skipPaymentId);

    /// <summary>
    /// Creates the nopCommerce order for a completed pending checkout.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="store">Current store</param>
    /// <param name="pending">Stored snapshot</param>
    /// <param name="payment">Nets Easy payment</param>
    /// <param name="applyCheckoutWorkContext">Whether to apply the checkout work context</param>
    /// <returns>Order plus validation warnings</returns>
    Task<(Order order, IList<string> warnings)> CreateOrderForPendingCheckoutAsync(
        Customer customer,
        Store store,
        NetsEasyPendingCheckout pending,
        NetsEasyPayment payment,
        bool applyCheckoutWorkContext = false);

    /// <summary>
    /// Creates a nopCommerce order for the customer's current cart without a payment.
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="store">Current store</param>
    /// <returns>Created order plus validation warnings</returns>
    Task<(Order order, IList<string> warnings)> PlaceOrderWithoutPaymentAsync(Customer customer, Store store);

    /// <summary>
    /// Saves the Nets payment reference for the given nopCommerce order.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <param name="payment">Nets Easy payment</param>
    /// <param name="attempt">Pending payment attempt.</param>
    Task UpdatePaymentReferenceAsync(Order order, NetsEasyPayment payment, NetsEasyPendingAttempt attempt);

    /// <summary>
    /// Determines whether the order was created after the payment was completed.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <returns>True when the order was created after the payment</returns>
    Task<bool> IsCreatedAfterPaymentAsync(Order order);

    /// <summary>
    /// Checks whether the given nopCommerce order belongs to the given Nets payment id.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <param name="paymentId">Nets payment id</param>
    /// <returns>True if the order belongs to this payment</returns>
    Task<bool> IsPaymentOfOrderAsync(Order order, string paymentId);

    /// <summary>
    /// Gets the Nets-hosted page URL where the customer can finish paying the order.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <returns>Hosted page URL</returns>
    Task<string> GetHostedPageUrlAsync(Order order);

    /// <summary>
    /// Restores a Nets payment as the current payment for an existing nopCommerce order.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <param name="paymentId">Nets payment id</param>
    /// <returns>True on success</returns>
    Task<bool> RestorePaymentAttemptAsync(Order order, string paymentId);

    /// <summary>
    /// Finds the most recent previous payment attempt that originated from the given order.
    /// </summary>
    /// <param name="order">The nopCommerce order.</param>
    /// <param name="includeOpen">Also return an attempt that is still open at Nets.</param>
    /// <returns>Most recent payment attempt, or null</returns>
    Task<NetsEasyPayment> FindActivePreviousAttemptAsync(Order order, bool includeOpen = true);

    /// <summary>
    /// Capture (charges) the reserved amount from customer
    /// </summary>
    /// <param name="capturePaymentRequest">Payment info required for an order processing</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the capture payment result
    /// </returns>
    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    /// <summary>
    /// Refunds the amount from the customer
    /// </summary>
    /// <param name="refundPaymentRequest">Payment info required for an order processing</param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result
    /// </returns>
    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    /// <summary>
    /// Voids a payment.
    /// </summary>
    /// <param name="voidPaymentRequest">Request.</param>
    /// <returns>A task that represents the asynchronous operation
    /// The task result contains the void payment result
    /// </returns>
    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    /// <summary>
    /// Saves a note on the order, and optionally shows it to the customer.
    /// </summary>
    /// <param name="order">nopCommerce order</param>
    /// <param name="note">Note text</param>
    /// <param name="error">Whether the note records an error</param>
    /// <param name="displayToCustomer">Whether the note is shown to the customer</param>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
}

#endregion
