// Stand-in of the platform's web framework: themes, base controllers and view component, routes and URLs,
// model bases, display names from the text resources, and the action attributes the plug-in uses.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller
    {
        /// <summary>A JSON answer { error = "..." }.</summary>
        protected IActionResult ErrorJson(string error) => Json(new { error });
    }

    /// <summary>The action is chosen only when the posted form holds one of the given (button) names.</summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            var form = request.Form;
            return _submitButtonNames.Any(name => form.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    // The plug-in imports this namespace but names nothing from it.
    /// <summary>A JSON answer holding null.</summary>
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Names the permission an action needs. Sign-in is not part of the stand-in, so every request passes.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute
    {
        public CheckPermissionAttribute(string permission) => Permission = permission;

        public string Permission { get; }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        /// <summary>The URL of a topic page ("/t/{systemName}"); absolute with the given protocol.</summary>
        Task<string> RouteTopicUrlAsync(string systemName, string protocol = null);
    }

    public class NopUrlHelper : INopUrlHelper
    {
        public const string TopicPathPrefix = "/t/";

        private readonly IWebHelper _webHelper;

        public NopUrlHelper(IWebHelper webHelper) => _webHelper = webHelper;

        public Task<string> RouteTopicUrlAsync(string systemName, string protocol = null)
        {
            var path = TopicPathPrefix + Uri.EscapeDataString(systemName ?? string.Empty);
            if (string.IsNullOrEmpty(protocol))
                return Task.FromResult(path);

            var location = _webHelper.GetStoreLocation();
            var schemeEnd = location.IndexOf("://", StringComparison.Ordinal);
            var hostAndPath = schemeEnd < 0 ? location.TrimStart('/') : location[(schemeEnd + 3)..];
            return Task.FromResult($"{protocol}://{hostAndPath.TrimEnd('/')}{path}");
        }
    }
}

namespace Nop.Web.Infrastructure
{
    public abstract class BaseRouteProvider
    {
        /// <summary>The route segment of the language; the stand-in has no language segment in its URLs.</summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the text resources (the key itself when that is not possible).</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName
        {
            get
            {
                try
                {
                    var localizationService = EngineContext.Current?.Resolve<ILocalizationService>();
                    return localizationService?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
                }
                catch (Exception)
                {
                    return ResourceKey;
                }
            }
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.ADMIN)]
    public abstract class BaseAdminController : Controller
    {
        /// <summary>Adds one locale model per language to the list, each filled in by configure.</summary>
        protected async Task AddLocalesAsync<TLocale>(ILanguageService languageService, IList<TLocale> locales,
            Func<TLocale, int, Task> configure) where TLocale : ILocalizedLocaleModel, new()
        {
            ArgumentNullException.ThrowIfNull(locales);
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocale { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, language.Id);
                locales.Add(locale);
            }
        }
    }
}
