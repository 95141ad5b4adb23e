// Stand-in of the platform's directory services: currencies (rates against the primary store currency),
// countries, and the state/province service the plug-in only takes in its constructor.
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    /// <summary>Converts an amount in the primary store currency into the target currency.</summary>
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
}

public class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencies;
    private readonly CurrencySettings _currencySettings;

    public CurrencyService(IRepository<Currency> currencies, CurrencySettings currencySettings)
    {
        _currencies = currencies;
        _currencySettings = currencySettings;
    }

    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencies.GetByIdAsync(currencyId);

    public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
        Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null : _currencies.Table
            .FirstOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)));

    public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
    {
        ArgumentNullException.ThrowIfNull(targetCurrency);
        var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // With no primary store currency the amount is just multiplied by the target's rate, where
        // the platform's conversion would fail.
        if (primary == null || primary.Id == targetCurrency.Id)
            return primary == null ? amount * targetCurrency.Rate : amount;
        if (primary.Rate == 0)
            throw new Nop.Core.NopException($"The primary currency {primary.CurrencyCode} has no exchange rate.");
        // For example, 10 at primary rate 2 into a currency of rate 3 gives 10 / 2 * 3 = 15.
        return amount / primary.Rate * targetCurrency.Rate;
    }
}

public interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);

    Task<Country> GetCountryByAddressAsync(Address address);
}

public class CountryService : ICountryService
{
    private readonly IRepository<Country> _countries;

    public CountryService(IRepository<Country> countries) => _countries = countries;

    public Task<Country> GetCountryByIdAsync(int countryId) => _countries.GetByIdAsync(countryId);

    public Task<Country> GetCountryByAddressAsync(Address address) => _countries.GetByIdAsync(address?.CountryId);
}

/// <summary>States and provinces; the plug-in takes this service but calls nothing on it.</summary>
public interface IStateProvinceService
{
}

public class StateProvinceService : IStateProvinceService
{
}
