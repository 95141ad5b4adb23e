/*
 * Holds what the checkout's payment step shows: the create-order mode, the redirect tip and
 * loading image, warnings, the start-payment link, embedded-checkout settings, terms-of-service
 * options and an external-checkout flag.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Models;

/// <summary>
/// Represents the payment info model of the checkout's payment step
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    public CreateOrderMode CreateOrderMode { get; set; }
    public string RedirectionTip { get; set; }
    public string LoadingImageUrl { get; set; }
    /// <summary>
    /// Starts as an empty list, so a view can loop over it without a null check unless a caller
    /// assigns null.
    /// </summary>
    public IList<string> Warnings { get; set; } = new List<string>();
    public string StartPaymentUrl { get; set; }
    public bool EmbeddedCheckout { get; set; }
    public string CheckoutKey { get; set; }
    public string ScriptUrl { get; set; }
    public string ContainerId { get; set; }
    public string Language { get; set; }
    public bool TermsOfServiceRequired { get; set; }
    public bool TermsOfServicePopup { get; set; }
    public string TermsOfServiceUrl { get; set; }
    public string TermsOfServicePopupUrl { get; set; }
    public bool ExternalCheckoutPlugin { get; set; }
}
