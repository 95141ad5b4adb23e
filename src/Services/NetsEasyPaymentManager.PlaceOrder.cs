/*
 * Places nopCommerce orders for the plugin's payment method without charging through the gateway,
 * and writes an order's custom number onto its Nets payment as the merchant reference.
 * PlaceOrderWithoutPaymentAsync returns either the placed order with an empty warning list, or
 * null with user-facing warnings when placement fails or throws. UpdatePaymentReferenceAsync needs
 * an attempt with a payment id, and it logs or notes gateway failures instead of passing them on.
 * CreateFlatOrderItems wraps a single flat item in a list, which RefundAsync uses for partial
 * refunds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    /// <summary>Places the nopCommerce order without processing a payment.</summary>
    public virtual async Task<(Order? order, IList<string> warnings)> PlaceOrderWithoutPaymentAsync(Nop.Core.Domain.Customers.Customer customer, Nop.Core.Domain.Stores.Store store)
    {
        IList<string> warnings = new List<string>();
        try
        {
            // A fresh OrderGuid is generated on every call, so repeated calls each submit a
            // distinct order GUID.
            PlaceOrderResult result = await _orderProcessingService.PlaceOrderAsync(new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = Guid.NewGuid()
            });

            if (result.Success && result.PlacedOrder != null)
            {
                await SaveNoPaymentNeededOrderNoteAsync(result.PlacedOrder);
                // Reached only on success; a failed placement leaves the stored process payment
                // request as it was.
                await _orderProcessingService.SetProcessPaymentRequestAsync(null, false);
                if (_debug)
                    await DebugAsync($"Order persisted without payment processing. OrderId: {result.PlacedOrder.Id}, OrderTotal: {result.PlacedOrder.OrderTotal}");
                return (result.PlacedOrder, warnings);
            }

            // On failure the generic localized message comes first, followed by each error that
            // order placement reported, in their order.
            warnings.Add(await GetResourceAsync(NetsEasyDefaults.Localization.OrderPlaceErrorMessage));
            foreach (string error in result.Errors)
                warnings.Add(error);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Nets Easy plugin. Error occurred during order processing for customer {customer.Id}: {exc.Message}", exc, customer);
            // Uses the inner exception's message when there is one, else the outer message,
            // formatted into the localized stop message.
            warnings.Add(string.Format(await GetResourceAsync(NetsEasyDefaults.Localization.OrderPlaceErrorMessageStop), exc.InnerException?.Message ?? exc.Message));
        }

        // Reached after a failed placement or a caught exception, and the warnings list is
        // non-empty in both cases.
        return (null, warnings);
    }

    /// <summary>Writes the order's custom order number on the Nets payment as its merchant reference.</summary>
    public virtual async Task UpdatePaymentReferenceAsync(Order? order, NetsEasyPayment? payment, Domain.NetsEasyPendingAttempt? attempt)
    {
        // With no order, no attempt or a blank payment id there is nothing to update, so it
        // returns silently; the catch blocks below rely on order and attempt being non-null.
        if (order == null || attempt == null || string.IsNullOrWhiteSpace(attempt.PaymentId))
            return;

        try
        {
            // The custom order number is cleaned and cut to TextMaxLength; a null result skips the
            // update below.
            string? reference = NetsEasyTextHelper.Clean(order.CustomOrderNumber, NetsEasyDefaults.TextMaxLength);
            // The checkout URL from the Nets payment wins and the attempt's hosted page URL is the
            // fallback; for an embedded attempt, whose HostedPageUrl is stored empty, a blank
            // payment URL means the sync is skipped.
            string? checkoutUrl = payment?.Checkout?.Url?.Trim();
            if (string.IsNullOrWhiteSpace(checkoutUrl))
                checkoutUrl = attempt.HostedPageUrl?.Trim();

            if (reference == null || string.IsNullOrWhiteSpace(checkoutUrl))
            {
                if (_debug)
                    await DebugAsync($"Reference sync skipped for order {order.Id}. checkoutUrl={checkoutUrl}, orderGuid={order.OrderGuid}.");
                return;
            }

            // Settings are loaded for the order's own store rather than the current one.
            NetsEasyCheckoutSettings settings = await LoadSettingsAsync(order.StoreId);
            await _apiClient.UpdateReferenceInformationAsync(attempt.PaymentId, new NetsEasyReferenceInformationRequest
            {
                CheckoutUrl = checkoutUrl,
                Reference = reference
            }, settings);
            await SaveOrderNoteAsync(order, $"Nets Easy payment {attempt.PaymentId} updated with merchant reference {reference}.", false, false);
        }
        catch (NetsEasyException exc)
        {
            // Gateway errors are logged as warnings without the exception object and are also
            // recorded on the order together with its GUID.
            await _logger.WarningAsync($"Nets Easy could not update reference information for payment {attempt.PaymentId}, order {order.Id}: {exc.Message}", null, null);
            await SaveOrderNoteAsync(order, $"Nets Easy could not update payment reference data: {exc.Message}. Order GUID: {order.OrderGuid}.", false, false);
        }
        catch (Exception exc)
        {
            // Any other failure is logged with the full exception but adds no order note; neither
            // catch rethrows.
            await _logger.WarningAsync($"Nets Easy could not update reference information for payment {attempt.PaymentId}, order {order.Id}: {exc.Message}", exc, null);
        }
    }

    /// <summary>Builds a list holding a single flat order item.</summary>
    private static List<NetsEasyOrderItem> CreateFlatOrderItems(string reference, string name, long lineMinorUnits)
        => new()
        {
            NetsEasyOrderItemsBuilder.MakeFlatItem(reference, name, lineMinorUnits)
        };
}
