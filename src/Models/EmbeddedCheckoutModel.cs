/*
 * Carries what an embedded checkout page for one order needs: order id and number, the Easy
 * payment id, checkout key, script URL and container, language, and the return and order-details
 * links.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Models;

/// <summary>
/// Represents the embedded checkout page model of an order
/// </summary>
public record EmbeddedCheckoutModel : BaseNopModel
{
    public int OrderId { get; set; }
    public string CustomOrderNumber { get; set; }
    public string PaymentId { get; set; }
    public string CheckoutKey { get; set; }
    public string ScriptUrl { get; set; }
    public string ContainerId { get; set; }
    public string Language { get; set; }
    public string ReturnUrl { get; set; }
    public string OrderDetailsUrl { get; set; }
}
