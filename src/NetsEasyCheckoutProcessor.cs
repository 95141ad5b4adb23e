/*
 * Implements the store's payment-method contract for a hosted payment gateway. Capture, refund,
 * void, settings loading and currency checks are handed to the injected payment manager, while
 * checkout flow is decided here. The create-order mode drives that flow: in after-payment mode
 * ProcessPaymentAsync accepts an order only when its GUID matches one held in the session.
 * PostProcessPaymentAsync redirects every order the manager does not report as created after
 * payment to the plugin's redirect handler route. The same mode, with the store's payment
 * settings, decides PaymentMethodType and SkipPaymentInfo. Install, uninstall and update seed or
 * remove settings, locale resources and the active-method registration.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Components;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout
{
    /// <summary>
    /// Acts both as a plugin (install, uninstall, configuration URL) and as a payment method, so
    /// the store calls into it at setup time and at each checkout step.
    /// </summary>
    public class NetsEasyCheckoutProcessor : BasePlugin, IPaymentMethod
    {
        #region Fields

        /// <summary>
        /// Supplies the session read in ProcessAfterPaymentAsync and the response used for the
        /// redirect in PostProcessPaymentAsync.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Used with the URL helper factory to build a URL helper for the current action when
        /// composing the redirect URL.
        /// </summary>
        private readonly IActionContextAccessor _actionContextAccessor;
        private readonly IUrlHelperFactory _urlHelperFactory;
        /// <summary>
        /// Handles per-store settings, secret key lookup, the currency check, capture, refund, void
        /// and the created-after-payment test used by several methods here.
        /// </summary>
        private readonly INetsEasyPaymentManager _netsEasyPaymentManager;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ISettingService _settingService;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        /// <summary>
        /// Only its flag for skipping the payment info step for redirection methods is read, by
        /// PaymentMethodType.
        /// </summary>
        private readonly PaymentSettings _paymentSettings;
        /// <summary>
        /// Plugin settings injected once. The properties, the fee and the hide check read this
        /// instance, while ProcessPaymentAsync loads settings for the request's store instead.
        /// </summary>
        private readonly NetsEasyCheckoutSettings _easyCheckoutSettings;
        /// <summary>
        /// Copied at construction, so a later change to the setting does not affect this instance's
        /// logging.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// Target of debug messages. It may be null, which LogDebugAsync tolerates.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor

        public NetsEasyCheckoutProcessor(
            IHttpContextAccessor httpContextAccessor,
            IActionContextAccessor actionContextAccessor,
            IUrlHelperFactory urlHelperFactory,
            INetsEasyPaymentManager netsEasyPaymentManager,
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ISettingService settingService,
            IWorkContext workContext,
            IWebHelper webHelper,
            ILogger logger,
            PaymentSettings paymentSettings,
            NetsEasyCheckoutSettings easyCheckoutSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpContextAccessor = httpContextAccessor;
            _actionContextAccessor = actionContextAccessor;
            _urlHelperFactory = urlHelperFactory;
            _netsEasyPaymentManager = netsEasyPaymentManager;
            _localizationService = localizationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _settingService = settingService;
            _workContext = workContext;
            _webHelper = webHelper;
            _logger = logger;
            _paymentSettings = paymentSettings;
            _easyCheckoutSettings = easyCheckoutSettings;
            _showDebugInfo = easyCheckoutSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes only when debug info was enabled at construction and a logger is present, so
        /// callers need no checks of their own.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Process a payment
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing</param>
        /// <returns>Process payment result</returns>
        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // The mode comes from settings loaded for the request's store rather than the injected
            // settings, so stores with different modes are handled separately.
            var settings = await _netsEasyPaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
            // In after-payment mode the order GUID must be checked against the one the session
            // holds before the order is accepted.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
                return await ProcessAfterPaymentAsync(processPaymentRequest);

            // Any other mode returns Pending with no errors. The customer is then sent on to the
            // redirect handler by PostProcessPaymentAsync.
            return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
        }

        private async Task<ProcessPaymentResult> ProcessAfterPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Starts as Pending. It is returned unchanged only on a GUID match and gets an error
            // added on every other path.
            var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
            try
            {
                // When there is no HttpContext, the GUID falls back to Guid.Empty and the check
                // below fails.
                var session = _httpContextAccessor.HttpContext?.Session;

                var guid = session != null
                ? await session.GetAsync<Guid>(NetsEasyDefaults.PendingOrderGuidSessionKey)
                : Guid.Empty;

                // The stored GUID is removed before the comparison, so each stored value can
                // confirm at most one call. A second call with the same GUID finds nothing and
                // fails.
                if (session != null)
                    await session.RemoveAsync(NetsEasyDefaults.PendingOrderGuidSessionKey);

                // Both conditions are required, so an empty session value cannot match even when
                // the request's OrderGuid is also empty.
                if (guid != Guid.Empty && processPaymentRequest.OrderGuid == guid)
                    return result;

                // The customer sees only this localized message, and the details go to the logs.
                result.AddError(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.ProcessPayment.OrderError"));
                // Both GUIDs are logged side by side. A Form value equal to Guid.Empty means the
                // session held no GUID at all, not a different one.
                var errorMessage = $"Invalid order guid\r\nOriginal: {processPaymentRequest.OrderGuid}, Form: {guid}, " +
                                   $"Total: {processPaymentRequest.OrderTotal}, CustomerId: {processPaymentRequest.CustomerId}";
                await _logger.ErrorAsync(errorMessage);
                // Also sent to the debug logger when debug info is on.
                await LogDebugAsync(errorMessage);
        }
        catch (Exception exc)
        {
            // A failure while reading or clearing the session ends here with a generic localized
            // error, so the caller gets a failed result instead of the exception.
            result.AddError(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.ProcessPayment.Error"));
            await _logger.ErrorAsync($"Invalid order guid for {processPaymentRequest.OrderGuid}", exc);
        }

        return result;
    }

    /// <summary>
    /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
    /// </summary>
    /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        // A null request or null order returns silently without any redirect.
        var order = postProcessPaymentRequest?.Order;
        if (order == null)
            return;

        // Orders the manager reports as created after payment get no redirect.
        // CanRePostProcessPaymentAsync uses the same test.
        if (await _netsEasyPaymentManager.IsCreatedAfterPaymentAsync(order))
        {
            if (_showDebugInfo)
                await LogDebugAsync($"Order: {order.Id}, already created after payment");
            return;
        }

        // Builds an absolute URL from the named route with the order id, using the current
        // request's scheme. For example, order 42 on an https request yields an https URL to the
        // handler with orderId 42.
        var urlHelper = _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext);
        var redirectUrl = urlHelper.RouteUrl(NetsEasyDefaults.RedirectHandlerRoute, new { orderId = order.Id },
            _webHelper.GetCurrentRequestProtocol());

        if (_showDebugInfo)
            await LogDebugAsync($"Order: {order.Id}, Url: {redirectUrl}");

        // Sets the redirect on the live response, which depends on an HTTP context being present.
        _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Returns a value indicating whether payment method should be hidden during checkout
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        // The method is hidden when no secret key is configured or when the currency check throws
        // a NopException.
        try
        {
            var secretKey = _netsEasyPaymentManager.GetSecretKey(_easyCheckoutSettings);
            if (string.IsNullOrWhiteSpace(secretKey))
                return true;

            var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
            // The returned currency is discarded. This call matters only for whether it throws,
            // and the working currency code may be null.
            await _netsEasyPaymentManager.GetPaymentCurrencyAsync(_easyCheckoutSettings, workingCurrency?.CurrencyCode);

            return false;
        }
        catch (NopException) { return true; }
        catch (Exception ex)
        {
            // Any other error is logged as a warning and the method stays visible, so an
            // unexpected failure does not remove it from checkout.
            await _logger.WarningAsync("Nets Easy error: " + ex.Message, ex);
            return false;
        }
    }

    /// <summary>
    /// Gets additional handling fee
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // The configured fee is treated as a percentage when AdditionalFeePercentage is set and as
        // a fixed amount otherwise. Install defaults are 0 and false, which gives no fee.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
             _easyCheckoutSettings.AdditionalFee, _easyCheckoutSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Captures payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>Capture payment result</returns>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        // Capture, refund and void are passed through unchanged, and the manager builds each
        // result.
        return await _netsEasyPaymentManager.CaptureAsync(capturePaymentRequest);
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    /// <param name="refundPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _netsEasyPaymentManager.RefundAsync(refundPaymentRequest);
    }

    /// <summary>
    /// Voids a payment
    /// </summary>
    /// <param name="voidPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _netsEasyPaymentManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// Process recurring payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Process payment result</returns>
    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // A request with no InitialOrder goes through the normal ProcessPaymentAsync path. Later
        // cycles always get an error asking for payment from the account.
        if (processPaymentRequest.InitialOrder == null)
            return await ProcessPaymentAsync(processPaymentRequest);

        var result = new ProcessPaymentResult();
        result.AddError("Pay the subscription from the account");

        return result;
    }

    /// <summary>
    /// Cancels a recurring payment
    /// </summary>
    /// <param name="cancelPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        //always success
        return Task.FromResult(new CancelRecurringPaymentResult());
    }

    /// <summary>
    /// Gets a value indicating whether customers can complete a payment after order is placed but not completed (for redirection payment methods)
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Result</returns>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        // A null order is rejected here instead of being passed to the manager.
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        // Repost is offered exactly when the order was not created after payment, matching the
        // case where PostProcessPaymentAsync redirects.
        return !await _netsEasyPaymentManager.IsCreatedAfterPaymentAsync(order);
    }

    /// <summary>
    /// Validate payment form
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>List of validating errors</returns>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        // There are no payment form fields, so the error list is always empty.
        return Task.FromResult<IList<string>>(new List<string>());
    }

    /// <summary>
    /// Get payment information
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>Payment info holder</returns>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        // Returns an empty request because no payment details are collected on the payment info
        // step.
        return Task.FromResult(new ProcessPaymentRequest());
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // Joins the store's base location with the configuration route constant.
        return _webHelper.GetStoreLocation() + NetsEasyDefaults.ConfigurationRoute;
    }

    /// <summary>
    /// Gets a name of a view component for displaying plugin in public store
    /// </summary>
    /// <returns>View component name</returns>
    public Type GetPublicViewComponent()
    {
        // The checkout view for this method is rendered by this component.
        return typeof(NetsEasyCheckoutViewComponent);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets a value indicating whether capture is supported
    /// </summary>
    public bool SupportCapture => true;

    /// <summary>
    /// Gets a value indicating whether partial refund is supported
    /// </summary>
    public bool SupportPartiallyRefund => true;

    /// <summary>
    /// Gets a value indicating whether refund is supported
    /// </summary>
    public bool SupportRefund => true;

    /// <summary>
    /// Gets a value indicating whether void is supported
    /// </summary>
    public bool SupportVoid => true;

    /// <summary>
    /// Gets a recurring payment type of payment method
    /// </summary>
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Gets a payment method type
    /// </summary>
    public PaymentMethodType PaymentMethodType => _easyCheckoutSettings.CreateOrderMode == CreateOrderMode.AfterPayment && _paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods
        ? PaymentMethodType.Standard : PaymentMethodType.Redirection;

    /// <summary>
    /// Gets a value indicating whether we should display a payment information page for this plugin
    /// </summary>
    public bool SkipPaymentInfo => _easyCheckoutSettings.CreateOrderMode == CreateOrderMode.BeforePayment && _easyCheckoutSettings.SkipPaymentInfo;

    #endregion

    #region Payment method description

    /// <summary>
    /// Gets a payment method description that will be displayed on checkout pages in the public store
    /// </summary>
    /// <returns>Payment method description</returns>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.ZENDATRA.NetsEasy.PaymentMethodDescription");
    }

    #endregion

    #region Install / Uninstall / Update

    /// <summary>
    /// Install the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task InstallAsync()
    {
        // Locale resources are installed before the settings.
        await InstallLocaleResources.InstallAsync();

        // Defaults are sandbox on, empty keys, hosted payment page, authorize and capture,
        // after-payment mode, no fee and debug off. The webhook secret is generated at install, so
        // each installation gets its own value.
        await _settingService.SaveSettingAsync(new NetsEasyCheckoutSettings
        {
            UseSandbox = true,
            SecretKey = string.Empty,
            CheckoutKey = string.Empty,
            IntegrationType = NetsEasyIntegrationType.HostedPaymentPage,
            TransactMode = TransactMode.AuthorizeAndCapture,
            SupportMultiCurrency = false,
            CreateOrderMode = CreateOrderMode.AfterPayment,
            SkipPaymentInfo = true,
            RedirectionTip = string.Empty,
            WebhookSecret = NetsEasyTextHelper.GenerateSecret(NetsEasyDefaults.WebhookSecretLength),
            AdditionalFee = 0,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = string.Empty
        });

        // PaymentSettings is resolved from the engine context here instead of using the injected
        // _paymentSettings.
        var settings = EngineContext.Current.Resolve<PaymentSettings>();
        // The check keeps the system name from being listed twice when the plugin is installed
        // again.
        if (!settings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            settings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(settings);
        }

        // The base install runs last, after settings and activation are saved.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task UninstallAsync()
    {
        // Resources are removed under the PluginLog system name.
        await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);
        // All plugin settings are deleted, including the keys and the webhook secret.
        await _settingService.DeleteSettingAsync<NetsEasyCheckoutSettings>();

        var settings = EngineContext.Current.Resolve<PaymentSettings>();
        // The removal and save happen only when the name is listed, so an inactive plugin causes
        // no settings write.
        if (settings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            settings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(settings);
        }

        // The base uninstall runs after settings and registration are cleared.
        await base.UninstallAsync();
    }

    /// <summary>
    /// Update plugin
    /// </summary>
    /// <param name="currentVersion">Installed version</param>
    /// <param name="targetVersion">New version</param>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Resources are updated before any settings are touched.
        await InstallLocaleResources.UpdateAsync();

        var settings = await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>();
        // A stored webhook secret that fails validation is replaced with a freshly generated one
        // of the default length.
        if (!NetsEasyTextHelper.IsValidWebhookAuthorization(settings.WebhookSecret))
        {
            settings.WebhookSecret = NetsEasyTextHelper.GenerateSecret(NetsEasyDefaults.WebhookSecretLength);
            // Only the WebhookSecret property is written, for store id 0, with cache clearing so
            // later reads see the new value.
            await _settingService.SaveSettingAsync(settings, cfg => cfg.WebhookSecret, 0, true);
        }

        // Each name is compared with the whole setting name, not a suffix of it.
        var obsoleteSettingNames = new[]
        {
            "ShowDebugInfo", "RedirectionShortMessage", "ShipItemTimer", "GiftCardInfo", "OrderStatus",
            "ReshipFilter", "ReleaseFileUnreal", "RectangleSendXmlResponse", "CancellationMessageError"
        };
        // Each setting name is trimmed and compared ignoring case, so "showdebuginfo " matches
        // "ShowDebugInfo". A null name matches nothing.
        var obsoleteSettings = (await _settingService.GetAllSettingsAsync())
                .Where(s => obsoleteSettingNames.Contains(s.Name?.Trim(), StringComparer.OrdinalIgnoreCase))
                .ToList();

        // The delete call is skipped when no setting matched.
        if (obsoleteSettings.Any())
            await _settingService.DeleteSettingsAsync(obsoleteSettings);

        // These resource keys are deleted in one call through the list overload.
        await _localizationService.DeleteLocaleResourcesAsync(new List<string>()
        {
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.RedirectionTip",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.RedirectionTip.Hint",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.AdditionalFeePercentage",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.AdditionalFeePercentage.Hint",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.SerialNumber",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.SerialNumber.Hint",
            "ZENDATRA.Plugins.NetsEasyCheckout.DownloadReport",
            "Plugins.ZENDATRA.NetsEasy.Refund.DuplicateRequest",
            "ZENDATRA.Plugins.NetsEasyCheckout.DownloadReport.Error",
            "Plugins.ZENDATRA.NetsEasy.Message",
            "ZENDATRA.Plugins.NetsEasyCheckout.DownloadReportDetails",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.ClearAllLogs",
            "Plugins.ZENDATRA.NetsEasy.Common.Error.AccessDenied",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.MaskedSecretKey",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.ResetPassword",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.MaskedWebhookSecret",
            "Plugins.ZENDATRA.NetsEasy.Common.LicenseRequired",
            "Plugins.ZENDATRA.NetsEasy.Common.Error.TrialExpired",
            "Plugins.ZENDATRA.NetsEasy.Common.Licensing.Status",
            "Plugins.ZENDATRA.NetsEasy.Webhook.AuthorizedWebhookUrl",
            "Plugins.ZENDATRA.NetsEasy.Configuration.Fields.WebhookAuthorizedUrl",
            "Plugins.ZENDATRA.NetsEasy.Charge.Cancel.Error",
            "Plugins.ZENDATRA.NetsEasy.Charge.OrderPrefix.Error"
        });

        // This single key is deleted separately through the single-key overload.
        await _localizationService.DeleteLocaleResourcesAsync("Plugins.ZENDATRA.NetsEasy.Refund.Error");
    }

    #endregion
}
}
