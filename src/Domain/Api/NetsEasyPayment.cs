/*
 * Models a payment as the service returns it: summary amounts, order details, charges, refunds and
 * checkout links. It also covers the refund request and reply, the reference-update request and
 * the webhook envelope. Amounts are integers, and ToString divides them by 100 for display. The
 * JsonIgnore helpers read from Summary and OrderDetails with 0 or null fallbacks, so callers need
 * no null checks. Parts the code does not model stay as raw JObject or JArray, and dates pass
 * through NetsEasyDateTimeConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api
{
    /// <summary>
    /// Wrapper root around a payment returned by Nets Easy.
    /// </summary>
    public class NetsEasyPaymentEnvelope
    {
        [JsonProperty("payment")]
        public NetsEasyPayment Payment { get; set; }
    }

    public class NetsEasyPayment
    {
        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("summary")]
        public NetsEasyPaymentSummary Summary { get; set; }

        /// <summary>
        /// Kept as a raw JObject; its fields are read by key.
        /// </summary>
        [JsonProperty("consumer")]
        public JObject Consumer { get; set; }

        [JsonProperty("paymentDetails")]
        public NetsEasyPaymentDetails PaymentDetails { get; set; }

        [JsonProperty("orderDetails")]
        public NetsEasyOrderDetails OrderDetails { get; set; }

        [JsonProperty("checkout")]
        public NetsEasyCheckoutDetails Checkout { get; set; }

        [JsonProperty("created")]
        [JsonConverter(typeof(NetsEasyDateTimeConverter))]
        public DateTime? Created { get; set; }

        [JsonProperty("expiresAt")]
        [JsonConverter(typeof(NetsEasyDateTimeConverter))]
        public DateTime? ExpiresAt { get; set; }

        [JsonProperty("terminated")]
        [JsonConverter(typeof(NetsEasyDateTimeConverter))]
        public DateTime? Terminated { get; set; }

        [JsonProperty("refunds")]
        public List<NetsEasyRefund> Refunds { get; set; }

        [JsonProperty("charges")]
        public List<NetsEasyCharge> Charges { get; set; }

        [JsonProperty("myReference")]
        public string MyReference { get; set; }

        [JsonProperty("paymentAccountReference")]
        public string PaymentAccountReference { get; set; }

        [JsonProperty("subscription")]
        public JObject Subscription { get; set; }

        [JsonProperty("unscheduledSubscription")]
        public JObject UnscheduledSubscription { get; set; }

        /// <summary>
        /// A missing summary and a missing amount field both yield 0, so they look the same as a
        /// real zero amount. Charged, Refunded and Cancelled behave the same way.
        /// </summary>
        [JsonIgnore]
        public long Reserved => Summary?.ReservedAmount ?? 0L;

        [JsonIgnore]
        public long Charged => Summary?.ChargedAmount ?? 0L;

        [JsonIgnore]
        public long Refunded => Summary?.RefundedAmount ?? 0L;

        [JsonIgnore]
        public long Cancelled => Summary?.CancelledAmount ?? 0L;

        /// <summary>
        /// Null when the payment carries no order details.
        /// </summary>
        [JsonIgnore]
        public string Currency => OrderDetails?.Currency;

        /// <summary>
        /// Id of the earliest created charge (charges without a creation date come last).
        /// </summary>
        [JsonIgnore]
        public string FirstChargeId =>
            Charges?
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.ChargeId))
                .OrderBy(c => c.Created ?? DateTime.MaxValue)
                .FirstOrDefault()
                ?.ChargeId;

        /// <summary>
        /// True when the payment contains a charge with this Nets Easy charge id (GUID, case-insensitive).
        /// </summary>
        public bool HasCharge(string chargeId)
        {
            // Blank input never matches any charge.
            if (string.IsNullOrWhiteSpace(chargeId))
                return false;

            // Ids are compared as parsed Guids, so case and format do not matter: a 32-digit form
            // without hyphens equals the hyphenated form. Input that is not a Guid returns false
            // even if a charge id has the same text.
            if (!Guid.TryParse(chargeId.Trim(), out var expected))
                return false;

            var list = Charges;
            // Charges that are null or whose id does not parse as a Guid are skipped.
            return list != null && list.Any(c => c != null &&
                Guid.TryParse(c.ChargeId?.Trim(), out var actual) && actual == expected);
        }

        public override string ToString()
        {
            // Example: Charged 12345, Reserved 20000 and currency "NOK" give "123.45/200.00 NOK".
            // A null currency leaves a trailing space.
            return (Charged / 100m).ToString("0.00", CultureInfo.InvariantCulture) + "/" + (Reserved / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + Currency;
        }
    }

    public class NetsEasyPaymentSummary
    {
        /// <summary>
        /// Absent fields stay null here; NetsEasyPayment turns them into 0.
        /// </summary>
        [JsonProperty("reservedAmount")]
        public long? ReservedAmount { get; set; }

        [JsonProperty("reservedSurchargeAmount")]
        public long? ReservedSurchargeAmount { get; set; }

        [JsonProperty("chargedAmount")]
        public long? ChargedAmount { get; set; }

        [JsonProperty("chargedSurchargeAmount")]
        public long? ChargedSurchargeAmount { get; set; }

        [JsonProperty("refundedAmount")]
        public long? RefundedAmount { get; set; }

        [JsonProperty("refundedSurchargeAmount")]
        public long? RefundedSurchargeAmount { get; set; }

        [JsonProperty("cancelledAmount")]
        public long? CancelledAmount { get; set; }

        [JsonProperty("cancelledSurchargeAmount")]
        public long? CancelledSurchargeAmount { get; set; }
    }

    public class NetsEasyPaymentDetails
    {
        [JsonProperty("paymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("paymentMethod")]
        public string PaymentMethod { get; set; }

        [JsonProperty("invoiceDetails")]
        public JObject InvoiceDetails { get; set; }

        [JsonProperty("cardDetails")]
        public NetsEasyCardDetails CardDetails { get; set; }
    }

    public class NetsEasyCardDetails
    {
        [JsonProperty("maskedPan")]
        public string MaskedPan { get; set; }

        [JsonProperty("expiryDate")]
        public string ExpiryDate { get; set; }
    }

    public class NetsEasyOrderDetails
    {
        /// <summary>
        /// Not nullable, so a missing amount reads as 0.
        /// </summary>
        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }
    }

    public class NetsEasyCheckoutDetails
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("cancelUrl")]
        public string CancelUrl { get; set; }
    }

    public class NetsEasyRefund
    {
        [JsonProperty("refundId")]
        public string RefundId { get; set; }

        /// <summary>
        /// A long, like the charge amount, while the refund request below carries an int.
        /// </summary>
        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("surchargeAmount")]
        public long? SurchargeAmount { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("lastUpdated")]
        [JsonConverter(typeof(NetsEasyDateTimeConverter))]
        public DateTime? LastUpdated { get; set; }

        [JsonProperty("orderItems")]
        public JArray OrderItems { get; set; }
    }

    public class NetsEasyCharge
    {
        [JsonProperty("chargeId")]
        public string ChargeId { get; set; }

        [JsonProperty("amount")]
        public long Amount { get; set; }

        [JsonProperty("surchargeAmount")]
        public long? SurchargeAmount { get; set; }

        [JsonProperty("created")]
        [JsonConverter(typeof(NetsEasyDateTimeConverter))]
        public DateTime? Created { get; set; }

        [JsonProperty("orderItems")]
        public JArray OrderItems { get; set; }
    }

    /// <summary>
    /// Both fields are always written, null included.
    /// </summary>
    public class NetsEasyReferenceInformationRequest
    {
        [JsonProperty("checkoutUrl")]
        public string CheckoutUrl { get; set; }

        [JsonProperty("reference")]
        public string Reference { get; set; }
    }

    public class NetsEasyRefundRequest
    {
        /// <summary>
        /// An int, so the largest amount this request can carry is 2,147,483,647.
        /// </summary>
        [JsonProperty("amount")]
        public int Amount { get; set; }

        /// <summary>
        /// Left out when null; MyReference behaves the same way.
        /// </summary>
        [JsonProperty("orderItems", NullValueHandling = NullValueHandling.Ignore)]
        public List<NetsEasyOrderItem> OrderItems { get; set; }

        [JsonProperty("myReference", NullValueHandling = NullValueHandling.Ignore)]
        public string MyReference { get; set; }
    }

    public class NetsEasyRefundResponse
    {
        [JsonProperty("refundId")]
        public string RefundId { get; set; }
    }

    /// <summary>Generic Nets Easy webhook envelope (the <c>data</c> payload is event-specific).</summary>
    public class NetsEasyWebhookEvent
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// JToken accepts either a number or a string; MerchantNumber is handled the same way.
        /// </summary>
        [JsonProperty("merchantId")]
        public JToken MerchantId { get; set; }

        [JsonProperty("merchantNumber")]
        public JToken MerchantNumber { get; set; }

        /// <summary>
        /// Kept as raw text and not passed through NetsEasyDateTimeConverter.
        /// </summary>
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        /// <summary>
        /// The verbatim identifier is needed because event is a C# keyword; the JSON key is
        /// "event".
        /// </summary>
        [JsonProperty("event")]
        public string @event { get; set; }

        [JsonProperty("data")]
        public JObject Data { get; set; }

        /// <summary>
        /// Null when Data or its paymentId key is missing; otherwise ToString gives the token's
        /// text. MyReference reads its key the same way.
        /// </summary>
        [JsonIgnore]
        public string PaymentId => Data?["paymentId"]?.ToString();

        [JsonIgnore]
        public string MyReference => Data?["myReference"]?.ToString();
    }
}
