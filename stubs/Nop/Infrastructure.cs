// Stand-in of the platform's engine: it registers the platform's services, runs the startup class of
// every loaded plug-in assembly (INopStartup, in Order) and resolves services for code that is not
// created through dependency injection.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Nop.Services.Logging;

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

        foreach (var settingsType in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
            services.AddScoped(settingsType, sp => ((SettingService)sp.GetRequiredService<ISettingService>()).LoadSetting(settingsType, 0));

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
        services.AddSingleton<INopFileProvider>(new NopFileProvider(configuration["FileRoot"] ?? AppContext.BaseDirectory));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<ILogger, DefaultLogger>();
        services.AddSingleton<ISettingService, SettingService>();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient)
            .AddHttpMessageHandler(() => new HostRedirectHandler(configuration.GetSection("HostRedirects")));
    }

    public void Configure(IApplicationBuilder application)
    {
    }
}
