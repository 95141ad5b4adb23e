using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Represents the Nets Easy Checkout payment plugin settings.
/// </summary>
public class NetsEasyCheckoutSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether to use sandbox environment.
    /// </summary>
    public bool UseSandbox { get; set; }

    /// <summary>
    /// Gets or sets the Nets Easy secret (server) key.
    /// </summary>
    public string SecretKey { get; set; }

    /// <summary>
    /// Gets or sets the Nets Easy checkout (public) key.
    /// </summary>
    public string CheckoutKey { get; set; }

    /// <summary>
    /// Gets or sets the integration type.
    /// </summary>
    public NetsEasyIntegrationType IntegrationType { get; set; }

    /// <summary>
    /// Gets or sets the transact mode.
    /// </summary>
    public TransactMode TransactMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the checkout also supports currencies other than the store primary currency.
    /// </summary>
    public bool SupportMultiCurrency { get; set; }

    /// <summary>
    /// Gets or sets when the order should be created.
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the payment information step should be skipped.
    /// </summary>
    public bool SkipPaymentInfo { get; set; }

    /// <summary>
    /// Gets or sets the redirect tip message displayed on the redirect page when the checkout is opening.
    /// </summary>
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets the authorization value expected on webhook calls.
    /// </summary>
    public string WebhookSecret { get; set; }

    /// <summary>
    /// Gets or sets the additional fee.
    /// </summary>
    public decimal AdditionalFee { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the additional fee is a percentage of the order total.
    /// </summary>
    public bool AdditionalFeePercentage { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to show debug information.
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number used to activate the plugin.
    /// </summary>
    public string SerialNumber { get; set; }
}
