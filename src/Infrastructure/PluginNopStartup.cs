using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Infrastructure;

/// <summary>
/// Represents the object for the configuring services on application startup
/// </summary>
public class PluginNopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<INetsEasyApiClient, NetsEasyApiClient>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<INetsEasyPaymentManager, NetsEasyPaymentManager>();
        services.Configure<MvcOptions>(options => options.Filters.Add<NetsEasyEmbeddedReturnFilter>());
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
