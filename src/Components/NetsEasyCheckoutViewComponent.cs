/*
 * Builds the model for the checkout payment-information view from the current store's payment
 * settings, the working language and currency, the customer and the shopping cart. Each failed
 * check adds a text to model.Warnings rather than stopping the request; only an expired or
 * trial-expired licence status returns early. Cart totals, the start-payment URL, embedded
 * checkout data and terms-of-service links are filled in only when orders are created after
 * payment. Diagnostic output goes through LogDebugAsync, which the debug flag and the optional
 * ZENDATRALogger gate.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Models;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Http;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Components
{
    [ViewComponent(Name = "NetsEasyCheckout")]
    public class NetsEasyCheckoutViewComponent : NopViewComponent
    {
        private readonly INetsEasyPaymentManager _netsEasyPaymentManager;
        private readonly ICustomerService _customerService;
        private readonly ICurrencyService _currencyService;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly INopUrlHelper _nopUrlHelper;
        private readonly ILogger _logger;
        private readonly CommonSettings _commonSettings;
        private readonly OrderSettings _orderSettings;
        private readonly NetsEasyCheckoutSettings _settings;
        private readonly TestDataPlugin _licenceChecker;
        /// <summary>
        /// Read once from the injected settings instance, not from the per-store settings that
        /// InvokeAsync loads, so it does not follow a store-level override of showDebugInfo.
        /// </summary>
        private readonly bool _debug;
        private readonly ZENDATRALogger _zendatraLogger;

        public NetsEasyCheckoutViewComponent(
            INetsEasyPaymentManager netsEasyPaymentManager,
            ICustomerService customerService,
            ICurrencyService currencyService,
            ILocalizationService localizationService,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IPriceFormatter priceFormatter,
            IShoppingCartService shoppingCartService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            INopUrlHelper nopUrlHelper,
            ILogger logger,
            CommonSettings commonSettings,
            OrderSettings orderSettings,
            NetsEasyCheckoutSettings netsEasyCheckoutSettings,
            TestDataPlugin licenceChecker,
            ZENDATRALogger zendatraLogger)
        {
            _netsEasyPaymentManager = netsEasyPaymentManager;
            _customerService = customerService;
            _currencyService = currencyService;
            _localizationService = localizationService;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _priceFormatter = priceFormatter;
            _shoppingCartService = shoppingCartService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _nopUrlHelper = nopUrlHelper;
            _logger = logger;
            _commonSettings = commonSettings;
            _orderSettings = orderSettings;
            _settings = netsEasyCheckoutSettings;
            _licenceChecker = licenceChecker;
            _debug = netsEasyCheckoutSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Returns without writing when debug is off or no ZENDATRALogger was injected, so callers
        /// need no checks of their own.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_debug || _zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// A localized RedirectionTip for the working language and store wins and is returned
        /// unencoded. Only when it is blank is a resource chosen: the EmbeddedAfterPayment key for
        /// embedded checkout with AfterPayment mode, the EmbeddedBeforePayment key for embedded
        /// checkout in any other mode, and the generic key for any other integration type.
        /// </summary>
        private async Task<string> GetRedirectionTipAsync(NetsEasyCheckoutSettings settings, int storeId)
        {
            var workingLanguage = await _workContext.GetWorkingLanguageAsync();
            var tip = await _localizationService.GetLocalizedSettingAsync(settings, x => x.RedirectionTip, workingLanguage.Id, storeId, true, true);
            if (!string.IsNullOrWhiteSpace(tip))
                return tip;

            var fallback = await _localizationService.GetResourceAsync(settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout
                ? settings.CreateOrderMode == CreateOrderMode.AfterPayment
                    ? "Plugins.ZENDATRA.NetsEasy.RedirectionTip.EmbeddedAfterPayment"
                    : "Plugins.ZENDATRA.NetsEasy.RedirectionTip.EmbeddedBeforePayment"
                : "Plugins.ZENDATRA.NetsEasy.RedirectionTip");

            // The fallback resource is HTML-encoded before it is wrapped in strong tags. A blank
            // resource gives an empty string rather than an empty tag pair.
            return string.IsNullOrWhiteSpace(fallback) ? string.Empty : $"<strong>{WebUtility.HtmlEncode(fallback)}</strong>";
        }

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // Settings are loaded for the current store id, so every check below uses that store's
            // values.
            var settings = await _netsEasyPaymentManager.LoadSettingsAsync(store.Id);
            var model = new PaymentInfoModel
            {
                CreateOrderMode = settings.CreateOrderMode,
                RedirectionTip = await GetRedirectionTipAsync(settings, store.Id),
                LoadingImageUrl = Url.Content("~" + NetsEasyDefaults.LoadingImagePath)
            };

            // Every return below renders this same view, whether or not warnings were collected.
            string viewPath = await ResolveViewPathHelper.GetViewPathAsync("Payments/Payment");


            //license
            LicenseStatus licenseStatus;
            // If the licence lookup throws, the error is logged and the status is treated as
            // Registered, so the payment step still renders. A failure while logging is swallowed
            // so it cannot replace the original error.
            try
            {
                licenseStatus = await _licenceChecker.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try
                {
                    await _logger.ErrorAsync(ex.Message, ex);
                }
                catch
                {
                    // ignora
                }

                licenseStatus = LicenseStatus.Registered;
            }

            // An expired or trial-expired status returns with only the licence message, which
            // skips every later validation and all model setup.
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
            {
                model.Warnings.Add(await _licenceChecker.GetMessageAboutLicenceAsync());
                return View(viewPath, model);
            }

            // validate settings
            if (string.IsNullOrWhiteSpace(_netsEasyPaymentManager.GetSecretKey(settings)))
                model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.SecretKeyNotSet"));

            // checkout key is required only for Embedded Checkout integration
            if (settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout
                && string.IsNullOrWhiteSpace(settings.CheckoutKey))
            {
                model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.CheckoutKeyNotSet"));
            }

            // validate currency
            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            try
            {
                // The returned currency is discarded; the call only validates the working currency
                // code. A null currency passes a null code. Only a NopException becomes a warning,
                // and any other exception propagates out of InvokeAsync.
                await _netsEasyPaymentManager.GetPaymentCurrencyAsync(settings, workingCurrency?.CurrencyCode);
            }
            catch (NopException ex)
            {
                // Exception text is HTML-encoded before it joins the warnings.
                model.Warnings.Add(WebUtility.HtmlEncode(ex.Message));
            }

            // validate billing address
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (await _customerService.GetCustomerBillingAddressAsync(customer) == null)
                model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.NoBillingAddress"));

            // validate order totals
            decimal? orderTotal = null;
            string paymentType = "";
            // In any other mode this whole block is skipped: orderTotal stays null, paymentType
            // stays empty and no start URL, embedded data or terms fields are set.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
            {
                // When order is created after payment, we need to create it from NopCommerce shopping cart.
                var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
                // An empty cart gives one warning and skips the total and minimum-amount checks.
                if (!cart.Any())
                    model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.PaymentNoCartItems"));
                else
                {
                    (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
                    if (orderTotal == null)
                        model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.PaymentUnableCalculateTotal"));
                    // The minimums are stored in the primary store currency and converted into the
                    // working currency before formatting, so the amount in the warning matches the
                    // prices the customer sees.
                    if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
                    {
                        var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
                        // The resource is a format string whose placeholder takes the formatted
                        // price. The combined text is HTML-encoded.
                        model.Warnings.Add(WebUtility.HtmlEncode(string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.MinOrderSubtotalAmount.NotReached"), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false))));
                    }

                    if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
                    {
                        var minOrderTotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
                        model.Warnings.Add(WebUtility.HtmlEncode(string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.MinOrderTotalAmount.NotReached"), await _priceFormatter.FormatPriceAsync(minOrderTotalAmount, true, false))));
                    }
                }

                // The URL is set even when warnings were added, and it uses the protocol of the
                // current request.
                model.StartPaymentUrl = Url.RouteUrl(NetsEasyDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());

                // A missing checkout key already added a warning above. Here it also keeps the
                // model on the non-embedded path.
                if (settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout
                    && !string.IsNullOrWhiteSpace(settings.CheckoutKey))
                {
                    var workingLanguage = await _workContext.GetWorkingLanguageAsync();
                    model.EmbeddedCheckout = true;
                    // The key is trimmed so surrounding whitespace from settings does not reach
                    // the page.
                    model.CheckoutKey = settings.CheckoutKey.Trim();
                    model.ScriptUrl = _netsEasyPaymentManager.GetCheckoutScriptUrl(settings);
                    model.ContainerId = NetsEasyDefaults.EmbeddedContainerId;
                    // The working language culture is mapped through NetsEasyLanguageHelper. A
                    // null language passes a null culture to Map.
                    model.Language = NetsEasyLanguageHelper.Map(workingLanguage?.LanguageCulture);
                }

                // terms of service
                if (model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage)
                {
                    model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                    // Both a full topic URL and a popup route URL are built, and
                    // TermsOfServicePopup tells the view which one to use.
                    model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync(NetsEasyDefaults.TermsTopicSystemName);
                    model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = NetsEasyDefaults.TermsTopicSystemName });
                }

                try
                {
                    // The route value indexer gives null for a missing key, which becomes an empty
                    // string. A value that is not a string throws on the cast and is caught below.
                    paymentType = (string)RouteData.Values[".rla"] ?? "";
                }
                catch
                {
                    paymentType = "";
                }

                // Any value other than "lpp", compared ignoring case, sets the flag, so an empty
                // or missing value also marks the checkout as an external plugin.
                if (!paymentType.Equals("lpp", StringComparison.InvariantCultureIgnoreCase))
                {
                    model.ExternalCheckoutPlugin = true;
                }
            }

            // The secret key is logged only as yes or no, never as its value. The flag check also
            // avoids building this string when debug is off.
            if (_debug)
            {
                await LogDebugAsync(
                    $"[PaymentInfoModel StoreId={store.Id} CustomerId={customer?.Id} " +
                    $"IntegrationType={settings.IntegrationType} CreateOrderMode={settings.CreateOrderMode} " +
                    $"EmbeddedCheckout={model.EmbeddedCheckout} PaymentType='{paymentType}' " +
                    $"StartPaymentUrl='{model.StartPaymentUrl}' TermsOfServiceRequired={model.TermsOfServiceRequired} " +
                    $"OrderTotal={orderTotal} SecretKeyExists={(string.IsNullOrWhiteSpace(settings.SecretKey) ? "no" : "yes")} " +
                    $"WarningsCount={model.Warnings.Count}]");
            }

            // The view receives the model with every warning collected; warnings do not stop the
            // view from rendering.
            return View(viewPath, model);
        }
    }
}
