using System.Globalization;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Refund

    /// <summary>
    /// Processes a refund via Nets Easy Refund API.
    ///
    /// Routing:
    ///   - chargeId known from order.CaptureTransactionId (saved at capture time)
    ///     → POST /v1/charges/{chargeId}/refunds   (PRIMARY endpoint, always prefer)
    ///   - chargeId unknown → POST /v1/payments/{paymentId}/refunds  (fallback)
    ///
    /// An Idempotency-Key is sent with the refund request.
    /// Concurrent refund requests on the same order are serialized via NetsEasyOrderLock.
    /// </summary>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);

        var paymentId = order.AuthorizationTransactionId;
        if (!IsValidGuid(paymentId))
        {
            result.AddError(NetsEasyDefaults.RefundErrors.MissingPaymentId);
            return result;
        }

        using var _ = await NetsEasyOrderLock.LockAsync(order.OrderGuid, 30000);

        // Soft guard against duplicate refund submissions during the small window before the order total is updated.
        var refundInProgressCacheKey = new CacheKey(string.Format(NetsEasyDefaults.RefundInProgressCacheKey, order.Id))
        {
            // 5 sec — inexact is OK here, acts as a soft based duplicate refund submission guard before order total can update
            CacheTime = 5
        };

        if (await _staticCacheManager.GetAsync(refundInProgressCacheKey, () => false))
        {
            result.AddError(NetsEasyDefaults.RefundErrors.RefundInProgress);
            return result;
        }

        await _staticCacheManager.SetAsync(refundInProgressCacheKey, true);

        try
        {
            // Load actual payment state from Nets — source of truth for available refund amount
            var payment = await GetPaymentAsync(paymentId, order.StoreId);
            if (payment == null)
            {
                result.AddError(string.Format(NetsEasyDefaults.RefundErrors.PaymentNotFound, paymentId));
                return result;
            }

            var currency       = payment.Currency ?? await GetCurrencyCodeAsync(order);
            var storedRefunded = await GetMinorAmountAsync(order, NetsEasyDefaults.RefundedMinorAttribute);

            var totalMinor    = payment.Charged;                            // total captured amount
            var refundedMinor = Math.Max(payment.Refunded, storedRefunded); // never regress below the stored value
            var availableMinor = totalMinor - refundedMinor;

            if (totalMinor <= 0)
            {
                result.AddError(string.Format(NetsEasyDefaults.RefundErrors.NoCapturedAmount, paymentId));
                return result;
            }

            if (availableMinor <= 0)
            {
                result.AddError($"{string.Format(NetsEasyDefaults.RefundErrors.PaymentNotFound, paymentId).TrimEnd('.')}: already fully refunded ({FormatAmount(refundedMinor, currency)}).");
                return result;
            }

            long amountToRefundMinor;
            if (refundPaymentRequest.IsPartialRefund)
            {
                var requestedMinor = (await GetMinorAmountFromOrderAsync(
                    refundPaymentRequest.AmountToRefund,
                    order,
                    settings,
                    await GetOrderRateAsync(order) ?? decimal.One,
                    await GetCurrencyCodeAsync(order) ?? currency)).minor;

                if (requestedMinor <= 0)
                {
                    result.AddError(NetsEasyDefaults.RefundErrors.RefundAmountMustBePositive);
                    return result;
                }

                if (requestedMinor > availableMinor + 1)
                {
                    result.AddError($"{string.Format(NetsEasyDefaults.RefundErrors.ExceedsRefundable, FormatAmount(requestedMinor, currency))} Refundable: {FormatAmount(availableMinor, currency)}.");
                    return result;
                }

                amountToRefundMinor = Math.Min(requestedMinor, availableMinor);

                // Rounding: if this refund would bring the total refunded within 2 minor units
                // of the captured amount, treat it as a full refund.
                if (order.RefundedAmount + refundPaymentRequest.AmountToRefund >= order.OrderTotal
                    && availableMinor - amountToRefundMinor <= 2L)
                {
                    amountToRefundMinor = availableMinor;
                }
            }
            else
            {
                // Full remaining refund — always exact, no rounding possible
                amountToRefundMinor = availableMinor;
            }

            var isFullRefund = amountToRefundMinor >= totalMinor;

            var refundRequest = new NetsEasyRefundRequest
            {
                Amount = NetsEasyAmount.ToInt32(amountToRefundMinor),
                OrderItems = !isFullRefund
                    ? CreateFlatOrderItems("Refund", $"PartialRefund-{order.CustomOrderNumber}", amountToRefundMinor)
                    : null,
                MyReference = NetsEasyTextHelper.Clean($"Refund-{order.CustomOrderNumber}", NetsEasyDefaults.MyReferenceMaxLength)
            };

            // Idempotency key — deterministic per order+amount to prevent double-refund on retry
            var idempotencyKey = $"{order.OrderGuid:N}-Refund-{(refundedMinor + amountToRefundMinor).ToString(CultureInfo.InvariantCulture)}";

            // ---- CHARGE-FIRST ROUTING --------------------------------
            // Resolve the correct chargeId to attach this refund to.
            // Priority: order.CaptureTransactionId (saved at capture) → payment.FirstChargeId (fallback).
            var chargeId    = payment.HasCharge(order.CaptureTransactionId)
                              ? order.CaptureTransactionId.Trim()
                              : payment.FirstChargeId;

            // If the matching charge is smaller than requested, avoid charge-level refund.
            var matchedCharge = payment.Charges?.FirstOrDefault(c => AreMatchingGuids(c.ChargeId, chargeId));
            if (matchedCharge != null && (payment.Charges?.Count ?? 0) > 1 && matchedCharge.Amount < amountToRefundMinor)
                chargeId = null;

            var endpoint    = "charge";
            NetsEasyRefundResponse response;

            if (string.IsNullOrWhiteSpace(chargeId))
            {
                endpoint = "payment";
                response = await _apiClient.RefundPaymentAsync(paymentId, refundRequest, settings, idempotencyKey);
            }
            else
            {
                try
                {
                    response = await _apiClient.RefundChargeAsync(chargeId, refundRequest, settings, idempotencyKey);
                }
                catch (NetsEasyException ex) when (ex.IsNotFound || ex.IsMethodNotAllowed)
                {
                    // 404/405 = charge-level endpoint not supported for this charge; fall back to payment-level refund.
                    await _logger.WarningAsync(
                        $"Charge-level refund not supported for charge {chargeId} ({ex.Message}). " +
                        $"Falling back to payment-level refund for payment {paymentId}.");
                    endpoint = "payment";
                    response = await _apiClient.RefundPaymentAsync(paymentId, refundRequest, settings, idempotencyKey);
                }
            }

            if (_debug)
                await DebugAsync(
                    $"[RefundAsync] OrderId={order.Id} | paymentId={paymentId} | chargeId={chargeId} | endpoint={endpoint} | refundId={response?.RefundId} | amountToRefund={FormatAmount(amountToRefundMinor, currency)} | refundedBefore={FormatAmount(refundedMinor, currency)} | total={FormatAmount(totalMinor, currency)}");

            // Store the refunded total: the larger of the gateway's and the stored one, plus the amount we just refunded
            await SaveStringOrderAttributeAsync(order, NetsEasyDefaults.RefundedMinorAttribute, refundedMinor + amountToRefundMinor);

            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund
                ? PaymentStatus.PartiallyRefunded
                : PaymentStatus.Refunded;

            // When cumulative refunds reach the order total, mark the order as fully refunded.
            if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                result.NewPaymentStatus = PaymentStatus.Refunded;

            await SaveOrderNoteAsync(order,
                $"Nets Easy refund completed. RefundId={response?.RefundId}, PaymentId={paymentId}, Endpoint={endpoint}" +
                $"{(endpoint == "charge" ? $", ChargeId={chargeId}" : "")}, " +
                $"Refunded={FormatAmount(amountToRefundMinor, currency)}, CumulativeRefunded={FormatAmount(refundedMinor + amountToRefundMinor, currency)} of {FormatAmount(totalMinor, currency)}.");
        }
        catch (NetsEasyException exception)
        {
            if (_debug)
                await DebugAsync($"[RefundAsync] Exception for order {order.Id}: {exception.Message}");

            result.AddError(exception.Message);
        }
        catch (Exception exception)
        {
            if (_debug)
                await DebugAsync($"[RefundAsync] Exception for order {order.Id}: {exception.Message}");

            result.AddError(exception.InnerException?.Message ?? exception.Message);
        }
        finally
        {
            await _staticCacheManager.RemoveAsync(refundInProgressCacheKey);
        }

        return result;
    }
    #endregion
}
