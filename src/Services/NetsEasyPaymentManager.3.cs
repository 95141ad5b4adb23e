using MelveVo.Plugin.Payments.NetsEasyCheckout.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Cache;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Orders;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Factories;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Models.Api;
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
            if (payment == null || order == null || !HasValue(payment.PaymentId))
            {
                return;
            }

            using (await NetsEasyOrderLock.LockAsync(order.OrderGuid, 30000))
            {
                // Re-read inside the lock.
                order = await to.GetOrderByIdAsync(order.Id);
                if (order == null || order.Deleted || !string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                NetsEasyPaymentState state = ResolveState(payment);

                // Claim check. If not assigned to our order return.
                if (!AreEqual(order.AuthorizationTransactionId, payment.PaymentId))
                {
                    // Unassociated order. No point of checking further if not claimed.
                    if (!(await LoadAttemptsAsync(order)).Any(a => AreEqual(a.PaymentId, payment.PaymentId)))
                    {
                        if (uk)
                        {
                            await VerboseLogAsync($"PaymentManager: not ours: PID={payment.PaymentId}, order {order.Id}.");
                        }
                        return; // Not ours.
                    }
                    // It is ours but the payment id is not stored in the order yet.
                    // Do not do anything if the payment is not known or not paid.
                    if (state != NetsEasyPaymentState.Charged && state != NetsEasyPaymentState.Reserved)
                    {
                        if (uk)
                        {
                            await VerboseLogAsync($"PaymentManager: early unknown: PID={payment.PaymentId}, order {order.Id}, state={state}, storedAuth={order.AuthorizationTransactionId}.");
                        }
                        return;
                    }
                    // The order is no longer pending: leave it as it is and inform once in an order note.
                    if (order.PaymentStatus != PaymentStatus.Pending)
                    {
                        long amount = state == NetsEasyPaymentState.Charged ? payment.Charged : payment.Reserved - payment.Cancelled;

                        string warning = $"Unclaimed payment PID={payment.PaymentId}, state={state}, amount {FormatMajor(amount, payment.Currency)}.";
                        if (!(await to.GetOrderNotesByOrderIdAsync(order.Id)).Any(n => (n.Note ?? "").StartsWith(warning, StringComparison.Ordinal)))
                        {
                            await SaveOrderNoteAsync(order,
                                $"{warning} The order payment status is {order.PaymentStatus} and the order is bound to transaction id {order.AuthorizationTransactionId}. The payment was not applied to the order, check it manually.",
                                true, false);
                        }
                        return;
                    }

                    // Pending order: attach the payment id stored in the attempt record.
                    await StorePaymentIdAsync(order, payment.PaymentId);

                    // Requery the order to get updated values.
                    order = await to.GetOrderByIdAsync(order.Id);
                }

                string statusText = BuildPaymentStatusText(state, payment);

                // Is anything new?
                bool changed = !AreEqual(order.AuthorizationTransactionId, payment.PaymentId) || !string.Equals(order.AuthorizationTransactionResult ?? "", statusText, StringComparison.Ordinal);
                bool doublePayment = state == NetsEasyPaymentState.Charged && IsCaptured(order.PaymentStatus) && HasValue(order.CaptureTransactionId) && !payment.HasCharge(order.CaptureTransactionId);

                if (uk)
                {
                    await VerboseLogAsync($"PaymentManager: order {order.Id} status {order.PaymentStatus}, PID={payment.PaymentId}, state={statusText}, current result={order.AuthorizationTransactionResult}, changed={state} changed={changed}, doublePayment={doublePayment}");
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
                        if (!HasValue(order.CaptureTransactionId) || !payment.HasCharge(order.CaptureTransactionId))
                        {
                            order.CaptureTransactionId = payment.FirstChargeId;
                            order.CaptureTransactionResult = state.ToString();
                        }
                    }

                    // Persist first, then write notes. The note exists only after this write has
                    // succeeded, so if nothing is changed the notes will not be duplicated.
                    await to.UpdateOrderAsync(order);
                    await SaveOrderNoteAsync(order,
                        $"PID={payment.PaymentId}, state={state}"
                        + $" → reserved {FormatMajor(payment.Reserved, null)}"
                        + $" charged {FormatMajor(payment.Charged, null)}"
                        + $" refunded {FormatMajor(payment.Refunded, null)}"
                        + $" cancelled {FormatMajor(payment.Cancelled, null)}"
                        + $" {payment.Currency}"
                        + $", payment {payment.PaymentDetails?.PaymentType ?? "n/a"}/{payment.PaymentDetails?.PaymentMethod ?? "n/a"}",
                        false, false);

                    await SetRiskFlagAsync(payment, order);

                    if (state == NetsEasyPaymentState.Charged || state == NetsEasyPaymentState.Reserved)
                    {
                        await SetWalletTypeAsync(payment, order);
                    }

                    if (doublePayment)
                    {
                        await SaveOrderNoteAsync(order,
                            $"PID={payment.PaymentId}: possible double payment, charged {FormatMajor(payment.Charged, payment.Currency)}"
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
                        await CheckChargedAsync(payment, order, changed);
                        break;
                    case NetsEasyPaymentState.Reserved:
                        await CheckReservedAsync(payment, order);
                        break;
                    case NetsEasyPaymentState.Cancelled:
                        await CheckCancelledAsync(payment, order, changed);
                        break;
                    case NetsEasyPaymentState.Expired:
                        if (changed)
                        {
                            await SaveOrderNoteAsync(order, $"PID={payment.PaymentId}, state=Expired. Expires {FormatDate(payment.ExpiresAt)}, terminated {FormatDate(payment.Terminated)}.", false, false);
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
