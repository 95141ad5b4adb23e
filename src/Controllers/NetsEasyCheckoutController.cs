/*
 * Holds the services and settings that the checkout, return, cancel, embedded-page and webhook
 * handlers share, all supplied through the constructor. The debug flag is read from the injected
 * settings when the controller is constructed and gates the extra logging in every handler.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Controllers;

public partial class NetsEasyCheckoutController : BasePaymentController
{
    /// <summary>
    /// Does the gateway work for every handler: it reads payment state, creates payments and orders
    /// (including orders from pending checkouts), checks webhook authorization and saves order
    /// notes.
    /// </summary>
    private readonly INetsEasyPaymentManager _netsEasyPaymentManager;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    /// <summary>
    /// Supplies the current customer and working language; the pending-checkout order paths set the
    /// current customer to the checkout's owner before creating the order.
    /// </summary>
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    /// <summary>
    /// The handlers load settings per store through the payment manager; this injected instance is
    /// the source of the debug flag.
    /// </summary>
    private readonly NetsEasyCheckoutSettings _netsEasyCheckoutSettings;
    private readonly bool _showDebugInfo;
    /// <summary>
    /// Receives debug messages only while the debug flag is true and this logger is not null.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;

    public NetsEasyCheckoutController(
        INetsEasyPaymentManager netsEasyPaymentManager,
        IPaymentPluginManager paymentPluginManager,
        IOrderService orderService,
        IOrderProcessingService orderProcessingService,
        IShoppingCartService shoppingCartService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        NetsEasyCheckoutSettings netsEasyCheckoutSettings,
        ZENDATRALogger zendatraLogger)
    {
        _netsEasyPaymentManager = netsEasyPaymentManager;
        _paymentPluginManager = paymentPluginManager;
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
        _shoppingCartService = shoppingCartService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _netsEasyCheckoutSettings = netsEasyCheckoutSettings;
        // Read only once, so a later change to the setting is seen only by controller instances
        // constructed after it.
        _showDebugInfo = netsEasyCheckoutSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }
}
