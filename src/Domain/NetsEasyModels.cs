using System.Globalization;
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;

/// <summary>
/// One Nets Easy payment attempt (a single Payment with PaymentId).
/// </summary>
public class NetsEasyPendingAttempt
{
    public string PaymentId { get; set; }

    public long AmountMinor { get; set; }

    public string Currency { get; set; }

    /// <summary>
    /// Exchange rate captured when the attempt was created.
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>
    /// Fingerprint of the customer cart used for the attempt.
    /// </summary>
    public string CartHash { get; set; }

    /// <summary>
    /// Hosted page URL; empty for embedded attempts.
    /// </summary>
    public string HostedPageUrl { get; set; }

    public string CheckoutUrl { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>
    /// Set when the payment was released.
    /// </summary>
    public DateTime? ReleasedUtc { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public bool IsEmbedded => string.IsNullOrEmpty(HostedPageUrl);

    [Newtonsoft.Json.JsonIgnore]
    public bool IsReleased => ReleasedUtc.HasValue;

    /// <summary>
    /// True while the stored expiry (minus a safety margin) has not passed.
    /// </summary>
    public bool IsOpenByStoredExpiry(DateTime utcNow)
    {
        return ExpiresAtUtc.HasValue
               && ExpiresAtUtc.Value > utcNow.AddMinutes(NetsEasyDefaults.ReuseAttemptMinMinutes);
    }

    /// <summary>
    /// Compact history row: (paymentId, amountMinor, currency, rate).
    /// </summary>
    public (string PaymentId, long AmountMinor, string Currency, string Rate) ToHistoryEntry()
    {
        return (
            PaymentId?.Trim() ?? "",
            AmountMinor,
            Currency,
            Rate > 0 ? Rate.ToString(CultureInfo.InvariantCulture) : null
        );
    }
}

/// <summary>
/// Everything needed to reuse, resume, confirm and link the Nets Easy payment of one nopCommerce order guid.
/// </summary>
public class NetsEasyPendingCheckout
{
    public int Version { get; set; } = 1;

    public NetsEasyPendingCheckout()
    {
        Previous = new List<NetsEasyPendingAttempt>();
    }

    public Guid OrderGuid { get; set; }

    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public int LanguageId { get; set; }

    public int CurrencyId { get; set; }

    /// <summary>
    /// The payment currently shown to the customer.
    /// </summary>
    public NetsEasyPendingAttempt Current { get; set; }

    /// <summary>
    /// Superseded payments, most recent first.
    /// </summary>
    public List<NetsEasyPendingAttempt> Previous { get; set; }

    private static bool SameId(string a, string b)
    {
        return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
               && Guid.TryParse(a.Trim(), out var x) && Guid.TryParse(b.Trim(), out var y) && x == y;
    }

    public NetsEasyPendingAttempt FindAttempt(string paymentId)
    {
        if (Current != null && SameId(Current.PaymentId, paymentId))
        {
            return Current;
        }

        return (Previous ?? new List<NetsEasyPendingAttempt>()).FirstOrDefault(a => a != null && SameId(a.PaymentId, paymentId));
    }

    /// <summary>
    /// Every attempt except the one that was paid.
    /// </summary>
    public IEnumerable<NetsEasyPendingAttempt> OtherAttempts(string paidPaymentId)
    {
        if (Current != null && !string.IsNullOrWhiteSpace(Current.PaymentId) && !SameId(Current.PaymentId, paidPaymentId))
        {
            yield return Current;
        }

        foreach (var attempt in Previous ?? new List<NetsEasyPendingAttempt>())
        {
            if (attempt != null && !string.IsNullOrWhiteSpace(attempt.PaymentId) && !SameId(attempt.PaymentId, paidPaymentId))
            {
                yield return attempt;
            }
        }
    }

    /// <summary>
    /// Demotes the current payment to Previous keeping the newest entries only.
    /// </summary>
    public void PushCurrent()
    {
        Previous ??= new List<NetsEasyPendingAttempt>();

        if (Current != null && !string.IsNullOrWhiteSpace(Current.PaymentId))
        {
            Previous.RemoveAll(a => a == null || SameId(a.PaymentId, Current.PaymentId));
            Previous.Insert(0, Current);
        }

        Current = null;

        if (Previous.Count > NetsEasyDefaults.PreviousPaymentsMax)
        {
            Previous.RemoveRange(NetsEasyDefaults.PreviousPaymentsMax, Previous.Count - NetsEasyDefaults.PreviousPaymentsMax);
        }
    }

    private static readonly Newtonsoft.Json.JsonSerializerSettings _serializerSettings =
        new Newtonsoft.Json.JsonSerializerSettings
        {
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc
        };

    /// <summary>
    /// Serializes the pending record prefixed with its own order guid, so it can be validated on read.
    /// </summary>
    public static string Serialize(NetsEasyPendingCheckout pending)
    {
        if (pending == null)
        {
            return null;
        }

        return pending.OrderGuid.ToString("D") + "|"
               + Newtonsoft.Json.JsonConvert.SerializeObject(pending, _serializerSettings);
    }

    /// <summary>
    /// Parses a stored record and drops attempts without a paymentId; null when unreadable or on guid mismatch.
    /// </summary>
    public static NetsEasyPendingCheckout Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            var separator = value.IndexOf('|');
            if (separator <= 0
                || !Guid.TryParse(value.Substring(0, separator), out var orderGuid)
                || orderGuid == Guid.Empty)
            {
                return null;
            }

            var pending = Newtonsoft.Json.JsonConvert.DeserializeObject<NetsEasyPendingCheckout>(
                value.Substring(separator + 1), _serializerSettings);

            if (pending == null || pending.OrderGuid != orderGuid)
            {
                return null;
            }

            pending.Previous ??= new List<NetsEasyPendingAttempt>();
            pending.Previous.RemoveAll(a => a == null || string.IsNullOrWhiteSpace(a.PaymentId));
            return pending;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Checkout page URLs handed to Nets Easy for redirect and embedded flows.
/// </summary>
public record NetsEasyCheckoutUrls(
    string ReturnUrl,
    string CancelUrl,
    string EmbeddedPageUrl);

/// <summary>
/// Outcome of the start-payment flow: a hosted page or embedded (paymentId) attempt, plus any
/// payment that is already completed.
/// </summary>
public class NetsEasyStartPaymentResult
{
    public NetsEasyPendingCheckout Pending { get; set; }

    public NetsEasyPendingAttempt Attempt { get; set; }

    public bool Reused { get; set; }

    /// <summary>
    /// Set when a payment of the guid was already completed.
    /// </summary>
    public NetsEasyPayment CompletedPayment { get; set; }
}
