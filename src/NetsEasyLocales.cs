namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Resource names (below <see cref="NetsEasyDefaults.ResourcePrefix"/>) of the order-after-payment checkout messages.
/// </summary>
public static class NetsEasyLocales
{
    public static string CheckoutInvalid => "Checkout.Invalid";
    public static string CheckoutAttemptReleased => "Checkout.AttemptReleased";
    public static string CheckoutPaymentNotComplete => "Checkout.PaymentNotComplete";
    public static string CheckoutOrderCreationFailed => "Checkout.OrderCreationFailed";
    public static string CheckoutCartEmpty => "Checkout.CartEmpty";
    public static string CheckoutTotalsUnavailable => "Checkout.TotalsUnavailable";
    public static string CheckoutOrderCreationFailedWithError => "Checkout.OrderCreationFailedWithError";
}

/// <summary>
/// Resource names (below <see cref="NetsEasyDefaults.ResourcePrefix"/>) of the cart payment errors.
/// </summary>
public static class NetsEasyPaymentDefaults
{
    public static KeyValuePair<string, string> ERROR_CART_EMPTY => new("Error.CartEmpty", "The shopping cart is empty.");
    public static KeyValuePair<string, string> ERROR_MISSING_CREDENTIALS => new("Error.MissingCredentials", "The Nets Easy secret key is not set.");
    public static KeyValuePair<string, string> ERROR_MISSING_CHECKOUT_KEY => new("Error.MissingCheckoutKey", "The Nets Easy checkout key is not set.");
    public static KeyValuePair<string, string> ERROR_CALC_TOTAL => new("Error.CalcTotal", "The order total could not be calculated.");
}

/// <summary>
/// Owner kinds of a cart fingerprint.
/// </summary>
public enum NetsEasyCartOwnerType
{
    Customer = 1
}
