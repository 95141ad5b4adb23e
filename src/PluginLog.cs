namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Represents the plugin identity: system name, display name, folder and platform release.
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Gets the payment method system name.
    /// </summary>
    public static string SystemName => "Payments.NetsEasyCheckout";

    /// <summary>
    /// Gets the plugin name used as log prefix.
    /// </summary>
    public static string PluginName => "Nets Easy Checkout";

    /// <summary>
    /// Gets the virtual path of the plugin folder (no trailing slash).
    /// </summary>
    public static string Folder => "~/Plugins/" + SystemName;

    /// <summary>
    /// Gets the platform release the plugin is built for.
    /// </summary>
    public static string ReleaseVersion => "4.80";
}
