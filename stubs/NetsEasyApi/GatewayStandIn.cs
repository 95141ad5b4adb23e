// Stand-in of the Nets Easy payment gateway: the REST API v1 calls the plug-in makes (create, get, charge,
// refund a charge, refund a payment, cancel, reference information) with payments kept in memory, and the
// hosted payment page where a customer pays with the card details typed in, or cancels. Merchants (a test and
// a live one) come from the configuration; a request for a host that starts with "test." is a test-environment call.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace NetsEasyApi;

public record Merchant(bool Test, string SecretKey, string CheckoutKey);

public class Charge
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public long Amount { get; init; }
    public long Refunded { get; set; }
    public DateTime Created { get; init; } = DateTime.UtcNow;
}

public class Payment
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public Merchant Merchant { get; init; }
    public long Amount { get; init; }
    public string Currency { get; init; }
    public string Reference { get; set; }
    public string MyReference { get; init; }
    public string ReturnUrl { get; init; }
    public string CancelUrl { get; init; }
    public string CheckoutUrl { get; set; }
    public bool ChargeOnPay { get; init; }
    public DateTime Created { get; init; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; init; }
    public DateTime? Terminated { get; set; }
    public long Reserved { get; set; }
    public string MaskedPan { get; set; }
    public string ExpiryDate { get; set; }
    public string CardBrand { get; set; }
    public long Cancelled { get; set; }
    public List<Charge> Charges { get; } = new();
    public List<JsonObject> Refunds { get; } = new();
    public long Charged => Charges.Sum(c => c.Amount);
    public long RefundedTotal => Charges.Sum(c => c.Refunded);
}

public static class GatewayStandIn
{
    /// <summary>
    /// Payments are kept only in this process's memory and are lost when it stops, unlike the real
    /// gateway, which keeps them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Payment> Payments = new();
    private static readonly ConcurrentDictionary<string, string> IdempotentAnswers = new();
    private static readonly object Lock = new();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(o => o.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        var app = builder.Build();
        var merchants = new[] { "Test", "Live" }
            .Select(name => new Merchant(name == "Test", app.Configuration[$"Merchants:{name}:SecretKey"], app.Configuration[$"Merchants:{name}:CheckoutKey"]))
            .ToList();

        Merchant Authenticate(HttpContext context)
        {
            var key = context.Request.Headers.Authorization.ToString().Trim();
            var test = context.Request.Host.Host.StartsWith("test.", StringComparison.OrdinalIgnoreCase);
            return merchants.FirstOrDefault(m => m.Test == test && !string.IsNullOrEmpty(m.SecretKey) && m.SecretKey == key);
        }

        // Runs a call of a merchant on one of its payments: 401 for an unknown key, 404 for an unknown payment.
        IResult OnPayment(HttpContext context, string paymentId, Func<Merchant, Payment, IResult> call)
        {
            var merchant = Authenticate(context);
            if (merchant == null)
                return Results.StatusCode(401);
            if (!Payments.TryGetValue(paymentId, out var payment) || payment.Merchant != merchant)
                return Results.Json(new { message = $"Payment with id {paymentId} was not found." }, statusCode: 404);
            lock (Lock)
                return call(merchant, payment);
        }

        // Answers a repeated Idempotency-Key with the first answer.
        IResult Idempotent(HttpContext context, string scope, Func<JsonObject> call)
        {
            var key = context.Request.Headers["Idempotency-Key"].ToString();
            if (!string.IsNullOrEmpty(key) && IdempotentAnswers.TryGetValue(scope + "|" + key, out var answer))
                return Results.Content(answer, "application/json", statusCode: 201);
            var result = call();
            if (result["errors"] != null)
                return Results.Content(result.ToJsonString(), "application/json", statusCode: 400);
            if (!string.IsNullOrEmpty(key))
                IdempotentAnswers[scope + "|" + key] = result.ToJsonString();
            return Results.Content(result.ToJsonString(), "application/json", statusCode: 201);
        }

        string HostedPageBase() => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()
            .Addresses.First(a => a.StartsWith("https://")).TrimEnd('/');

        app.MapPost("/v1/payments", async context =>
        {
            var merchant = Authenticate(context);
            if (merchant == null)
            {
                context.Response.StatusCode = 401;
                return;
            }

            var body = await ReadBodyAsync(context);
            var order = body?["order"];
            var checkout = body?["checkout"];
            var amount = order?["amount"]?.GetValue<long>() ?? 0;
            var itemsTotal = order?["items"]?.AsArray().Sum(i => i?["grossTotalAmount"]?.GetValue<long>() ?? 0) ?? 0;
            var returnUrl = (string)checkout?["returnUrl"];
            var checkoutUrl = (string)checkout?["url"];
            var error = amount <= 0 ? ("order.amount", "Amount must be greater than 0.")
                : itemsTotal != amount ? ("order.items", $"The sum of the items' gross total amounts ({itemsTotal}) must equal the order amount ({amount}).")
                : string.IsNullOrWhiteSpace((string)order["currency"]) ? ("order.currency", "Currency is required.")
                : string.IsNullOrWhiteSpace(returnUrl) && string.IsNullOrWhiteSpace(checkoutUrl) ? ("checkout.url", "Either checkout.url or checkout.returnUrl is required.")
                : default;
            if (error != default)
            {
                await Results.Json(Errors(error.Item1, error.Item2), statusCode: 400).ExecuteAsync(context);
                return;
            }

            var payment = new Payment
            {
                Merchant = merchant,
                Amount = amount,
                Currency = ((string)order["currency"]).ToUpperInvariant(),
                Reference = (string)order["reference"],
                MyReference = (string)body["myReference"],
                ReturnUrl = returnUrl,
                CancelUrl = (string)checkout["cancelUrl"],
                CheckoutUrl = checkoutUrl,
                ChargeOnPay = (bool?)checkout["charge"] ?? false,
                ExpiresAt = DateTime.TryParse((string)checkout["expiresAt"], out var expires) ? expires.ToUniversalTime() : DateTime.UtcNow.AddHours(1)
            };
            Payments[payment.Id] = payment;
            var hosted = string.IsNullOrWhiteSpace(returnUrl) ? null : $"{HostedPageBase()}/hpp/{payment.Id}";
            await Results.Json(new { paymentId = payment.Id, hostedPaymentPageUrl = hosted }, statusCode: 201).ExecuteAsync(context);
        });

        app.MapGet("/v1/payments/{paymentId}", (HttpContext context, string paymentId) =>
            OnPayment(context, paymentId, (_, payment) => Results.Json(new JsonObject { ["payment"] = ToJson(payment) })));

        app.MapPost("/v1/payments/{paymentId}/charges", async (HttpContext context, string paymentId) =>
        {
            var amount = (await ReadBodyAsync(context))?["amount"]?.GetValue<long>() ?? 0;
            return OnPayment(context, paymentId, (_, payment) => Idempotent(context, "charge|" + paymentId, () =>
            {
                var open = payment.Reserved - payment.Charged - payment.Cancelled;
                if (amount <= 0 || amount > open)
                    return Errors("amount", $"Amount {amount} is not between 1 and the open reserved amount {open}.");
                var charge = new Charge { Amount = amount };
                payment.Charges.Add(charge);
                return new JsonObject { ["chargeId"] = charge.Id };
            }));
        });

        app.MapPost("/v1/charges/{chargeId}/refunds", async (HttpContext context, string chargeId) =>
        {
            var amount = (await ReadBodyAsync(context))?["amount"]?.GetValue<long>() ?? 0;
            var payment = Payments.Values.FirstOrDefault(p => p.Charges.Any(c => c.Id == chargeId));
            if (payment == null)
                return Authenticate(context) == null ? Results.StatusCode(401) : Results.Json(new { message = $"Charge with id {chargeId} was not found." }, statusCode: 404);
            return OnPayment(context, payment.Id, (_, _) => Idempotent(context, "refund|" + chargeId, () =>
                Refund(payment, payment.Charges.Where(c => c.Id == chargeId).ToList(), amount)));
        });

        app.MapPost("/v1/payments/{paymentId}/refunds", async (HttpContext context, string paymentId) =>
        {
            var amount = (await ReadBodyAsync(context))?["amount"]?.GetValue<long>() ?? 0;
            return OnPayment(context, paymentId, (_, payment) => Idempotent(context, "refund|" + paymentId, () =>
                Refund(payment, payment.Charges, amount)));
        });

        app.MapPost("/v1/payments/{paymentId}/cancels", async (HttpContext context, string paymentId) =>
        {
            var amount = (await ReadBodyAsync(context))?["amount"]?.GetValue<long>() ?? 0;
            return OnPayment(context, paymentId, (_, payment) =>
            {
                var open = payment.Reserved - payment.Charged - payment.Cancelled;
                if (payment.Charged > 0 || amount <= 0 || amount > open)
                    return Results.Json(Errors("amount", $"Amount {amount} cannot be cancelled: open reserved amount {open}, charged {payment.Charged}."), statusCode: 400);
                payment.Cancelled += amount;
                return Results.NoContent();
            });
        });

        app.MapPut("/v1/payments/{paymentId}/referenceinformation", async (HttpContext context, string paymentId) =>
        {
            var body = await ReadBodyAsync(context);
            return OnPayment(context, paymentId, (_, payment) =>
            {
                payment.Reference = (string)body?["reference"] ?? payment.Reference;
                payment.CheckoutUrl = (string)body?["checkoutUrl"] ?? payment.CheckoutUrl;
                return Results.NoContent();
            });
        });

        // The embedded checkout's script: it shows, in the merchant's container, a link to the payment page.
        app.MapGet("/v1/checkout.js", () => Results.Content("""
            (function () {
                var base = document.currentScript.src.replace(/\/v1\/checkout\.js.*$/, '');
                window.Dibs = { Checkout: function (options) {
                    var link = document.createElement('a');
                    link.id = 'nets-easy-pay'; link.textContent = 'Pay with Nets Easy';
                    link.href = base + '/hpp/' + options.paymentId + '?language=' + encodeURIComponent(options.language || '');
                    document.getElementById(options.containerId).appendChild(link);
                    this.on = function () { };
                } };
            })();
            """, "text/javascript"));

        // The hosted payment page (also the page an embedded payment is paid at): the payer types a card number and
        // its expiry; a malformed one is refused on the page and nothing is paid.
        IResult Page(Payment payment, string language, string message = null)
        {
            var state = payment.Terminated.HasValue ? "cancelled" : payment.Reserved > 0 ? "paid" : "open";
            var html = $"<!DOCTYPE html><html lang=\"{WebUtility.HtmlEncode(language ?? "en")}\"><head><title>Nets Easy stand-in</title></head><body>"
                + $"<h1>Nets Easy stand-in: payment</h1><p>Payment <span id=\"paymentId\">{payment.Id}</span> of <b id=\"amount\">{payment.Amount / 100m:0.00} {payment.Currency}</b>, "
                + $"reference {WebUtility.HtmlEncode(payment.Reference)}, language {WebUtility.HtmlEncode(language ?? "")}: <span id=\"state\">{state}</span></p>"
                + (message == null ? "" : $"<p id=\"error\">{WebUtility.HtmlEncode(message)}</p>")
                + (state == "open" ? $"<form method=\"post\" action=\"/hpp/{payment.Id}/pay?language={WebUtility.UrlEncode(language ?? "")}\">"
                    + "<label>Card number <input id=\"cardNumber\" name=\"cardNumber\" autocomplete=\"cc-number\"></label> "
                    + "<label>Expiry (MMYY) <input id=\"expiry\" name=\"expiry\" autocomplete=\"cc-exp\"></label> "
                    + $"<button id=\"pay\">Pay</button></form><form method=\"post\" action=\"/hpp/{payment.Id}/cancel\"><button id=\"cancel\">Cancel</button></form>" : "")
                + "</body></html>";
            return Results.Content(html, "text/html", statusCode: message == null ? 200 : 400);
        }

        app.MapGet("/hpp/{paymentId}", (string paymentId, string language) =>
            Payments.TryGetValue(paymentId, out var payment) ? Page(payment, language) : Results.NotFound());

        app.MapPost("/hpp/{paymentId}/pay", async (HttpContext context, string paymentId, string language) =>
        {
            if (!Payments.TryGetValue(paymentId, out var payment))
                return Results.NotFound();
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            var number = form?["cardNumber"].ToString().Replace(" ", "") ?? "";
            var expiry = form?["expiry"].ToString().Replace("/", "").Trim() ?? "";
            // The card check tests only the length, that every character is a digit, and that the
            // month is 1 to 12. No checksum, expiry year or funds are checked, so any such number
            // reserves the full amount, unlike the real gateway, which has the card authorized by
            // its issuer.
            if (number.Length is < 12 or > 19 || !number.All(char.IsAsciiDigit)
                || expiry.Length != 4 || !expiry.All(char.IsAsciiDigit) || int.Parse(expiry[..2]) is < 1 or > 12)
                return Page(payment, language, "The card was refused: enter a card number of 12 to 19 digits and its expiry as MMYY.");
            lock (Lock)
            {
                if (payment.Reserved == 0 && !payment.Terminated.HasValue)
                {
                    payment.Reserved = payment.Amount;
                    payment.MaskedPan = number[..6] + new string('*', number.Length - 10) + number[^4..];
                    payment.ExpiryDate = expiry;
                    payment.CardBrand = number[0] switch { '4' => "Visa", '5' => "MasterCard", _ => "Card" };
                    if (payment.ChargeOnPay)
                        payment.Charges.Add(new Charge { Amount = payment.Amount });
                }
            }

            return Results.Redirect(WithPaymentId(payment.ReturnUrl ?? payment.CheckoutUrl, payment.Id));
        });

        app.MapPost("/hpp/{paymentId}/cancel", (string paymentId) =>
        {
            if (!Payments.TryGetValue(paymentId, out var payment))
                return Results.NotFound();
            lock (Lock)
                payment.Terminated ??= payment.Reserved == 0 ? DateTime.UtcNow : null;
            return Results.Redirect(payment.CancelUrl ?? WithPaymentId(payment.CheckoutUrl, payment.Id));
        });

        LicenceServerStandIn.Map(app);
        return app;
    }

    private static JsonObject Refund(Payment payment, List<Charge> charges, long amount)
    {
        var refundable = charges.Sum(c => c.Amount - c.Refunded);
        if (charges.Count == 0 || amount <= 0 || amount > refundable)
            return Errors("amount", $"Amount {amount} is not between 1 and the refundable amount {refundable}.");
        var refundId = Guid.NewGuid().ToString("N");
        var rest = amount;
        foreach (var charge in charges)
        {
            var part = Math.Min(rest, charge.Amount - charge.Refunded);
            charge.Refunded += part;
            rest -= part;
        }

        // The refund is recorded as Completed at once, whereas the real Nets Easy API processes
        // refunds asynchronously and can first report them as Pending.
        payment.Refunds.Add(new JsonObject
        {
            ["refundId"] = refundId, ["amount"] = amount, ["state"] = "Completed", ["lastUpdated"] = DateTime.UtcNow.ToString("O")
        });
        return new JsonObject { ["refundId"] = refundId };
    }

    private static JsonObject ToJson(Payment payment)
    {
        var summary = new JsonObject();
        foreach (var (name, value) in new[] { ("reservedAmount", payment.Reserved), ("chargedAmount", payment.Charged), ("refundedAmount", payment.RefundedTotal), ("cancelledAmount", payment.Cancelled) })
            if (value > 0)
                summary[name] = value;

        var json = new JsonObject
        {
            ["paymentId"] = payment.Id,
            ["summary"] = summary,
            ["orderDetails"] = new JsonObject { ["amount"] = payment.Amount, ["currency"] = payment.Currency, ["reference"] = payment.Reference },
            ["checkout"] = new JsonObject { ["url"] = payment.CheckoutUrl ?? payment.ReturnUrl, ["cancelUrl"] = payment.CancelUrl },
            ["created"] = payment.Created.ToString("O"),
            ["expiresAt"] = payment.ExpiresAt.ToString("O"),
            ["myReference"] = payment.MyReference,
            ["charges"] = new JsonArray(payment.Charges.Select(c => (JsonNode)new JsonObject
            {
                ["chargeId"] = c.Id, ["amount"] = c.Amount, ["created"] = c.Created.ToString("O")
            }).ToArray()),
            ["refunds"] = new JsonArray(payment.Refunds.Select(r => r.DeepClone()).ToArray())
        };
        if (payment.Terminated.HasValue)
            json["terminated"] = payment.Terminated.Value.ToString("O");
        if (payment.Reserved > 0)
            json["paymentDetails"] = new JsonObject
            {
                ["paymentType"] = "CARD", ["paymentMethod"] = payment.CardBrand,
                ["cardDetails"] = new JsonObject { ["maskedPan"] = payment.MaskedPan, ["expiryDate"] = payment.ExpiryDate }
            };
        return json;
    }

    private static JsonObject Errors(string field, string message) =>
        new() { ["errors"] = new JsonObject { [field] = new JsonArray(message) } };

    private static string WithPaymentId(string url, string paymentId) =>
        url + (url.Contains('?') ? "&" : "?") + "paymentId=" + paymentId;

    private static async Task<JsonNode> ReadBodyAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The server certificate is self-signed, unlike the real gateway's publicly trusted one, so a
    /// client must be set up to accept it before calls succeed.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
