/*
 * Resolves a view or theme file path in order: the working theme's copy in the web app, then the
 * app's Views folder, then the theme folder under the plugin folder, then the plugin's own Views.
 * The result is cached in the static cache per theme name and file, so a file added later is not
 * seen until that entry is cleared. Services are taken from EngineContext rather than injected.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Infrastructure.Cache;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;

public class ResolveViewPathHelper
{
    /// <summary>
    /// Gets the path to a view based on the selected theme
    /// </summary>
    /// <param name="viewname" >User control file name</param>
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // Adds the extension case-insensitively: "Info" → "Info.cshtml", while "Info.CSHTML" is
        // left unchanged.
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }

        return await GetThemesPathAsync(viewname);
    }
    /// <summary>
    /// Gets the path to a theme resource file based on the selected theme
    /// </summary>
    /// <param name="file">File to look for</param>
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<Nop.Web.Framework.Themes.IThemeContext>().GetWorkingThemeNameAsync();

        var staticCacheManager = EngineContext.Current.Resolve<Nop.Core.Caching.IStaticCacheManager>();
        // The key combines theme name and file, so each theme caches its own resolution.
        var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
        return await staticCacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

            var viewLocation = $"/Themes/{currentThemeName}/Views/{file}";

            if (!fileProvider.FileExists(fileProvider.MapPath(viewLocation)))
            {
                viewLocation = $"/Views/{file}";

                if (!fileProvider.FileExists(fileProvider.MapPath(viewLocation)))
                {
                    viewLocation = PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/" + file;

                    if (!fileProvider.FileExists(fileProvider.MapPath(viewLocation)))
                    {
                        // This last fallback is returned without an existence check, so a missing
                        // file still yields the plugin Views path.
                        viewLocation = PluginLog.Folder + "/Views/" + file;
                    }
                }
            }

            return viewLocation;
        });

    }

}
