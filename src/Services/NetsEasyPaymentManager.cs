/*
 * Provides the payment manager behind INetsEasyPaymentManager: per-store settings, secret key,
 * checkout script, webhook and terms URL lookups, currency selection, cart amount conversion and
 * webhook authorization, plus private helpers for GUIDs, amounts, addresses and per-order
 * counters. Settings are loaded per store through ISettingService, and public members that receive
 * null settings use the settings instance injected at construction. A cart total in the primary
 * store currency goes through GetPaymentCurrencyAsync to pick the payment currency, then
 * GetMinorAmountForCartAsync converts, optionally rounds and turns it into minor units. Per-order
 * long values are read and written directly through the generic attribute repository under the
 * Order key group.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;
using System.Text;
using System.Text.Json;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Fields

    private readonly INetsEasyApiClient _apiClient;
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    /// <summary>
    /// Queried directly, not through IGenericAttributeService, both for the per-order long values
    /// and for counting sequence rows in GetNextSequenceAsync.
    /// </summary>
    private readonly IRepository<GenericAttribute> _genericAttributeRepository;
    private readonly ICountryService _countryService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ISettingService _settingService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IStoreService _storeService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IWorkContext _workContext;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    /// <summary>
    /// Used in place of a null settings argument by IsTestMode, GetSecretKey,
    /// GetPaymentCurrencyAsync and GetMinorAmountForCartAsync.
    /// </summary>
    private readonly NetsEasyCheckoutSettings _fallbackSettings;
    /// <summary>
    /// Taken once from the injected settings, so it does not follow a store-specific showDebugInfo
    /// value loaded later through LoadSettingsAsync.
    /// </summary>
    private readonly bool _debug;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion Fields

    #region Ctor

    public NetsEasyPaymentManager(INetsEasyApiClient apiClient,
        IAddressService addressService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IRepository<GenericAttribute> genericAttributeRepository,
        ICountryService countryService,
        IProductService productService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IPriceCalculationService priceCalculationService,
        IPriceFormatter priceFormatter,
        IOrderProcessingService orderProcessingService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ISettingService settingService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IStoreService storeService,
        IStaticCacheManager staticCacheManager,
        IWorkContext workContext,
        IHttpContextAccessor httpContextAccessor,
        INopUrlHelper nopUrlHelper,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        ShoppingCartSettings shoppingCartSettings,
        NetsEasyCheckoutSettings netsEasyCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _addressService = addressService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _genericAttributeRepository = genericAttributeRepository;
        _countryService = countryService;
        _productService = productService;
        _orderService = orderService;
        _currencyService = currencyService;
        _priceCalculationService = priceCalculationService;
        _priceFormatter = priceFormatter;
        _orderProcessingService = orderProcessingService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _settingService = settingService;
        _languageService = languageService;
        _localizationService = localizationService;
        _storeService = storeService;
        _staticCacheManager = staticCacheManager;
        _workContext = workContext;
        _httpContextAccessor = httpContextAccessor;
        _nopUrlHelper = nopUrlHelper;
        _webHelper = webHelper;
        _logger = logger;
        _currencySettings = currencySettings;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
        _shoppingCartSettings = shoppingCartSettings;
        _fallbackSettings = netsEasyCheckoutSettings;
        // The debug flag is fixed for the lifetime of this instance; changing the setting affects
        // only instances built afterwards.
        _debug = netsEasyCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion Ctor

    #region Diagnostics

    /// <summary>
    /// Writes a debug log entry.
    /// </summary>
    private Task DebugAsync(string message) =>
        _zendatraLogger.DebugAsync($"NetsEasyPaymentManager — {message}");

    #endregion Diagnostics

    #region Validation

    /// <summary>
    /// Returns <see langword="true"/> when the supplied value is a valid non-empty GUID string.
    /// </summary>
    private static bool IsValidGuid(string value) =>
        !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim(), out _);

    /// <summary>
    /// Returns <see langword="true"/> when both values are valid GUIDs and represent the same GUID.
    /// </summary>
    private static bool AreMatchingGuids(string first, string second) =>
        !string.IsNullOrWhiteSpace(first) &&
        !string.IsNullOrWhiteSpace(second) &&
        Guid.TryParse(first.Trim(), out var left) &&
        Guid.TryParse(second.Trim(), out var right) &&
        left == right;

    #endregion Validation

    #region Formatting

    /// <summary>
    /// Formats a minor-unit amount together with its currency code.
    /// </summary>
    private static string FormatAmount(long amountMinor, string currencyCode) =>
        NetsEasyAmount.Format(amountMinor, currencyCode);

    /// <summary>
    /// Formats a UTC timestamp with invariant culture, or a placeholder when there is none.
    /// </summary>
    private static string FormatTimestamp(DateTime? utcTimestamp) =>
        utcTimestamp.HasValue
            ? $"{utcTimestamp.Value.ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)} UTC"
            : "n.a.";

    /// <summary>
    /// Formats a payment state and its amounts with invariant culture.
    /// </summary>
    private static string FormatPaymentAmounts(NetsEasyPaymentState state, long reserved, long charged, long refunded, long cancelled) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "S={0} | R={1} A={2} Q={3} K={4}",
            state, reserved, charged, refunded, cancelled);

    /// <summary>
    /// Compact summary of a payment's state and amounts for debug log messages.
    /// </summary>
    private static string SummarizeAmounts(NetsEasyPaymentState state, NetsEasyPayment? payment) =>
        FormatPaymentAmounts(state,
            payment?.Reserved ?? 0L,
            payment?.Charged ?? 0L,
            payment?.Refunded ?? 0L,
            payment?.Cancelled ?? 0L);

    /// <summary>
    /// Parses a nullable decimal string using invariant culture with <see cref="System.Globalization.NumberStyles.Number"/>.
    /// Returns <see langword="null"/> when the input is blank, cannot be parsed, or is zero/negative.
    /// </summary>
    private static decimal? ParseDecimalAmount(string? value)
    {
        // NumberStyles.Number accepts thousands separators and a sign, so "1,234.50" gives
        // 1234.50, while "-5", "0" and "abc" all give null because only strictly positive amounts
        // are returned.
        if (!string.IsNullOrWhiteSpace(value) &&
            decimal.TryParse(value.Trim(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var amount) &&
            amount > 0m)
        {
            return amount;
        }

        return null;
    }

    #endregion Formatting

    #region Order processing helpers

    /// <summary>
    /// Reads a long value stored in an order generic attribute.
    /// Returns 0 if absent or unparseable.
    /// </summary>
    private async Task<long> GetGenericLongAtOrderIdAsync(Order order, string key)
    {
        // An Id of 0 means the order has no database row yet, so there can be no attribute to
        // read.
        if (order.Id == 0)
            return 0L;

        // Duplicate rows for the same order and key can exist, so the highest Id, meaning the
        // newest row, decides the value.
        var query = _genericAttributeRepository.Table
            .Where(g => g.EntityId == order.Id &&
                        g.KeyGroup == nameof(Order) &&
                        g.Key == key)
            .OrderByDescending(g => g.Id);

        var row = await query.FirstOrDefaultAsync();

        if (row?.Value is null)
            return 0L;

        // A missing row, a null value and a value that is not a valid long all give 0, so callers
        // cannot tell "never stored" from a stored 0.
        return long.TryParse(row.Value, out var result) ? result : 0L;
    }

    /// <summary>
    /// Writes a long value to order generic attribute, updating in-place if
    /// the key already exists, or inserting a new row if it does not.
    /// Long values are stored as invariant culture strings.
    /// </summary>
    private async Task SetGenericLongAtOrderIdAsync(Order order, string key, long value)
    {
        // An order without an Id has no row to attach the attribute to, so the write is skipped
        // without any error.
        if (order.Id == 0)
            return;

        // Picks the same newest row that GetGenericLongAtOrderIdAsync reads, so a later read
        // returns this value even when older duplicates remain.
        var attribute = await _genericAttributeRepository.Table
            .Where(g => g.EntityId == order.Id &&
                        g.KeyGroup == nameof(Order) &&
                        g.Key == key)
            .OrderByDescending(g => g.Id)
            .FirstOrDefaultAsync();

        if (attribute is not null)
        {
            // Writing with invariant culture keeps the stored text free of culture-specific digits
            // or signs when it is parsed again.
            attribute.Value = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _genericAttributeRepository.UpdateAsync(attribute);
        }
        else
        {
            var newAttribute = new GenericAttribute
            {
                EntityId = order.Id,
                KeyGroup = nameof(Order),
                Key = key,
                Value = value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            };

            await _genericAttributeRepository.InsertAsync(newAttribute);
        }
    }

    /// <summary>Gets the shipping fee recorded against this order, converted to minor units.</summary>
    private async Task<decimal?> GetOrderShippingFeeMinorAsync(Order order)
    {
        // The tax-inclusive shipping total is round-tripped through ParseDecimalAmount, so a zero
        // or negative total becomes 0; for example 49.50 becomes 4950 and 0 becomes 0.
        decimal? shippingTotal = order.OrderShippingInclTax;
        return shippingTotal.HasValue ? (ParseDecimalAmount(shippingTotal.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? 0m) * 100 : null;
    }

    #endregion Order processing helpers

    #region Payment methods

    /// <summary>
    /// Returns the next sequence number for a setting key prefix,
    /// counting the existing matching GENERIC_ATTRIBUTE rows.
    /// </summary>
    private async Task<string> GetNextSequenceAsync(string name)
    {
        // Only store-wide rows (EntityId 0) in the NetsEasyCheckoutSettings key group whose key
        // begins with the given prefix are counted.
        var query = _genericAttributeRepository.Table
            .Where(ga => ga.EntityId == 0 && ga.KeyGroup == nameof(NetsEasyCheckoutSettings) && ga.Key.StartsWith(name));

        // The count plus one is zero-padded to three digits: 4 matching rows give "005", no rows
        // give "001", and from 999 rows the result grows to four digits ("1000").
        return (await query.CountAsync() + 1).ToString("D3");
    }

    #endregion Payment methods

    #region Urls

    /// <summary>
    /// Returns <see langword="true"/> when the URL is a non-empty absolute HTTPS URL
    /// within the maximum URL length.
    /// </summary>
    private static bool IsValidHostedPaymentUrl(string? url)
    {
        // The length limit applies to the untrimmed string, while the absolute-URI and scheme
        // checks use the trimmed one; plain http URLs are rejected.
        return !string.IsNullOrWhiteSpace(url) &&
               url.Length <= NetsEasyDefaults.UrlMaxLength &&
               Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps;
    }

    #endregion Urls

    #region Payment amount calculation

    /// <summary>
    /// Calculates the chargeable amount of a payment.
    /// For a charged payment, charged minus refunded. Otherwise,
    /// reserved minus cancelled.
    /// </summary>
    private static long GetChargeableAmount(NetsEasyPayment? payment)
    {
        if (payment is null)
            return 0L;

        // A charge takes precedence: Charged 10000 with Refunded 2500 gives 7500, and with nothing
        // charged, Reserved 10000 with Cancelled 3000 gives 7000.
        return payment.Charged > 0L
            ? payment.Charged - payment.Refunded
            : payment.Reserved - payment.Cancelled;
    }

    #endregion Payment amount calculation

    #region Settings, keys, and webhook URL

    /// <inheritdoc />
    public virtual async Task<NetsEasyCheckoutSettings> LoadSettingsAsync(int storeId)
    {
        // Store id 0 loads the settings shared by all stores; IsKnownWebhookAuthorizationAsync
        // depends on that.
        return await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>(storeId);
    }

    /// <inheritdoc />
    public virtual bool IsTestMode(NetsEasyCheckoutSettings settings) =>
        NetsEasyKeys.IsTestMode(settings ?? _fallbackSettings);

    /// <inheritdoc />
    public virtual string GetSecretKey(NetsEasyCheckoutSettings settings)
    {
        settings ??= _fallbackSettings;
        // A null key gives an empty string rather than null, and surrounding whitespace from the
        // settings form is dropped.
        return settings.SecretKey?.Trim() ?? string.Empty;
    }

    /// <inheritdoc />
    public virtual string GetCheckoutScriptUrl(NetsEasyCheckoutSettings settings) =>
        IsTestMode(settings) ? NetsEasyDefaults.TestCheckoutScriptUrl : NetsEasyDefaults.LiveCheckoutScriptUrl;

    /// <inheritdoc />
    public virtual string GetWebhookUrl(NetsEasyCheckoutSettings settings)
    {
        // The webhook path is attached to the store's base location with exactly one separating
        // slash; the settings argument is not used to build the URL.
        var storeLocation = _webHelper.GetStoreLocation();

        if (!storeLocation.EndsWith("/", StringComparison.Ordinal))
            storeLocation += "/";

        return storeLocation + NetsEasyDefaults.WebhookUrl;
    }

    #endregion Settings, keys and webhook url

    #region Terms

    /// <inheritdoc />
    public virtual async Task<string> GetTermsUrlAsync()
    {
        try
        {
            // Builds the terms topic URL with the protocol of the current request and accepts it
            // only when it is absolute.
            var termsUrl = await _nopUrlHelper.RouteTopicUrlAsync(NetsEasyDefaults.TermsTopicSystemName, _webHelper.GetCurrentRequestProtocol());
            if (Uri.TryCreate(termsUrl, UriKind.Absolute, out _))
                return termsUrl;
        }
        catch (Exception ex)
        {
            // A failure while resolving the topic route is logged as a warning rather than thrown,
            // so checkout still gets a terms URL.
            await _logger.WarningAsync("Nets Easy Checkout: Could not resolve '" + NetsEasyDefaults.TermsTopicSystemName + "' topic URL. Falling back to the default terms page. " + ex.Message, ex);
        }

        // Reached both after an exception and when the topic URL was not absolute; the default
        // terms path is joined to the store location with a single slash.
        var storeLocation = _webHelper.GetStoreLocation();
        if (!storeLocation.EndsWith("/", StringComparison.Ordinal))
            storeLocation += "/";

        return storeLocation + NetsEasyDefaults.DefaultTermsPath;
    }

    #endregion Terms

    #region Webhook

    /// <inheritdoc />
    public virtual bool IsWebhookAuthorization(string? authorizationHeader, NetsEasyCheckoutSettings settings)
    {
        // Both a blank header and a blank or missing configured secret reject the request, so an
        // unset secret never matches anything.
        var configuredSecret = settings?.WebhookSecret?.Trim();

        if (string.IsNullOrWhiteSpace(authorizationHeader) || string.IsNullOrWhiteSpace(configuredSecret))
            return false;

        // Hashing both trimmed values first gives two 32-byte arrays, so FixedTimeEquals always
        // compares equal-length inputs whatever the lengths of header and secret.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            ComputeSha256(authorizationHeader.Trim()),
            ComputeSha256(configuredSecret));
    }

    /// <inheritdoc />
    public virtual async Task<bool> IsKnownWebhookAuthorizationAsync(string? authorizationHeader)
    {
        // Blank headers are rejected before any settings are loaded.
        if (string.IsNullOrWhiteSpace(authorizationHeader))
            return false;

        // The loop keeps going after a match and loads settings for every store before returning
        // the flag.
        var knownSecret = false;

        // 1. Check the settings shared by all stores
        var defaultSettings = await LoadSettingsAsync(0);
        if (IsWebhookAuthorization(authorizationHeader, defaultSettings))
            knownSecret = true;

        // 2. Check all store-scoped settings from DB
        var stores = await _storeService.GetAllStoresAsync();
        // Each store's settings are loaded separately, so a secret configured only for one store
        // is still recognized.
        foreach (var store in stores)
        {
            var storeSettings = await LoadSettingsAsync(store.Id);
            if (IsWebhookAuthorization(authorizationHeader, storeSettings))
                knownSecret = true;
        }

        return knownSecret;
    }
    #endregion Webhook

    #region Currency

    /// <inheritdoc />
    public virtual async Task<Currency> GetPaymentCurrencyAsync(NetsEasyCheckoutSettings settings, string customerCurrencyCode)
    {
        settings ??= _fallbackSettings;

        // Starts from the primary store currency and switches to the customer's currency only when
        // multi-currency is enabled, the code is supported and a currency with that code exists.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        if (settings.SupportMultiCurrency && NetsEasyAmount.IsSupportedCurrency(customerCurrencyCode))
        {
            var customerCurrency = await _currencyService.GetCurrencyByCodeAsync(customerCurrencyCode.Trim());
            if (customerCurrency is not null)
                currency = customerCurrency;
        }

        // Whichever currency was chosen must itself be supported, otherwise a NopException with
        // the localized message and the currency code (or "n.a.") is thrown.
        if (currency is null || !NetsEasyAmount.IsSupportedCurrency(currency.CurrencyCode))
            throw new NopException(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Payments.NetsEasyCheckout.UnsupportedCurrency"),
                currency?.CurrencyCode ?? "n.a."));

        return currency;
    }

    /// <inheritdoc />
    public virtual async Task<(long, Currency, decimal)> GetMinorAmountForCartAsync(decimal amountInPrimaryCurrency, string workingCurrencyCode, NetsEasyCheckoutSettings settings)
    {
        settings ??= _fallbackSettings;

        var currency = await GetPaymentCurrencyAsync(settings, workingCurrencyCode);
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        // The rate stays 1 when the payment currency is the primary one, when the primary currency
        // cannot be loaded, or when either rate is not positive, so the amount is passed through
        // unconverted.
        var rate = 1m;
        // Dividing the payment currency rate by the primary rate converts from primary to payment
        // currency: with rates 1 and 0.09, a total of 100 becomes 9.
        if (primaryCurrency is not null && currency.Id != primaryCurrency.Id && primaryCurrency.Rate > 0m && currency.Rate > 0m)
            rate = currency.Rate / primaryCurrency.Rate;

        var amount = amountInPrimaryCurrency * rate;
        // Rounding happens in the payment currency before minor-unit conversion, matching the
        // cart's own rounding setting.
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

        var amountMinor = NetsEasyAmount.ToMinorUnits(amount);

        if (_debug)
            await DebugAsync($"Cart amount {amountInPrimaryCurrency} in working currency {workingCurrencyCode} (primary {primaryCurrency?.CurrencyCode}, payment {currency.CurrencyCode}, rate {rate}) = minor {amountMinor}");

        // The rate is returned with the amount and currency so callers can convert other
        // primary-currency values the same way.
        return (amountMinor, currency, rate);
    }

    #endregion Currency

    #region Addresses

    /// <summary>
    /// Maps a Nop address record to the Nexi address format by resolving the
    /// country from the address.
    /// Returns <see langword="null"/> when the address is <see langword="null"/> or
    /// the address lines are not valid.
    /// </summary>
    private async Task<NetsEasyAddress?> MapAddressAsync(Address? address)
    {
        if (address is null)
            return null;

        // The country is resolved from the address and only its upper-cased two-letter ISO code is
        // sent; a missing country leaves Country null.
        var country = await _countryService.GetCountryByAddressAsync(address);
        var nexiAddress = new NetsEasyAddress
        {
            AddressLine1 = address.Address1,
            AddressLine2 = address.Address2,
            PostalCode = address.ZipPostalCode,
            City = address.City,
            Country = country?.TwoLetterIsoCode?.ToUpperInvariant()
        };

        // An address whose lines fail AreValidAddressLines is dropped as a whole instead of being
        // sent partly filled.
        return nexiAddress.AreValidAddressLines() ? nexiAddress : null;
    }

    #endregion Addresses

    #region Payment state classification

    /// <summary>
    /// Returns <see langword="true"/> if the given payment status shows that funds were charged
    /// (paid, partially refunded or refunded).
    /// </summary>
    private static bool IsChargedPaymentStatus(PaymentStatus status) =>
        status is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded;
    #endregion Payment state classification

    #region Hash/GUID helpers

    /// <summary>Computes the SHA-256 hash of the supplied string using UTF-8 encoding.</summary>
    private static byte[] ComputeSha256(string value) =>
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));

    #endregion Hash/GUID helpers
}
