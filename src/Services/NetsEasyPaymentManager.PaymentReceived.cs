/*
 * Keeps a per-order history of Nets payment ids in a generic attribute and lets a saved id be
 * swapped back in as the order's active authorization. The history is one semicolon-joined string,
 * and each entry is either a bare id or "id|amountMinor|currency|rate".
 * SaveCurrentPaymentToHistoryAsync pushes the order's current id to the front of that list.
 * UpdateOrderWithPaymentIdIfPossibleAsync promotes a listed id to the order, moves the previous
 * current id into history, and restores the saved amount, currency and rate attributes.
 * SavePaymentMethodCustomValueAsync separately writes a payment-method label into the order's
 * custom values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    /// <summary>
    /// Moves the current id to the front of the history, and does nothing when the current id is
    /// not a valid GUID. Earlier entries with the same id are dropped first, so history [B, A] with
    /// current A becomes [A, B], not [A, B, A].
    /// </summary>
    public virtual async Task SaveCurrentPaymentToHistoryAsync(Order order)
    {
        var currentId = order.AuthorizationTransactionId;

        if (!IsValidGuid(currentId))
            return;

        var attempts = await GetPreviousPaymentsAsync(order);
        var history = attempts
            .Where(a => !string.Equals(a.PaymentId, currentId, StringComparison.Ordinal))
            .ToList();

        var current = await GetCurrentAttemptAsync(order);

        history.Insert(0, current);

        await SavePreviousPaymentsAsync(order, history);
    }

    /// <summary>
    /// The label is the trimmed technical code, or NetsEasyDefaults.PayByPrefix when the code is
    /// blank, followed by the masked PAN when one exists. For example, code "X" and PAN "Y" give "X
    /// Y", and an empty code with no PAN gives the bare prefix.
    /// </summary>
    private async Task SavePaymentMethodCustomValueAsync(Order order, NetsEasyPayment payment)
    {
        var paymentMethodTechnicalCode = payment.PaymentDetails?.PaymentMethod?.Trim();
        var maskedPan = payment.PaymentDetails?.CardDetails?.MaskedPan?.Trim();
        var paymentMethodName = string.IsNullOrWhiteSpace(paymentMethodTechnicalCode) ? NetsEasyDefaults.PayByPrefix :
            paymentMethodTechnicalCode;

        if (!string.IsNullOrWhiteSpace(maskedPan))
            paymentMethodName = paymentMethodName + " " + maskedPan;

        // Reloads the order and edits the stored copy's custom values instead of those on the
        // instance passed in.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml);

        var paymentMethodTranslation =
            await _localizationService.GetResourceAsync("Payment.PaymentMethod");

        // The localized resource name is the dictionary key, so a blank resource falls back to a
        // fixed key rather than an empty one.
        if (string.IsNullOrWhiteSpace(paymentMethodTranslation))
            paymentMethodTranslation = "Payment method";

        // An existing label is left alone when it already matches, or when the new label is only
        // the bare prefix, so a fuller earlier label is not downgraded.
        if (customValues.TryGetValue(paymentMethodTranslation, out var customValue))
        {
            if (string.Equals(customValue.Value, paymentMethodName, StringComparison.Ordinal))
                return;

            if (string.Equals(paymentMethodName, NetsEasyDefaults.PayByPrefix, StringComparison.Ordinal))
                return;
        }

        customValues[paymentMethodTranslation] = paymentMethodName;

        order.CustomValuesXml = customValues.SerializeToXml();

        await _orderService.UpdateOrderAsync(order);
    }

    private async Task SavePreviousPaymentsAsync(Order order,
        IEnumerable<(string paymentId, long amountMinor, string currency, string paidRateText)> attempts)
    {
        // Callers put the newest entry first, so Take keeps the newest PreviousPaymentsMax
        // valid-GUID entries. An entry whose amount is zero or less is stored as the id alone.
        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.PreviousPaymentsAttribute,
            string.Join(";", attempts
                .Where(a => IsValidGuid(a.paymentId))
                .Take(NetsEasyDefaults.PreviousPaymentsMax)
                .Select(a => a.amountMinor > 0
                    ? $"{a.paymentId}|{a.amountMinor.ToString(CultureInfo.InvariantCulture)}|{a.currency}|{a.paidRateText}"
                    : a.paymentId)));
    }

    /// <summary>
    /// Returns true when the order already carries paymentId, and false when paymentId is not in
    /// the saved history; otherwise it performs the swap and returns true.
    /// </summary>
    private async Task<bool> UpdateOrderWithPaymentIdIfPossibleAsync(Order order, string paymentId)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var currentId = order.AuthorizationTransactionId;

        if (AreMatchingGuids(currentId, paymentId))
            return true;

        var attempts = await GetPreviousPaymentsAsync(order);

        var attempt = attempts.FirstOrDefault(a => string.Equals(a.PaymentId, paymentId, StringComparison.Ordinal));

        // FirstOrDefault on a tuple yields the default tuple, whose PaymentId is null, so a null
        // here means the id is not in the history.
        if (attempt.PaymentId == null)
            return false;

        var attemptsToKeep = attempts.Where(a => !string.Equals(a.PaymentId, paymentId, StringComparison.Ordinal)).ToList();

        // The outgoing id is kept in history only when it is a valid GUID, and it is placed first
        // as the newest entry.
        if (IsValidGuid(currentId))
            attemptsToKeep.Insert(0, await GetCurrentAttemptAsync(order));

        await SavePreviousPaymentsAsync(order, attemptsToKeep);

        order.AuthorizationTransactionId = attempt.PaymentId;
        order.AuthorizationTransactionResult = "";

        await _orderService.UpdateOrderAsync(order);

        // Amount, currency and rate are each written only when the saved entry has a usable value;
        // otherwise the order keeps its earlier attribute.
        if (attempt.Amount > 0)
            await SaveStringOrderAttributeAsync(order, NetsEasyDefaults.AmountMinorAttribute, attempt.Amount);

        if (!string.IsNullOrWhiteSpace(attempt.Currency))
            await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.CurrencyAttribute, attempt.Currency);

        var paidRate = ParseDecimalAmount(attempt.ExchangeRate);

        if (paidRate != null)
            await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.RateAttribute,
                paidRate.Value.ToString(CultureInfo.InvariantCulture));

        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.HostedPageUrlAttribute, "");

        await SaveOrderNoteAsync(order,
            $"Nets Easy Checkout: applied saved payment {attempt.PaymentId} after previous open payment(s) {currentId} were rejected.",
            false, false);

        return true;
    }

    private async Task SaveStringOrderAttributeAsync(Order order, string key, long value)
    {
        await _genericAttributeService.SaveAttributeAsync(order,
            key,
            value.ToString(CultureInfo.InvariantCulture));
    }
}
