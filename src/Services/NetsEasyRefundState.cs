using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    /// <summary>Vocabulary used by the Nets refund resources for a refund's <c>state</c>.</summary>
    public static class NetsEasyRefundState
    {
        public const string Pending = "Pending";
        public const string Cancelled = "Cancelled";
        public const string Failed = "Failed";
        public const string Completed = "Completed";
        public const string Expired = "Expired";

        /// <summary>True when <paramref name="state"/> equals <paramref name="expected"/>, ignoring case.</summary>
        public static bool Is(string state, string expected) => NetsEasyCode.Is(state, expected);
    }
}
