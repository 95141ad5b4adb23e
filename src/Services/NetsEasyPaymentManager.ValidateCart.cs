/*
 * Collects every reason this cart cannot be checked out with this payment method as a list of
 * localized warning texts, and an empty list means the cart passed. The checks run in a fixed
 * order: empty cart, guest checkout, cart and item warnings from the shopping cart service,
 * minimum subtotal and total, recurring products, billing and shipping addresses, computable
 * shipping and order totals, and last whether the store's settings give a payment currency. Apart
 * from the empty cart, a failed check adds its message and carries on, so the caller sees all
 * problems at once. Blank and duplicate messages are removed before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
    {
        #region Methods

        /// <summary>
        /// Gets a value indicating whether payment method should be hidden during checkout
        /// </summary>
        /// <param name="cart">Shopping cart</param>
        /// <param name="customer">Customer</param>
        /// <param name="store">Store</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains warnings
        /// </returns>
        public async Task<IList<string>> ValidateCartForCheckoutAsync(Customer customer, Store store, IList<ShoppingCartItem> cart)
        {
            var warnings = new List<string>();

            // A null or empty cart returns with just this one warning and skips every later check.
            if (cart == null || !cart.Any())
            {
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.Cart.Empty"));
                return warnings;
            }

            // Guests are refused only when the order settings forbid anonymous checkout; this is a
            // warning, not an early return.
            if (await _customerService.IsGuestAsync(customer, true) && !_orderSettings.AnonymousCheckoutAllowed)
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.AnonymousNotAllowed"));

            // Checkout attributes are stored per customer and store, and passing them with true
            // makes the cart check validate them together with the cart.
            var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
            warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true));

            foreach (var sci in cart)
            {
                // An item whose product id no longer resolves gets one generic warning and is
                // skipped, because the item check below needs the loaded product.
                var product = await _productService.GetProductByIdAsync(sci.ProductId);
                if (product is null)
                {
                    warnings.Add(await _localizationService.GetResourceAsync("ShoppingCart.CannotLoadProduct"));
                    continue;
                }

                // False for adding required products keeps this check from changing the cart, and
                // the five trailing trues request every warning group, so an item is checked as
                // fully as at add-to-cart time.
                warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer,
                    sci.ShoppingCartType, product, store.Id, sci.AttributesXml,
                    sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc,
                    sci.Quantity, false, sci.Id, true, true,
                    true, true, true));
            }

            // The working currency is read once and reused for both minimum-amount messages and
            // for the payment currency check at the end.
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

            if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
            {
                // Minimums are set in the primary store currency, so they are converted before
                // display; for example, a minimum of 100 at a rate of 10 is shown as 1000 in the
                // working currency.
                var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.MinOrderSubtotalAmount"),
                    await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
            }

            if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
            {
                var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
                warnings.Add(string.Format(
                    await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.MinOrderTotalAmount"),
                    await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false)));
            }

            if (await _shoppingCartService.ShoppingCartIsRecurringAsync(cart))
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShoppingCartRecurring"));

            // The billing address is looked up only when an id is set on the customer; a missing
            // address gives one warning and skips the email and country checks.
            var billingAddress = customer.BillingAddressId.HasValue
                ? await _customerService.GetCustomerBillingAddressAsync(customer)
                : null;
            if (billingAddress is null)
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.BillingAddress"));
            else
            {
                if (!CommonHelper.IsValidEmail(billingAddress.Email))
                    warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.EmailValidaton"));

                var billingCountry = await _countryService.GetCountryByAddressAsync(billingAddress);
                // A country that cannot be resolved passes, and only a known country with billing
                // disabled is reported, by its localized name.
                if (billingCountry != null && !billingCountry.AllowsBilling)
                    warnings.Add(string.Format(
                        await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.CountryNotAllowedForBilling"),
                            await _localizationService.GetLocalizedAsync(billingCountry, x => x.Name)));
            }

            // Shipping checks run only for carts that need shipping, and are skipped when in-store
            // pickup is enabled and a pickup point is stored for this customer and store, since no
            // delivery address is then used.
            if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);

                if (!_shippingSettings.AllowPickupInStore || pickupPoint is null)
                {
                    var shippingAddress = customer.ShippingAddressId.HasValue
                        ? await _customerService.GetCustomerShippingAddressAsync(customer)
                        : null;
                    if (shippingAddress is null)
                        warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShippingAddress"));
                    else
                    {
                        // This uses the same email warning text as the billing check; if both
                        // emails are invalid, the final Distinct keeps it once.
                        if (!CommonHelper.IsValidEmail(shippingAddress.Email))
                            warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.EmailValidaton"));

                        var shippingCountry = await _countryService.GetCountryByAddressAsync(shippingAddress);
                        if (shippingCountry != null && !shippingCountry.AllowsShipping)
                            warnings.Add(string.Format(
                                await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.CountryNotAllowedForShipping"),
                                    await _localizationService.GetLocalizedAsync(shippingCountry, x => x.Name)));
                    }
                }
            }

            // A null in either shipping total means the shipping cost could not be determined; the
            // two discarded values are not needed here.
            var (shippingTotal, shippingTotalInclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
            if (!shippingTotal.HasValue || !shippingTotalInclTax.HasValue)
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShoppingCartPriceRange"));

            // The total includes the payment method's additional fee; a null total adds the same
            // price-range warning as the shipping check, and Distinct collapses the two into one.
            var orderTotalResult =
                await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
            if (!orderTotalResult.shoppingCartTotal.HasValue)
                warnings.Add(await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.NetsEasyCheckout.Checkout.ShoppingCartPriceRange"));

            // The resolved currency is discarded and only the failure matters: a NopException from
            // loading the store's settings or resolving the currency becomes a warning with its
            // message, while other exception types reach the caller.
            try
            {
                var settings = await LoadSettingsAsync(store.Id);
                // A null working currency passes a null code through.
                await GetPaymentCurrencyAsync(settings, workingCurrency?.CurrencyCode);
            }
            catch (NopException ex)
            {
                warnings.Add(ex.Message);
            }

            // Blank entries, such as an empty exception message, are dropped, and repeated texts
            // are kept once.
            return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
        }

        #endregion
    }
}
