/*
 * Shared fixture for the test collection. It starts the local payment gateway on loopback ports,
 * builds the plug-in's services through the platform engine with the gateway and licence host
 * names redirected to that gateway, and seeds a small store. Tests save settings and open scopes
 * through it, build checkout scopes with a customer, cart and session, and pay on the gateway's
 * hosted page with a plain HTTP client. All tests in the collection share one gateway, one service
 * provider and one data store, so records from earlier tests stay visible.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace NetsEasyCheckout.Tests;

/// <summary>
/// The gateway stand-in on loopback and the plug-in's services registered the way the platform registers them.
/// </summary>
public sealed class PluginHost : IAsyncLifetime
{
    /// <summary>
    /// The merchant secret keys the gateway is started with. Their test and live prefixes are what
    /// the plug-in's key helpers read.
    /// </summary>
    public const string TestSecretKey = "test-secret-key-0f1e2d3c4b5a69788796a5b4c3d2e1f0";
    public const string LiveSecretKey = "live-secret-key-a1b2c3d4e5f60718293a4b5c6d7e8f90";

    private WebApplication _gateway;

    /// <summary>
    /// A fresh temporary folder per host serves as the platform's file root and is deleted on
    /// dispose. The licence tests create their machine folders inside it.
    /// </summary>
    public string FileRoot { get; } = Directory.CreateTempSubdirectory("netseasy-tests").FullName;

    public string GatewayUrl { get; private set; }

    public IServiceProvider Services { get; private set; }

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick free ports for HTTP and HTTPS. The actual addresses are read
        // back once the server has started.
        _gateway = NetsEasyApi.GatewayStandIn.Build(new[]
        {
            "--urls=http://127.0.0.1:0;https://127.0.0.1:0",
            "--Merchants:Test:SecretKey=" + TestSecretKey, "--Merchants:Test:CheckoutKey=test-checkout-key-1",
            "--Merchants:Live:SecretKey=" + LiveSecretKey, "--Merchants:Live:CheckoutKey=live-checkout-key-1"
        });
        await _gateway.StartAsync();
        var addresses = _gateway.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
        // Only the HTTP address becomes the redirect target for the plug-in's outgoing calls.
        GatewayUrl = addresses.First(a => a.StartsWith("http://"));

        // The host redirects send the test and live API hosts and the licence host to the local
        // gateway, with the file root alongside.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["FileRoot"] = FileRoot,
            ["HostRedirects:api.dibspayment.eu"] = GatewayUrl,
            ["HostRedirects:licence.melvevo.example"] = GatewayUrl,
            ["HostRedirects:test.api.dibspayment.eu"] = GatewayUrl
        }).Build();
        var services = new ServiceCollection();
        // The built provider is set on the engine, so code that resolves services through the
        // engine gets them from this provider.
        var engine = EngineContext.Create();
        // Registers the plug-in assembly's services alongside the platform's own.
        engine.ConfigureServices(services, configuration, new[] { typeof(NetsEasyCheckoutSettings).Assembly });
        Services = engine.ServiceProvider = services.BuildServiceProvider();
        await SeedAsync();
    }

    public Store Store { get; private set; }

    public Product Product { get; private set; }

    public Product FreeProduct { get; private set; }

    /// <summary>A demo store: one store, English, DKK as primary currency, Denmark, two products.</summary>
    private async Task SeedAsync()
    {
        // The repositories fill in ids on insert. Later lines rely on those ids, for example
        // dkk.Id in the currency settings and the product ids in cart items.
        await Services.GetRequiredService<IRepository<Store>>().InsertAsync(Store = new Store { Name = "Demo", Url = "https://shop.test/" });
        await Services.GetRequiredService<IRepository<Language>>().InsertAsync(new Language { Name = "English", LanguageCulture = "en-US" });
        var currencies = Services.GetRequiredService<IRepository<Currency>>();
        var dkk = new Currency { Name = "Danish krone", CurrencyCode = "DKK", Rate = 1 };
        await currencies.InsertAsync(dkk);
        var settings = Services.GetRequiredService<ISettingService>();
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = dkk.Id });
        // Makes the plug-in's system name the active payment method.
        await settings.SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = new List<string> { PluginLog.SystemName } });
        await Services.GetRequiredService<IRepository<Country>>().InsertAsync(new Country { Name = "Denmark", TwoLetterIsoCode = "DK", ThreeLetterIsoCode = "DNK" });
        var products = Services.GetRequiredService<IRepository<Product>>();
        await products.InsertAsync(Product = new Product { Name = "Tea", Price = 100m });
        await products.InsertAsync(FreeProduct = new Product { Name = "Sample", Price = 0m });
    }

    /// <summary>
    /// Defaults to the hosted payment page and authorize only, so payments are reserved and not
    /// charged unless a test asks for capture.
    /// </summary>
    public static NetsEasyCheckoutSettings Settings(CreateOrderMode mode, NetsEasyIntegrationType type = NetsEasyIntegrationType.HostedPaymentPage,
        TransactMode transact = TransactMode.Authorize) => new()
    {
        SecretKey = TestSecretKey, CheckoutKey = "test-checkout-key-1", CreateOrderMode = mode, IntegrationType = type,
        TransactMode = transact, WebhookSecret = "WebhookSecret0123456789"
    };

    /// <summary>A new customer with a billing address and a cart, as the current customer of a request with a session.</summary>
    public (IServiceScope Scope, Customer Customer) CheckoutScope(NetsEasyCheckoutSettings settings, int quantity = 1, Product product = null)
    {
        // This method is synchronous, so it blocks on the async calls. Each insert finishes before
        // its id is used, for example the address id on the customer.
        var scope = ScopeAsync(settings).GetAwaiter().GetResult();
        // CountryId 1 relies on Denmark, the only country seeded, having the first id.
        var address = new Address { FirstName = "Karen", LastName = "Blixen", Email = "karen@shop.test", Address1 = "Strandvej 1", City = "Rungsted", ZipPostalCode = "2960", CountryId = 1 };
        Services.GetRequiredService<IRepository<Address>>().InsertAsync(address).GetAwaiter().GetResult();
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = "karen@shop.test", BillingAddressId = address.Id };
        Services.GetRequiredService<IRepository<Customer>>().InsertAsync(customer).GetAwaiter().GetResult();
        AddToCart(customer, quantity, product);

        // A request context with the shop's scheme and host and an in-memory distributed session.
        // Services that read the session, such as the notification service, keep state across
        // calls within this scope.
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        http.Request.Scheme = "https";
        http.Request.Host = new HostString("shop.test");
        var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
        http.Features.Set<ISessionFeature>(new SessionFeature
        {
            Session = new DistributedSession(cache, "s", TimeSpan.FromMinutes(20), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true)
        });
        // The context goes into the scope's accessor and the customer into the work context, so
        // the plug-in's services see this customer as current.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        ((WorkContext)scope.ServiceProvider.GetRequiredService<IWorkContext>()).CurrentCustomer = customer;
        return (scope, customer);
    }

    private void AddToCart(Customer customer, int quantity, Product product = null) =>
        Services.GetRequiredService<IRepository<ShoppingCartItem>>().InsertAsync(new ShoppingCartItem
        {
            CustomerId = customer.Id, StoreId = Store.Id, ProductId = (product ?? Product).Id, Quantity = quantity
        }).GetAwaiter().GetResult();

    /// <summary>Pays with a card (or cancels) on the gateway's payment page the way a customer's browser does; returns where the customer is sent.</summary>
    public static async Task<string> PayAsync(string pageUrl, string action = "pay", string cardNumber = "4925 0000 0000 0004")
    {
        // Redirects are not followed, so the answer's Location header can be returned. The
        // certificate check is turned off so the loopback HTTPS address works.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // Posts the card form to the page URL plus the action, pay by default, with a fixed
        // expiry.
        var response = await browser.PostAsync(pageUrl + "/" + action,
            new FormUrlEncodedContent(new Dictionary<string, string> { ["cardNumber"] = cardNumber, ["expiry"] = "1230" }));
        return response.Headers.Location?.ToString();
    }

    /// <summary>Saves the plug-in settings, then opens a scope whose services see them.</summary>
    public async Task<IServiceScope> ScopeAsync(NetsEasyCheckoutSettings settings)
    {
        // Settings are saved before the scope is created so its services read the new values.
        await Services.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        return Services.CreateScope();
    }

    public async Task DisposeAsync()
    {
        // Stops the gateway, then removes everything written under the file root.
        await _gateway.StopAsync();
        Directory.Delete(FileRoot, true);
    }
}

/// <summary>
/// Gives every test class marked with the plugin collection one shared host. Classes in the same
/// collection run one after another, not in parallel.
/// </summary>
[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginHost>
{
}
