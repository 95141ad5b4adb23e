/*
 * Converts an amount in the primary store currency into minor units of the payment currency and
 * reads payment data stored on orders and customers. The rate and currency are either the known
 * values passed in or derived from the payment currency and the order's own currency rate. The
 * amount is multiplied, optionally rounded with the store's price rounding, and turned into minor
 * units, with every step logged when debug is on. The other helpers parse the stored list of
 * previous payments and the rate attribute, list pending checkout attributes, and read prefixed
 * localized resources.
 */
using System.Globalization;
using System.Text;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    public virtual async Task<(long minor, Currency paymentCurrency, decimal rate)> GetMinorAmountFromOrderAsync(decimal amountInPrimaryCurrency, Order order,
        NetsEasyCheckoutSettings settings = null, decimal? knownRate = null, string knownCurrency = null)
    {
        // A null settings argument falls back to the shared default settings.
        settings ??= _fallbackSettings;

        var log = new StringBuilder();
        log.AppendLine($"Payment amount calculation. Amount in primary currency: {amountInPrimaryCurrency}, order currency: {order?.CustomerCurrencyCode}, order rate: {order?.CurrencyRate}, multi-currency: {settings.SupportMultiCurrency}, known rate: {knownRate}, known currency: {knownCurrency}");

        Currency currency;
        decimal rate;
        // The known path needs both a positive rate and a non-blank currency; if either is
        // missing, both are derived again.
        if (knownRate.HasValue && knownRate.Value > decimal.Zero && !string.IsNullOrWhiteSpace(knownCurrency))
        {
            currency = await _currencyService.GetCurrencyByCodeAsync(knownCurrency.Trim());
            rate = knownRate.Value;
            log.AppendLine($"Known currency used: {knownCurrency}, rate: {rate}");
        }
        else
        {
            currency = await GetPaymentCurrencyAsync(settings, order?.CustomerCurrencyCode);
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

            rate = decimal.One;
            // The rate stays 1 unless the payment currency differs from the primary currency and
            // equals the order's customer currency with a positive rate; for example, primary EUR
            // with the order in SEK at 11.2 gives a rate of 11.2.
            if (primaryCurrency != null && currency.Id != primaryCurrency.Id && order != null && order.CurrencyRate > decimal.Zero
                && string.Equals(order.CustomerCurrencyCode, currency.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                rate = order.CurrencyRate;

            log.AppendLine($"Primary currency: {primaryCurrency?.CurrencyCode}, payment currency: {currency.CurrencyCode}, rate: {rate}");
        }

        // Continuing that example, 100.00 in the primary currency becomes 1120.00 in the payment
        // currency.
        var amount = amountInPrimaryCurrency * rate;
        log.AppendLine($"Amount in payment currency before rounding: {amount}");

        // Rounding follows the store's cart setting and is skipped when no currency was found.
        if (_shoppingCartSettings.RoundPricesDuringCalculation && currency != null)
        {
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
            log.AppendLine($"Amount in payment currency after rounding: {amount}");
        }

        var amountInMinorUnits = NetsEasyAmount.ToMinorUnits(amount);
        log.AppendLine($"Amount in minor units: {amountInMinorUnits}");

        if (_debug)
            await DebugAsync(log.ToString());

        return (amountInMinorUnits, currency, rate);
    }

    /// <summary>
    /// Returns every pending checkout attribute of the customer in that store, highest id first.
    /// </summary>
    private async Task<IList<GenericAttribute>> GetPendingCheckoutAttributesAsync(int customerId, int storeId)
    {
        var key = NetsEasyDefaults.PendingCheckoutAttribute;
        var keyGroup = NetsEasyDefaults.CustomerAttributesKeyGroup;

        return await _genericAttributeRepository.Table
            .Where(attribute => attribute.EntityId == customerId && attribute.KeyGroup == keyGroup && attribute.Key == key && attribute.StoreId == storeId)
            .OrderByDescending(attribute => attribute.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Parses entries separated by ';' with fields separated by '|' in the order id, amount,
    /// currency, rate, for example "id|5000|EUR|1.0". Entries without a valid id are dropped.
    /// </summary>
    private async Task<IList<(string PaymentId, long Amount, string Currency, string ExchangeRate)>> GetPreviousPaymentsAsync(Order order)
    {
        var previousPayments = new List<(string PaymentId, long Amount, string Currency, string ExchangeRate)>();
        var serializedPayments = await _genericAttributeService.GetAttributeAsync<string>(order, NetsEasyDefaults.PreviousPaymentsAttribute);
        if (string.IsNullOrWhiteSpace(serializedPayments))
            return previousPayments;

        foreach (var item in serializedPayments.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split('|');
            var paymentId = parts[0].Trim();
            if (!IsValidGuid(paymentId))
                continue;

            // A missing or non-integer amount becomes 0 rather than dropping the entry.
            var amount = parts.Length > 1 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedAmount)
                ? parsedAmount
                : 0;
            var currency = parts.Length > 2 && NetsEasyAmount.IsSupportedCurrency(parts[2]) ? parts[2].Trim().ToUpperInvariant() : null;
            // The rate is kept as trimmed text, and only when it parses; otherwise it is null.
            var rate = parts.Length > 3 && ParseDecimalAmount(parts[3]).HasValue ? parts[3].Trim() : null;
            previousPayments.Add((paymentId, amount, currency, rate));
        }

        return previousPayments;
    }

    /// <summary>
    /// Callers treat a null result as an unknown rate.
    /// </summary>
    private async Task<decimal?> GetOrderRateAsync(Order order)
        => ParseDecimalAmount(await _genericAttributeService.GetAttributeAsync<string>(order, NetsEasyDefaults.RateAttribute));

    private async Task<string> GetResourceAsync(string name)
        => await _localizationService.GetResourceAsync(NetsEasyDefaults.ResourcePrefix + name);
}
