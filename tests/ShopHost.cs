using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web;

// the plug-in host and the shop share the platform engine (EngineContext.Current): one collection at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetsEasyCheckout.Tests;

/// <summary>
/// The shop (stubs/Nop.Web, configured by its appsettings.json as the README's start command is) with its gateway
/// stand-in, on loopback ports chosen at start, and a browser-like client: cookies kept, redirects not followed.
/// </summary>
public sealed class ShopHost : IAsyncLifetime
{
    /// <summary>The test merchant's keys of stubs/Nop.Web/appsettings.json.</summary>
    public const string TestSecretKey = "test-secret-key-5f1a0c8e2b7d4e6f9a3c1b2d4e6f8a0c";
    public const string TestCheckoutKey = "test-checkout-key-7c2e9a4b1d3f5e7a9c1b3d5f7a9c1e3b";

    public string FileRoot { get; } = Directory.CreateTempSubdirectory("netseasy-shop").FullName;

    public WebApplication App { get; private set; }

    public IServiceProvider Services => App.Services;

    /// <summary>The shop's address, ending with "/".</summary>
    public string BaseAddress { get; private set; }

    public CookieContainer Cookies { get; } = new();

    /// <summary>The customer's browser: keeps the customer and session cookies, does not follow redirects.</summary>
    public HttpClient Client { get; private set; }

    /// <summary>The gateway stand-in's API address (http).</summary>
    public string GatewayUrl { get; private set; }

    /// <summary>The base address of the gateway stand-in's hosted payment pages (https), ending with "/hpp/".</summary>
    public string HostedPageBase { get; private set; }

    public async Task InitializeAsync()
    {
        const string http = "http://127.0.0.1:0", https = "https://127.0.0.1:0";
        var args = new List<string> { "--contentRoot=" + ShopFolder(), "--urls=" + http, $"--Gateway:Urls={http};{https}", "--FileRoot=" + FileRoot };
        // redirects that name the gateway's configured addresses follow the ports it gets
        args.AddRange(new[] { "api.dibspayment.eu", "test.api.dibspayment.eu", "licence.melvevo.example" }.Select(h => $"--HostRedirects:{h}={http}"));
        args.AddRange(new[] { "checkout.dibspayment.eu", "test.checkout.dibspayment.eu" }.Select(h => $"--BrowserHostRedirects:{h}={https}"));

        App = ShopApp.Build(args.ToArray());
        await App.StartAsync();
        BaseAddress = ShopApp.ListeningAddresses(App.Services).First(a => a.StartsWith("http://")) + "/";
        var gateway = App.Services.GetRequiredService<GatewayStandInHost>();
        GatewayUrl = gateway.HttpAddress;
        HostedPageBase = gateway.HttpsAddress + "/hpp/";
        Client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(BaseAddress) };
    }

    /// <summary>The shop's text of a resource key, HTML-encoded as its pages show it.</summary>
    public async Task<string> TextAsync(string key)
    {
        using var scope = Services.CreateScope();
        return WebUtility.HtmlEncode(await scope.ServiceProvider.GetRequiredService<Nop.Services.Localization.ILocalizationService>().GetResourceAsync(key));
    }

    /// <summary>stubs/Nop.Web, found above the test binaries.</summary>
    private static string ShopFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "Nop.Web", "appsettings.json")))
                return Path.Combine(folder.FullName, "stubs", "Nop.Web");
        throw new DirectoryNotFoundException("stubs/Nop.Web was not found above " + AppContext.BaseDirectory);
    }

    public async Task DisposeAsync()
    {
        Client?.Dispose();
        if (App != null)
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }

        Directory.Delete(FileRoot, true);
    }
}

[CollectionDefinition("shop")]
public class ShopCollection : ICollectionFixture<ShopHost>
{
}
