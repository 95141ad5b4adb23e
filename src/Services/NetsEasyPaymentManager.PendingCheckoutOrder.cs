/*
 * Turns a completed Nets payment for a customer's pending checkout into a nopCommerce order, and
 * returns either that order or localized warnings. The caller's inputs, the stored pending
 * checkout, the attempt and the payment state are all checked under a lock keyed by the checkout's
 * OrderGuid. An order that already exists for that GUID is returned instead of a second one being
 * placed. After the payment has checked out, failures during cart or order placement go through
 * ReportPaymentWithoutOrderAsync rather than plain warnings. On success the order receives the
 * attempt's payment id, amount, currency and rate, a history of the checkout's other attempts, and
 * notes on any amount or cart differences; the pending checkout is then cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Linq;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager {
    /// <summary>
    /// A null order in the result means none was created, and the warnings list explains why. When
    /// an existing order is reused, the warnings list is empty.
    /// </summary>
    public virtual async Task<(Order order, IList<string> warnings)> CreateOrderForPendingCheckoutAsync(
        Customer customer,
        Store store,
        NetsEasyPendingCheckout pending,
        NetsEasyPayment payment,
        bool applyCheckoutWorkContext = false
    ) {
        var warnings = new List<string>();

        if (customer is null || store is null || pending is null || payment is null || !IsValidGuid(payment.PaymentId)) {
            warnings.Add(await GetResourceAsync(NetsEasyLocales.CheckoutInvalid));
            return (null, warnings);
        }

        // Serializes concurrent calls for the same checkout, so the existence check below and
        // PlaceOrderAsync cannot both run twice; the lock is released when the method exits.
        using var orderLock = await NetsEasyOrderLock.LockAsync(pending.OrderGuid);

        // Makes repeated calls idempotent: once an order with the checkout's GUID exists, it is
        // returned unchanged.
        var existingOrder = await _orderService.GetOrderByGuidAsync(pending.OrderGuid);
        if (existingOrder is not null) {
            if (_debug)
                await DebugAsync($"Reusing existing order {existingOrder.Id} for checkout {pending.OrderGuid}.");
            return (existingOrder, warnings);
        }

        // The customer's stored pending checkout must still be the one named by the caller; if it
        // is missing or has another OrderGuid, no order is created.
        var current = await GetPendingCheckoutAsync(customer, pending.StoreId);
        if (current is null || current.OrderGuid != pending.OrderGuid) {
            await _logger.WarningAsync(
                $"{PluginLog.PluginName}: no matching pending checkout session for checkout {pending.OrderGuid} for customer {customer.Id}; Nets payment {payment.PaymentId} ({ResolveState(payment)}) arrived without it. Order will not be auto-created; if the checkout was lost, the customer can resubmit the order after the status poll confirms payment.");
            warnings.Add(await GetResourceAsync(NetsEasyLocales.CheckoutInvalid));
            return (null, warnings);
        }

        // From here on, the stored copy is used, so attempts and amounts come from the saved
        // session state rather than from the caller's object.
        pending = current;

        var state = ResolveState(payment);
        // Only an attempt recorded in this checkout may fund the order; a payment id from another
        // checkout is rejected.
        var attempt = pending.FindAttempt(payment.PaymentId);
        if (attempt is null) {
            await _logger.ErrorAsync(
                $"{PluginLog.PluginName}: attempt {payment.PaymentId} ({state}, {FormatAmount(GetChargeableAmount(payment), payment.Currency)}) does not belong to pending checkout {pending.OrderGuid} for customer {customer.Id}; it belongs to a different checkout and will not be used for this order.",
                null,
                customer);
            warnings.Add(await GetResourceAsync(NetsEasyLocales.CheckoutInvalid));
            return (null, warnings);
        }
        if (attempt.IsReleased) {
            if (_debug)
                await DebugAsync($"Ignoring released attempt {payment.PaymentId} (released {FormatTimestamp(attempt.ReleasedUtc)}).");
            warnings.Add(string.Format(await GetResourceAsync(NetsEasyLocales.CheckoutAttemptReleased), payment.PaymentId));
            return (null, warnings);
        }
        // A payment that is not yet complete only produces a warning, so a later call can still
        // create the order.
        if (!IsCompletedForOrder(payment)) {
            if (_debug)
                await DebugAsync($"Waiting for completed state on attempt {payment.PaymentId} (state={state}, charged={payment.Charged}, refunded={payment.Refunded}).");
            warnings.Add(await GetResourceAsync(NetsEasyLocales.CheckoutPaymentNotComplete));
            return (null, warnings);
        }

        // Settings and the cart are loaded for pending.StoreId, so a callback arriving on another
        // store is refused before anything is written.
        if (pending.StoreId != store.Id) {
            await _logger.ErrorAsync($"{PluginLog.PluginName}: attempt {payment.PaymentId}, checkout {pending.OrderGuid} belongs to store {pending.StoreId}, but callback store is {store.Id}.", null, customer);
            warnings.Add(await GetResourceAsync(NetsEasyLocales.CheckoutOrderCreationFailed));
            return (null, warnings);
        }
        var settings = await LoadSettingsAsync(pending.StoreId);

        if (applyCheckoutWorkContext)
            await ApplyCheckoutWorkContextAsync(customer, pending);

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, pending.StoreId);
        // Once the payment is confirmed, an empty cart is reported as a payment without an order
        // instead of only a warning.
        if (!cart.Any()) {
            return await ReportPaymentWithoutOrderAsync(payment, customer, pending, new List<string> { await GetResourceAsync(NetsEasyLocales.CheckoutCartEmpty) });
        }

        // Stamp nopCommerce's selected payment method so its PaymentService.GetPaymentMethodBySystemNameAsync
        // resolves us at order-placement time.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, pending.StoreId);

        // Item1 is the cart total; null means the total could not be calculated, and the order is
        // not placed.
        var cartTotalAmounts = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
        if (cartTotalAmounts.Item1 is null) {
            return await ReportPaymentWithoutOrderAsync(payment, customer, pending, new List<string> { await GetResourceAsync(NetsEasyLocales.CheckoutTotalsUnavailable) });
        }
        var cartTotal = cartTotalAmounts.Item1.Value;

        // The fingerprint is taken before placement, because placing the order works on the cart;
        // it is compared with attempt.CartHash further down.
        var currentHash = await ComputeCartFingerprintAsync(customer, pending.StoreId, cart, cartTotal);
        var session = _httpContextAccessor.HttpContext?.Session;
        // The checkout's OrderGuid reaches order placement through the session, so without a
        // session the method stops before placing anything.
        if (session is null) {
            await _logger.WarningAsync($"{PluginLog.PluginName}: no session available to seed nopCommerce order number generation for attempt {payment.PaymentId}, checkout {pending.OrderGuid}.");
            warnings.Add(await GetResourceAsync(NetsEasyLocales.CheckoutOrderCreationFailed));
            return (null, warnings);
        }

        PlaceOrderResult placeOrderResult;

        try {
            // The key must be set before PlaceOrderAsync runs, so that placement sees the pending
            // OrderGuid.
            await session.SetAsync(NetsEasyDefaults.PendingOrderGuidSessionKey, pending.OrderGuid);

            placeOrderResult = await _orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest {
                StoreId = pending.StoreId,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = pending.OrderGuid
            });
        } catch (Exception exc) {
            // Cleanup errors are swallowed so that the original placement exception is the one
            // reported.
            try {
                await session.RemoveAsync(NetsEasyDefaults.PendingOrderGuidSessionKey);
            } catch {
            }

            var placeFailures = new List<string> { await GetResourceAsync(NetsEasyLocales.CheckoutOrderCreationFailed) };
            // The inner exception's message is preferred because it usually carries the underlying
            // cause.
            placeFailures.Add(string.Format(await GetResourceAsync(NetsEasyLocales.CheckoutOrderCreationFailedWithError),
                exc.InnerException?.Message ?? exc.Message));
            return await ReportPaymentWithoutOrderAsync(payment, customer, pending, placeFailures);
        }

        if (!placeOrderResult.Success || placeOrderResult.PlacedOrder is null) {
            var errors = new List<string> { await GetResourceAsync(NetsEasyLocales.CheckoutOrderCreationFailed) };
            errors.AddRange(placeOrderResult.Errors);

            return await ReportPaymentWithoutOrderAsync(payment, customer, pending, errors);
        }

        await SetCreatedAfterPaymentAsync(placeOrderResult.PlacedOrder);

        await _orderProcessingService.SetProcessPaymentRequestAsync(null);

        // Works on a freshly loaded order when one is found, and falls back to the placed instance
        // otherwise.
        var order = await _orderService.GetOrderByIdAsync(placeOrderResult.PlacedOrder.Id) ?? placeOrderResult.PlacedOrder;
        // The attempt's currency wins over the payment's, and both are trimmed and upper-cased; a
        // null result is stored as an empty string below.
        var currencyCode = !string.IsNullOrWhiteSpace(attempt.Currency)
            ? attempt.Currency.Trim().ToUpperInvariant()
            : payment.Currency?.Trim().ToUpperInvariant();

        order.AuthorizationTransactionId = attempt.PaymentId.Trim();
        order.AuthorizationTransactionResult = "";
        order.AuthorizationTransactionCode = "";
        await _orderService.UpdateOrderAsync(order);

        // The stored amount is the attempt's reserved or charged amount, not a figure derived from
        // the order total.
        await SaveStringOrderAttributeAsync(order, NetsEasyDefaults.AmountMinorAttribute, attempt.AmountMinor);
        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.CurrencyAttribute, currencyCode ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(
            order,
            NetsEasyDefaults.RateAttribute,
            attempt.Rate > 0 ? attempt.Rate.ToString(CultureInfo.InvariantCulture) : string.Empty);
        await _genericAttributeService.SaveAttributeAsync(
            order,
            NetsEasyDefaults.HostedPageUrlAttribute,
            string.Empty);
        // Every other attempt of this checkout goes into the order's payment history, newest-first
        // order as supplied by OtherAttempts.
        await SavePreviousPaymentsAsync(
            order,
            pending.OtherAttempts(attempt.PaymentId).Select(a => a.ToHistoryEntry()));

        var amountText = FormatAmount(GetChargeableAmount(payment), payment.Currency);
        await SaveOrderNoteAsync(
            order,
            $"Committed Nets EasyCheckout payment attempt {attempt.PaymentId} ({state}, {amountText}).");

        // Recomputes the order total in minor units using the attempt's rate when positive; a rate
        // of zero or less passes null instead.
        var (orderMinor, _, _) = await GetMinorAmountFromOrderAsync(
            order.OrderTotal,
            order,
            settings,
            attempt.Rate > 0 ? attempt.Rate : null,
            currencyCode);
        var cartChanged = !string.Equals(currentHash, attempt.CartHash, StringComparison.Ordinal);
        // Example: attempt 10000 minor vs recomputed 9500 gives a customer-visible note with both
        // amounts. Equal amounts with a changed cart hash give only an internal note.
        if (orderMinor != attempt.AmountMinor) {
            await SaveOrderNoteAsync(
                order,
                $"Amount when recreating cart for attempt {attempt.PaymentId}: {FormatAmount(orderMinor, currencyCode)}. {(state == NetsEasyPaymentState.Charged ? "Cart charged by Nets" : "Nets reservation")} amount: {FormatAmount(attempt.AmountMinor, currencyCode)}.{(cartChanged ? " Shopping cart changed since payment authorization" : "")}.",
                displayToCustomer: true);
        } else if (cartChanged) {
            await SaveOrderNoteAsync(order, $"Shopping cart changed since payment attempt {attempt.PaymentId} was authorized.");
        }

        // After this, later calls for the same checkout are answered by the existing-order branch
        // above.
        await ClearPendingCheckoutAsync(customer, pending.StoreId);

        if (_debug)
            await DebugAsync($"Created nopCommerce order {order.Id} ({order.CustomOrderNumber}), guid={order.OrderGuid}, total={order.OrderTotal}, attempt={payment.PaymentId}, state={state}, {amountText}, recreatedMinor={orderMinor}, capturedMinor={attempt.AmountMinor}, cartChanged={cartChanged}");

        await UpdatePaymentReferenceAsync(order, payment, attempt);

        return (order, warnings);
    }
}
