/*
 * Cancels the open reserved part of a Nets Easy payment and records the resulting amounts on the
 * order, while SaveOrderNoteAsync adds order notes and can also log them as errors. VoidAsync
 * fetches the payment, refuses it when it is already charged, and cancels the rest of a
 * reservation through the API client. When that cancel is rejected, it refetches the payment to
 * tell a concurrent charge from a concurrent cancel. While the void runs, a short-lived cache flag
 * is set under the order's capture-in-progress key; it stays on success and is removed on failure.
 * The stored result text is then rewritten under a per-order lock and copied to the passed-in
 * order.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Methods

    /// <summary>
    /// Voids (cancels) a previously reserved payment and updates the order transaction state.
    /// </summary>
    /// <param name="voidPaymentRequest">Void payment request including the order and stored payment identifier.</param>
    /// <returns>Void payment result containing the new payment status or first error returned by the Nets API.</returns>
    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        var settings = await LoadSettingsAsync(order.StoreId);

        var paymentId = order.AuthorizationTransactionId;
        // Without the payment id stored at authorization there is nothing to cancel, and this
        // return happens before the cache flag is set.
        if (string.IsNullOrWhiteSpace(paymentId))
        {
            result.AddError("No Nets Easy payment id is stored on the order.");
            return result;
        }

        // With CacheTime 1 the flag expires by itself after one minute; it is set before any call
        // to Nets so it covers the whole void.
        var cacheKey = new CacheKey(string.Format(NetsEasyDefaults.CaptureInProgressCacheKey, order.Id))
        {
            CacheTime = 1
        };
        await _staticCacheManager.SetAsync(cacheKey, true);
        try
        {
            var payment = await GetPaymentAsync(paymentId, order.StoreId);
            if (payment is null)
            {
                result.AddError($"Nets Easy payment {paymentId} does not exist.");
                return result;
            }

            var state = ResolveState(payment);
            if (_debug)
                await DebugAsync($"VoidAsync - before void: orderId={order.Id}, paymentId={paymentId}, state={state}, reserved={payment.Reserved}, charged={payment.Charged}, cancelled={payment.Cancelled}");
            // A charged payment cannot be voided, so this returns an error without touching the
            // order.
            if (state == NetsEasyPaymentState.Charged)
            {
                result.AddError($"Nets Easy payment {paymentId} is already charged.");
                return result;
            }

            var cancelled = payment.Cancelled;

            if (state == NetsEasyPaymentState.Reserved)
            {
                // The open amount is reserved minus already cancelled; for example, reserved 10000
                // and cancelled 2500 cancels 7500, which is added to the running cancelled total
                // used for the stored result.
                var open = payment.Reserved - payment.Cancelled;
                try
                {
                    await _apiClient.CancelAsync(paymentId, new NetsEasyCancelRequest { Amount = NetsEasyAmount.ToInt32(open) }, settings);
                    cancelled += open;
                    await SaveOrderNoteAsync(order, $"ADMIN - Nets Easy payment {paymentId} reservation for the open ({FormatAmount(open, payment.Currency)}) has been void", false);
                }
                catch (NetsEasyException exc) when (exc.IsBadRequest || exc.IsConflict)
                {
                    // The payment may have been charged or cancelled in the meantime. Refetch to see its current state.
                    var refreshed = await GetPaymentAsync(paymentId, order.StoreId);
                    var refreshedState = ResolveState(refreshed);

                    if (refreshedState == NetsEasyPaymentState.Charged)
                    {
                        result.AddError($"Nets Easy payment {paymentId} is already charged.");
                        return result;
                    }

                    // Any refetched state other than Charged or Cancelled leaves the rejection
                    // unexplained, so the API's own error message is returned.
                    if (refreshedState != NetsEasyPaymentState.Cancelled)
                    {
                        result.AddError(exc.Message);
                        return result;
                    }

                    // The refetched payment replaces the first one, so the stored amounts reflect
                    // what Nets now reports.
                    payment   = refreshed;
                    cancelled = refreshed.Cancelled;
                    await SaveOrderNoteAsync(order, $"ADMIN - Nets Easy payment {paymentId} reservation for the open has been void", false);
                }

                state = NetsEasyPaymentState.Cancelled;
            }
            else
            {
                // Any state other than Reserved or Charged, such as an already cancelled payment,
                // is only noted; the void still succeeds and the order is set to Voided.
                await SaveOrderNoteAsync(order, $"ADMIN - Nets Easy payment {paymentId} already {state}");
            }

            // The order is reloaded inside the per-order lock so the result text is written over
            // the latest stored row, not over the request's possibly stale copy.
            using (await NetsEasyOrderLock.LockAsync(order.OrderGuid, 30000))
            {
                var storedOrder = await _orderService.GetOrderByIdAsync(order.Id);
                storedOrder.AuthorizationTransactionResult = FormatPaymentAmounts(state, payment.Reserved, payment.Charged,
                    payment.Refunded, cancelled);
                await _orderService.UpdateOrderAsync(storedOrder);

                // Keep the in-memory object in sync for any subsequent code in the same request.
                order.AuthorizationTransactionResult = storedOrder.AuthorizationTransactionResult;
            }

            result.NewPaymentStatus = PaymentStatus.Voided;
        }
        catch (NetsEasyException exc)
        {
            if (_debug)
                await DebugAsync($"VoidAsync  {order.Id} : {exc.Message}");
            result.AddError(exc.Message);
        }
        catch (Exception exc)
        {
            if (_debug)
                await DebugAsync($"VoidAsync  {order.Id} : {exc.Message}");
            // For exceptions other than NetsEasyException, the inner exception's message is
            // preferred when there is one.
            result.AddError(exc.InnerException == null ? exc.Message : exc.InnerException.Message);
        }
        finally
        {
            // On failure the in-progress flag is removed at once; on success it stays until it
            // expires.
            if (!result.Success)
            {
                await _staticCacheManager.RemoveAsync(cacheKey);
            }
        }
        return result;
    }

    /// <summary>
    /// Adds a note to the order and optionally logs it as an error.
    /// </summary>
    /// <param name="order">Order to add the note to.</param>
    /// <param name="note">Note text.</param>
    /// <param name="error">Whether the note is also logged as an error.</param>
    /// <param name="displayToCustomer">Whether the note is shown to the customer.</param>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // Error notes are also written to the system log, and the note itself is always stored,
        // hidden from the customer unless asked otherwise.
        if (error)
        {
            await _logger.ErrorAsync(note, null, null);
        }

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    #endregion
}
