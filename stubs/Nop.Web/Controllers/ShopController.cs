// Stand-in of the platform's web application: what the storefront controllers share (current customer, store,
// cart and its totals, payment methods).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Models;

namespace Nop.Web.Controllers;

public abstract class ShopController : Controller
{
    protected T Get<T>() => HttpContext.RequestServices.GetRequiredService<T>();

    protected Task<Customer> CustomerAsync() => Get<IWorkContext>().GetCurrentCustomerAsync();

    protected Task<Store> StoreAsync() => Get<IStoreContext>().GetCurrentStoreAsync();

    protected async Task<IList<ShoppingCartItem>> CartAsync() =>
        await Get<IShoppingCartService>().GetShoppingCartAsync(await CustomerAsync(), ShoppingCartType.ShoppingCart, (await StoreAsync()).Id);

    protected Task<string> PriceAsync(decimal amount) => Get<IPriceFormatter>().FormatPriceAsync(amount, true, false);

    protected async Task<CartModel> CartModelAsync(IList<ShoppingCartItem> cart)
    {
        var lines = new List<CartLine>();
        foreach (var item in cart)
        {
            var product = await Get<IRepository<Product>>().GetByIdAsync(item.ProductId);
            // Each line is priced at the product's stored Price, not at the platform's calculated
            // unit price with discounts or tier prices; a product that cannot be loaded counts as
            // 0.
            var price = product?.Price ?? 0;
            lines.Add(new CartLine(item, product?.Name ?? $"Product {item.ProductId}", await PriceAsync(price), await PriceAsync(price * item.Quantity)));
        }

        var totals = await Get<IOrderTotalCalculationService>().GetShoppingCartTotalAsync(cart);
        return new CartModel(lines, await PriceAsync(totals.subTotal), await PriceAsync(totals.paymentMethodAdditionalFee),
            totals.shoppingCartTotal is { } total ? await PriceAsync(total) : "-");
    }

    /// <summary>The payment method the customer selected, or null.</summary>
    protected async Task<IPaymentMethod> SelectedPaymentMethodAsync()
    {
        var systemName = await Get<IGenericAttributeService>().GetAttributeAsync<string>(await CustomerAsync(),
            NopCustomerDefaults.SelectedPaymentMethodAttribute, (await StoreAsync()).Id);
        return await Get<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
    }

    protected static string SystemNameOf(IPaymentMethod paymentMethod) => (paymentMethod as BasePlugin)?.PluginDescriptor?.SystemName;

    protected static string FriendlyNameOf(IPaymentMethod paymentMethod) => (paymentMethod as BasePlugin)?.PluginDescriptor?.FriendlyName;

    /// <summary>
    /// Asks the payment method to post-process the order. A redirecting method (it writes Response.Redirect) ends
    /// the request; otherwise the customer goes on to <paramref name="next"/>.
    /// </summary>
    protected async Task<IActionResult> PostProcessPaymentAsync(IPaymentMethod paymentMethod, Order order, Func<IActionResult> next)
    {
        await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return Response.Headers.Location.Count > 0 ? new EmptyResult() : next();
    }
}
