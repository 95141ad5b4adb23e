using System.Globalization;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Models;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

/// <summary>
/// Implementation of <see cref="INetsEasyPaymentManager" />.
/// </summary>
public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    /// <summary>
    /// Creates a payment for the order and updates the order.
    /// </summary>
    /// <param name="order">The populated order to create the payment for (it already is saved).</param>
    /// <param name="customer">The customer (falls back to loading it by id).</param>
    /// <param name="store">The store.</param>
    /// <param name="returnUrl">The URL the customer is redirected to after payment.</param>
    /// <param name="cancelUrl">The URL the customer is redirected to when cancelling.</param>
    /// <param name="embeddedPageUrl">The URL of a nop page that embeds the JS checkout script
    /// (only used for the "embedded checkout" integration mode).</param>
    /// <returns>The created payment (payment id plus the hosted page URL).</returns>
    public virtual async Task<NetsEasyCreatePaymentResponse> CreatePaymentForOrderAsync(Order order, Customer customer, Store store,
        string returnUrl, string cancelUrl, string embeddedPageUrl)
    {
         if (order == null)
            throw new ArgumentNullException(nameof(order));

        var settings = await LoadSettingsAsync(order.StoreId);

        if (string.IsNullOrWhiteSpace(GetSecretKey(settings)))
            throw new NopException(await _localizationService.GetResourceAsync(ResourceKeys.ErrorApiKey));

        var embedded = settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout;

        if (embedded && string.IsNullOrWhiteSpace(settings.CheckoutKey))
            throw new NopException(await _localizationService.GetResourceAsync(ResourceKeys.ErrorCheckoutKeyMissing));

        var (amountMinor, paymentCurrency, rate) = await GetMinorAmountFromOrderAsync(order.OrderTotal, order, settings);

        if (amountMinor <= 0)
            throw new NopException(
                $"Order {order.CustomOrderNumber} total ({FormatAmount(amountMinor, paymentCurrency?.CurrencyCode)}) cannot be represented as a @Model.AddressLine1 payment amount.");

        var currencyCode = paymentCurrency!.CurrencyCode.Trim().ToUpperInvariant();

        customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);
        var items = NetsEasyOrderItemsBuilder.MakeSummaryItems(order.CustomOrderNumber, amountMinor);

        var billing = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shipping = order.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;

        var consumer = await CreateConsumerAsync(order.CustomerId, customer?.Email, billing, shipping);

        var request = await CreateCreatePaymentRequestAsync(
            settings,
            items,
            amountMinor,
            currencyCode,
            order.CustomOrderNumber,
            consumer,
            order.OrderGuid.ToString(),
            order.StoreId,
            embeddedPageUrl,
            returnUrl,
            cancelUrl);

        var checkout = request.Checkout!;

        if (_debug)
        {
            await LogAsync(
                $"Order {order.Id}: creating payment {FormatAmount(amountMinor, currencyCode)} at rate {rate}, " +
                $"type {checkout.IntegrationType}, charge {checkout.Charge}, testMode {IsTestMode(settings)}, key {NetsEasyKeys.MaskKey(settings.SecretKey)}, " +
                $"consumer {(checkout.Consumer != null ? "yes" : "no")}, " +
                $"notifications {(request.Notifications != null ? "yes" : "no")}, termsUrl {checkout.TermsUrl}");
        }

        // Concurrency lock: at the same moment the
        // success-page flow and the polling task both land here for the same order and both seem to
        // find no existing payment, they would each create one, leaving two Payments / Reservations on
        // the same order. Within one process the lock queues them, and the second one then sees the
        // first one's id (saved below) and maintains only that one. (On two different servers this
        // does not exclude each other - the native order lock would be needed for that.)
        var callerAttemptId = order.AuthorizationTransactionId;

        using var orderCreationLock = await NetsEasyOrderLock.LockAsync(order.OrderGuid, 30000);

        var fresh = await _orderService.GetOrderByGuidAsync(order.OrderGuid) ?? order;

        if (IsValidGuid(fresh.AuthorizationTransactionId)
            && !AreMatchingGuids(fresh.AuthorizationTransactionId, callerAttemptId))
        {
            var parallelHostedUrl = await GetHostedPageUrlAsync(fresh);
            var parallelUsable = embedded ? string.IsNullOrEmpty(parallelHostedUrl) : !string.IsNullOrEmpty(parallelHostedUrl);

            if (parallelUsable)
            {
                if (_debug)
                    await LogAsync(
                        $"Order {order.Id}: another request created payment {fresh.AuthorizationTransactionId} while we waited for the lock - maintaining it instead of creating another.");

                return new NetsEasyCreatePaymentResponse
                {
                    PaymentId = fresh.AuthorizationTransactionId,
                    HostedPaymentPageUrl = parallelHostedUrl
                };
            }
        }

        var response = await CreatePaymentAtApiAsync(request, settings, order.CustomOrderNumber);

        if (response == null || !IsValidGuid(response.PaymentId))
            throw new NetsEasyException($"Nets Easy Checkout did not create a payment for order {order.CustomOrderNumber}.", null);

        order = await _orderService.GetOrderByGuidAsync(order.OrderGuid)
                ?? await _orderService.GetOrderByIdAsync(order.Id);

        var previousId = order.AuthorizationTransactionId;
        var replaced = IsValidGuid(previousId) && !AreMatchingGuids(previousId, response.PaymentId);

        if (replaced)
            await CancelStalePaymentBeforeReplaceAsync(order);

        // paymentId is kept in AuthorizationTransactionId - the Order "transaction id" field is length-capped.
        // When the previous id is replaced, the old AuthorizationTransactionCode is stale until the new
        // authorisation lands.
        order.AuthorizationTransactionId = response.PaymentId.Trim();
        order.AuthorizationTransactionResult = "";
        order.AuthorizationTransactionCode = "";
        await _orderService.UpdateOrderAsync(order);

        await SaveStringOrderAttributeAsync(order, NetsEasyDefaults.AmountMinorAttribute, amountMinor);
        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.CurrencyAttribute, currencyCode);
        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.RateAttribute, rate.ToString(CultureInfo.InvariantCulture));
        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.HostedPageUrlAttribute,
            embedded ? "" : (response.HostedPaymentPageUrl ?? "").Trim());

        var note = $"Payment created: {response.PaymentId}, amount {FormatAmount(amountMinor, currencyCode)}, " +
                   $"type {checkout.IntegrationType}, charge {(checkout.Charge == true ? "yes" : "no")}, " +
                   $"expires {FormatTimestamp(response.ExpiresAt)}.";

        if (request.Notifications == null)
            note += " (notification webhook not set - relying on the polling task.)";

        if (replaced)
            note += $" Replaced the previously stored payment id {previousId}.";

        await SaveOrderNoteAsync(order, note, false, false);

        return response;
    }

    /// <summary>
    /// Gets the payment from the Nets Easy API, or null if it is gone (not found).
    /// </summary>
    public virtual async Task<NetsEasyPayment?> GetPaymentAsync(string paymentId, int storeId)
    {
        var settings = await LoadSettingsAsync(storeId);

        try
        {
            return await _apiClient.GetPaymentAsync(paymentId, settings);
        }
        catch (NetsEasyException ex) when (ex.IsNotFound)
        {
            if (_debug)
                await LogAsync($"Payment {paymentId}: not found at Nets Easy (store {storeId}) - {ex.Message}");

            return null;
        }
    }

    /// <summary>
    /// Resolves the payment state from the API snapshot.
    /// </summary>
    public virtual NetsEasyPaymentState ResolveState(NetsEasyPayment? payment)
    {
        if (payment == null)
            return NetsEasyPaymentState.NotFound;

        var reserved = payment.Reserved;
        var charged = payment.Charged;
        var refunded = payment.Refunded;
        var cancelled = payment.Cancelled;

        if (reserved < 0 || charged < 0 || refunded < 0 || cancelled < 0)
            return NetsEasyPaymentState.NotStarted;

        if (charged > 0)
            return NetsEasyPaymentState.Charged;

        if (reserved > 0 && cancelled >= reserved)
            return NetsEasyPaymentState.Cancelled;

        if (reserved > 0)
            return NetsEasyPaymentState.Reserved;

        if (payment.Terminated.HasValue || (payment.ExpiresAt.HasValue && payment.ExpiresAt.Value < DateTime.UtcNow))
            return NetsEasyPaymentState.Expired;

        return NetsEasyPaymentState.NotStarted;
    }

    /// <summary>
    /// Finds the nop order matching a given Nets Easy payment.
    /// </summary>
    public virtual async Task<Order?> GetNopOrderForPaymentAsync(NetsEasyPayment? payment, bool waitForOrder = true)
    {
        var orderGuidText = payment?.MyReference;

        if (!Guid.TryParse(orderGuidText?.Trim(), out var orderGuid))
            return null;

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        for (var i = 0; waitForOrder && order == null && i < NetsEasyDefaults.OrderLookupRetries; i++)
        {
            await Task.Delay(NetsEasyDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        if (order == null || order.Deleted)
            return null;

        // Re-read by id to get a fresh row.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        if (!await IsPaymentOfOrderAsync(order, payment!.PaymentId))
        {
            if (_debug)
                await LogAsync($"Payment {payment.PaymentId}: matched order {order.Id}, but the order stores payment id={order.AuthorizationTransactionId}; ignoring it.");

            return null;
        }

        return order;
    }
}
