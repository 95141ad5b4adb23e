// Stand-in of the platform's request contexts: current customer (cookie with the customer GUID), working
// language and currency, current store and store scope, and the request's address.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core;

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();

    Task SetCurrentCustomerAsync(Customer customer = null);

    Task<Language> GetWorkingLanguageAsync();

    Task SetWorkingLanguageAsync(Language language);

    Task<Currency> GetWorkingCurrencyAsync();

    Task SetWorkingCurrencyAsync(Currency currency);
}

public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    Task<int> GetActiveStoreScopeConfigurationAsync();
}

public interface IWebHelper
{
    /// <summary>The shop's base address, ending with "/".</summary>
    string GetStoreLocation();

    string GetCurrentRequestProtocol();

    string GetCurrentIpAddress();
}

/// <summary>
/// The current customer comes from the cookie <see cref="CustomerCookieName"/> (a guest is created and the cookie
/// written when there is none). Without an HTTP request it is <see cref="CurrentCustomer"/>, or a new guest.
/// </summary>
public class WorkContext : IWorkContext
{
    public const string CustomerCookieName = ".Shop.Customer";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRepository<Customer> _customers;
    private readonly IRepository<Language> _languages;
    private readonly IRepository<Currency> _currencies;
    private readonly CurrencySettings _currencySettings;

    public WorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Customer> customers,
        IRepository<Language> languages, IRepository<Currency> currencies, CurrencySettings currencySettings)
    {
        _httpContextAccessor = httpContextAccessor;
        _customers = customers;
        _languages = languages;
        _currencies = currencies;
        _currencySettings = currencySettings;
    }

    /// <summary>The customer of this scope; settable where there is no HTTP request (tests, background work).</summary>
    public Customer CurrentCustomer { get; set; }

    public async Task<Customer> GetCurrentCustomerAsync()
    {
        if (CurrentCustomer is { Deleted: false })
            return CurrentCustomer;

        var httpContext = _httpContextAccessor.HttpContext;
        // The customer is found only through the cookie GUID; the platform also tries
        // background-task, search-engine and authenticated customers before creating a guest.
        if (httpContext != null
            && Guid.TryParse(httpContext.Request.Cookies[CustomerCookieName], out var guid)
            && _customers.Table.FirstOrDefault(c => c.CustomerGuid == guid && !c.Deleted) is { } known)
            return CurrentCustomer = known;

        var guest = new Customer { CustomerGuid = Guid.NewGuid(), CreatedOnUtc = DateTime.UtcNow };
        await _customers.InsertAsync(guest);
        await SetCurrentCustomerAsync(guest);
        return guest;
    }

    public Task SetCurrentCustomerAsync(Customer customer = null)
    {
        CurrentCustomer = customer;
        var response = _httpContextAccessor.HttpContext?.Response;
        if (response is { HasStarted: false })
        {
            if (customer == null)
                response.Cookies.Delete(CustomerCookieName);
            else
                response.Cookies.Append(CustomerCookieName, customer.CustomerGuid.ToString(), new CookieOptions
                {
                    HttpOnly = true,
                    IsEssential = true,
                    Expires = DateTimeOffset.UtcNow.AddYears(1)
                });
        }

        return Task.CompletedTask;
    }

    public async Task<Language> GetWorkingLanguageAsync()
    {
        var customer = await GetCurrentCustomerAsync();
        var languages = _languages.Table.OrderBy(l => l.Id).ToList();
        // The platform also weighs store mapping and the store's default language; here a missing
        // or unknown LanguageId gives the language with the lowest Id.
        return languages.FirstOrDefault(l => l.Id == customer.LanguageId) ?? languages.FirstOrDefault();
    }

    public async Task SetWorkingLanguageAsync(Language language)
    {
        var customer = await GetCurrentCustomerAsync();
        customer.LanguageId = language?.Id;
        await _customers.UpdateAsync(customer);
    }

    public async Task<Currency> GetWorkingCurrencyAsync()
    {
        var customer = await GetCurrentCustomerAsync();
        var currencies = _currencies.Table.OrderBy(c => c.Id).ToList();
        return currencies.FirstOrDefault(c => c.Id == customer.CurrencyId)
               ?? currencies.FirstOrDefault(c => c.Id == _currencySettings.PrimaryStoreCurrencyId)
               ?? currencies.FirstOrDefault();
    }

    public async Task SetWorkingCurrencyAsync(Currency currency)
    {
        var customer = await GetCurrentCustomerAsync();
        customer.CurrencyId = currency?.Id;
        await _customers.UpdateAsync(customer);
    }
}

/// <summary>Only one store matters: the current store is the first one.</summary>
public class StoreContext : IStoreContext
{
    public const string StoreScopeName = "storeScope";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRepository<Store> _stores;

    public StoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> stores)
    {
        _httpContextAccessor = httpContextAccessor;
        _stores = stores;
    }

    /// <summary>
    /// The platform picks the store whose host matches the request and only then falls back to the
    /// first; here it is always the lowest Id.
    /// </summary>
    public Task<Store> GetCurrentStoreAsync() =>
        Task.FromResult(_stores.Table.OrderBy(s => s.Id).FirstOrDefault());

    /// <summary>The store chosen for editing settings ("storeScope" in the query or a cookie), else 0 = all stores.</summary>
    public Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        // The platform reads the scope from a customer attribute and returns 0 when there is only
        // one store; this stub reads the query, then the cookie.
        var request = _httpContextAccessor.HttpContext?.Request;
        var text = request == null ? null : (string)request.Query[StoreScopeName] ?? request.Cookies[StoreScopeName];
        var storeId = int.TryParse(text, out var id) && _stores.Table.Any(s => s.Id == id) ? id : 0;
        return Task.FromResult(storeId);
    }
}

public class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreContext _storeContext;

    public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeContext = storeContext;
    }

    public string GetStoreLocation()
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request != null && request.Host.HasValue)
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";

        var url = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url;
        return string.IsNullOrEmpty(url) ? "/" : url.TrimEnd('/') + "/";
    }

    public string GetCurrentRequestProtocol() =>
        _httpContextAccessor.HttpContext?.Request.IsHttps == true ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

    public string GetCurrentIpAddress() =>
        _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
}
