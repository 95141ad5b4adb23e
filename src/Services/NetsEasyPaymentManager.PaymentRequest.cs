using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Affiliates;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using System.Globalization;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

/// <summary>
/// Represents the Nets Easy checkout manager
/// </summary>
public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Methods

    /// <summary>
    /// Create the consumer data
    /// </summary>
    /// <param name="customerId">Customer identifier</param>
    /// <param name="customerEmail">Customer email</param>
    /// <param name="billing">Billing address</param>
    /// <param name="shipping">Shipping address</param>
    /// <returns>The consumer data</returns>
    private async Task<NetsEasyConsumer> CreateConsumerAsync(int customerId, string customerEmail, Address billing, Address shipping)
    {
        NetsEasyConsumer consumer = new()
        {
            Reference = customerId.ToString(CultureInfo.InvariantCulture)
        };

        //email
        string email = CommonHelper.IsValidEmail(billing?.Email) ? billing.Email.Trim()
            : CommonHelper.IsValidEmail(customerEmail) ? customerEmail.Trim() : null;
        if (email != null && email.Length <= NetsEasyDefaults.TextMaxLength)
            consumer.Email = email;

        //phone
        var phone = NetsEasyTextHelper.SplitPhone(billing?.PhoneNumber);
        if (phone.HasValue)
            consumer.PhoneNumber = new NetsEasyPhoneNumber { Prefix = phone.Value.CountryCode, Number = phone.Value.LocalPhoneNumber };

        //person or company
        string firstName = NetsEasyTextHelper.Clean(billing?.FirstName, NetsEasyDefaults.TextMaxLength);
        string lastName = NetsEasyTextHelper.Clean(billing?.LastName, NetsEasyDefaults.TextMaxLength);
        NetsEasyPerson person = firstName == null || lastName == null
            ? null
            : new NetsEasyPerson { FirstName = firstName, LastName = lastName };
        string company = NetsEasyTextHelper.Clean(billing?.Company, NetsEasyDefaults.TextMaxLength);
        if (company != null)
            consumer.Company = new NetsEasyCompany { Name = company, Contact = person };
        else
            consumer.PrivatePerson = person;

        //addresses
        consumer.BillingAddress = await ToNetsAddressAsync(billing);
        if (shipping != null)
            consumer.ShippingAddress = await ToNetsAddressAsync(shipping);

        return consumer;
    }

    /// <summary>
    /// Create a request to create a payment
    /// </summary>
    /// <param name="settings">Nets Easy settings</param>
    /// <param name="items">Order items</param>
    /// <param name="amountMinor">The charged amount in minor units</param>
    /// <param name="currencyCode">A currency code</param>
    /// <param name="orderReference">A unique reference of an order</param>
    /// <param name="consumer">A customer’s data</param>
    /// <param name="myReference">A guest or temporary user's unique reference</param>
    /// <param name="storeId">Store identifier</param>
    /// <param name="embeddedPageUrl">The checkout URL</param>
    /// <param name="returnUrl">The return URL</param>
    /// <param name="cancelUrl">The cancel URL</param>
    /// <returns>Create payment request</returns>
    public async Task<NetsEasyCreatePaymentRequest> CreateCreatePaymentRequestAsync(NetsEasyCheckoutSettings settings, List<NetsEasyOrderItem> items,
        long amountMinor, string currencyCode, string orderReference, NetsEasyConsumer consumer, string myReference, int storeId,
        string embeddedPageUrl, string returnUrl, string cancelUrl)
    {
        //create the checkout information
        bool embedded = settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout;
        NetsEasyCheckoutSection checkoutSection = new()
        {
            IntegrationType = embedded ? global::c.a("", 60819) : global::c.a("", 59265),
            Url = embedded ? embeddedPageUrl : null,
            ReturnUrl = embedded ? null : returnUrl,
            CancelUrl = embedded ? null : cancelUrl,
        };

        //add a payment information
        checkoutSection.TermsUrl = await GetTermsUrlAsync();
        checkoutSection.Charge = settings.TransactMode == TransactMode.AuthorizeAndCapture;
        checkoutSection.PublicDevice = false;
        checkoutSection.MerchantHandlesConsumerData = true;
        checkoutSection.Consumer = consumer;
        checkoutSection.Appearance = new NetsEasyAppearance
        {
            DisplayOptions = new NetsEasyDisplayOptions
            {
                ShowOrderSummary = false
            }
        };

        //request
        NetsEasyCreatePaymentRequest createPaymentRequest = new()
        {
            Order = new NetsEasyOrder
            {
                Items = items,
                Amount = NetsEasyAmount.ToInt32(amountMinor),
                Currency = currencyCode,
                Reference = NetsEasyTextHelper.Clean(orderReference, NetsEasyDefaults.TextMaxLength),
            },
            Checkout = checkoutSection,
            MyReference = myReference
        };

        //notifications
        string webhookUrl = GetWebhookUrl(settings);
        if (Uri.TryCreate(webhookUrl, UriKind.Absolute, out Uri validatedWebhookUrl)
            && validatedWebhookUrl.Scheme == Uri.UriSchemeHttps && webhookUrl.Length <= NetsEasyDefaults.UrlMaxLength)
        {
            string secret = await GetWebhookSecretAsync(settings, storeId);
            createPaymentRequest.Notifications = new NetsEasyNotifications
            {
                WebHooks = [.. NetsEasyDefaults.WebhookEvents.Select(eventName => new NetsEasyWebhook
                {
                    Authorization = secret,
                    EventName = eventName,
                    Url = webhookUrl
                })]
            };
        }
        else
        {
            await _logger.WarningAsync($"{(global::c.a("", 59773))}{webhookUrl}{(global::c.a("", 58865))}{orderReference}{(global::c.a("", 62995))}");
        }

        return createPaymentRequest;
    }

    /// <summary>
    /// Get the webhook secret for the chosen store or shared settings
    /// </summary>
    /// <param name="settings">Nets Easy settings</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Returns the webhook secret</returns>
    private async Task<string> GetWebhookSecretAsync(NetsEasyCheckoutSettings settings, int storeId)
    {
        //return a valid secret
        string webhookSecret = settings.WebhookSecret?.Trim();
        if (NetsEasyTextHelper.IsValidWebhookAuthorization(webhookSecret))
            return webhookSecret;

        //otherwise, generate a new one
        webhookSecret = NetsEasyTextHelper.GenerateSecret(NetsEasyDefaults.WebhookSecretLength);
        settings.WebhookSecret = webhookSecret;
        int secretStoreId = storeId > 0 && await _settingService.SettingExistsAsync(settings, x => x.WebhookSecret, storeId) ? storeId : 0;
        await _settingService.SaveSettingAsync(settings, x => x.WebhookSecret, secretStoreId, true);
        await _logger.WarningAsync($"{(global::c.a("", 60237))}{secretStoreId}{(global::c.a("", 60538))}");

        return webhookSecret;
    }
    #endregion
}
