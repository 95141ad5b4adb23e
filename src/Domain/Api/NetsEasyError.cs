/*
 * Turns the service's error body into text for display and tests whether particular request fields
 * were rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api
{
    /// <summary>
    /// Error payload returned by Nets Easy: per-field messages keyed by JSON path,
    /// plus an overall message, code and source.
    /// </summary>
    public class NetsEasyError
    {
        [JsonProperty("errors")]
        public JObject Errors { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("code")]
        public JToken Code { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        /// <summary>
        /// Flattens the per-field message arrays into a single human-readable string.
        /// Format: <c>field.path: msg1, msg2</c> (paths joined with <c>"; "</c>).
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();

            if (Errors != null)
            {
                foreach (var property in Errors.Properties())
                {
                    // An array value gives one message per non-blank element. Any other value,
                    // such as a lone string or an object, becomes a single message through
                    // ToString.
                    var messages = ((property.Value as JArray)
                        ?.Select(m => (m == null) ? null : m.ToString())
                        .Where(m => !string.IsNullOrWhiteSpace(m))
                        ?? new[] { property.Value?.ToString() })
                        .Where(m => !string.IsNullOrWhiteSpace(m));

                    var joined = string.Join(", ", messages.Where(m => !string.IsNullOrWhiteSpace(m)));
                    // Example: {"amount":["too small","too big"]} gives "amount: too small, too
                    // big". A property with a blank name contributes only its messages.
                    parts.Add(string.IsNullOrWhiteSpace(property.Name)
                        ? joined
                        : $"{property.Name}: {joined}");
                }
            }

            if (!string.IsNullOrWhiteSpace(Message))
            {
                // Code is a JToken, so a numeric or string code both render; a JSON null code
                // counts as no code. Example: message "Bad request" with code 400 gives "Bad
                // request (400)".
                var codeText = (Code == null || Code.Type == JTokenType.Null) ? null : Code.ToString();
                parts.Add(string.IsNullOrWhiteSpace(codeText)
                    ? Message.Trim()
                    : Message.Trim() + " (" + codeText + ")");
            }

            // Blank parts are skipped, and the result is an empty string when there are neither
            // field errors nor a message.
            return string.Join("; ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// True when any error path starts with one of the given prefixes (case-insensitive,
        /// ignoring leading <c>$</c> and <c>.</c> characters).
        /// </summary>
        public bool MentionsAny(params string[] prefixes)
        {
            // With no per-field errors there is nothing to match, so the result is false.
            if (Errors == null || prefixes == null)
                return false;

            return Errors.Properties().Any(
                p => prefixes.Any(
                    prefix => !string.IsNullOrWhiteSpace(prefix) &&
                              (p.Name ?? "").TrimStart('$', '.').StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
