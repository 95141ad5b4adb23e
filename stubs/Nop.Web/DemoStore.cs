// Stand-in of the platform's web application: the demo store seeded at start through the platform stand-in's
// repositories and settings (store, English, DKK and EUR, Denmark, a customer with addresses and a cart, products,
// the terms topic).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Web;

public static class DemoStore
{
    public const string CustomerEmail = "karen.blixen@example.com";
    public const string TermsTopicSystemName = "ConditionsOfUse";

    public static async Task SeedAsync(IServiceProvider services, string storeUrl)
    {
        T Repository<T>() where T : class => services.GetRequiredService<T>();
        var settings = services.GetRequiredService<ISettingService>();

        await Repository<IRepository<Store>>().InsertAsync(new Store { Name = "Demo store", Url = storeUrl.TrimEnd('/') + "/" });
        await Repository<IRepository<Language>>().InsertAsync(new Language { Name = "English", LanguageCulture = "en-US" });

        var dkk = new Currency { Name = "Danish krone", CurrencyCode = "DKK", Rate = 1 };
        await Repository<IRepository<Currency>>().InsertAsync(dkk);
        await Repository<IRepository<Currency>>().InsertAsync(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.134m });
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = dkk.Id });

        var denmark = new Country { Name = "Denmark", TwoLetterIsoCode = "DK", ThreeLetterIsoCode = "DNK" };
        await Repository<IRepository<Country>>().InsertAsync(denmark);

        Address NewAddress() => new()
        {
            FirstName = "Karen", LastName = "Blixen", Email = CustomerEmail, Address1 = "Rungsted Strandvej 111",
            City = "Rungsted Kyst", ZipPostalCode = "2960", CountryId = denmark.Id, PhoneNumber = "+4512345678"
        };
        var billing = NewAddress();
        var shipping = NewAddress();
        await Repository<IRepository<Address>>().InsertAsync(billing);
        await Repository<IRepository<Address>>().InsertAsync(shipping);
        var customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = CustomerEmail, BillingAddressId = billing.Id, ShippingAddressId = shipping.Id,
            CreatedOnUtc = DateTime.UtcNow
        };
        await Repository<IRepository<Customer>>().InsertAsync(customer);

        var products = Repository<IRepository<Product>>();
        var coffee = new Product { Name = "Coffee beans, 500 g", Price = 89.00m };
        await products.InsertAsync(coffee);
        await products.InsertAsync(new Product { Name = "Tea tin", Price = 149.50m });
        await products.InsertAsync(new Product { Name = "Mug", Price = 45.00m });

        var store = Repository<IRepository<Store>>().Table.First();
        await Repository<IRepository<ShoppingCartItem>>().InsertAsync(new ShoppingCartItem
        {
            CustomerId = customer.Id, StoreId = store.Id, ProductId = coffee.Id, Quantity = 1, CreatedOnUtc = DateTime.UtcNow
        });

        await Repository<IRepository<Topic>>().InsertAsync(new Topic
        {
            SystemName = TermsTopicSystemName, Title = "Conditions of use",
            Body = "<p>Goods are shipped within three working days. You may return them within 14 days.</p>"
        });
        await settings.SaveSettingAsync(new OrderSettings { TermsOfServiceOnOrderConfirmPage = true });

        // the platform's own texts that the plug-in shows
        await services.GetRequiredService<Nop.Services.Localization.ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Plugins.Saved"] = "The plug-in settings have been saved.",
            ["ShoppingCart.CannotLoadProduct"] = "A product in the cart cannot be loaded."
        });
    }
}
