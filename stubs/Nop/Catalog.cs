// Stand-in of the platform's catalog services: products, price rounding and price formatting.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
}

public class ProductService : IProductService
{
    private readonly IRepository<Product> _products;

    public ProductService(IRepository<Product> products) => _products = products;

    public Task<Product> GetProductByIdAsync(int productId) => _products.GetByIdAsync(productId);
}

public interface IPriceCalculationService
{
    Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
}

public class PriceCalculationService : IPriceCalculationService
{
    /// <summary>
    /// The currency is ignored, while the platform rounds by the currency's rounding type.
    /// </summary>
    public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
        Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
}

public interface IPriceFormatter
{
    /// <summary>"0.00 CODE" in the working currency (the amount is not converted).</summary>
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
}

public class PriceFormatter : IPriceFormatter
{
    private readonly IWorkContext _workContext;

    public PriceFormatter(IWorkContext workContext) => _workContext = workContext;

    /// <summary>
    /// showTax is ignored, while the platform can add a tax suffix.
    /// </summary>
    public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
    {
        var text = price.ToString("0.00", CultureInfo.InvariantCulture);
        var code = showCurrency ? (await _workContext.GetWorkingCurrencyAsync())?.CurrencyCode : null;
        return string.IsNullOrEmpty(code) ? text : $"{text} {code}";
    }
}
