/*
 * JSON shapes for the checkout part of a payment request: page settings, consumer data, consumer
 * type, appearance, webhook registrations and payment-method switches. NetsEasyCheckoutSection
 * holds the consumer, consumer-type and appearance objects. The consumer in turn holds the phone,
 * person, company and address objects. Properties marked NullValueHandling.Ignore drop their key
 * from the JSON when null, while the others are written as an explicit null. Nullable bools keep
 * three states, so "not set" stays distinct from false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api
{
    public class NetsEasyCheckoutSection
    {
        /// <summary>
        /// No null handling here, so an unset value is written as "integrationType": null rather
        /// than left out.
        /// </summary>
        [JsonProperty("integrationType")]
        public string IntegrationType { get; set; }

        [JsonProperty("url", NullValueHandling = NullValueHandling.Ignore)]
        public string Url { get; set; }

        [JsonProperty("returnUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string ReturnUrl { get; set; }

        [JsonProperty("cancelUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string CancelUrl { get; set; }

        /// <summary>
        /// Always written, so a null TermsUrl goes out as an explicit JSON null.
        /// </summary>
        [JsonProperty("termsUrl")]
        public string TermsUrl { get; set; }

        /// <summary>
        /// Null leaves the key out entirely, while true or false is sent as given; PublicDevice and
        /// MerchantHandlesConsumerData follow the same rule.
        /// </summary>
        [JsonProperty("charge", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Charge { get; set; }

        [JsonProperty("publicDevice", NullValueHandling = NullValueHandling.Ignore)]
        public bool? PublicDevice { get; set; }

        [JsonProperty("merchantHandlesConsumerData", NullValueHandling = NullValueHandling.Ignore)]
        public bool? MerchantHandlesConsumerData { get; set; }

        [JsonProperty("consumer", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyConsumer Consumer { get; set; }

        [JsonProperty("consumerType", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyConsumerType ConsumerType { get; set; }

        [JsonProperty("appearance", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyAppearance Appearance { get; set; }

        [JsonProperty("countryCode", NullValueHandling = NullValueHandling.Ignore)]
        public string CountryCode { get; set; }

        /// <summary>
        /// A plain string sent exactly as set, with no converter, unlike the DateTime? ExpiresAt on
        /// the create-payment reply, which passes through NetsEasyDateTimeConverter.
        /// </summary>
        [JsonProperty("expiresAt", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpiresAt { get; set; }
    }

    public class NetsEasyConsumer
    {
        [JsonProperty("reference", NullValueHandling = NullValueHandling.Ignore)]
        public string Reference { get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty("phoneNumber", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyPhoneNumber PhoneNumber { get; set; }

        /// <summary>
        /// PrivatePerson and Company are separate optional objects, and each is left out when null.
        /// </summary>
        [JsonProperty("privatePerson", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyPerson PrivatePerson { get; set; }

        [JsonProperty("company", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyCompany Company { get; set; }

        [JsonProperty("shippingAddress", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyAddress ShippingAddress { get; set; }

        [JsonProperty("billingAddress", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyAddress BillingAddress { get; set; }
    }

    public class NetsEasyPhoneNumber
    {
        /// <summary>
        /// Prefix and Number have no null handling, so a phone object with either one unset sends
        /// an explicit null for it.
        /// </summary>
        [JsonProperty("prefix")]
        public string Prefix { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }
    }

    public class NetsEasyPerson
    {
        [JsonProperty("firstName", NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; set; }

        [JsonProperty("lastName", NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }
    }

    public class NetsEasyCompany
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("contact", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyPerson Contact { get; set; }
    }

    public class NetsEasyAddress
    {
        /// <summary>
        /// AddressLine1, PostalCode, City and Country are always written; only AddressLine2 is
        /// dropped when null.
        /// </summary>
        [JsonProperty("addressLine1")]
        public string AddressLine1 { get; set; }

        [JsonProperty("addressLine2", NullValueHandling = NullValueHandling.Ignore)]
        public string AddressLine2 { get; set; }

        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }

        /// <summary>
        /// True when the lines Nets requires (address line 1, postal code, city, country) are all set.
        /// </summary>
        public bool AreValidAddressLines()
        {
            return !string.IsNullOrWhiteSpace(AddressLine1) && !string.IsNullOrWhiteSpace(PostalCode)
                && !string.IsNullOrWhiteSpace(City) && !string.IsNullOrWhiteSpace(Country);
        }
    }

    public class NetsEasyConsumerType
    {
        /// <summary>
        /// The verbatim identifier is needed because default is a C# keyword; the JSON key stays
        /// "default".
        /// </summary>
        [JsonProperty("default")]
        public string @default { get; set; }

        [JsonProperty("supportedTypes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> SupportedTypes { get; set; }
    }

    public class NetsEasyAppearance
    {
        [JsonProperty("displayOptions", NullValueHandling = NullValueHandling.Ignore)]
        public NetsEasyDisplayOptions DisplayOptions { get; set; }
    }

    public class NetsEasyDisplayOptions
    {
        [JsonProperty("showMerchantName", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ShowMerchantName { get; set; }

        [JsonProperty("showOrderSummary", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ShowOrderSummary { get; set; }
    }

    public class NetsEasyNotifications
    {
        /// <summary>
        /// Always written: a null list gives "webHooks": null and an empty list gives [].
        /// </summary>
        [JsonProperty("webHooks")]
        public List<NetsEasyWebhook> WebHooks { get; set; }
    }

    public class NetsEasyWebhook
    {
        [JsonProperty("eventName")]
        public string EventName { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// Sent with each webhook registration exactly as set; nothing here checks or formats it.
        /// </summary>
        [JsonProperty("authorization")]
        public string Authorization { get; set; }
    }

    public class NetsEasyPaymentMethodConfiguration
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Not nullable, so false is always written explicitly rather than omitted.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
