/*
 * Intercepts GET requests outside any area that carry a GUID payment id in the query string. When
 * the store's embedded checkout creates orders after payment, it redirects the shopper to the
 * plugin's return handler route instead of running the action. It first looks for the id among the
 * customer's pending checkout attempts; if none matches, it compares the id with the first order
 * found for the customer and store. Any exception is logged as a warning and the action runs
 * normally.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Infrastructure;

public class NetsEasyEmbeddedReturnFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var redirect = await TryGetRedirectAsync(context);
        if (redirect != null)
        {
            context.Result = redirect;
            return;
        }

        await next();
    }

    private static async Task<IActionResult> TryGetRedirectAsync(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        // Only GET requests are considered; other methods pass straight through.
        if (!HttpMethods.IsGet(request.Method))
        {
            return null;
        }

        var paymentId = request.Query[NetsEasyDefaults.PaymentIdQueryParameter].ToString().Trim();
        // A missing or non-GUID id lets the action run; afterwards the trimmed string is used, not
        // the parsed value.
        if (!Guid.TryParse(paymentId, out _))
        {
            return null;
        }

        // Requests routed to any named area are never redirected.
        if (context.RouteData.Values[NetsEasyDefaults.AreaRouteKey] is string area
            && !string.IsNullOrEmpty(area))
        {
            return null;
        }

        // Requests already going to the return controller pass through so that it can handle the
        // payment id itself.
        if (context.RouteData.Values[NetsEasyDefaults.ControllerRouteKey] is string controller
            && controller.Equals(NetsEasyDefaults.ReturnControllerName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var services = context.HttpContext.RequestServices;

        try
        {
            var paymentManager = services.GetRequiredService<IPaymentPluginManager>();
            var plugin = await paymentManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
            // A missing, differently typed or inactive plugin turns the filter off.
            if (plugin is not NetsEasyCheckoutProcessor processor
                || !paymentManager.IsPluginActive(processor))
            {
                return null;
            }

            var store = await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync();
            var easyManager = services.GetRequiredService<INetsEasyPaymentManager>();
            var settings = await easyManager.LoadSettingsAsync(store.Id);

            // Only the after-payment order mode combined with embedded checkout qualifies; every
            // other combination lets the action run.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment
                || settings.IntegrationType != NetsEasyIntegrationType.EmbeddedCheckout)
            {
                return null;
            }

            var customer = await services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            if (customer == null || customer.Id == 0)
            {
                return null;
            }

            var pending = await easyManager.GetPendingCheckoutAsync(customer, store.Id);
            // A matching pending attempt settles the outcome: a completed payment redirects with
            // the pending order GUID and the payment id, anything else lets the action run without
            // falling back to the order search.
            if (pending?.FindAttempt(paymentId) is not null)
            {
                var payment = await easyManager.GetPaymentAsync(paymentId, store.Id);
                if (easyManager.IsCompletedForOrder(payment))
                {
                    return new RedirectToRouteResult(NetsEasyDefaults.ReturnHandlerRoute,
                        new { customerGuid = customer.CustomerGuid, orderGuid = pending.OrderGuid, paymentId });
                }

                return null;
            }

            var orderService = services.GetRequiredService<IOrderService>();
            // Only one order is fetched, so just the first result for this customer and store is
            // compared.
            var orders = await orderService.SearchOrdersAsync(
                storeId: store.Id,
                customerId: customer.Id,
                pageIndex: 0,
                pageSize: 1);

            var order = orders.FirstOrDefault();
            // The order must not be deleted, must hold the same payment id and must use this
            // plugin; this redirect passes no payment id.
            if (order is { Deleted: false }
                && PaymentIdsMatch(order.AuthorizationTransactionId, paymentId)
                && string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            {
                return new RedirectToRouteResult(
                    NetsEasyDefaults.ReturnHandlerRoute,
                    new { customerGuid = customer.CustomerGuid, orderGuid = order.OrderGuid });
            }

            return null;
        }
        catch (Exception exc)
        {
            // Logging has its own guard so that a failure while logging cannot escape the filter.
            try
            {
                await services.GetRequiredService<ILogger>().WarningAsync(
                    $"{NetsEasyDefaults.EmbeddedReturnFilterLogPrefix}: failed for paymentId {paymentId}. {exc.Message}",
                    exc);
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// Compares both ids as parsed GUIDs, so case, surrounding spaces and GUID format do not
    /// matter; a blank or unparsable value gives false.
    /// </summary>
    private static bool PaymentIdsMatch(string authorizationTransactionId, string paymentId)
    {
        return !string.IsNullOrWhiteSpace(authorizationTransactionId)
               && !string.IsNullOrWhiteSpace(paymentId)
               && Guid.TryParse(authorizationTransactionId.Trim(), out var storedPaymentId)
               && Guid.TryParse(paymentId.Trim(), out var requestedPaymentId)
               && storedPaymentId == requestedPaymentId;
    }
}
