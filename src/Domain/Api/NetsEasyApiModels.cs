/*
 * Converts shop decimal prices to and from whole minor units (amount × 100) and checks currency
 * codes against the plugin's supported list. It also defines the Newtonsoft.Json request and
 * response shapes for creating, charging and cancelling a payment. The DTO amount fields are int,
 * so a decimal goes to long through ToMinorUnits and then to int through ToInt32, which throws
 * NetsEasyException instead of wrapping. Properties marked NullValueHandling.Ignore are left out
 * of the JSON when null; the rest are always written.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;

/// <summary>
/// Monetary amounts at the Nets boundary are whole minor units. nopCommerce prices are decimal.
/// </summary>
public static class NetsEasyAmount
{
    public static bool IsSupportedCurrency(string currencyCode)
    {
        // Null becomes empty and surrounding whitespace is removed, so " sek " is matched
        // case-insensitively, while empty or whitespace-only input returns false without
        // consulting the list.
        var normalized = (currencyCode ?? "").Trim();
        return normalized.Length > 0 && NetsEasyDefaults.SupportedCurrencies.Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    public static long ToMinorUnits(decimal amount)
    {
        // Rounds half away from zero before the cast: 12.345 → 1234.5 → 1235, and -0.005 → -0.5 →
        // -1.
        return (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
    }

    public static decimal FromMinorUnits(long minor)
    {
        // Dividing by the decimal literal 100m keeps cents exact: 1235 → 12.35.
        return minor / 100m;
    }

    public static string Format(long minor, string currencyCode)
    {
        // The invariant culture always gives a dot and two decimals: Format(1235, " sek") → "12.35
        // SEK", and with a null currency the outer Trim drops the trailing space, giving "12.35".
        return (FromMinorUnits(minor).ToString("0.00", CultureInfo.InvariantCulture)
                + " " + (currencyCode ?? "").Trim().ToUpperInvariant()).Trim();
    }

    /// <summary>
    /// JSON amounts must stay inside the int32 range.
    /// </summary>
    public static int ToInt32(long minor)
    {
        // A value such as 3,000,000,000 minor units throws here instead of turning negative in the
        // unchecked int cast.
        if (minor is > int.MaxValue or < int.MinValue)
        {
            throw new NetsEasyException($"Amount {minor} is outside the Nets Easy integer range.");
        }

        return (int)minor;
    }
}

/// <summary>
/// Root body for creating a payment: order and checkout are always serialized, and the other
/// sections are dropped when null.
/// </summary>
public class NetsEasyCreatePaymentRequest
{
    [Newtonsoft.Json.JsonProperty("order")]
    public NetsEasyOrder Order { get; set; }

    [Newtonsoft.Json.JsonProperty("checkout")]
    public NetsEasyCheckoutSection Checkout { get; set; }

    [Newtonsoft.Json.JsonProperty("notifications", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public NetsEasyNotifications Notifications { get; set; }

    [Newtonsoft.Json.JsonProperty("myReference", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string MyReference { get; set; }

    [Newtonsoft.Json.JsonProperty("paymentMethodsConfiguration", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<NetsEasyPaymentMethodConfiguration> PaymentMethodsConfiguration { get; set; }
}

public class NetsEasyOrder
{
    [Newtonsoft.Json.JsonProperty("items")]
    public List<NetsEasyOrderItem> Items { get; set; }

    [Newtonsoft.Json.JsonProperty("amount")]
    public int Amount { get; set; }

    [Newtonsoft.Json.JsonProperty("currency")]
    public string Currency { get; set; }

    [Newtonsoft.Json.JsonProperty("reference", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string Reference { get; set; }
}

public class NetsEasyOrderItem
{
    [Newtonsoft.Json.JsonProperty("reference")]
    public string Reference { get; set; }

    [Newtonsoft.Json.JsonProperty("name")]
    public string Name { get; set; }

    /// <summary>
    /// Quantity is decimal, so fractional quantities are carried as-is while every money field
    /// stays a whole int.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("quantity")]
    public decimal Quantity { get; set; }

    [Newtonsoft.Json.JsonProperty("unit")]
    public string Unit { get; set; }

    /// <summary>
    /// UnitPrice and the amount fields below are int in the JSON, so a long from ToMinorUnits has
    /// to be narrowed, which ToInt32 does with a range check.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("unitPrice")]
    public int UnitPrice { get; set; }

    [Newtonsoft.Json.JsonProperty("taxRate")]
    public int TaxRate { get; set; }

    [Newtonsoft.Json.JsonProperty("taxAmount")]
    public int TaxAmount { get; set; }

    [Newtonsoft.Json.JsonProperty("grossTotalAmount")]
    public int GrossTotalAmount { get; set; }

    [Newtonsoft.Json.JsonProperty("netTotalAmount")]
    public int NetTotalAmount { get; set; }
}

/// <summary>
/// Body of a Charge call: optional per-items line amounts plus the final-charge flag.
/// </summary>
public class NetsEasyChargeRequest
{
    /// <summary>
    /// Amount is a non-nullable int, so it is always written, and zero is sent as 0.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("amount")]
    public int Amount { get; set; }

    [Newtonsoft.Json.JsonProperty("orderItems", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<NetsEasyOrderItem> OrderItems { get; set; }

    /// <summary>
    /// Being bool?, a null FinalCharge leaves the flag out of the body, while false is sent
    /// explicitly.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("finalCharge", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public bool? FinalCharge { get; set; }

    [Newtonsoft.Json.JsonProperty("myReference", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public string MyReference { get; set; }
}

/// <summary>
/// Body of a Cancel call.
/// </summary>
public class NetsEasyCancelRequest
{
    [Newtonsoft.Json.JsonProperty("amount")]
    public int Amount { get; set; }

    [Newtonsoft.Json.JsonProperty("orderItems", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public List<NetsEasyOrderItem> OrderItems { get; set; }
}

public class NetsEasyChargeResponse
{
    [Newtonsoft.Json.JsonProperty("chargeId")]
    public string ChargeId { get; set; }

    /// <summary>
    /// The invoice is kept as a raw JObject, so any shape Nets returns deserializes without a typed
    /// model.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("invoice")]
    public Newtonsoft.Json.Linq.JObject Invoice { get; set; }
}
