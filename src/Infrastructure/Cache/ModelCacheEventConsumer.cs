using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Infrastructure.Cache;
/// <summary>
/// Model cache event consumer
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Key for currently active theme path.
    /// </summary>
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";
    /// <summary>
    /// Gets key for themes path
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new(THEMES_PATH);
}
