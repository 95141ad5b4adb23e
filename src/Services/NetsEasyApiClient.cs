/*
 * Wraps the Nets Easy REST API for the payment plugin: each public method checks its arguments,
 * builds a relative path with escaped ids and hands off to SendAsync. SendAsync is the one place
 * that authenticates, serializes, sends, logs and either deserializes the reply or throws. The
 * test or live base URL is chosen on every call from the settings passed in, so one instance can
 * serve both modes. Debug output goes to ZENDATRALogger only when showDebugInfo was set at
 * construction. HTTP failures, timeouts and unreadable replies all surface as NetsEasyException,
 * with error bodies interpreted by ParseError.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Http;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    /// <summary>
    /// Thin HTTP client around the Nets Easy REST API. Every call is authenticated with the
    /// secret key passed through the <c>Authorization</c> header.
    /// </summary>
    public class NetsEasyApiClient : INetsEasyApiClient
    {
        /// <summary>
        /// Used for both outgoing bodies and responses: nulls are left out of request JSON, and
        /// DateParseHandling.None keeps date-like strings in responses as plain strings instead of
        /// converting them to DateTime.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateParseHandling = DateParseHandling.None
        };

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        /// <summary>
        /// Read once in the constructor, so later changes to the setting do not reach an existing
        /// instance.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        public NetsEasyApiClient(IHttpClientFactory httpClientFactory,
            ILogger logger,
            NetsEasyCheckoutSettings netsEasyCheckoutSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _showDebugInfo = netsEasyCheckoutSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes a debug message through the plugin logger. No-op if debug info is disabled
        /// or the logger is unavailable.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger is not null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private static string BaseUrl(NetsEasyCheckoutSettings settings)
        {
            // The trailing slash is trimmed because SendAsync joins with its own "/" after
            // removing leading slashes from the path, so base "…/" plus "/v1/payments" still
            // yields a single slash between them.
            return (NetsEasyKeys.IsTestMode(settings) ? NetsEasyDefaults.TestApiBaseUrl : NetsEasyDefaults.LiveApiBaseUrl).TrimEnd('/');
        }

        private static void EnsureKey(NetsEasyCheckoutSettings settings)
        {
            // The null-conditional makes a null settings object fail the same way as a blank key,
            // as a 401 NetsEasyException raised before any request is built.
            if (string.IsNullOrWhiteSpace(settings?.SecretKey))
                throw new NetsEasyException(401, "Nets Easy API key is missing.", null, null);
        }

        private static string EncodeSegment(string value, string paramName)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new NetsEasyException(400, "An invalid " + paramName + " was used to address the Nets Easy API.", null, null);

            // Blank ids fail with a 400 before any network call; otherwise the id is trimmed and
            // escaped so a value containing "/" or "?" stays one path segment instead of changing
            // the route.
            return Uri.EscapeDataString(value.Trim());
        }

        private static string TrimAndTruncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            value = value.Trim();

            // For example, a 70-character key after trimming keeps its first 64 characters; null
            // or empty input comes back unchanged.
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        private static string BuildRequestLogMessage(object body, string json)
        {
            // Webhook request headers may carry a secret, so their values are masked before logging.
            var createRequest = body as NetsEasyCreatePaymentRequest;
            // Only create-payment requests with at least one webhook are rewritten; every other
            // body is logged exactly as serialized.
            if (createRequest == null || createRequest.Notifications?.WebHooks == null || !createRequest.Notifications.WebHooks.Any())
                return json;

            try
            {
                // Works on a parsed copy of the serialized JSON, so the request object and the
                // JSON actually sent stay untouched; the path matches elements of any array named
                // webHooks at any depth.
                var root = JObject.Parse(json);
                //Go find all webhook registrations and redact their authorization before logging.
                foreach (var webHook in root.SelectTokens("$..webHooks[*]").OfType<JObject>())
                {
                    if (webHook["authorization"] != null)
                        webHook["authorization"] = "*****";
                }

                return root.ToString(Formatting.None);
            }
            catch
            {
                // Mask anyway if redaction fails for any reason.
                return "<webhook request stripped, shows secret request headers>";
            }
        }

        public virtual async Task<NetsEasyCreatePaymentResponse> CreatePaymentAsync(NetsEasyCreatePaymentRequest request, NetsEasyCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // No idempotency key is passed here, so creation requests carry no Idempotency-Key
            // header.
            return await SendAsync<NetsEasyCreatePaymentResponse>(HttpMethod.Post, "/v1/payments", request, settings);
        }

        public virtual async Task<NetsEasyPayment> GetPaymentAsync(string paymentId, NetsEasyCheckoutSettings settings)
        {
            var path = "/v1/payments/" + EncodeSegment(paymentId, nameof(paymentId));
            // The payment comes wrapped in an envelope; an empty success body makes SendAsync
            // return null, which is passed on as a null payment.
            var envelope = await SendAsync<NetsEasyPaymentEnvelope>(HttpMethod.Get, path, null, settings);

            return envelope?.Payment;
        }

        public virtual async Task<NetsEasyChargeResponse> ChargeAsync(string paymentId, NetsEasyChargeRequest request, NetsEasyCheckoutSettings settings, string idempotencyKey)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var path = "/v1/payments/" + EncodeSegment(paymentId, nameof(paymentId)) + "/charges";

            // A non-blank idempotency key is sent as the Idempotency-Key header, trimmed and cut
            // to 64 characters; a blank one sends no header.
            return await SendAsync<NetsEasyChargeResponse>(HttpMethod.Post, path, request, settings, idempotencyKey);
        }

        public virtual async Task<NetsEasyRefundResponse> RefundChargeAsync(string chargeId, NetsEasyRefundRequest request, NetsEasyCheckoutSettings settings, string idempotencyKey)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Refunds here are addressed by charge id, unlike RefundPaymentAsync, which addresses
            // the whole payment by payment id.
            var path = "/v1/charges/" + EncodeSegment(chargeId, nameof(chargeId)) + "/refunds";

            return await SendAsync<NetsEasyRefundResponse>(HttpMethod.Post, path, request, settings, idempotencyKey);
        }

        public virtual async Task<NetsEasyRefundResponse> RefundPaymentAsync(string paymentId, NetsEasyRefundRequest request, NetsEasyCheckoutSettings settings, string idempotencyKey)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var path = "/v1/payments/" + EncodeSegment(paymentId, nameof(paymentId)) + "/refunds";

            return await SendAsync<NetsEasyRefundResponse>(HttpMethod.Post, path, request, settings, idempotencyKey);
        }

        public virtual async Task CancelAsync(string paymentId, NetsEasyCancelRequest request, NetsEasyCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var path = "/v1/payments/" + EncodeSegment(paymentId, nameof(paymentId)) + "/cancels";
            // Using object as the type makes SendAsync skip deserialization and return null; only
            // the status matters, and error statuses still throw.
            await SendAsync<object>(HttpMethod.Post, path, request, settings);
        }

        public virtual async Task UpdateReferenceInformationAsync(string paymentId, NetsEasyReferenceInformationRequest request, NetsEasyCheckoutSettings settings)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var path = "/v1/payments/" + EncodeSegment(paymentId, nameof(paymentId)) + "/referenceinformation";
            await SendAsync<object>(HttpMethod.Put, path, request, settings);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string relativePath, object body, NetsEasyCheckoutSettings settings, string idempotencyKey = null)
        {
            // The key check runs first, so a missing key fails before anything is logged or sent.
            EnsureKey(settings);

            var secretKey = settings.SecretKey.Trim();
            var uri = BaseUrl(settings) + "/" + relativePath.TrimStart('/');
            // A null body, as for GET, yields null JSON, which later means no content is attached.
            var json = body != null ? JsonConvert.SerializeObject(body, JsonSettings) : null;

            if (_showDebugInfo)
                await LogDebugAsync($"Nets Easy request: {method} {uri} Secret key: {NetsEasyKeys.MaskKey(secretKey)}, Idempotency-Key: {idempotencyKey}{Environment.NewLine}{(json != null ? BuildRequestLogMessage(body, json) : "")}");

            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

            string responseBody;
            int statusCode;

            try
            {
                using var message = new HttpRequestMessage(method, uri);
                // The trimmed secret key goes in as the whole Authorization value with no scheme
                // prefix; TryAddWithoutValidation keeps the header parser from rejecting that
                // format.
                message.Headers.TryAddWithoutValidation("Authorization", secretKey);
                message.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                message.Headers.TryAddWithoutValidation("commercePlatformTag", NetsEasyDefaults.UserAgent);
                message.Headers.TryAddWithoutValidation("CommercePlatformVestion", NetsEasyDefaults.CommercePlatformTag);

                if (!string.IsNullOrWhiteSpace(idempotencyKey))
                    message.Headers.TryAddWithoutValidation("Idempotency-Key", TrimAndTruncate(idempotencyKey, 64));

                if (json != null)
                    message.Content = new StringContent(json, Encoding.UTF8, "application/json");

                // When the timeout elapses the send is cancelled, and the resulting exception is
                // caught below and wrapped like any network error.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(NetsEasyDefaults.RequestTimeoutSeconds));
                using var response = await client.SendAsync(message, cts.Token);

                statusCode = (int)response.StatusCode;
                // The body is read inside the using scope, before the response is disposed, for
                // both success and error statuses.
                responseBody = response.Content != null ? await response.Content.ReadAsStringAsync() : string.Empty;
            }
            catch (Exception ex) when (ex is not NetsEasyException)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"Nets Easy network error: {method} {uri} - {ex.Message}");

                // Connection failures and timeouts become a NetsEasyException carrying the
                // original as inner exception; the filter lets NetsEasyExceptions pass through
                // unwrapped.
                throw new NetsEasyException("Could not reach the Nets Easy API: " + ex.Message, ex);
            }

            if (_showDebugInfo)
                await LogDebugAsync($"Nets Easy response: {method} {uri} - HTTP {statusCode}{Environment.NewLine}{responseBody}");

            // Any status of 400 or above becomes an exception only after the response has been
            // logged; lower statuses go on to deserialization.
            if (statusCode >= 400)
                throw ParseError(statusCode, responseBody);

            // A successful reply with an empty body returns default, which is null for the
            // reference types used by the callers.
            if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(responseBody))
                return default;

            try
            {
                return JsonConvert.DeserializeObject<T>(responseBody, JsonSettings);
            }
            catch (Exception ex)
            {
                // A body that does not match T is reported as an unreadable response instead of
                // leaking the serializer exception.
                throw new NetsEasyException("The Nets Easy API returned a response the plugin could not read: " + ex.Message, ex);
            }
        }

        private static NetsEasyException ParseError(int statusCode, string responseBody)
        {
            NetsEasyError error = null;

            try
            {
                // Only bodies starting with "{" are parsed, so HTML or plain-text error pages skip
                // JSON parsing, and parse failures just leave error null.
                if (!string.IsNullOrWhiteSpace(responseBody) && responseBody.TrimStart().StartsWith("{"))
                    error = JsonConvert.DeserializeObject<NetsEasyError>(responseBody, JsonSettings);
            }
            catch
            {
                error = null;
            }

            // An error object whose Describe text is blank counts as no readable error.
            if (error != null && string.IsNullOrWhiteSpace(error.Describe()))
                error = null;

            // Without a readable API error, the start of the raw body becomes the message,
            // except for HTTP 401.
            var message = error == null && !string.IsNullOrWhiteSpace(responseBody) && statusCode != 401
                ? TrimAndTruncate(responseBody, 300)
                : null;

            // The raw body is attached in every case; for HTTP 401 without a readable error, for
            // example, the message stays null but the body is still kept.
            return new NetsEasyException(statusCode, message, error, responseBody);
        }
    }
}
