// Stand-in of the platform's web application: it loads the plug-in the way the platform does (engine, plugin.json,
// startup classes, route providers, install from the plug-in list), seeds a demo store and serves the plain pages
// the plug-in's jobs need. The gateway stand-in runs in the same process and starts before the shop.
using System.Text;
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

public static class ShopApp
{
    /// <summary>
    /// Builds the shop from the arguments and the configuration (appsettings.json of the content root). The gateway
    /// stand-in starts with the shop and stops with it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // the shop's controllers and views live here, also when a test process is the entry assembly
            ApplicationName = typeof(ShopApp).Assembly.GetName().Name
        });
        // the platform resolves request services through its engine, also outside a scope
        builder.Host.UseDefaultServiceProvider(o => o.ValidateScopes = o.ValidateOnBuild = false);
        var configuration = builder.Configuration;
        var contentRoot = builder.Environment.ContentRootPath;

        var fileRoot = Path.GetFullPath(Path.Combine(contentRoot, configuration["FileRoot"] ?? "RunData"));
        Directory.CreateDirectory(fileRoot);
        configuration["FileRoot"] = fileRoot;

        var gateway = new GatewayStandInHost(configuration);
        builder.Services.AddSingleton(gateway);
        builder.Services.AddHostedService(sp => sp.GetRequiredService<GatewayStandInHost>());

        // The plug-in, loaded the way the platform loads it.
        var pluginAssembly = typeof(NetsEasyCheckoutProcessor).Assembly;
        var engine = EngineContext.Create();
        engine.ConfigureServices(builder.Services, configuration, new[] { pluginAssembly });
        var mvc = builder.Services.AddControllersWithViews();
        // the plug-in's controllers and compiled views (added once: the default parts may hold them already)
        if (!mvc.PartManager.ApplicationParts.Any(p => p.Name == pluginAssembly.GetName().Name))
            mvc.AddApplicationPart(pluginAssembly);
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddSession(o => o.Cookie.IsEssential = true);

        var app = builder.Build();
        engine.ServiceProvider = app.Services;

        app.UseDeveloperExceptionPage();
        app.Use(RewriteBrowserHosts(configuration.GetSection("BrowserHostRedirects")));
        var pluginContent = Path.Combine(FindPluginFolder(configuration, contentRoot) ?? "", "Content");
        if (Directory.Exists(pluginContent))
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(pluginContent),
                RequestPath = "/Plugins/" + PluginLog.SystemName + "/Content"
            });
        app.UseRouting();
        app.UseSession();
        app.Use(UseDemoCustomer);
        engine.ConfigureRequestPipeline(app);
        MapRoutes(app, pluginAssembly);

        // Demo data, then the plug-in installed as from the plug-in list (unless InstallPluginAtStart is false).
        RunInScope(app.Services, async services =>
        {
            await DemoStore.SeedAsync(services, (configuration["Urls"] ?? "").Split(';')[0]);
            if (configuration.GetValue("InstallPluginAtStart", true))
            {
                await services.GetRequiredService<PluginRegistry>().InstallAsync(services.GetRequiredService<NetsEasyCheckoutProcessor>());
                var settings = (SettingService)services.GetRequiredService<ISettingService>();
                foreach (var setting in configuration.GetSection("DemoSettings").GetChildren())
                    settings.SetSetting(setting.Key, setting.Value, 0);
            }
        });
        // the store's URL is the address the shop really listens on
        app.Lifetime.ApplicationStarted.Register(() => RunInScope(app.Services, async services =>
        {
            var store = services.GetRequiredService<IRepository<Store>>().Table.First();
            store.Url = ListeningAddresses(app.Services).First(a => a.StartsWith("http://")) + "/";
            await services.GetRequiredService<IRepository<Store>>().UpdateAsync(store);
        }));
        return app;
    }

    /// <summary>The addresses a started web application listens on.</summary>
    public static IList<string> ListeningAddresses(IServiceProvider services) =>
        services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Select(a => a.TrimEnd('/')).ToList();

    /// <summary>Runs work in a service scope, as a request without a browser would (the engine resolves from the scope).</summary>
    public static void RunInScope(IServiceProvider root, Func<IServiceProvider, Task> work)
    {
        using var scope = root.CreateScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var previous = accessor.HttpContext;
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        try
        {
            work(scope.ServiceProvider).GetAwaiter().GetResult();
        }
        finally
        {
            accessor.HttpContext = previous;
        }
    }

    /// <summary>The platform's pages the plug-in links to, the plug-in's own routes, the admin area and the default route.</summary>
    private static void MapRoutes(WebApplication app, System.Reflection.Assembly pluginAssembly)
    {
        foreach (var routeProvider in pluginAssembly.GetTypes()
                     .Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                     .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
            routeProvider.RegisterRoutes(app);

        app.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
        app.MapControllerRoute("AddToCart", "cart/add/{productId:int}", new { controller = "Home", action = "AddToCart" });
        app.MapControllerRoute("UpdateCart", "cart/update/{itemId:int}", new { controller = "Home", action = "UpdateCart" });
        app.MapControllerRoute("Checkout", "checkout", new { controller = "Checkout", action = "Index" });
        app.MapControllerRoute("CheckoutPaymentInfo", "checkout/paymentinfo", new { controller = "Checkout", action = "PaymentInfo" });
        app.MapControllerRoute("CheckoutConfirm", "checkout/confirm", new { controller = "Checkout", action = "Confirm" });
        app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int?}", new { controller = "Checkout", action = "Completed" });
        app.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Order", action = "Details" });
        app.MapControllerRoute("RePostPayment", "orderdetails/{orderId:int}/pay", new { controller = "Order", action = "RePostPayment" });
        app.MapControllerRoute("Topic", NopUrlHelper.TopicPathPrefix.Trim('/') + "/{systemName}", new { controller = "Topic", action = "TopicDetails" });
        app.MapControllerRoute("TopicPopup", "t-popup/{SystemName}", new { controller = "Topic", action = "TopicDetailsPopup" });
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
    }

    /// <summary>A browser without the customer cookie is the demo customer (the platform would make it a new guest).</summary>
    private static async Task UseDemoCustomer(HttpContext context, Func<Task> next)
    {
        if (string.IsNullOrEmpty(context.Request.Cookies[WorkContext.CustomerCookieName])
            && context.RequestServices.GetRequiredService<IRepository<Customer>>().Table
                .FirstOrDefault(c => c.Email == DemoStore.CustomerEmail && !c.Deleted) is { } demo)
            await context.RequestServices.GetRequiredService<IWorkContext>().SetCurrentCustomerAsync(demo);
        await next();
    }

    /// <summary>
    /// In text/html answers, "https://{host}" of every host under BrowserHostRedirects becomes its base address, so a
    /// browser loads the gateway's checkout script from the gateway stand-in and never calls the real hosts.
    /// </summary>
    private static Func<HttpContext, Func<Task>, Task> RewriteBrowserHosts(IConfigurationSection redirects) => async (context, next) =>
    {
        var original = context.Response.Body;
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        try
        {
            await next();
        }
        finally
        {
            context.Response.Body = original;
        }

        buffer.Position = 0;
        if (context.Response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) != true)
        {
            await buffer.CopyToAsync(original);
            return;
        }

        var html = new StringBuilder(Encoding.UTF8.GetString(buffer.ToArray()));
        foreach (var redirect in redirects.GetChildren().Where(r => !string.IsNullOrEmpty(r.Value)))
            html.Replace("https://" + redirect.Key, redirect.Value.TrimEnd('/'));
        var bytes = Encoding.UTF8.GetBytes(html.ToString());
        context.Response.ContentLength = bytes.Length;
        await original.WriteAsync(bytes);
    };

    /// <summary>The plug-in's source folder (with Content/): configuration "PluginFolder", else found above the content root or the binaries.</summary>
    private static string FindPluginFolder(IConfiguration configuration, string contentRoot)
    {
        if (!string.IsNullOrEmpty(configuration["PluginFolder"]))
            return Path.GetFullPath(Path.Combine(contentRoot, configuration["PluginFolder"]));
        foreach (var start in new[] { contentRoot, AppContext.BaseDirectory })
            for (var folder = new DirectoryInfo(start); folder != null; folder = folder.Parent)
                if (File.Exists(Path.Combine(folder.FullName, "src", "plugin.json")))
                    return Path.Combine(folder.FullName, "src");
        return null;
    }
}

/// <summary>
/// The gateway stand-in, started before the shop (configuration section "Gateway": Urls, Merchants, ... passed on as its
/// arguments) and stopped after it. Values under HostRedirects and BrowserHostRedirects that equal one of Gateway:Urls
/// follow the address the gateway really listens on with that scheme (so port 0 works).
/// </summary>
public sealed class GatewayStandInHost : IHostedLifecycleService
{
    private readonly IConfiguration _configuration;
    private readonly WebApplication _gateway;

    public GatewayStandInHost(IConfiguration configuration)
    {
        _configuration = configuration;
        var gatewaySection = configuration.GetSection("Gateway");
        var args = gatewaySection.AsEnumerable(makePathsRelative: true)
            .Where(p => p.Value != null && p.Key != "Urls").Select(p => $"--{p.Key}={p.Value}")
            .Prepend("--urls=" + gatewaySection["Urls"]).ToArray();
        _gateway = NetsEasyApi.GatewayStandIn.Build(args);
    }

    /// <summary>The gateway's API address (http), known once it has started.</summary>
    public string HttpAddress { get; private set; }

    /// <summary>The gateway's hosted payment page address (https), known once it has started.</summary>
    public string HttpsAddress { get; private set; }

    public async Task StartingAsync(CancellationToken cancellationToken)
    {
        await _gateway.StartAsync(cancellationToken);
        var addresses = ShopApp.ListeningAddresses(_gateway.Services);
        HttpAddress = addresses.FirstOrDefault(a => a.StartsWith("http://"));
        HttpsAddress = addresses.FirstOrDefault(a => a.StartsWith("https://"));

        var configured = (_configuration["Gateway:Urls"] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(u => u.TrimEnd('/')).ToList();
        foreach (var redirect in _configuration.GetSection("HostRedirects").GetChildren()
                     .Concat(_configuration.GetSection("BrowserHostRedirects").GetChildren()))
            if (redirect.Value?.TrimEnd('/') is { } value && configured.Contains(value))
                redirect.Value = value.StartsWith("https://") ? HttpsAddress : HttpAddress;
    }

    public async Task StoppedAsync(CancellationToken cancellationToken)
    {
        await _gateway.StopAsync(cancellationToken);
        await _gateway.DisposeAsync();
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
