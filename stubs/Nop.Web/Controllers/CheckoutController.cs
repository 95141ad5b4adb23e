// Stand-in of the platform's web application: the checkout (payment methods, payment step with the method's view
// component, confirm: place the order, then post-process the payment) and the page after it.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Models;

namespace Nop.Web.Controllers;

public class CheckoutController : ShopController
{
    /// <summary>The payment methods list: active and not hidden for this cart.</summary>
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var cart = await CartAsync();
        if (cart.Count == 0)
            return RedirectToRoute("Homepage");

        var selected = SystemNameOf(await SelectedPaymentMethodAsync());
        var methods = new List<PaymentMethodLine>();
        // Every registered IPaymentMethod is considered, filtered only by activity and
        // HidePaymentMethodAsync, whereas the platform loads active methods through the plug-in
        // manager, restricted by store, customer and country.
        foreach (var method in Get<IEnumerable<IPaymentMethod>>())
        {
            if (!Get<IPaymentPluginManager>().IsPluginActive(method) || await method.HidePaymentMethodAsync(cart))
                continue;
            var fee = await method.GetAdditionalHandlingFeeAsync(cart);
            methods.Add(new PaymentMethodLine(SystemNameOf(method), FriendlyNameOf(method), await method.GetPaymentMethodDescriptionAsync(),
                fee == 0 ? null : await PriceAsync(fee), SystemNameOf(method) == selected));
        }

        return View(new CheckoutModel(methods, await CartModelAsync(cart)));
    }

    /// <summary>Keeps the chosen payment method on the customer, then the payment step (or confirm when the method skips it).</summary>
    [HttpPost]
    public async Task<IActionResult> Index(string paymentMethod)
    {
        var method = await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(paymentMethod);
        if (method == null || !Get<IPaymentPluginManager>().IsPluginActive(method))
        {
            Get<INotificationService>().ErrorNotification("Select a payment method.");
            return RedirectToRoute("Checkout");
        }

        await Get<IGenericAttributeService>().SaveAttributeAsync(await CustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute,
            SystemNameOf(method), (await StoreAsync()).Id);
        return RedirectToRoute(method.SkipPaymentInfo ? "CheckoutConfirm" : "CheckoutPaymentInfo");
    }

    /// <summary>The payment step: the payment method's view component.</summary>
    [HttpGet]
    public async Task<IActionResult> PaymentInfo()
    {
        var method = await SelectedPaymentMethodAsync();
        if (method == null)
            return RedirectToRoute("Checkout");
        if (method.SkipPaymentInfo)
            return RedirectToRoute("CheckoutConfirm");
        return View(new PaymentStepModel(FriendlyNameOf(method), method.GetPublicViewComponent(), new List<string>()));
    }

    [HttpPost]
    public async Task<IActionResult> PaymentInfo(IFormCollection form)
    {
        var method = await SelectedPaymentMethodAsync();
        if (method == null)
            return RedirectToRoute("Checkout");
        // Only validation runs; the platform would next call GetPaymentInfoAsync and keep the
        // resulting payment request in the session for the confirm step, so the form's data is not
        // carried on here.
        var warnings = await method.ValidatePaymentFormAsync(form);
        if (warnings.Count > 0)
            return View(new PaymentStepModel(FriendlyNameOf(method), method.GetPublicViewComponent(), warnings));
        return RedirectToRoute("CheckoutConfirm");
    }

    [HttpGet]
    public async Task<IActionResult> Confirm()
    {
        var method = await SelectedPaymentMethodAsync();
        var cart = await CartAsync();
        if (method == null || cart.Count == 0)
            return RedirectToRoute("Checkout");
        return View(await ConfirmModelAsync(method, cart, new List<string>()));
    }

    /// <summary>Places the order, then lets the payment method post-process it (a redirecting method sends the customer on).</summary>
    [HttpPost]
    [ActionName("Confirm")]
    public async Task<IActionResult> ConfirmOrder()
    {
        var method = await SelectedPaymentMethodAsync();
        var cart = await CartAsync();
        if (method == null || cart.Count == 0)
            return RedirectToRoute("Checkout");

        var result = await Get<IOrderProcessingService>().PlaceOrderAsync(new ProcessPaymentRequest
        {
            StoreId = (await StoreAsync()).Id,
            CustomerId = (await CustomerAsync()).Id,
            PaymentMethodSystemName = SystemNameOf(method),
            OrderGuid = Guid.NewGuid()
        });
        if (!result.Success)
            return View("Confirm", await ConfirmModelAsync(method, cart, result.Errors));

        var order = result.PlacedOrder;
        return await PostProcessPaymentAsync(method, order, () => RedirectToRoute("CheckoutCompleted", new { orderId = order.Id }));
    }

    /// <summary>The thank-you page: the given order, else the customer's latest.</summary>
    public async Task<IActionResult> Completed(int? orderId)
    {
        var customer = await CustomerAsync();
        var order = orderId.HasValue
            ? await Get<IOrderService>().GetOrderByIdAsync(orderId.Value)
            : (await Get<IOrderService>().SearchOrdersAsync(customerId: customer.Id, pageSize: 1)).FirstOrDefault();
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return RedirectToRoute("Homepage");
        return View(order);
    }

    private async Task<ConfirmModel> ConfirmModelAsync(IPaymentMethod method, IList<ShoppingCartItem> cart, IList<string> errors) =>
        new(FriendlyNameOf(method), await CartModelAsync(cart), Get<OrderSettings>().TermsOfServiceOnOrderConfirmPage, errors);
}
