namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Models;

/// <summary>
/// Full resource keys of the payment creation errors.
/// </summary>
public static class ResourceKeys
{
    public static string ErrorApiKey => "Plugins.ZENDATRA.NetsEasy.SecretKeyNotSet";
    public static string ErrorCheckoutKeyMissing => "Plugins.ZENDATRA.NetsEasy.CheckoutKeyNotSet";
}
