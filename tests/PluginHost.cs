using MelveVo.Plugin.Payments.NetsEasyCheckout;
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
    public const string TestSecretKey = "test-secret-key-0f1e2d3c4b5a69788796a5b4c3d2e1f0";
    public const string LiveSecretKey = "live-secret-key-a1b2c3d4e5f60718293a4b5c6d7e8f90";

    private WebApplication _gateway;

    public string FileRoot { get; } = Directory.CreateTempSubdirectory("netseasy-tests").FullName;

    public string GatewayUrl { get; private set; }

    public string HostedPageBase { get; private set; }

    public IServiceProvider Services { get; private set; }

    public async Task InitializeAsync()
    {
        _gateway = NetsEasyApi.GatewayStandIn.Build(new[]
        {
            "--urls=http://127.0.0.1:0;https://127.0.0.1:0",
            "--Merchants:Test:SecretKey=" + TestSecretKey, "--Merchants:Test:CheckoutKey=test-checkout-key-1",
            "--Merchants:Live:SecretKey=" + LiveSecretKey, "--Merchants:Live:CheckoutKey=live-checkout-key-1"
        });
        await _gateway.StartAsync();
        var addresses = _gateway.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
        GatewayUrl = addresses.First(a => a.StartsWith("http://"));
        HostedPageBase = addresses.First(a => a.StartsWith("https://")) + "/hpp/";

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["FileRoot"] = FileRoot,
            ["HostRedirects:api.dibspayment.eu"] = GatewayUrl,
            ["HostRedirects:test.api.dibspayment.eu"] = GatewayUrl
        }).Build();
        var services = new ServiceCollection();
        var engine = EngineContext.Create();
        engine.ConfigureServices(services, configuration, new[] { typeof(NetsEasyCheckoutSettings).Assembly });
        Services = engine.ServiceProvider = services.BuildServiceProvider();
    }

    /// <summary>Saves the plug-in settings, then opens a scope whose services see them.</summary>
    public async Task<IServiceScope> ScopeAsync(NetsEasyCheckoutSettings settings)
    {
        await Services.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        return Services.CreateScope();
    }

    public async Task DisposeAsync()
    {
        await _gateway.StopAsync();
        Directory.Delete(FileRoot, true);
    }
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginHost>
{
}
