/*
 * Maps the plugin's controller endpoints into ASP.NET Core routing: one webhook route at a fixed
 * URL and five storefront routes that share a language-based prefix, each sent to an action of the
 * NetsEasyCheckout controller.
 */
using Nop.Web.Framework.Mvc.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout
{
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            var pattern = GetLanguageRoutePattern();
            // Appending the slash here lets every prefixed route below join the language pattern
            // and its own URL with a single concatenation.
            pattern += "/";

            // The webhook URL is mapped without the language prefix, so its address does not
            // depend on the language segment that the storefront routes use.
            endpointRouteBuilder.MapControllerRoute(
                NetsEasyDefaults.WebhookRoute,
                NetsEasyDefaults.WebhookUrl,
                new { controller = "NetsEasyCheckout", action = "Webhook" });

            // The remaining routes each join the prefix with their URL and differ only in route
            // name, URL and target action.
            endpointRouteBuilder.MapControllerRoute(
                NetsEasyDefaults.RedirectHandlerRoute,
                pattern + NetsEasyDefaults.RedirectHandlerUrl,
                new { controller = "NetsEasyCheckout", action = "RedirectHandler" });

            endpointRouteBuilder.MapControllerRoute(
                NetsEasyDefaults.EmbeddedPageRoute,
                pattern + NetsEasyDefaults.EmbeddedPageUrl,
                new { controller = "NetsEasyCheckout", action = "EmbeddedPage" });

            endpointRouteBuilder.MapControllerRoute(
                NetsEasyDefaults.ReturnHandlerRoute,
                pattern + NetsEasyDefaults.ReturnHandlerUrl,
                new { controller = "NetsEasyCheckout", action = "ReturnHandler" });

            endpointRouteBuilder.MapControllerRoute(
                NetsEasyDefaults.CancelHandlerRoute,
                pattern + NetsEasyDefaults.CancelHandlerUrl,
                new { controller = "NetsEasyCheckout", action = "CancelHandler" });

            endpointRouteBuilder.MapControllerRoute(
                NetsEasyDefaults.StartPaymentRoute,
                pattern + NetsEasyDefaults.StartPaymentUrl,
                new { controller = "NetsEasyCheckout", action = "StartPayment" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => -100;
    }
}
