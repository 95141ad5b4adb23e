// Stand-in of the platform's web application: the admin area (no sign-in): orders with capture / refund / partial
// refund / void through the order-processing service, the plug-in list (install / update / uninstall / configure),
// the system warnings and the platform log.
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Models;

namespace Nop.Web.Areas.Admin.Controllers;

public class OrderController : BaseAdminController
{
    private T Get<T>() => HttpContext.RequestServices.GetRequiredService<T>();

    public IActionResult Index() => RedirectToAction("List");

    public async Task<IActionResult> List() => View(await Get<IOrderService>().SearchOrdersAsync());

    public async Task<IActionResult> Edit(int id)
    {
        var order = await Get<IOrderService>().GetOrderByIdAsync(id);
        if (order == null)
            return NotFound("Order not found.");
        var method = await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        var notes = await Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id);
        return View(new OrderModel(order, string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", order.OrderTotal, order.CustomerCurrencyCode), notes, false, method));
    }

    [HttpPost]
    public Task<IActionResult> Capture(int id) => RunAsync(id, "captured", order => Get<IOrderProcessingService>().CaptureAsync(order));

    [HttpPost]
    public Task<IActionResult> Refund(int id) => RunAsync(id, "refunded", order => Get<IOrderProcessingService>().RefundAsync(order));

    [HttpPost]
    public Task<IActionResult> PartialRefund(int id, string amount) =>
        decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? RunAsync(id, $"partially refunded ({value:0.00})", order => Get<IOrderProcessingService>().PartiallyRefundAsync(order, value))
            : RunAsync(id, null, _ => Task.FromResult<IList<string>>(new List<string> { $"'{amount}' is not an amount." }));

    [HttpPost]
    public Task<IActionResult> Void(int id) => RunAsync(id, "voided", order => Get<IOrderProcessingService>().VoidAsync(order));

    /// <summary>Runs an order action; its errors (or its success) become notifications on the order page.</summary>
    private async Task<IActionResult> RunAsync(int id, string done, Func<Nop.Core.Domain.Orders.Order, Task<IList<string>>> action)
    {
        var order = await Get<IOrderService>().GetOrderByIdAsync(id);
        if (order == null)
            return NotFound("Order not found.");
        var notifications = Get<INotificationService>();
        try
        {
            var errors = await action(order);
            foreach (var error in errors)
                notifications.ErrorNotification(error);
            if (errors.Count == 0)
                notifications.SuccessNotification($"Order {order.CustomOrderNumber} has been {done}.");
        }
        catch (Exception ex)
        {
            notifications.ErrorNotification(ex.Message);
        }

        return RedirectToAction("Edit", new { id });
    }
}

public class PluginController : BaseAdminController
{
    private T Get<T>() => HttpContext.RequestServices.GetRequiredService<T>();

    /// <summary>
    /// Only registered payment methods that are BasePlugin instances are listed, while the
    /// platform's plug-in list shows every kind of plug-in, loaded through its plug-in service.
    /// </summary>
    private IList<BasePlugin> Plugins() => Get<IEnumerable<IPaymentMethod>>().OfType<BasePlugin>().ToList();

    public IActionResult Index() => RedirectToAction("List");

    public IActionResult List() => View(Plugins().Select(p => new PluginLine(p.PluginDescriptor,
        Get<PluginRegistry>().InstalledVersion(p), p.GetConfigurationPageUrl())).ToList());

    [HttpPost]
    public Task<IActionResult> Install(string systemName) => RunAsync(systemName, "installed", p => Get<PluginRegistry>().InstallAsync(p));

    [HttpPost]
    public Task<IActionResult> Update(string systemName) => RunAsync(systemName, "updated", p => Get<PluginRegistry>().UpdateAsync(p));

    [HttpPost]
    public Task<IActionResult> Uninstall(string systemName) => RunAsync(systemName, "uninstalled", p => Get<PluginRegistry>().UninstallAsync(p));

    private async Task<IActionResult> RunAsync(string systemName, string done, Func<BasePlugin, Task> action)
    {
        var plugin = Plugins().FirstOrDefault(p => string.Equals(p.PluginDescriptor?.SystemName, systemName, StringComparison.OrdinalIgnoreCase));
        if (plugin == null)
            return NotFound("Plug-in not found.");
        try
        {
            await action(plugin);
            Get<INotificationService>().SuccessNotification($"The plug-in {plugin.PluginDescriptor.FriendlyName} has been {done}.");
        }
        catch (Exception ex)
        {
            Get<INotificationService>().ErrorNotification(ex.Message);
        }

        return RedirectToAction("List");
    }
}

public class SystemController : BaseAdminController
{
    public IActionResult Index() => RedirectToAction("Warnings");

    /// <summary>The system warnings: gathered by publishing the event that plug-ins add their warnings to.</summary>
    public async Task<IActionResult> Warnings()
    {
        // Only warnings added by handlers of this event appear, while the platform's warnings page
        // also runs its own built-in checks before publishing the event.
        var warnings = new SystemWarningCreatedEvent();
        await HttpContext.RequestServices.GetRequiredService<IEventPublisher>().PublishAsync(warnings);
        return View(new SystemWarningsModel(warnings.SystemWarnings));
    }

    public IActionResult Log() =>
        View(new LogModel(((DefaultLogger)HttpContext.RequestServices.GetRequiredService<Nop.Services.Logging.ILogger>()).Entries.Reverse().ToList()));
}
