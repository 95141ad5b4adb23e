/*
 * Reads checkout data that is stored alongside customers and orders. It finds the pending checkout
 * record for an order guid by searching customer attributes, reads the stored currency code and
 * minor-unit amount snapshots, and bundles them with the payment id and the expected total into
 * confirmation data. A minor amount comes from the stored snapshot when one is present; otherwise
 * it is recalculated from the order total using the stored rate and currency.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

/// <summary>
/// Default Nets Checkout helpers.
/// </summary>
public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    /// <summary>
    /// Searches customer attributes whose value starts with the guid text, newest first and at most
    /// five, and returns the first one that parses and matches both guid and store.
    /// </summary>
    public async Task<(Customer customer, NetsEasyPendingCheckout pending)> FindPendingCheckoutByOrderGuidAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return (null, null);

        var prefix = orderGuid.ToString();

        var attributes = await _genericAttributeRepository.Table
            .Where(x => x.KeyGroup == NetsEasyDefaults.CustomerAttributesKeyGroup &&
                        x.Key == NetsEasyDefaults.PendingCheckoutAttribute &&
                        x.Value.StartsWith(prefix))
            .OrderByDescending(x => x.CreatedOrUpdatedDateUTC)
            .ThenByDescending(x => x.Id)
            .Take(5)
            .ToListAsync();

        foreach (var attribute in attributes)
        {
            var pendingCheckout = NetsEasyPendingCheckout.Parse(attribute.Value);
            // The store id inside the stored value must equal the attribute's own store, so a
            // record copied to another store is skipped.
            if (pendingCheckout == null || pendingCheckout.OrderGuid != orderGuid || pendingCheckout.StoreId != attribute.StoreId)
                continue;

            // The customer id is taken from the attribute's owner, not from the stored value.
            pendingCheckout.CustomerId = attribute.EntityId;
            var customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);
            return (customer, pendingCheckout);
        }

        return (null, null);
    }

    private async Task<string> GetCurrencyCodeAsync(Order order)
    {
        var currency = await _genericAttributeService
            .GetAttributeAsync<string>(order, NetsEasyDefaults.CurrencyAttribute);

        // A blank value gives null; any other value is trimmed and uppercased, so " eur" becomes
        // "EUR".
        return string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
    }

    public async Task<(string paymentId, long minorAmount, string currencyCode, string expectedOrderTotal)> GetMandatoryConfirmationDataAsync(Order order)
    {
        var expectedOrderTotal = await GetExpectedOrderTotalWithoutCreditAsync(order);
        var paymentId = order.AuthorizationTransactionId.Trim();
        var minorAmount = await GetMinorAmountAsync(order, NetsEasyDefaults.AmountMinorAttribute);
        var currencyCode = await GetCurrencyCodeAsync(order);

        // The invariant culture keeps a dot as the decimal separator whatever the request culture
        // is; a null expected total stays null.
        return (paymentId, minorAmount, currencyCode, expectedOrderTotal?.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Gets the minor unit amount snapshot or calculates it from the order.
    /// </summary>
    private async Task<long> GetMinorAmountFromOrderAsync(Order order)
    {
        var minorAmount = await GetMinorAmountAsync(order, NetsEasyDefaults.AmountMinorAttribute);
        // Zero means no usable snapshot, either missing or unparsable, and triggers recalculation.
        if (minorAmount > 0)
            return minorAmount;

        var settings = await LoadSettingsAsync(order.StoreId);
        var orderTotal = order.OrderTotal;
        var knownRate = await GetOrderRateAsync(order);
        // The stored rate and currency are reused only when both are present, which the called
        // overload checks.
        var (calculatedMinorAmount, _, _) = await GetMinorAmountFromOrderAsync(orderTotal, order, settings, knownRate, await GetCurrencyCodeAsync(order));

        return calculatedMinorAmount;
    }

    /// <summary>
    /// Gets a stored minor unit amount from an order attribute.
    /// </summary>
    private async Task<long> GetMinorAmountAsync(Order order, string key)
    {
        var value = await _genericAttributeService
            .GetAttributeAsync<string>(order, key);

        // Missing or non-integer text yields 0, which callers read as "nothing stored".
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minorAmount) ? minorAmount : 0L;
    }
}
