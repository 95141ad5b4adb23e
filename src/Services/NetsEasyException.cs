using System;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    /// <summary>A failed Nets Easy call, carrying the status code and parsed error body.</summary>
    public class NetsEasyException : Exception
    {
        public NetsEasyException(int status, string message, NetsEasyError error, string rawBody)
            : base(Describe(status, message, error))
        {
            Status = status;
            Error = error;
            RawBody = rawBody;
        }

        public NetsEasyException(string message, Exception inner) : base(message, inner) { Status = 0; }

        public NetsEasyException(string message) : this(message, null) { }

        /// <summary>HTTP status returned by Nets, or <c>0</c> when the request never reached it.</summary>
        public int Status { get; }

        public NetsEasyError Error { get; }
        public string RawBody { get; }

        public bool IsUnauthorized => Status == 401;
        public bool IsNotFound => Status == 404;
        public bool IsBadRequest => Status == 400;
        public bool IsRateLimited => Status == 429;
        public bool IsConflict => Status == 409;
        public bool IsMethodNotAllowed => Status == 405;

        /// <summary>True when the rejection concerns a field, such as <c>consumer</c> or <c>address.firstName</c>.</summary>
        public bool MentionsField(string prefix) => Error?.MentionsAny(new[] { prefix }) ?? false;

        private static string Describe(int status, string message, NetsEasyError error)
        {
            var described = error?.Describe();
            if (!string.IsNullOrWhiteSpace(described)) return described;
            if (!string.IsNullOrWhiteSpace(message)) return message.Trim();
            if (status == 401) return "The Nets Easy secret key was rejected (HTTP 401). Check the key and the environment in the plugin settings.";
            return $"The Nets Easy service returned HTTP {status}.";
        }
    }
}
