// Stand-in of the platform's engine: it registers the platform's services and the event consumers, runs the startup
// class of every loaded plug-in assembly (INopStartup, in Order) and resolves services for code that is not
// created through dependency injection.
using System.Reflection;
using System.Text.Json;
using Nop.Services.Plugins;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Data;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Topics;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Themes;

namespace Nop.Core.Infrastructure;

public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}

public interface INopFileProvider
{
    bool FileExists(string path);

    string MapPath(string path);
}

/// <summary>Maps virtual paths ("~/...") below a root folder, read from the configuration value "FileRoot".</summary>
public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    public NopFileProvider(string root) => _root = Path.GetFullPath(root);

    public bool FileExists(string path) => File.Exists(path);

    public string MapPath(string path) =>
        Path.Combine(_root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
}

public static class EngineContext
{
    public static NopEngine Current { get; private set; }

    /// <summary>
    /// Each call builds a new engine and replaces Current, whereas the platform's Create keeps and
    /// returns an engine that already exists.
    /// </summary>
    public static NopEngine Create() => Current = new NopEngine();
}

public class NopEngine
{
    private List<INopStartup> _startups = new();

    public IServiceProvider ServiceProvider { get; set; }

    public T Resolve<T>() where T : class
    {
        var provider = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;
        return provider.GetService<T>();
    }

    /// <summary>Registers the platform's services and those of the startup classes of the given plug-in assemblies.</summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IEnumerable<Assembly> pluginAssemblies)
    {
        var types = pluginAssemblies.Prepend(typeof(NopEngine).Assembly).Distinct().SelectMany(a => a.GetTypes())
            .Where(t => t.IsClass && !t.IsAbstract).ToList();

        // Settings are loaded for the current store: its own values override the shared (store 0) ones.
        foreach (var settingsType in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
            services.AddScoped(settingsType, sp =>
            {
                var storeId = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                return ((SettingService)sp.GetRequiredService<ISettingService>()).LoadSetting(settingsType, storeId);
            });

        // Plug-ins: the descriptor read from the plugin.json beside the assembly; payment methods registered as such.
        var registry = new PluginRegistry();
        services.AddSingleton(registry);
        foreach (var pluginType in types.Where(t => typeof(BasePlugin).IsAssignableFrom(t)))
        {
            var descriptorFile = Path.Combine(Path.GetDirectoryName(pluginType.Assembly.Location)!, "plugin.json");
            if (File.Exists(descriptorFile))
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptorFile));
                BasePlugin.SetPluginDescriptor(pluginType, descriptor);
                registry.Load(pluginType, descriptor);
            }

            services.AddScoped(pluginType);
            if (typeof(IPaymentMethod).IsAssignableFrom(pluginType))
                services.AddScoped(typeof(IPaymentMethod), sp => sp.GetRequiredService(pluginType));
        }

        // Event consumers, found as the platform finds them.
        foreach (var consumerType in types)
            foreach (var consumer in consumerType.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, consumerType);

        _startups = types.Where(t => typeof(INopStartup).IsAssignableFrom(t))
            .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
        foreach (var startup in _startups)
            startup.ConfigureServices(services, configuration);
    }

    public void ConfigureRequestPipeline(IApplicationBuilder application)
    {
        foreach (var startup in _startups)
            startup.Configure(application);
    }
}

/// <summary>The platform's own registrations, made before those of the plug-ins.</summary>
public class NopPlatformStartup : INopStartup
{
    public int Order => 0;

    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
        services.AddControllersWithViews();
#pragma warning disable ASPDEPR006 // the plug-in's payment method takes IActionContextAccessor
        services.TryAddSingleton<IActionContextAccessor, ActionContextAccessor>();
#pragma warning restore ASPDEPR006

        // State: kept in singletons (the data of every service lives in the repositories).
        services.AddSingleton<INopFileProvider>(new NopFileProvider(configuration["FileRoot"] ?? AppContext.BaseDirectory));
        // Repositories here are singletons held in memory, so every request shares the same data
        // and all of it is lost when the process ends; the platform registers scoped repositories
        // backed by its database.
        services.AddSingleton(typeof(IRepository<>), typeof(InMemoryRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<ILogger, DefaultLogger>();
        services.AddSingleton<ISettingService, SettingService>();
        services.AddSingleton<IThemeContext, ThemeContext>();

        // Request contexts and services: one per scope.
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<ITopicService, TopicService>();
        services.AddScoped<IEncryptionService, EncryptionService>();
        services.AddScoped<IAffiliateService, AffiliateService>();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient)
            .AddHttpMessageHandler(() => new HostRedirectHandler(configuration.GetSection("HostRedirects")));
    }

    /// <summary>
    /// Adds no middleware in this stub; the platform's own startup classes add their middleware
    /// here.
    /// </summary>
    public void Configure(IApplicationBuilder application)
    {
    }
}
