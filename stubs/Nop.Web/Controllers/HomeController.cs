// Stand-in of the platform's web application: the homepage with the products and the customer's cart.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Web.Models;

namespace Nop.Web.Controllers;

public class HomeController : ShopController
{
    public async Task<IActionResult> Index()
    {
        var products = new List<ProductLine>();
        foreach (var product in Get<IRepository<Product>>().Table.OrderBy(p => p.Id))
            products.Add(new ProductLine(product, await PriceAsync(product.Price)));
        return View(new HomeModel(products, await CartModelAsync(await CartAsync())));
    }

    [HttpPost]
    public async Task<IActionResult> AddToCart(int productId, int quantity = 1)
    {
        var items = Get<IRepository<ShoppingCartItem>>();
        // Items are written straight to the repository, checking only that the product exists and
        // the quantity is positive, unlike the platform's shopping cart service, which validates
        // the item and returns warnings.
        if (await Get<IRepository<Product>>().GetByIdAsync(productId) != null && quantity > 0)
        {
            if ((await CartAsync()).FirstOrDefault(i => i.ProductId == productId) is { } item)
            {
                item.Quantity += quantity;
                await items.UpdateAsync(item);
            }
            else
                await items.InsertAsync(new ShoppingCartItem
                {
                    CustomerId = (await CustomerAsync()).Id, StoreId = (await StoreAsync()).Id, ProductId = productId,
                    Quantity = quantity, CreatedOnUtc = DateTime.UtcNow
                });
        }

        return RedirectToRoute("Homepage");
    }

    /// <summary>Sets the quantity of a cart item; 0 removes it.</summary>
    [HttpPost]
    public async Task<IActionResult> UpdateCart(int itemId, int quantity)
    {
        var items = Get<IRepository<ShoppingCartItem>>();
        if ((await CartAsync()).FirstOrDefault(i => i.Id == itemId) is { } item)
        {
            if (quantity > 0)
            {
                item.Quantity = quantity;
                await items.UpdateAsync(item);
            }
            else
                await items.DeleteAsync(item);
        }

        return RedirectToRoute("Homepage");
    }
}
