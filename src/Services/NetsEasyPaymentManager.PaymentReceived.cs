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
    public virtual async Task MarkPaymentReceivedAsync(Order order)
    {
        var currentId = order.AuthorizationTransactionId;

        if (!IsValidGuid(currentId))
            return;

        var attempts = await GetPreviousPaymentsAsync(order);
        var received = attempts
            .Where(a => !string.Equals(a.Item1, currentId, StringComparison.Ordinal))
            .ToList();

        var current = await GetCurrentAttemptAsync(order);

        received.Insert(0, current);

        await EnsureReceivedAttemptAsync(order, received);
    }

    private async Task CaptureSettlementDetailsAsync(Order order, NetsEasyPayment payment)
    {
        var paymentMethodTechnicalCode = payment.PaymentDetails?.PaymentMethod?.Trim();
        var maskedPan = payment.PaymentDetails?.CardDetails?.MaskedPan?.Trim();
        var paymentMethodName = string.IsNullOrWhiteSpace(paymentMethodTechnicalCode) ? NetsEasyDefaults.PayByPrefix :
            paymentMethodTechnicalCode;

        if (!string.IsNullOrWhiteSpace(maskedPan))
            paymentMethodName = paymentMethodName + " " + maskedPan;

        order = await _orderService.GetOrderByIdAsync(order.Id);

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml);

        var paymentMethodTranslation =
            await _localizationService.GetResourceAsync("Payment.PaymentMethod");

        if (string.IsNullOrWhiteSpace(paymentMethodTranslation))
            paymentMethodTranslation = "Payment method";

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

    private async Task EnsureReceivedAttemptAsync(Order order,
        IEnumerable<(string paymentId, long amountMinor, string currency, string paidRateText)> attempts)
    {
        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.PreviousPaymentsAttribute,
            string.Join(";", attempts
                .Where(a => IsValidGuid(a.Item1))
                .Take(NetsEasyDefaults.PreviousPaymentsMax)
                .Select(a => a.Item2 > 0
                    ? $"{a.Item1}|{a.Item2.ToString(CultureInfo.InvariantCulture)}|{a.Item3}|{a.Item4}"
                    : a.Item1)));
    }

    private async Task<bool> UpdateOrderWithPaymentIdIfPossibleAsync(Order order, string paymentId)
    {
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var currentId = order.AuthorizationTransactionId;

        if (AreMatchingGuids(currentId, paymentId))
            return true;

        var attempts = await GetPreviousPaymentsAsync(order);

        var attempt = attempts.FirstOrDefault(a => string.Equals(a.Item1, paymentId, StringComparison.Ordinal));

        if (attempt.Item1 == null)
            return false;

        var attemptsToKeep = attempts.Where(a => !string.Equals(a.Item1, paymentId, StringComparison.Ordinal)).ToList();

        if (IsValidGuid(currentId))
            attemptsToKeep.Insert(0, await GetCurrentAttemptAsync(order));

        await EnsureReceivedAttemptAsync(order, attemptsToKeep);

        order.AuthorizationTransactionId = attempt.Item1;
        order.AuthorizationTransactionResult = "";

        await _orderService.UpdateOrderAsync(order);

        if (attempt.Item2 > 0)
            await SaveStringOrderAttributeAsync(order, NetsEasyDefaults.AmountMinorAttribute, attempt.Item2);

        if (!string.IsNullOrWhiteSpace(attempt.Item3))
            await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.CurrencyAttribute, attempt.Item3);

        var paidRate = ParseDecimalAmount(attempt.Item4);

        if (paidRate != null)
            await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.RateAttribute,
                paidRate.Value.ToString(CultureInfo.InvariantCulture));

        await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.HostedPageUrlAttribute, "");

        await SaveOrderNoteAsync(order,
            $"Nets Easy Checkout: applied saved payment {attempt.Item1} after previous open payment(s) {currentId} were rejected.",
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
