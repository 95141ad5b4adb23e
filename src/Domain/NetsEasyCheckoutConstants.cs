/*
 * Defines the plugin's domain enums for integration type, order-creation timing, payment state and
 * transaction mode, along with the string constants exchanged with the gateway for integration
 * types, payment method types and webhook event names. Every enum member has an explicit value,
 * and some values leave gaps (0 and 10, 0 and 2). A stored number therefore keeps its meaning only
 * while each member keeps its value. The constant classes are static and hold only compile-time
 * strings.
 */
using System.Text.Json.Serialization;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain
{
    #region Enums

    /// <summary>
    /// Enum business key NetsEasyIntegrationType
    /// </summary>
    public enum NetsEasyIntegrationType
    {
        /// <summary>
        /// HostedPaymentPage
        /// </summary>
        HostedPaymentPage = 0,

        /// <summary>
        /// EmbeddedCheckout
        /// </summary>
        EmbeddedCheckout = 10

    }

    /// <summary>
    /// Enum business key CreateOrderMode
    /// </summary>
    public enum CreateOrderMode
    {
        /// <summary>
        /// BeforePayment
        /// </summary>
        BeforePayment = 0,

        /// <summary>
        /// AfterPayment
        /// </summary>
        AfterPayment = 2

    }

    /// <summary>
    /// Enum business key NetsEasyPaymentState
    /// </summary>
    public enum NetsEasyPaymentState
    {
        /// <summary>
        /// NotFound
        /// </summary>
        NotFound = 0,

        /// <summary>
        /// NotStarted
        /// </summary>
        NotStarted = 1,

        /// <summary>
        /// Expired
        /// </summary>
        Expired = 2,

        /// <summary>
        /// Reserved
        /// </summary>
        Reserved = 3,

        /// <summary>
        /// Charged
        /// </summary>
        Charged = 4,

        /// <summary>
        /// Cancelled
        /// </summary>
        Cancelled = 5

    }

    /// <summary>
    /// Enum business key TransactMode
    /// </summary>
    public enum TransactMode
    {
        /// <summary>
        /// Authorize
        /// </summary>
        Authorize = 0,

        /// <summary>
        /// AuthorizeAndCapture
        /// </summary>
        AuthorizeAndCapture = 2

    }

    #endregion
}

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    #region Constants

    /// <summary>
    /// Wire-format constants for NetsEasyIntegrationType.
    /// </summary>
    public static class NetsEasyIntegrationTypeCode
    {
        /// <summary>
        /// nameof yields the member's name, so this constant is "HostedPaymentPage", not the
        /// numeric value 0. Renaming the enum member renames the wire string with it.
        /// </summary>
        public const string HostedPaymentPage = nameof(Domain.NetsEasyIntegrationType.HostedPaymentPage);
        public const string EmbeddedCheckout = nameof(Domain.NetsEasyIntegrationType.EmbeddedCheckout);
    }

    /// <summary>
    /// Wire-format constants for NetsEasyPaymentType.
    /// </summary>
    public static class NetsEasyPaymentType
    {
        /// <summary>
        /// nameof of the constant itself compiles to "CARD" without evaluating anything, so the
        /// name and the value cannot drift apart.
        /// </summary>
        public const string CARD = nameof(CARD);
        public const string INVOICE = nameof(INVOICE);
        public const string A2A = nameof(A2A);
        public const string INSTALLMENT = nameof(INSTALLMENT);
        public const string WALLET = nameof(WALLET);
        /// <summary>
        /// A hyphen is not legal in a C# identifier, so this value is a literal and the constant's
        /// name differs from its string.
        /// </summary>
        public const string PREPAID_INVOICE = "PREPAID-INVOICE";
    }

    /// <summary>
    /// Wire-format constants for NetsEasyWebhookEventName.
    /// </summary>
    public static class NetsEasyWebhookEventName
    {
        // payment lifecycle
        public const string PaymentCreated = "payment.created";
        public const string ReservationCreated = "payment.reservation.created";
        /// <summary>
        /// The v2 name is a separate string from the plain event name, so an ordinal comparison
        /// matches only one of the two.
        /// </summary>
        public const string ReservationCreatedV2 = "payment.reservation.created.v2";
        public const string ReservationFailed = "payment.reservation.failed";
        public const string CheckoutCompleted = "payment.checkout.completed";

        // charges
        public const string ChargeCreated = "payment.charge.created";
        /// <summary>
        /// The charge events come in plain and v2 forms for both success and failure, giving four
        /// distinct strings to match.
        /// </summary>
        public const string ChargeCreatedV2 = "payment.charge.created.v2";
        public const string ChargeFailed = "payment.charge.failed";
        public const string ChargeFailedV2 = "payment.charge.failed.v2";

        // refunds
        public const string RefundInitiated = "payment.refund.initiated";
        public const string RefundInitiatedV2 = "payment.refund.initiated.v2";
        /// <summary>
        /// Initiated and completed are separate events for the same refund, so one refund can
        /// produce both notifications.
        /// </summary>
        public const string RefundCompleted = "payment.refund.completed";
        public const string RefundFailed = "payment.refund.failed";

        // cancels
        public const string CancelCreated = "payment.cancel.created";
        /// <summary>
        /// Cancel events have no v2 variants here, unlike charges and refunds.
        /// </summary>
        public const string CancelFailed = "payment.cancel.failed";
    }

    #endregion
}
