using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Models;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Web.Framework.Controllers;


namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Controllers;

public partial class NetsEasyCheckoutController : BasePaymentController
{
    private async Task LogAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    private async Task<bool> EnsurePluginActiveAsync()
    {
        var processor = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName) as NetsEasyCheckoutProcessor;

        return processor != null && _paymentPluginManager.IsPluginActive(processor);
    }

    private static bool IsValidPaymentId(string paymentId)
    {
        return !string.IsNullOrWhiteSpace(paymentId) && Guid.TryParse(paymentId.Trim(), out _);
    }

    private static bool IsValidHttpsUrl(string url)
    {
        return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    private static bool IsChargedOrReserved(NetsEasyPaymentState state)
    {
        return state == NetsEasyPaymentState.Charged || state == NetsEasyPaymentState.Reserved;
    }

    /// <summary>
    /// Check whether a not started payment can still be continued (it doesn't expire within the next minutes)
    /// </summary>
    private static bool IsResumablePayment(NetsEasyPayment payment, NetsEasyPaymentState state)
    {
        if (state != NetsEasyPaymentState.NotStarted)
            return false;

        if (payment.ExpiresAt.HasValue)
            return payment.ExpiresAt.Value > DateTime.UtcNow.AddMinutes(NetsEasyDefaults.ReuseAttemptMinMinutes);

        return true;
    }

    /// <summary>
    /// Check whether the payment checkout url is the embedded page of the order
    /// </summary>
    private static bool IsEmbeddedPageOfOrder(NetsEasyPayment payment, int orderId)
    {
        if (!Uri.TryCreate(payment?.Checkout?.Url ?? "", UriKind.Absolute, out var checkoutUrl))
            return false;

        return checkoutUrl.AbsolutePath.TrimEnd('/').EndsWith(NetsEasyDefaults.EmbeddedPageUrl.Replace("{orderId}", orderId.ToString()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Construct and fill up a warning view model
    /// </summary>
    /// <param name="warning">Warning text</param>
    /// <param name="returnUrl">URL to return</param>
    /// <param name="returnText">TExt for the Return</param>
    /// <returns></returns>
    private async Task<IActionResult> ConfigureWarningViewAsync(string warning, string returnUrl = null, string returnText = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        model.Warnings.Add(warning);

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("EmbeddedCheckout/ShowWarning.cshtml");

        return View(viewPath, model);
    }

    /// <summary>
    /// Construct and fill up a warning view model for multiple warnings
    /// </summary>
    private async Task<IActionResult> ConfigureWarningViewAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };

        foreach (var warning in warnings)
            model.Warnings.Add(warning);

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("EmbeddedCheckout/ShowWarning.cshtml");

        return View(viewPath, model);
    }

    private string GetCurrentRequestProtocol()
    {
        return _webHelper.GetCurrentRequestProtocol();
    }

    private string GetReturnUrl(Guid customerGuid, Guid orderGuid)
    {
        return Url.RouteUrl(NetsEasyDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid }, GetCurrentRequestProtocol());
    }

    private string GetCancelUrl(Guid customerGuid, Guid orderGuid)
    {
        return Url.RouteUrl(NetsEasyDefaults.CancelHandlerRoute, new { customerGuid, orderGuid }, GetCurrentRequestProtocol());
    }

    private string GetEmbeddedPageUrl(int orderId)
    {
        return Url.RouteUrl(NetsEasyDefaults.EmbeddedPageRoute, new { orderId }, GetCurrentRequestProtocol());
    }

    private string GetOrderDetailsUrl(int orderId)
    {
        return Url.RouteUrl("OrderDetails", new { orderId });
    }

    private async Task<string> GetReturnTextAsync()
    {
        return await _localizationService.GetResourceAsync("Payment.Warning.ButtonText");
    }

    private async Task<string> GetLocaleStringAsync(string name)
    {
        return await _localizationService.GetResourceAsync("Plugins.Payments.NetsEasyCheckout." + name);
    }

    /// <summary>
    /// Get a text for warning message when payment can't being processed
    /// </summary>
    /// <param name="state">State of payment</param>
    /// <returns></returns>
    private async Task<string> GetPaymentStateWarningAsync(NetsEasyPaymentState state)
    {
        return state switch
        {
            NetsEasyPaymentState.NotFound or NetsEasyPaymentState.NotStarted => await GetLocaleStringAsync("Checkout.Warning.PaymentIsNotCompleted"),
            NetsEasyPaymentState.Expired => await GetLocaleStringAsync("Checkout.Warning.PaymentIsExpired"),
            NetsEasyPaymentState.Cancelled => await GetLocaleStringAsync("Checkout.Warning.PaymentIsCancelled"),
            _ => await GetLocaleStringAsync("Checkout.Warning.StatusIsUnknown"),
        };
    }

    /// <summary>
    /// Get a language code (supported by Nets API) by an order's language
    /// </summary>
    /// <returns></returns>
    private async Task<string> GetLanguageByOrderAsync(Order order)
    {
        var fromOrder = order.CustomerLanguageId > 0 ? await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId) : null;
        var language = fromOrder ?? await _workContext.GetWorkingLanguageAsync();

        return NetsEasyLanguageHelper.Map(language?.LanguageCulture);
    }

    /// <summary>
    /// Find a customer by its GUID, the current customer is used when no customer has that GUID
    /// </summary>
    private async Task<(Customer customer, bool differentCustomer)> FindCustomerByGuidAsync(Guid customerGuid)
    {
        //get current user
        var customer = await _workContext.GetCurrentCustomerAsync();
        if (customer is not null && customer.CustomerGuid == customerGuid)
            return (customer, false);

        //get customer by guid (otherwise)
        var customerByGuid = await _customerService.GetCustomerByGuidAsync(customerGuid);
        if (customerByGuid is null)
            return (customer, false);

        if (_showDebugInfo)
            await LogAsync($"ReturnHandler: Current user '{customer?.Id}', order's user {customerByGuid.Id}");

        return (customerByGuid, true);
    }

    /// <summary>
    /// Redirect to the embedded payment page or to the hosted payment page with the order's language
    /// </summary>
    private async Task<IActionResult> GetPaymentResultAsync(Order order, NetsEasyCheckoutSettings settings, string hostedUrl)
    {
        if (settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout)
            return RedirectToRoute(NetsEasyDefaults.EmbeddedPageRoute, new { orderId = order.Id });

        var language = await GetLanguageByOrderAsync(order);

        return Redirect(NetsEasyLanguageHelper.AppendToHostedUrl(hostedUrl, language));
    }

    private IActionResult JsonRedirect(string redirectUrl)
    {
        return Json(new { redirectUrl });
    }

    /// <summary>
    /// Resolve the embedded checkout page url, the customer will return to after confirmation - checked to be on the site host
    /// </summary>
    /// <param name="pageUrl">Url page, used for redirecting</param>
    /// <param name="store">Current store</param>
    /// <returns></returns>
    private string ResolveCheckoutPageUrl(string pageUrl, Store store)
    {
        if (string.IsNullOrWhiteSpace(pageUrl) || !Uri.TryCreate(pageUrl.Trim(), UriKind.Absolute, out var parsed))
            return null;

        if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            return null;

        //the checkout page should be located on the current site or one of its pars (protect from redirecting to another domain)
        var currentRequestHost = Request.Host.Host;
        var storeHost = Uri.TryCreate(store?.Url ?? "", UriKind.Absolute, out var storeUrl) ? storeUrl.Host : null;
        if (!string.Equals(parsed.Host, currentRequestHost, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(parsed.Host, storeHost, StringComparison.OrdinalIgnoreCase))
            return null;

        //keep the checkout page url without query string and fragment
        var result = parsed.GetLeftPart(UriPartial.Path);
        if (result.Length > NetsEasyDefaults.UrlMaxLength)
            return null;

        return result;
    }

    private string GetHomepageUrl()
    {
        return Url.RouteUrl("Homepage");
    }

    private async Task<string> GetRetryTextAsync()
    {
        return await GetLocaleStringAsync("Checkout.Button.Retry");
    }

    /// <summary>
    /// Get a language code (supported by Nets API) by a user working language curture
    /// </summary>
    /// <returns></returns>
    private async Task<string> GetLanguageBySelectedWorkingLanguageAsync()
    {
        var langCulture = (await _workContext.GetWorkingLanguageAsync())?.LanguageCulture;

        return NetsEasyLanguageHelper.Map(langCulture);
    }

    /// <summary>
    /// Create the order of a pending checkout, on behalf of the checkout's customer when another customer is current
    /// </summary>
    private async Task<(Order order, IList<string> warnings)> CreatePendingCheckoutOrderAsync(Customer customer, bool differentCustomer,
        Store store, NetsEasyPendingCheckout pending, NetsEasyPayment payment)
    {
        if (!differentCustomer)
            return await _netsEasyPaymentManager.CreateOrderForPendingCheckoutAsync(customer, store, pending, payment, false);

        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        try
        {
            await _workContext.SetCurrentCustomerAsync(customer);

            return await _netsEasyPaymentManager.CreateOrderForPendingCheckoutAsync(customer, store, pending, payment, true);
        }
        finally
        {
            //restore the current customer
            await _workContext.SetCurrentCustomerAsync(currentCustomer);
        }
    }

    /// <summary>
    /// Check the payment of a created order, errors are only logged
    /// </summary>
    private async Task ProcessOrderCreatedAsync(NetsEasyPayment payment, Order order)
    {
        try
        {
            await _netsEasyPaymentManager.CheckPaymentAsync(payment, order);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Error while checking payment {payment?.PaymentId} for order {order.Id}: {exc.Message}", exc);
        }
    }

    /// <summary>
    /// Return hosted payment page url
    /// </summary>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        if (!await EnsurePluginActiveAsync())
            throw new NopException("Nets Easy Checkout payment module cannot be loaded");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);

        //validate order
        if (order is null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();

        //check order payment method 
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });

        if (await _netsEasyPaymentManager.IsCreatedAfterPaymentAsync(order))
        {
            if (_showDebugInfo)
                await LogAsync($"RedirectHandler: Payment window was opened for order {order.Id}");

            return RedirectToRoute("OrderDetails", new { orderId = order.Id });
        }

        if (_showDebugInfo)
            await LogAsync($"RedirectHandler: order {order.Id} has Payment Status '{order.PaymentStatus}' and Authorization Transaction ID '{order.AuthorizationTransactionId}'");

        //check order status
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            //order payment has been successfully completed
            var warning = string.Format(await GetLocaleStringAsync("Checkout.Warning.OrderIsProcessed"), order.CustomOrderNumber, order.PaymentStatus);
            var returnUrl = GetOrderDetailsUrl(order.Id);
            var returnText = await GetReturnTextAsync();

            return await ConfigureWarningViewAsync(warning, returnUrl, returnText);
        }

        //load settings for a chosen store scope
        var settings = await _netsEasyPaymentManager.LoadSettingsAsync(order.StoreId);
        var embedded = settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout;

        try
        {
            //get payment object from the Nets server
            if (IsValidPaymentId(order.AuthorizationTransactionId))
            {
                var checkPayment = await _netsEasyPaymentManager.GetPaymentAsync(order.AuthorizationTransactionId, order.StoreId);
                if (checkPayment is not null)
                {
                    //check payment status
                    await _netsEasyPaymentManager.CheckPaymentAsync(checkPayment, order);
                    var checkPaymentState = _netsEasyPaymentManager.ResolveState(checkPayment);

                    //already charged or reserved - show the result instead of paying again
                    if (IsChargedOrReserved(checkPaymentState))
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

                    //the time limit has not expired yet - the attempt remains active (the Nets window was closed / reloaded)
                    if (IsResumablePayment(checkPayment, checkPaymentState))
                    {
                        var hostedUrl = await _netsEasyPaymentManager.GetHostedPageUrlAsync(order);
                        if (embedded ? string.IsNullOrEmpty(hostedUrl) : IsValidHttpsUrl(hostedUrl))
                        {
                            if (_showDebugInfo)
                                await LogAsync($"RedirectHandler: Order {order.Id} has active payment {checkPayment.PaymentId}, embedded = {embedded}, resuming it");

                            return await GetPaymentResultAsync(order, settings, hostedUrl);
                        }
                    }
                }

                //look for a previous attempt of this order
                var existingPayment = await _netsEasyPaymentManager.FindActivePreviousAttemptAsync(order, true);
                if (existingPayment is not null)
                {
                    var existingState = _netsEasyPaymentManager.ResolveState(existingPayment);
                    if (IsChargedOrReserved(existingState))
                    {
                        //the payment was completed, so check the order status
                        await _netsEasyPaymentManager.CheckPaymentAsync(existingPayment, order);
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
                    }

                    //if the payment window is valid and needed to be reopen
                    if (embedded && IsResumablePayment(existingPayment, existingState) && IsEmbeddedPageOfOrder(existingPayment, order.Id))
                    {
                        if (_showDebugInfo)
                            await LogAsync($"RedirectHandler: Order {order.Id} has active payment {existingPayment.PaymentId}, embedded = true, resuming it");

                        return RedirectToRoute(NetsEasyDefaults.EmbeddedPageRoute, new { orderId = order.Id });
                    }
                }
            }

            //there is no confirmed payment yet - start a new attempt
            order = await _orderService.GetOrderByGuidAsync(order.OrderGuid) ?? order;
            var response = await _netsEasyPaymentManager.CreatePaymentForOrderAsync(
                order,
                customer,
                store,
                GetReturnUrl(customer.CustomerGuid, order.OrderGuid),
                GetCancelUrl(customer.CustomerGuid, order.OrderGuid),
                GetEmbeddedPageUrl(order.Id));

            //embedded integration: open the order page, the payment window will be loaded there dynamically
            if (embedded)
            {
                if (_showDebugInfo)
                    await LogAsync($"RedirectHandler: Redirect to the embedded page of order {order.Id}, payment {response.PaymentId}");

                return RedirectToRoute(NetsEasyDefaults.EmbeddedPageRoute, new { orderId = order.Id });
            }

            //hosted integration: check the hosted url before redirecting (required: scheme https)
            if (!IsValidHttpsUrl(response.HostedPaymentPageUrl))
            {
                await _netsEasyPaymentManager.SaveOrderNoteAsync(order, $"WARNING: Create payment '{response.PaymentId}' returned invalid hosted payment page url '{response.HostedPaymentPageUrl}'", true, false);
                var invalidUrlWarning = string.Format(await GetLocaleStringAsync("Checkout.Warning.ErrorProcessingPayment"), "invalid hosted payment page url");
                var invalidUrlReturnUrl = GetOrderDetailsUrl(order.Id);
                var invalidUrlReturnText = await GetReturnTextAsync();

                return await ConfigureWarningViewAsync(invalidUrlWarning, invalidUrlReturnUrl, invalidUrlReturnText);
            }

            if (_showDebugInfo)
                await LogAsync($"RedirectHandler: Redirect to Nets hosted payment page for the order {order.Id}, payment {response.PaymentId}, url {response.HostedPaymentPageUrl}");

            return await GetPaymentResultAsync(order, settings, response.HostedPaymentPageUrl);
        }
        catch (NetsEasyException exc)
        {
            await _logger.ErrorAsync($"Error while preparing payment for order {order.Id}: {exc.Message}", exc);
            await _netsEasyPaymentManager.SaveOrderNoteAsync(order, "ERROR: " + exc.Message, false, false);
            var errorWarning = string.Format(await GetLocaleStringAsync("Checkout.Warning.ErrorProcessingPayment"), exc.Message);
            var errorReturnUrl = GetOrderDetailsUrl(order.Id);
            var errorReturnText = await GetReturnTextAsync();

            return await ConfigureWarningViewAsync(errorWarning, errorReturnUrl, errorReturnText);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Error while preparing payment for order {order.Id}: {exc.Message}", exc);
            var errorWarning = string.Format(await GetLocaleStringAsync("Checkout.Warning.ErrorProcessingPayment"), exc.Message);
            var errorReturnUrl = GetOrderDetailsUrl(order.Id);
            var errorReturnText = await GetReturnTextAsync();

            return await ConfigureWarningViewAsync(errorWarning, errorReturnUrl, errorReturnText);
        }
    }

    /// <summary>
    /// Return page for embedded checkout - loads the embedded payment window for the already created payment
    /// </summary>
    public async Task<IActionResult> EmbeddedPage(int orderId)
    {
        if (!await EnsurePluginActiveAsync())
            throw new NopException("Nets Easy Checkout payment module cannot be loaded");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var order = await _orderService.GetOrderByIdAsync(orderId);

        //validate order
        if (order is null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();

        //check order payment method 
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });

        //check order status
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            if (order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

            var warning = string.Format(await GetLocaleStringAsync("Checkout.Warning.OrderIsProcessed"), order.CustomOrderNumber, order.PaymentStatus);
            var returnUrl = GetOrderDetailsUrl(order.Id);
            var returnText = await GetReturnTextAsync();

            return await ConfigureWarningViewAsync(warning, returnUrl, returnText);
        }

        //load settings for a chosen store scope
        var settings = await _netsEasyPaymentManager.LoadSettingsAsync(order.StoreId);

        //this page is used with the embedded checkout integration only
        if (settings.IntegrationType != NetsEasyIntegrationType.EmbeddedCheckout)
            return RedirectToRoute(NetsEasyDefaults.RedirectHandlerRoute, new { orderId = order.Id });

        if (string.IsNullOrWhiteSpace(settings.CheckoutKey))
        {
            var keyMissing = await GetLocaleStringAsync("Checkout.Warning.EmbeddedKeyMissing");
            var retryUrl = GetOrderDetailsUrl(order.Id);
            var retryText = await GetReturnTextAsync();

            return await ConfigureWarningViewAsync(keyMissing, retryUrl, retryText);
        }

        //an embedded payment has a payment id and no hosted payment page url
        var paymentId = order.AuthorizationTransactionId;
        if (!IsValidPaymentId(paymentId) || !string.IsNullOrEmpty(await _netsEasyPaymentManager.GetHostedPageUrlAsync(order)))
            return RedirectToRoute(NetsEasyDefaults.RedirectHandlerRoute, new { orderId = order.Id });

        if (_showDebugInfo)
            await LogAsync($"EmbeddedPage: Show embedded payment window for the order {order.Id}, payment {paymentId}, returned from Nets '{Request.Query["paymentid"]}{Request.Query["paymentFailed"]}'");

        //check the payment status stored on the Nets server: a completed payment redirects straight to the result page
        //instead of loading the payment window, a payment that can no longer be paid redirects to the redirect handler
        try
        {
            var checkPayment = await _netsEasyPaymentManager.GetPaymentAsync(paymentId, order.StoreId);
            var checkState = _netsEasyPaymentManager.ResolveState(checkPayment);
            if (checkPayment is not null)
                await _netsEasyPaymentManager.CheckPaymentAsync(checkPayment, order);

            if (IsChargedOrReserved(checkState))
                return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

            if (checkPayment is not null && !IsResumablePayment(checkPayment, checkState))
                return RedirectToRoute(NetsEasyDefaults.RedirectHandlerRoute, new { orderId = order.Id });
        }
        catch (NetsEasyException exc) when (exc.IsRateLimited)
        {
            //proceed to the payment window
            await _logger.WarningAsync($"Rate-limited checking payment {paymentId} for order {order.Id}: {exc.Message}");
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Error while checking payment {paymentId} for order {order.Id}: {exc.Message}", exc);
            var errorWarning = string.Format(await GetLocaleStringAsync("Checkout.Warning.ErrorProcessingPayment"), exc.Message);
            var errorReturnUrl = GetOrderDetailsUrl(order.Id);
            var errorReturnText = await GetReturnTextAsync();

            return await ConfigureWarningViewAsync(errorWarning, errorReturnUrl, errorReturnText);
        }

        var model = new EmbeddedCheckoutModel
        {
            OrderId = order.Id,
            CustomOrderNumber = order.CustomOrderNumber,
            PaymentId = paymentId.Trim(),
            CheckoutKey = settings.CheckoutKey.Trim(),
            ScriptUrl = _netsEasyPaymentManager.GetCheckoutScriptUrl(settings),
            ContainerId = NetsEasyDefaults.EmbeddedContainerId,
            Language = await GetLanguageByOrderAsync(order),
            ReturnUrl = GetReturnUrl(customer.CustomerGuid, order.OrderGuid),
            OrderDetailsUrl = GetOrderDetailsUrl(order.Id)
        };

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("EmbeddedCheckout/Index.cshtml");

        return View(viewPath, model);
    }

    /// <summary>
    /// Query the payment the customer returns with, again while the gateway has not recorded it yet
    /// </summary>
    private async Task<NetsEasyPayment> GetReturnedPaymentAsync(string paymentId, int storeId)
    {
        NetsEasyPayment payment = null;
        for (var attempt = 0; attempt < NetsEasyDefaults.ReturnStatusRetries; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(NetsEasyDefaults.ReturnStatusDelayMs);

            payment = await _netsEasyPaymentManager.GetPaymentAsync(paymentId, storeId);
            if (payment is null || _netsEasyPaymentManager.ResolveState(payment) != NetsEasyPaymentState.NotStarted)
                break;
        }

        return payment;
    }

    /// <summary>
    /// Return handler: the customer comes back from the Nets payment window
    /// </summary>
    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await EnsurePluginActiveAsync())
            throw new NopException("Nets Easy Checkout payment module cannot be loaded");

        var (customer, differentCustomer) = await FindCustomerByGuidAsync(customerGuid);
        if (customer is null)
            return RedirectToRoute("Homepage");

        var store = await _storeContext.GetCurrentStoreAsync();
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (order is null)
        {
            //order after payment: the order is created from the pending checkout once its payment is completed
            var pending = await _netsEasyPaymentManager.GetPendingCheckoutAsync(customer, store.Id);
            var attempt = pending?.OrderGuid == orderGuid ? pending.FindAttempt(Request.Query[NetsEasyDefaults.PaymentIdQueryParameter]) ?? pending.Current : null;
            var pendingPayment = attempt is null ? null : await GetReturnedPaymentAsync(attempt.PaymentId, pending.StoreId);
            if (!_netsEasyPaymentManager.IsCompletedForOrder(pendingPayment))
            {
                var state = _netsEasyPaymentManager.ResolveState(pendingPayment);
                return await ConfigureWarningViewAsync(new List<string> { await GetPaymentStateWarningAsync(state) }, GetHomepageUrl(), await GetRetryTextAsync());
            }

            var (createdOrder, warnings) = await CreatePendingCheckoutOrderAsync(customer, differentCustomer, store, pending, pendingPayment);
            if (createdOrder is null)
                return await ConfigureWarningViewAsync(warnings, GetHomepageUrl(), await GetReturnTextAsync());

            await ProcessOrderCreatedAsync(pendingPayment, createdOrder);

            return RedirectToRoute("CheckoutCompleted", new { orderId = createdOrder.Id });
        }

        if (order.Deleted)
            return await ConfigureWarningViewAsync(string.Format(await GetLocaleStringAsync("Checkout.Warning.OrderIsDeleted"), orderGuid), GetHomepageUrl(), await GetReturnTextAsync());

        if (order.CustomerId != customer.Id)
            return Challenge();

        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });

        //order before payment: apply the payment's state to the order
        var payment = IsValidPaymentId(order.AuthorizationTransactionId)
            ? await GetReturnedPaymentAsync(order.AuthorizationTransactionId, order.StoreId)
            : null;
        if (payment is not null)
            await ProcessOrderCreatedAsync(payment, order);

        var paymentState = _netsEasyPaymentManager.ResolveState(payment);
        if (IsChargedOrReserved(paymentState))
            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

        if (_showDebugInfo)
            await LogAsync($"ReturnHandler: order {order.Id}, payment {payment?.PaymentId}, state '{paymentState}'");

        return await ConfigureWarningViewAsync(new List<string> { await GetPaymentStateWarningAsync(paymentState) },
            differentCustomer ? null : GetOrderDetailsUrl(order.Id), await GetReturnTextAsync());
    }

    /// <summary>
    /// Cancel handler
    /// </summary>
    public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
    {
        if (!await EnsurePluginActiveAsync())
            throw new NopException("Nets Easy Checkout payment module cannot be loaded");

        //try to get a customer by the specified id
        var (customer, differentCustomer) = await FindCustomerByGuidAsync(customerGuid);
        if (customer is null)
            return RedirectToRoute("Homepage");

        //get order by the specified id
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        if (order is null)
            return await HandleAbandonedPendingCheckoutCancelAsync(customer, differentCustomer, customerGuid, orderGuid);

        if (order.Deleted)
        {
            //order has been delete
            var deletedWarning = string.Format(await GetLocaleStringAsync("Checkout.Warning.OrderIsDeleted"), orderGuid);
            var deletedReturnUrl = Url.RouteUrl("Homepage");
            var deletedReturnText = await GetLocaleStringAsync("Payment.Warning.ButtonText");

            return await ConfigureWarningViewAsync(deletedWarning, deletedReturnUrl, deletedReturnText);
        }

        //check customer's guid
        if (order.CustomerId != customer.Id)
        {
            return Challenge();
        }

        //check order method
        if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            return RedirectToRoute("OrderDetails", new { orderId = order.Id });
        }

        if (_showDebugInfo)
            await LogAsync($"CancelHandler: Cancellation handler for the customer {customerGuid}, the order {orderGuid}. Order {order.Id}, payment {order.AuthorizationTransactionId}");

        //get a payment id by the order
        var paymentId = order.AuthorizationTransactionId;

        var paymentState = NetsEasyPaymentState.NotFound;
        if (IsValidPaymentId(paymentId))
        {
            try
            {
                //get payment object from the Nets server
                var payment = await _netsEasyPaymentManager.GetPaymentAsync(paymentId, order.StoreId);
                paymentState = _netsEasyPaymentManager.ResolveState(payment);

                //check payment status
                if (payment is not null)
                    await _netsEasyPaymentManager.CheckPaymentAsync(payment, order);
            }
            catch (Exception exc)
            {
                await _logger.WarningAsync($"Payment {paymentId}: {exc.Message}", exc);
            }
        }

        //the payment has been already successful
        if (IsChargedOrReserved(paymentState))
            return RedirectToRoute(NetsEasyDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });

        //order doesn't completed, show a warning page
        await _netsEasyPaymentManager.SaveOrderNoteAsync(order, $"Cancel from Nets, payment id '{paymentId}', state '{paymentState}'", false, false);
        var warning = await GetLocaleStringAsync("Checkout.Warning.OrderIsCancelled");
        var returnUrl = differentCustomer ? null : GetOrderDetailsUrl(order.Id);
        var returnText = await GetReturnTextAsync();

        return await ConfigureWarningViewAsync(warning, returnUrl, returnText);
    }

    /// <summary>
    /// Cancel handler for a required payment with a not yet confirmed order
    /// </summary>
    private async Task<IActionResult> HandleAbandonedPendingCheckoutCancelAsync(Customer customer, bool differentCustomer, Guid customerGuid, Guid orderGuid)
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var pending = await _netsEasyPaymentManager.GetPendingCheckoutAsync(customer, store.Id);
        if (pending is null || pending.OrderGuid != orderGuid)
        {
            //the order may have been created in the meantime
            if (await _orderService.GetOrderByGuidAsync(orderGuid) is not null)
                return RedirectToRoute(NetsEasyDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });
        }
        else
        {
            var attempt = pending.Current;
            var paymentState = NetsEasyPaymentState.NotFound;

            if (attempt is not null && IsValidPaymentId(attempt.PaymentId) && !attempt.IsReleased)
            {
                try
                {
                    //get the payment object from the Nets server
                    var payment = await _netsEasyPaymentManager.GetPaymentAsync(attempt.PaymentId, pending.StoreId);
                    paymentState = _netsEasyPaymentManager.ResolveState(payment);

                    //the order will be created from the completed payment
                    if (_netsEasyPaymentManager.IsCompletedForOrder(payment))
                        return RedirectToRoute(NetsEasyDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid });
                }
                catch (Exception exc)
                {
                    await _logger.WarningAsync($"Cancel: payment {attempt.PaymentId}: {exc.Message}", exc);
                }
            }

            if (_showDebugInfo)
                await LogAsync($"Cancel: customer {customer.Id} cancelled pending checkout {orderGuid}, payment {attempt?.PaymentId}, state '{paymentState}'");
        }

        //activate the Retry Payment block (the block uses StartPayment method to create a new payment)
        if (!differentCustomer)
            _notificationService.WarningNotification(await GetLocaleStringAsync("Payment.CheckoutPayment.Retry"));

        return RedirectToRoute("Homepage");
    }

    /// <summary>
    /// Start payment processing.
    /// The hosted integration returns the redirect link to payment page, the embedded integration returns payment id and result page url
    /// </summary>
    [ActionName("StartPayment")]
    [HttpGet]
    public IActionResult StartPaymentGet()
    {
        return RedirectToRoute("Homepage");
    }

    [HttpPost]
    public async Task<IActionResult> StartPayment(string pageUrl, bool showCheckout = false)
    {
        if (!await EnsurePluginActiveAsync())
            throw new NopException("Nets Easy Checkout payment module cannot be loaded");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();

        //check payment method
        var settings = await _netsEasyPaymentManager.LoadSettingsAsync(store.Id);
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return JsonRedirect(GetHomepageUrl());

        //get current customer's cart
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
            return JsonRedirect(GetHomepageUrl());

        //embedded integration: the payment window is loaded on this site
        var embedded = settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout;
        var checkoutPageUrl = embedded ? ResolveCheckoutPageUrl(pageUrl, store) : null;
        if (embedded && checkoutPageUrl is null)
        {
            await _logger.WarningAsync($"StartPayment: Invalid checkout URL '{pageUrl}' from customer {customer.Id}");

            var invalidPageText = string.Format(await GetLocaleStringAsync("Payment.Warning.ErrorProcessingPayment"), "invalid checkout page url");

            return ErrorJson(invalidPageText);
        }

        try
        {
            //save a selected payment method into generic attributes
            await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

            //validation
            var warnings = await _netsEasyPaymentManager.ValidateCartForCheckoutAsync(customer, store, cart);
            if (warnings.Any())
            {
                if (_showDebugInfo)
                    await LogAsync($"StartPayment: Customer {customer.Id} has errors {string.Join(", ", warnings)}");

                return ErrorJson(string.Join(" ", warnings));
            }

            //place an order without payment in case of payment workflow isn't required
            if (!await _orderProcessingService.IsPaymentWorkflowRequiredAsync(cart))
            {
                if (showCheckout)
                    return Json(new { noPayment = true });

                var (withoutPaymentOrder, withoutPaymentWarnings) = await _netsEasyPaymentManager.PlaceOrderWithoutPaymentAsync(customer, store);
                if (withoutPaymentOrder is null)
                    return ErrorJson(string.Join(" ", withoutPaymentWarnings));

                return JsonRedirect(Url.RouteUrl("CheckoutCompleted", new { orderId = withoutPaymentOrder.Id }));
            }

            //start the payment process (reuse the open payment attempt on repeated clicks)
            var result = await _netsEasyPaymentManager.StartCartPaymentAsync(customer, store, cart,
                orderGuid => new NetsEasyCheckoutUrls(
                    GetReturnUrl(customer.CustomerGuid, orderGuid),
                    GetCancelUrl(customer.CustomerGuid, orderGuid),
                    checkoutPageUrl));

            //the payment is already completed: the order is created right away, the customer goes to the new order page
            if (result.CompletedPayment is not null)
            {
                var (completedOrder, completedWarnings) = await _netsEasyPaymentManager.CreateOrderForPendingCheckoutAsync(
                    customer, store, result.Pending, result.CompletedPayment, false);
                if (completedOrder is null)
                    return ErrorJson(string.Join(" ", completedWarnings));

                await ProcessOrderCreatedAsync(result.CompletedPayment, completedOrder);

                return JsonRedirect(Url.RouteUrl("CheckoutCompleted", new { orderId = completedOrder.Id }));
            }

            var attempt = result.Attempt;

            if (_showDebugInfo)
                await LogAsync($"StartPayment: Customer {customer.Id} has the pending order {result.Pending.OrderGuid}, payment {attempt.PaymentId}, reused {result.Reused}, embedded {attempt.IsEmbedded}, url {attempt.CheckoutUrl}");

            //embedded integration: return the values for the client payment window initialization
            if (embedded)
                return Json(new
                {
                    paymentId = attempt.PaymentId.Trim(),
                    returnUrl = GetReturnUrl(customer.CustomerGuid, result.Pending.OrderGuid)
                });

            //hosted integration: check the hosted url before redirecting (required: scheme https)
            if (!IsValidHttpsUrl(attempt.HostedPageUrl))
            {
                await _logger.ErrorAsync($"StartPayment: Payment {attempt.PaymentId} for pending order {result.Pending.OrderGuid} returned invalid hosted payment page url '{attempt.HostedPageUrl}'");

                var invalidPageText = string.Format(await GetLocaleStringAsync("Payment.Warning.ErrorProcessingPayment"), "invalid hosted payment page url");

                return ErrorJson(invalidPageText);
            }

            var baseUrl = attempt.HostedPageUrl;
            var hostedLanguage = await GetLanguageBySelectedWorkingLanguageAsync();

            return JsonRedirect(NetsEasyLanguageHelper.AppendToHostedUrl(baseUrl, hostedLanguage));
        }
        catch (NetsEasyException exc)
        {
            await _logger.ErrorAsync($"StartPayment: NetsEasyException for customer {customer.Id}: {exc.Message}", exc);

            var errorWarning = string.Format(await GetLocaleStringAsync("Payment.Warning.ErrorProcessingPayment"), exc.Message);

            return ErrorJson(errorWarning);
        }
        catch (NopException exc)
        {
            await _logger.WarningAsync($"StartPayment: NopException for customer {customer.Id}: {exc.Message}", exc);

            return ErrorJson(exc.Message);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"StartPayment: Exception for customer {customer.Id}: {exc.Message}", exc);

            var errorWarning = string.Format(await GetLocaleStringAsync("Payment.Warning.ErrorProcessingPayment"), exc.Message);

            return ErrorJson(errorWarning);
        }
    }

    /// <summary>
    /// Load payment status by webhook events
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Webhook()
    {
        //read raw request body in a safe way
        string requestBody;
        try
        {
            using var reader = new StreamReader(Request.Body, Encoding.UTF8);
            var buffer = new char[NetsEasyDefaults.WebhookMaxBodyLength + 1];
            var length = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
            if (length > NetsEasyDefaults.WebhookMaxBodyLength)
                return BadRequest();

            requestBody = new string(buffer, 0, length);
        }
        catch
        {
            return BadRequest();
        }

        NetsEasyWebhookEvent webhookEvent = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(requestBody))
                webhookEvent = JsonConvert.DeserializeObject<NetsEasyWebhookEvent>(requestBody,
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
        catch
        {
            webhookEvent = null;
        }

        var paymentId = webhookEvent?.PaymentId?.Trim();

        //log the notification with the client's UserAgent
        if (_showDebugInfo)
            await LogAsync($"Webhook: Event '{webhookEvent?.@event}', webhook {webhookEvent?.Id}, payment {paymentId}, ip {_webHelper.GetCurrentIpAddress()}, user agent '{Request.Headers.UserAgent}'");

        if (!await EnsurePluginActiveAsync())
            //return OK so the webhook is not delivered again
            return Ok();

        if (!IsValidPaymentId(paymentId))
            return BadRequest();

        //authorization check: the Authorization header value that the gateway sends on incoming webhooks
        var authorization = Request.Headers.Authorization.ToString();

        try
        {
            if (!await _netsEasyPaymentManager.IsKnownWebhookAuthorizationAsync(authorization))
            {
                await _logger.WarningAsync($"Webhook: Rejected unauthorized notification for payment {paymentId} from {_webHelper.GetCurrentIpAddress()}");

                return Unauthorized();
            }

            var store = await _storeContext.GetCurrentStoreAsync();

            //check payment status
            var payment = await _netsEasyPaymentManager.GetPaymentAsync(paymentId, store.Id);
            if (payment is null)
            {
                if (_showDebugInfo)
                    await LogAsync($"Webhook: Payment {paymentId} not found on the Nets server for the store {store.Id}");

                return Ok();
            }

            //determine order - the one the store generated, or pending creation checkout
            Order order = null;
            var orderGuid = Guid.TryParse(payment.MyReference?.Trim(), out var parsedOrderGuid) ? (Guid?)parsedOrderGuid : null;
            var existingOrder = orderGuid is not null ? await _orderService.GetOrderByGuidAsync(orderGuid.Value) : null;

            if (existingOrder is not null)
            {
                order = await _netsEasyPaymentManager.GetNopOrderForPaymentAsync(payment, false);
                if (order is null)
                {
                    //the order is being created by another process - wait for it and try again
                    using (await NetsEasyOrderLock.LockAsync(existingOrder.OrderGuid, 30000))
                    {
                    }

                    order = await _netsEasyPaymentManager.GetNopOrderForPaymentAsync(payment, false);
                }
            }
            else if (orderGuid is not null)
            {
                //there is no order yet - may it is a pending checkout, which is not confirmed yet
                var (pendingCustomer, pendingCheckout) = await _netsEasyPaymentManager.FindPendingCheckoutByOrderGuidAsync(orderGuid.Value);
                if (pendingCheckout is not null)
                    return await HandleAbandonedPendingCheckoutNotificationAsync(payment, pendingCustomer, pendingCheckout, store, authorization);

                order = await _netsEasyPaymentManager.GetNopOrderForPaymentAsync(payment, true);
            }

            if (order is null)
            {
                if (_showDebugInfo)
                    await LogAsync($"Webhook: Order not found for payment {paymentId} ({payment.MyReference})");

                return Ok();
            }

            //verify the notification with the credentials of the store the order belongs to
            var settings = await _netsEasyPaymentManager.LoadSettingsAsync(order.StoreId);
            if (!_netsEasyPaymentManager.IsWebhookAuthorization(authorization, settings))
            {
                await _logger.WarningAsync($"Webhook: Rejected notification with invalid authorization for payment {paymentId}");

                return Unauthorized();
            }

            if (order.StoreId != store.Id)
            {
                //the notification has come to another store - re-check the payment against the store that created it
                payment = await _netsEasyPaymentManager.GetPaymentAsync(paymentId, order.StoreId);
                if (payment is null)
                    return Ok();
            }

            //check payment status
            await _netsEasyPaymentManager.CheckPaymentAsync(payment, order);

            return Ok();
        }
        catch (NoFoundOrderException exc)
        {
            await LogAsync($"Webhook: {exc.Message}");

            return Ok();
        }
        catch (NetsEasyException exc) when (exc.IsRateLimited)
        {
            //return 503 so the Nets notification is retried
            await _logger.WarningAsync($"Webhook: Payment {paymentId} is rate limited by the Nets server: {exc.Message}");

            return StatusCode(503);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"Webhook: Error while processing notification for payment {paymentId}: {exc.Message}", exc);
            await LogAsync($"Webhook: Something went wrong processing the notification - {exc.Message}");

            //return an error so the Nets notification is retried
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Process a notification for a pending checkout - the order is created once the payment is completed
    /// </summary>
    private async Task<IActionResult> HandleAbandonedPendingCheckoutNotificationAsync(NetsEasyPayment payment,
        Customer customer, NetsEasyPendingCheckout pending, Store store, string authorization)
    {
        //verify the notification with the credentials of the pending checkout store
        var settings = await _netsEasyPaymentManager.LoadSettingsAsync(pending.StoreId);
        if (!_netsEasyPaymentManager.IsWebhookAuthorization(authorization, settings))
        {
            await _logger.WarningAsync($"Webhook: Rejected notification with invalid authorization for payment {payment.PaymentId}");

            return Unauthorized();
        }

        var completed = _netsEasyPaymentManager.IsCompletedForOrder(payment);
        var state = _netsEasyPaymentManager.ResolveState(payment);
        var paymentName = $"Nets EasyCheckout payment '{payment.PaymentId}' (state '{state}', {payment}, reference '{payment.MyReference}')";

        if (pending.StoreId != store.Id)
        {
            if (completed)
                await _logger.ErrorAsync($"Webhook: {paymentName} can't be processed with the pending checkout store '{pending.StoreId}' - the notification came to the store '{store.Id}'");

            return Ok();
        }

        if (customer is null || customer.Deleted)
        {
            //the customer account has been deleted - just leave the payment unclaimed
            if (completed)
                await _logger.ErrorAsync($"Webhook: {paymentName} can't be checked - the customer account '{pending.CustomerId}' doesn't exist");

            return Ok();
        }

        //claim the payment for the pending checkout if the attempt is the one the pending checkout generated
        var attempt = pending.FindAttempt(payment.PaymentId);
        if (attempt is null || attempt.IsReleased || !completed)
        {
            if (_showDebugInfo)
                await LogAsync($"Webhook: {paymentName} for pending checkout {pending.OrderGuid}, attempt {(attempt is null ? "not found" : attempt.IsReleased ? "released" : "active")}, completed {completed}");

            return Ok();
        }

        await _workContext.SetCurrentCustomerAsync(customer);

        var (attachedOrder, _) = await _netsEasyPaymentManager.CreateOrderForPendingCheckoutAsync(
            customer, store, pending, payment, true);
        if (attachedOrder is null)
            return Ok();

        await _netsEasyPaymentManager.CheckPaymentAsync(payment, attachedOrder);

        return Ok();
    }
}
