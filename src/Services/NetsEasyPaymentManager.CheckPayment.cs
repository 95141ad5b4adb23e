using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    /// <summary>
    /// Implementation of <see cref="INetsEasyPaymentManager"/>.
    /// </summary>
    public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
    {
        #region Check order payment status.

        /// <summary>
        /// Checks order payment status.
        /// </summary>
        /// <param name="payment"><see cref="NetsEasyPayment"/>. Can be <see langword="null"/>.</param>
        /// <param name="order"><see cref="Order"/>. Can be <see langword="null"/>.</param>
        public virtual async Task CheckPaymentAsync(NetsEasyPayment payment, Order order)
        {
            if (payment == null || order == null || !IsValidGuid(payment.PaymentId))
            {
                return;
            }

            using (await NetsEasyOrderLock.LockAsync(order.OrderGuid, 30000))
            {
                // Re-read inside the lock.
                order = await _orderService.GetOrderByIdAsync(order.Id);
                if (order == null || order.Deleted || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                NetsEasyPaymentState state = ResolveState(payment);

                // Claim check. If not assigned to our order return.
                if (!AreMatchingGuids(order.AuthorizationTransactionId, payment.PaymentId))
                {
                    // Unassociated order. No point of checking further if not claimed.
                    if (!(await GetPreviousPaymentsAsync(order)).Any(a => AreMatchingGuids(a.PaymentId, payment.PaymentId)))
                    {
                        if (_debug)
                        {
                            await DebugAsync($"PaymentManager: not ours: PID={payment.PaymentId}, order {order.Id}.");
                        }
                        return; // Not ours.
                    }
                    // It is ours but the payment id is not stored in the order yet.
                    // Do not do anything if the payment is not known or not paid.
                    if (state != NetsEasyPaymentState.Charged && state != NetsEasyPaymentState.Reserved)
                    {
                        if (_debug)
                        {
                            await DebugAsync($"PaymentManager: early unknown: PID={payment.PaymentId}, order {order.Id}, state={state}, storedAuth={order.AuthorizationTransactionId}.");
                        }
                        return;
                    }
                    // The order is no longer pending: leave it as it is and inform once in an order note.
                    if (order.PaymentStatus != PaymentStatus.Pending)
                    {
                        long amount = state == NetsEasyPaymentState.Charged ? payment.Charged : payment.Reserved - payment.Cancelled;

                        string warning = $"Unclaimed payment PID={payment.PaymentId}, state={state}, amount {FormatAmount(amount, payment.Currency)}.";
                        if (!(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any(n => (n.Note ?? "").StartsWith(warning, StringComparison.Ordinal)))
                        {
                            await SaveOrderNoteAsync(order,
                                $"{warning} The order payment status is {order.PaymentStatus} and the order is bound to transaction id {order.AuthorizationTransactionId}. The payment was not applied to the order, check it manually.",
                                true, false);
                        }
                        return;
                    }

                    // Pending order: attach the payment id stored in the attempt record.
                    await UpdateOrderWithPaymentIdIfPossibleAsync(order, payment.PaymentId);

                    // Requery the order to get updated values.
                    order = await _orderService.GetOrderByIdAsync(order.Id);
                }

                string statusText = SummarizeAmounts(state, payment);

                // Is anything new?
                bool changed = !AreMatchingGuids(order.AuthorizationTransactionId, payment.PaymentId) || !string.Equals(order.AuthorizationTransactionResult ?? "", statusText, StringComparison.Ordinal);
                bool doublePayment = state == NetsEasyPaymentState.Charged && IsChargedPaymentStatus(order.PaymentStatus) && IsValidGuid(order.CaptureTransactionId) && !payment.HasCharge(order.CaptureTransactionId);

                if (_debug)
                {
                    await DebugAsync($"PaymentManager: order {order.Id} status {order.PaymentStatus}, PID={payment.PaymentId}, state={statusText}, current result={order.AuthorizationTransactionResult}, changed={state} changed={changed}, doublePayment={doublePayment}");
                }

                if (changed)
                {
                    order.AuthorizationTransactionResult = statusText;
                    if (!string.IsNullOrWhiteSpace(payment.PaymentDetails?.PaymentMethod))
                    {
                        order.AuthorizationTransactionCode = payment.PaymentDetails.PaymentMethod.Trim();
                    }

                    // Do not hijack a full payment done with another method.
                    if (state == NetsEasyPaymentState.Charged && !doublePayment)
                    {
                        if (!IsValidGuid(order.CaptureTransactionId) || !payment.HasCharge(order.CaptureTransactionId))
                        {
                            order.CaptureTransactionId = payment.FirstChargeId;
                            order.CaptureTransactionResult = state.ToString();
                        }
                    }

                    // Persist first, then write notes. The note exists only after this write has
                    // succeeded, so if nothing is changed the notes will not be duplicated.
                    await _orderService.UpdateOrderAsync(order);
                    await SaveOrderNoteAsync(order,
                        $"PID={payment.PaymentId}, state={state}"
                        + $" → reserved {FormatAmount(payment.Reserved, null)}"
                        + $" charged {FormatAmount(payment.Charged, null)}"
                        + $" refunded {FormatAmount(payment.Refunded, null)}"
                        + $" cancelled {FormatAmount(payment.Cancelled, null)}"
                        + $" {payment.Currency}"
                        + $", payment {payment.PaymentDetails?.PaymentType ?? "n/a"}/{payment.PaymentDetails?.PaymentMethod ?? "n/a"}",
                        false, false);

                    await NoteAmountMismatchAsync(payment, order);

                    if (state == NetsEasyPaymentState.Charged || state == NetsEasyPaymentState.Reserved)
                    {
                        await SavePaymentMethodCustomValueAsync(order, payment);
                    }

                    if (doublePayment)
                    {
                        await SaveOrderNoteAsync(order,
                            $"PID={payment.PaymentId}: possible double payment, charged {FormatAmount(payment.Charged, payment.Currency)}"
                            + $" while the order is already {order.PaymentStatus}"
                            + $" with capture transaction id {order.CaptureTransactionId}. Check the payment and refund it manually if needed.",
                            true, false);
                    }
                }

                // A double payment is warned about in an order note but is not applied to the order in any way.
                if (doublePayment)
                {
                    return;
                }

                switch (state)
                {
                    case NetsEasyPaymentState.Charged:
                        await SyncOrderWithPaymentAsync(order, payment, changed);
                        break;
                    case NetsEasyPaymentState.Reserved:
                        await AuthorizeOrderPaymentAsync(order, payment);
                        break;
                    case NetsEasyPaymentState.Cancelled:
                        await VoidOrderIfNotCoveredAsync(order, payment, changed);
                        break;
                    case NetsEasyPaymentState.Expired:
                        if (changed)
                        {
                            await SaveOrderNoteAsync(order, $"PID={payment.PaymentId}, state=Expired. Expires {FormatTimestamp(payment.ExpiresAt)}, terminated {FormatTimestamp(payment.Terminated)}.", false, false);
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
