/*
 * Brings the local refund record of an order in line with refunds made at the payment provider. It
 * compares the provider's total refunded amount in minor units with the total last applied, which
 * is kept in an order attribute, and converts only the new part to the primary currency with the
 * stored order rate. That part is then applied as a full or partial offline refund through order
 * processing, and an order note is written. Nothing happens while the refund-in-progress cache
 * flag for the order is set, or when the order is not in a charged payment status.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    async Task SynchronizeOfflineRefundsAsync(NetsEasyPayment payment, Order order)
    {
        long totalRefundedMinor = payment.Refunded;

        // Zero or a negative total means nothing has been refunded at the provider.
        if (totalRefundedMinor <= 0)
            return;

        var refundInProgressKey = new CacheKey(
            string.Format(NetsEasyDefaults.RefundInProgressCacheKey, order.Id));

        // The flag is keyed by order id and reads as false when absent, so only an explicitly set
        // flag stops the sync.
        bool refundInProgress = await _staticCacheManager.GetAsync(
            refundInProgressKey,
            () => false);

        if (refundInProgress)
            return;

        // Re-read so that PaymentStatus, OrderTotal and RefundedAmount below are current.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        if (!IsChargedPaymentStatus(order.PaymentStatus))
            return;

        long processedRefundedMinor = await GetMinorAmountAsync(order, NetsEasyDefaults.RefundedMinorAttribute);

        // Only the part above the last applied total is new; for example, provider total 5000 with
        // 3000 stored gives a delta of 2000 minor units.
        if (totalRefundedMinor <= processedRefundedMinor)
            return;

        // The new total is stored before any refund is applied, so a delta that is not applied
        // below is not picked up again on the next call.
        await SaveStringOrderAttributeAsync(order, NetsEasyDefaults.RefundedMinorAttribute, totalRefundedMinor);

        decimal? rate = await GetOrderRateAsync(order);

        // A missing rate counts as 1, meaning the amount is already in the primary currency.
        decimal rateToPrimary = rate.GetValueOrDefault(1M);

        // Rounded to cents, away from zero; a converted amount of 123.45 at rate 10 gives 12.345,
        // which becomes 12.35.
        decimal totalRefundedPrimaryAbsolute = Math.Round(
            NetsEasyAmount.FromMinorUnits(totalRefundedMinor) / rateToPrimary,
            2,
            MidpointRounding.AwayFromZero);

        decimal refundDeltaPrimary = Math.Round(
            NetsEasyAmount.FromMinorUnits(totalRefundedMinor - processedRefundedMinor) / rateToPrimary,
            2,
            MidpointRounding.AwayFromZero);

        // The tolerance catches rounding differences between the converted total and the order
        // total.
        bool fullyRefunded =
            (payment.Charged > 0 && totalRefundedMinor >= payment.Charged) ||
            Math.Abs(order.OrderTotal - totalRefundedPrimaryAbsolute) < 0.01M;

        string refundDescription = FormatAmount(totalRefundedMinor, payment.Currency);

        if (fullyRefunded && _orderProcessingService.CanRefundOffline(order))
        {
            await _orderProcessingService.RefundOfflineAsync(order);

            await SaveOrderNoteAsync(order,
                $"Nets Easy payment {payment.PaymentId} was refunded online. " +
                $"Local refunded amount: {refundDescription}.",
                false, false);

            return;
        }

        // A partial delta is capped by what remains unrefunded locally against the converted
        // total; a delta of 20 with total 50 and 40 already refunded locally gives 10.
        decimal offlineRefundAmount = fullyRefunded
            ? order.OrderTotal - order.RefundedAmount
            : Math.Min(refundDeltaPrimary, totalRefundedPrimaryAbsolute - order.RefundedAmount);

        offlineRefundAmount = Math.Min(offlineRefundAmount, order.OrderTotal - order.RefundedAmount);

        // Amounts under one cent are dropped without a note.
        if (offlineRefundAmount >= 0.01M)
        {
            if (_orderProcessingService.CanPartiallyRefundOffline(order, offlineRefundAmount))
            {
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, offlineRefundAmount);

                await SaveOrderNoteAsync(order,
                    $"Nets Easy payment {payment.PaymentId} was refunded online. " +
                    $"Refunded amount: {refundDescription}; local amount synchronized: " +
                    $"{offlineRefundAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}.",
                    false, false);
            }
            else
            {
                await SaveOrderNoteAsync(order,
                    $"Nets Easy payment {payment.PaymentId} was refunded online. " +
                    $"Refunded amount: {refundDescription}. Local order payment status is " +
                    $"{order.PaymentStatus}, so the local record was not changed automatically.",
                    true, false);
            }
        }
    }
}
