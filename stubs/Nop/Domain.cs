// Stand-in of the platform's domain entities and settings classes: only the members the plug-in uses
// (orders and payments live in Orders.cs and Payments.cs).
using Nop.Core.Configuration;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public bool Deleted { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    /// <summary>Keys of the generic attributes kept for a customer.</summary>
    public static class NopCustomerDefaults
    {
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string CheckoutAttributes = "CheckoutAttributes";
        public const string SelectedShippingOptionAttribute = "SelectedShippingOption";
        public const string SelectedPickupPointAttribute = "SelectedPickupPoint";
        public const string DiscountCouponCodeAttribute = "DiscountCouponCode";
        public const string GiftCardCouponCodesAttribute = "GiftCardCouponCodes";
        public const string UseRewardPointsDuringCheckoutAttribute = "UseRewardPointsDuringCheckout";
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    /// <summary>A named value attached to an entity: KeyGroup is the entity's type name, EntityId its id.</summary>
    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public DateTime? CreatedOrUpdatedDateUTC { get; set; }
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }

        /// <summary>Exchange rate against the primary store currency (1 for the primary one).</summary>
        public decimal Rate { get; set; } = 1;
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public string ThreeLetterIsoCode { get; set; }
        public bool AllowsBilling { get; set; } = true;
        public bool AllowsShipping { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
    }

    /// <summary>A text of the user interface in one language.</summary>
    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    /// <summary>A property value of an entity (or a setting) in one language.</summary>
    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool IsRecurring { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>The shipping option a customer selected (kept as a generic attribute); Rate is its price.</summary>
    public class ShippingOption
    {
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProviderSystemName { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.Topics
{
    public class Topic : BaseEntity
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    // The plug-in imports this namespace but names nothing from it.
    public enum LogLevel
    {
        Information = 20,
        Warning = 30,
        Error = 40
    }
}

namespace Nop.Core.Domain.Tax
{
    // The plug-in imports this namespace but names nothing from it.
    public enum TaxDisplayType
    {
        IncludingTax = 0,
        ExcludingTax = 10
    }
}
