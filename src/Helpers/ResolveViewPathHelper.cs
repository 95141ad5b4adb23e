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
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }

        var path = await GetThemesPathAsync(viewname);
        return path;
    }
    /// <summary>
    /// Gets the path to a theme resource file based on the selected theme
    /// </summary>
    /// <param name="file">File to look for</param>
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<Nop.Web.Framework.Themes.IThemeContext>().GetWorkingThemeNameAsync();

        var _staticCache = EngineContext.Current.Resolve<Nop.Core.Caching.IStaticCacheManager>();
        var cacheKey = _staticCache.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
        return await _staticCache.GetAsync(cacheKey, () =>
        {
            var _fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

            var _viewLocation = $"/Themes/{currentThemeName}/Views/{file}";

            if (!_fileProvider.FileExists(_fileProvider.MapPath(_viewLocation)))
            {
                _viewLocation = $"/Views/{file}";

                if (!_fileProvider.FileExists(_fileProvider.MapPath(_viewLocation)))
                {
                    _viewLocation = PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/" + file;

                    if (!_fileProvider.FileExists(_fileProvider.MapPath(_viewLocation)))
                    {
                        _viewLocation = PluginLog.Folder + "/Views/" + file;
                    }
                }
            }

            return _viewLocation;
        });

    }

}
