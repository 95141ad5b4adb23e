using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Capture

    /// <summary>
    /// Charges the open reservation of the order's payment and keeps the charge id on the order.
    /// </summary>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;
        var paymentId = order.AuthorizationTransactionId;
        if (!IsValidGuid(paymentId))
        {
            result.AddError(NetsEasyDefaults.RefundErrors.MissingPaymentId);
            return result;
        }

        if (await IsCaptureLockedAsync(order))
        {
            result.AddError($"A capture of Nets Easy payment {paymentId} is already in progress.");
            return result;
        }

        var cacheKey = new CacheKey(string.Format(NetsEasyDefaults.CaptureInProgressCacheKey, order.Id)) { CacheTime = 1 };
        await _staticCacheManager.SetAsync(cacheKey, true);
        try
        {
            var payment = await GetPaymentAsync(paymentId, order.StoreId);
            var open = payment == null ? 0L : payment.Reserved - payment.Charged - payment.Cancelled;
            if (open <= 0)
            {
                result.AddError($"Nets Easy payment {paymentId} has no open reservation to capture.");
                return result;
            }

            var charge = await _apiClient.ChargeAsync(paymentId, new NetsEasyChargeRequest { Amount = NetsEasyAmount.ToInt32(open) },
                await LoadSettingsAsync(order.StoreId), $"{order.OrderGuid:N}-Capture-{open}");

            order.CaptureTransactionId = charge.ChargeId;
            order.CaptureTransactionResult = "Captured";
            await _orderService.UpdateOrderAsync(order);
            await SaveOrderNoteAsync(order, $"Nets Easy payment {paymentId} captured {FormatAmount(open, payment.Currency)}, charge {charge.ChargeId}.");

            result.NewPaymentStatus = PaymentStatus.Paid;
        }
        catch (NetsEasyException exc)
        {
            result.AddError(exc.Message);
        }
        finally
        {
            if (!result.Success)
                await _staticCacheManager.RemoveAsync(cacheKey);
        }

        return result;
    }

    /// <summary>
    /// True while a capture or a void of the order runs (both take the capture lock).
    /// </summary>
    private async Task<bool> IsOrderProcessingBlockedAsync(Order order)
    {
        return await IsCaptureLockedAsync(order);
    }

    #endregion

    #region Payment creation

    /// <summary>
    /// Creates the payment at Nets Easy; a failure is logged with the order reference.
    /// </summary>
    private async Task<NetsEasyCreatePaymentResponse> CreatePaymentAtApiAsync(NetsEasyCreatePaymentRequest request, NetsEasyCheckoutSettings settings, string reference)
    {
        try
        {
            return await _apiClient.CreatePaymentAsync(request, settings);
        }
        catch (NetsEasyException exc)
        {
            await _logger.ErrorAsync($"Nets Easy Checkout: creating the payment of order {reference} failed: {exc.Message}", exc);
            throw;
        }
    }

    /// <summary>
    /// Cancels the reservation of the payment stored on the order before another payment replaces it;
    /// a payment that is not reserved is kept in the attempt history.
    /// </summary>
    private async Task CancelStalePaymentBeforeReplaceAsync(Order order)
    {
        var paymentId = order.AuthorizationTransactionId;
        try
        {
            var payment = await GetPaymentAsync(paymentId, order.StoreId);
            if (ResolveState(payment) != NetsEasyPaymentState.Reserved)
            {
                await SaveCurrentPaymentToHistoryAsync(order);
                return;
            }

            await _apiClient.CancelAsync(paymentId, new NetsEasyCancelRequest { Amount = NetsEasyAmount.ToInt32(payment.Reserved - payment.Cancelled) },
                await LoadSettingsAsync(order.StoreId));
            await SaveOrderNoteAsync(order, $"Nets Easy payment {paymentId} reservation cancelled before the payment was replaced.");
        }
        catch (NetsEasyException exc)
        {
            await _logger.WarningAsync($"Nets Easy Checkout: the payment {paymentId} of order {order.Id} could not be cancelled before it was replaced: {exc.Message}", exc);
        }
    }

    #endregion

    #region Order state

    /// <summary>
    /// Notes on the order a payment amount that differs from the amount the order expects.
    /// </summary>
    private async Task NoteAmountMismatchAsync(NetsEasyPayment payment, Order order)
    {
        var expectedMinor = await GetMinorAmountFromOrderAsync(order);
        var paymentMinor = payment.OrderDetails?.Amount ?? 0L;
        if (expectedMinor > 0 && paymentMinor > 0 && paymentMinor != expectedMinor)
            await SaveOrderNoteAsync(order, $"Nets Easy payment {payment.PaymentId} is for {FormatAmount(paymentMinor, payment.Currency)}, the order expects {FormatAmount(expectedMinor, payment.Currency)}. Check the payment.", true);
    }

    /// <summary>
    /// True while the order's payment still covers the order amount.
    /// </summary>
    private async Task<bool> PaymentCoversOrderAsync(Order order)
    {
        var payment = await GetPaymentAsync(order.AuthorizationTransactionId, order.StoreId);
        return GetChargeableAmount(payment) >= await GetMinorAmountFromOrderAsync(order);
    }

    /// <summary>
    /// The order total less what has been refunded.
    /// </summary>
    private Task<decimal?> GetExpectedOrderTotalWithoutCreditAsync(Order order)
    {
        return Task.FromResult<decimal?>(order.OrderTotal - order.RefundedAmount);
    }

    /// <summary>
    /// The payment stored on the order with its amount, currency and rate.
    /// </summary>
    private async Task<(string paymentId, long amountMinor, string currency, string paidRateText)> GetCurrentAttemptAsync(Order order)
    {
        return (order.AuthorizationTransactionId, await GetMinorAmountAsync(order, NetsEasyDefaults.AmountMinorAttribute),
            await GetCurrencyCodeAsync(order), (await GetOrderRateAsync(order))?.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Notes on an order placed without payment that no payment was needed.
    /// </summary>
    private Task SaveNoPaymentNeededOrderNoteAsync(Order order)
    {
        return SaveOrderNoteAsync(order, $"Order placed without a Nets Easy payment: order total {order.OrderTotal:0.00} needs none.");
    }

    #endregion

    #region Checkout

    /// <summary>
    /// Restores the language and currency the customer checked out with.
    /// </summary>
    private async Task ApplyCheckoutWorkContextAsync(Customer customer, NetsEasyPendingCheckout pending)
    {
        var language = await _languageService.GetLanguageByIdAsync(pending.LanguageId);
        if (language != null)
            await _workContext.SetWorkingLanguageAsync(language);

        var currency = await _currencyService.GetCurrencyByIdAsync(pending.CurrencyId);
        if (currency != null)
            await _workContext.SetWorkingCurrencyAsync(currency);
    }

    #endregion
}
