/*
 * Holds order-level flags and small helpers. It reads the capture-in-progress flag from the static
 * cache and decides whether an order was created after payment, either from a stored order
 * attribute or from a pending checkout attribute that starts with the order guid. It also saves
 * that flag, logging rather than throwing on failure, maps a store address to a payment API
 * address, and writes debug log lines.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    public async Task<bool> IsCaptureLockedAsync(Order order)
    {
        var key = new CacheKey(string.Format(NetsEasyDefaults.CaptureInProgressCacheKey, order.Id));

        // The flag is keyed by order id, and a missing entry reads as false.
        return await _staticCacheManager.GetAsync<bool>(key, () => false);
    }
    
    public async Task<bool> IsCreatedAfterPaymentAsync(Order order)
    {
        if (order is null)
            return false;

        // The stored flag is checked first; the database query below runs only when the flag is
        // not set.
        if (await _genericAttributeService.GetAttributeAsync<bool>(order, NetsEasyDefaults.CreatedAfterPaymentAttribute))
            return true;

        var key = NetsEasyDefaults.PendingCheckoutAttribute;
        var keyGroup = NetsEasyDefaults.CustomerAttributesKeyGroup;
        // The "D" format is the hyphenated form that the default Guid ToString also produces, so
        // it matches the prefixes searched elsewhere.
        var prefix = order.OrderGuid.ToString("D");

        return await _genericAttributeRepository.Table.AnyAsync(attr =>
            attr.EntityId == order.CustomerId &&
            attr.KeyGroup == keyGroup &&
            attr.Key == key &&
            attr.StoreId == order.StoreId &&
            attr.Value.StartsWith(prefix));
    }
    
    private async Task<NetsEasyAddress> ToNetsAddressAsync(Address address)
    {
        // Without a country id there is no address to send.
        if (address?.CountryId is not { } countryId)
            return null;

        var country = await _countryService.GetCountryByIdAsync(countryId);
        if (country is null || string.IsNullOrWhiteSpace(country.ThreeLetterIsoCode))
            return null;

        var result = new NetsEasyAddress
        {
            AddressLine1 = NetsEasyTextHelper.Clean(address.Address1, NetsEasyDefaults.TextMaxLength),
            AddressLine2 = NetsEasyTextHelper.Clean(address.Address2, NetsEasyDefaults.TextMaxLength),
            PostalCode = NetsEasyTextHelper.NormalizePostalCode(address.ZipPostalCode, country.TwoLetterIsoCode),
            City = NetsEasyTextHelper.Clean(address.City, NetsEasyDefaults.TextMaxLength),
            Country = country.ThreeLetterIsoCode.Trim().ToUpperInvariant()
        };

        // The result is null unless the first line, postal code and city are all non-null and the
        // country code has exactly three letters.
        return result.AddressLine1 is not null &&
               result.PostalCode is not null &&
               result.City is not null &&
               result.Country.Length == 3 ? result : null;
    }
    
    public async Task SetCreatedAfterPaymentAsync(Order order)
    {
        try
        {
            // Errors are logged and swallowed, so the caller goes on even when the flag was not
            // saved.
            await _genericAttributeService.SaveAttributeAsync(order, NetsEasyDefaults.CreatedAfterPaymentAttribute, true);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Nets Easy checkout: failed to save order snapshot. OrderId={order.Id}, Attribute={NetsEasyDefaults.CreatedAfterPaymentAttribute}, Message={ex.Message}", ex);
        }

    }
    
    private async Task LogAsync(string message)
    {
        // Nothing is written unless debug is on and that logger is present.
        if (_debug && _zendatraLogger is not null)
            await _zendatraLogger.LogMessageAsync(message);
    }
}
