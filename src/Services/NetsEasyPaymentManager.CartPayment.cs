/*
 * Turns a shopping cart into a created Easy payment referenced by an order GUID. It checks the
 * cart, the secret key and, for the embedded integration, the checkout key. It then gets the cart
 * total and converts it to minor units of the payment currency. Next it builds one summary line, a
 * consumer from the billing and possibly the shipping address, and the create-payment request.
 * That request goes through CreatePaymentAtApiAsync, and a response without a valid payment id
 * raises NetsEasyException.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Methods

    /// <summary>
    /// Builds an Easy "create payment/checkout" request from the supplied cart and
    /// customer, posts it to the Easy API, and returns the resulting
    /// <see cref="NetsEasyCreatePaymentResponse"/>.
    /// </summary>
    /// <param name="cart">Shopping cart items to render as order lines.</param>
    /// <param name="customer">Customer placing the order.</param>
    /// <param name="store">Store context used to resolve the active plugin settings.</param>
    /// <param name="orderGuid">Stable nopCommerce order GUID, used as the Easy <c>Reference</c>.</param>
    /// <param name="urls">Return, cancel and embedded page URLs passed on to Easy.</param>
    /// <returns>
    /// The Easy create-payment response, the amount in minor units, the currency code and the exchange rate.
    /// </returns>
    public virtual async Task<(NetsEasyCreatePaymentResponse payment, long minor, string currency, decimal rate)> CreatePaymentForCartAsync(
        IList<ShoppingCartItem> cart,
        Customer customer,
        Store store,
        Guid orderGuid,
        NetsEasyCheckoutUrls urls)
    {
        // A null or empty cart throws a NopException with the localized cart-empty text before any
        // setting is read.
        if (cart == null || !cart.Any())
            throw new NopException(await GetResourceAsync(NetsEasyPaymentDefaults.ERROR_CART_EMPTY.Key));

        var settings = await LoadSettingsAsync(store.Id);
        if (string.IsNullOrWhiteSpace(GetSecretKey(settings)))
            throw new NopException(await GetResourceAsync(NetsEasyPaymentDefaults.ERROR_MISSING_CREDENTIALS.Key));
        // The checkout key is required only for the embedded integration; other integration types
        // pass with it blank.
        if (settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout
            && string.IsNullOrWhiteSpace(settings.CheckoutKey))
            throw new NopException(await GetResourceAsync(NetsEasyPaymentDefaults.ERROR_MISSING_CHECKOUT_KEY.Key));

        var cartTotal = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
        // A total that cannot be computed comes back as null in Item1 and stops the payment.
        if (cartTotal.Item1 == null)
            throw new NopException(await GetResourceAsync(NetsEasyPaymentDefaults.ERROR_CALC_TOTAL.Key));

        var total = cartTotal.Item1.Value;

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // Yields the amount in minor units, the currency to pay in and the rate, which is only
        // logged here and returned.
        var (amountMinor, payCurrency, rate) = await GetMinorAmountForCartAsync(total, workingCurrency?.CurrencyCode, settings);
        // The N format gives 32 hex digits without hyphens, while myReference below keeps the
        // hyphenated form.
        var reference = orderGuid.ToString("N");
        if (amountMinor <= 0)
        {
            throw new NopException(
                $"Order \"{reference}\" has no payable amount ({FormatAmount(amountMinor, payCurrency?.CurrencyCode)}). "
                + "This happens when the store currency has no ISO 4217 code and the active payment base currency is unset/zero, "
                + "or when the cart truly totals zero. Set the plugin's PaymentBaseCurrencyCode setting (e.g. NOK) or configure a non-zero currency exchange rate.");
        }

        // Reached only with a positive amount; the code is trimmed and upper-cased, so " nok "
        // becomes "NOK".
        var currencyCode = payCurrency!.CurrencyCode.Trim().ToUpperInvariant();
        // One summary item carries the whole amount, with no order number.
        var items = NetsEasyOrderItemsBuilder.MakeSummaryItems(orderNumber: null, amountMinor: amountMinor);

        var billing = await _customerService.GetCustomerBillingAddressAsync(customer);
        Address shipping = null;
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickup = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
                customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // A shipping address is sent only when the cart needs shipping and the customer is not
            // using a selected pickup point with pickup allowed.
            if (!_shippingSettings.AllowPickupInStore || pickup == null)
            {
                shipping = await _customerService.GetCustomerShippingAddressAsync(customer);
            }
        }

        var consumer = await CreateConsumerAsync(customer.Id, customer.Email, billing, shipping);

        var request = await CreateCreatePaymentRequestAsync(
            settings,
            items,
            amountMinor,
            currencyCode,
            orderReference: reference,
            myReference: orderGuid.ToString(),
            returnUrl: urls?.ReturnUrl,
            cancelUrl: urls?.CancelUrl,
            embeddedPageUrl: urls?.EmbeddedPageUrl,
            consumer: consumer,
            storeId: store.Id);

        // The debug line masks the secret key and only reports whether a consumer and
        // notifications are present.
        if (_debug)
        {
            await DebugAsync(
                $"CreatePaymentForCartAsync: customer={customer.Id}, order={orderGuid}, cartTotal={total},"
                + $" amountMinor={FormatAmount(amountMinor, currencyCode)}, baseCurrencyRate={rate},"
                + $" integrationType={request.Checkout.IntegrationType}, charge={request.Checkout.Charge},"
                + $" testMode={IsTestMode(settings)}, secretKey={NetsEasyKeys.MaskKey(settings.SecretKey)},"
                + $" consumerPresent={(request.Checkout.Consumer != null ? "yes" : "no")},"
                + $" notificationsPresent={(request.Notifications != null ? "yes" : "no")},"
                + $" termsUrl={request.Checkout.TermsUrl}");
        }

        // A NetsEasyException is logged with the reference inside CreatePaymentAtApiAsync and
        // rethrown.
        var response = await CreatePaymentAtApiAsync(request, settings, reference);

        if (response == null || !IsValidGuid(response.PaymentId))
            throw new NetsEasyException(
                $"Easy CreatePayment for order \"{reference}\" did not return a valid payment id.");

        // Returns the normalised currency code, not the raw one from payCurrency.
        return (response, amountMinor, currencyCode, rate);
    }

    #endregion
}
