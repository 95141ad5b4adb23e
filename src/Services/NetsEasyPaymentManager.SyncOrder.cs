/*
 * Advances a nopCommerce order's payment status from a Nets payment's amounts.
 * SyncOrderWithPaymentAsync reloads the order, leaves blocked orders alone, keeps a partly charged
 * reservation authorized, marks a settled one paid and then syncs offline refunds.
 * AuthorizeOrderPaymentAsync only marks a reserved payment as authorized and adds a note.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Localization;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    private async Task SyncOrderWithPaymentAsync(Order order, NetsEasyPayment payment, bool changed)
    {
        // Reloads the order so the status checks below see the stored state, not the caller's
        // copy.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (await IsOrderProcessingBlockedAsync(order))
        {
            if (_debug)
                await DebugAsync($"Order was not updated. Order with ID {order.Id} is not eligible for further payment processing.");
            return;
        }
        else if (order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized)
        {
            // openMinor is the amount still reserved and neither cancelled nor charged, e.g.
            // reserved 10000, charged 4000 and cancelled 0 give 6000.
            long orderMinor = await GetMinorAmountFromOrderAsync(order);
            long openMinor = payment.Reserved - payment.Cancelled - payment.Charged;
            // Still awaiting capture: in that example 4000 + 0 is below an order of 10000 and 6000
            // is open, so the order stays authorized and refunds are not synced; if the remaining
            // 6000 were cancelled instead, the sum reaches 10000 and the paid branch runs.
            if (payment.Charged + payment.Cancelled < orderMinor && openMinor > 0)
            {
                // The balance note is written only when the caller reports a change, so unchanged
                // syncs add no note.
                if (changed)
                    await SaveOrderNoteAsync(order, $"Payment {payment.PaymentId} has been updated to {
                        FormatAmount(payment.Charged, payment.Currency)} charged of {
                        FormatAmount(orderMinor, payment.Currency)} total and {
                        FormatAmount(openMinor, payment.Currency)} remaining balance to be captured", false, false);
                if (_orderProcessingService.CanMarkOrderAsAuthorized(order))
                {
                    await VerifyPaymentAsync(order, payment.Reserved, payment);
                    await _orderProcessingService.MarkAsAuthorizedAsync(order);
                }
                return;
            }
            else if (_orderProcessingService.CanMarkOrderAsPaid(order))
            {
                // The settled amount verified here is charged plus cancelled, the same sum tested
                // above.
                await VerifyPaymentAsync(order, payment.Charged + payment.Cancelled, payment);
                if (payment.Charged < orderMinor)
                    await SaveOrderNoteAsync(order, $"Payment {payment.PaymentId} has been updated to {
                        FormatAmount(payment.Charged, payment.Currency)} charged of {
                        FormatAmount(orderMinor, payment.Currency)} total ({
                        FormatAmount(payment.Cancelled, payment.Currency)} cancelled)", false, false);
                // The capture id is replaced with the first charge only when the stored one is not
                // among the payment's charges.
                if (!payment.HasCharge(order.CaptureTransactionId))
                {
                    order.CaptureTransactionId = payment.FirstChargeId;
                    order.CaptureTransactionResult = "Captured";
                    await _orderService.UpdateOrderAsync(order);
                }
                await _orderProcessingService.MarkOrderAsPaidAsync(order);
            }
            else
                return;
        }
        // Reached for orders just marked paid and for any unblocked status other than Pending or
        // Authorized.
        await SynchronizeOfflineRefundsAsync(payment, order);
    }

    private async Task AuthorizeOrderPaymentAsync(Order order, NetsEasyPayment payment)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id);
        if (!_orderProcessingService.CanMarkOrderAsAuthorized(order))
            return;
        await VerifyPaymentAsync(order, payment.Reserved, payment);
        await _orderProcessingService.MarkAsAuthorizedAsync(order);
        // Only the note wording differs by mode; both notes show reserved minus cancelled.
        switch ((await LoadSettingsAsync(order.StoreId)).TransactMode)
        {
            case TransactMode.Authorize:
            await SaveOrderNoteAsync(order, $"Payment {payment.PaymentId} has been reserved: {FormatAmount(payment.Reserved - payment.Cancelled, payment.Currency)}", false, false);
            break;
            default:
            await SaveOrderNoteAsync(order, $"Payment {payment.PaymentId} has been authorized: {FormatAmount(payment.Reserved - payment.Cancelled, payment.Currency)}", false, false);
            break;
        }
    }
}
