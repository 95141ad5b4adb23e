// Stand-in of the platform's web application: the customer's order page, where a pending order can be paid again.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Models;

namespace Nop.Web.Controllers;

public class OrderController : ShopController
{
    public async Task<IActionResult> Details(int orderId)
    {
        var order = await CustomerOrderAsync(orderId);
        if (order == null)
            return NotFound("Order not found.");
        var method = await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        var notes = (await Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id)).Where(n => n.DisplayToCustomer).ToList();
        return View(new OrderModel(order, await PriceAsync(order.OrderTotal), notes, await CanPayAgainAsync(order, method), method));
    }

    /// <summary>"Pay again": the payment method post-processes the pending order once more.</summary>
    [HttpPost]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await CustomerOrderAsync(orderId);
        if (order == null)
            return NotFound("Order not found.");
        var method = await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (!await CanPayAgainAsync(order, method))
            return RedirectToRoute("OrderDetails", new { orderId });
        return await PostProcessPaymentAsync(method, order, () => RedirectToRoute("OrderDetails", new { orderId }));
    }

    private async Task<Order> CustomerOrderAsync(int orderId)
    {
        var order = await Get<IOrderService>().GetOrderByIdAsync(orderId);
        return order == null || order.Deleted || order.CustomerId != (await CustomerAsync()).Id ? null : order;
    }

    /// <summary>
    /// The platform also requires re-posting to be allowed in payment settings and a
    /// redirection-type method; this stub checks only the method, the payment and order status, and
    /// the method's own answer.
    /// </summary>
    private static async Task<bool> CanPayAgainAsync(Order order, IPaymentMethod method) =>
        method != null && order.PaymentStatus == PaymentStatus.Pending && order.OrderStatus != OrderStatus.Cancelled
        && await method.CanRePostProcessPaymentAsync(order);
}
