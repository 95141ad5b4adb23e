/*
 * Holds the reply to payment creation and a converter that normalises the service's date values to
 * UTC. ReadJson accepts either a date token Json.NET has already parsed or a raw string, and
 * returns a UTC DateTime. Anything it cannot read becomes null, or DateTime.MinValue when the
 * target is a non-nullable DateTime. WriteJson emits UTC text with milliseconds and a trailing Z.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api
{
    public class NetsEasyCreatePaymentResponse
    {
        [JsonProperty("paymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("hostedPaymentPageUrl")]
        public string HostedPaymentPageUrl { get; set; }

        [JsonProperty("expiresAt")]
        [JsonConverter(typeof(NetsEasyDateTimeConverter))]
        public DateTime? ExpiresAt { get; set; }
    }

    public class NetsEasyDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Date:
                    // Json.NET yields a DateTimeOffset or a DateTime depending on its date-parse
                    // setting, and UtcDateTime removes the offset. Values of Local kind are
                    // shifted to UTC, while Utc and Unspecified values pass through unchanged.
                    var dt = reader.Value is DateTimeOffset dto ? dto.UtcDateTime : (DateTime)reader.Value;
                    return dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt;

                case JsonToken.String:
                    var text = reader.Value as string;
                    if (!string.IsNullOrWhiteSpace(text)
                        && DateTimeOffset.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset))
                    {
                        return offset.UtcDateTime;
                    }
                    break;
            }

            // Reached for null tokens, blank or unparseable strings and any other token type.
            return objectType == typeof(DateTime) ? DateTime.MinValue : (object)null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is DateTime date)
                writer.WriteValue(date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
            else
                writer.WriteNull();
        }
    }
}
