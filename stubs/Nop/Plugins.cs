// Stand-in of the platform's plug-in base: the descriptor read from a plug-in's plugin.json and the base class
// of a plug-in with its install / uninstall / update hooks.
using System.Collections.Concurrent;

namespace Nop.Services.Plugins;

/// <summary>What the platform knows of a plug-in (read from its plugin.json).</summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Version { get; set; }
    public string Group { get; set; }
    public string FileName { get; set; }
    public string Author { get; set; }
}

public abstract class BasePlugin
{
    private static readonly ConcurrentDictionary<Type, PluginDescriptor> Descriptors = new();
    private PluginDescriptor _pluginDescriptor;

    /// <summary>
    /// Makes the descriptor known to every instance of the plug-in class, also those that dependency injection
    /// creates; the platform calls this when it loads the plug-in.
    /// </summary>
    public static void SetPluginDescriptor(Type pluginType, PluginDescriptor descriptor) =>
        Descriptors[pluginType] = descriptor;

    public PluginDescriptor PluginDescriptor
    {
        get => _pluginDescriptor ?? Descriptors.GetValueOrDefault(GetType());
        set => _pluginDescriptor = value;
    }

    public virtual string GetConfigurationPageUrl() => null;

    public virtual Task InstallAsync() => Task.CompletedTask;

    public virtual Task UninstallAsync() => Task.CompletedTask;

    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

/// <summary>
/// The platform's record of the loaded plug-ins (assembly -> system name, made by the engine) and of the installed ones
/// (system name -> installed version), kept while the shop runs.
/// </summary>
public class PluginRegistry
{
    private readonly ConcurrentDictionary<string, string> _installed = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<System.Reflection.Assembly, string> _loaded = new();

    public void Load(Type pluginType, PluginDescriptor descriptor) => _loaded[pluginType.Assembly] = descriptor.SystemName;

    /// <summary>Whether code of this type runs: the platform's always, a plug-in's only while the plug-in is installed.</summary>
    public bool IsInstalled(Type type) => !_loaded.TryGetValue(type.Assembly, out var systemName) || _installed.ContainsKey(systemName);

    public string InstalledVersion(BasePlugin plugin) => _installed.GetValueOrDefault(plugin.PluginDescriptor?.SystemName ?? "");

    public async Task InstallAsync(BasePlugin plugin)
    {
        await plugin.InstallAsync();
        _installed[plugin.PluginDescriptor.SystemName] = plugin.PluginDescriptor.Version;
    }

    public async Task UpdateAsync(BasePlugin plugin)
    {
        await plugin.UpdateAsync(InstalledVersion(plugin), plugin.PluginDescriptor.Version);
        _installed[plugin.PluginDescriptor.SystemName] = plugin.PluginDescriptor.Version;
    }

    public async Task UninstallAsync(BasePlugin plugin)
    {
        await plugin.UninstallAsync();
        _installed.TryRemove(plugin.PluginDescriptor.SystemName, out _);
    }
}
