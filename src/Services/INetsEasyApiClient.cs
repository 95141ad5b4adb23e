using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

#region Interfaces

/// <summary>
/// Defines the machine-to-machine calls to Nets Easy Payment API.
/// </summary>
public interface INetsEasyApiClient
{
    /// <summary>
    /// Creates a payment object on Nets Easy checkout.
    /// </summary>
    /// <param name="request">Nets Easy request object</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Payment created</returns>
    Task<NetsEasyCreatePaymentResponse> CreatePaymentAsync(NetsEasyCreatePaymentRequest request, NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Retrieves a payment object on Nets Easy checkout.
    /// </summary>
    /// <param name="paymentId">Checkout payment id</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Payment retrieved</returns>
    Task<NetsEasyPayment> GetPaymentAsync(string paymentId, NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Capture a reserved payment object on Nets Easy checkout.
    /// </summary>
    /// <param name="paymentId">Checkout payment id</param>
    /// <param name="request">Nets Easy request object</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <param name="idempotencyKey">Mandatory idempotency key for charge for request retries</param>
    /// <returns>Payment charged</returns>
    Task<NetsEasyChargeResponse> ChargeAsync(string paymentId, NetsEasyChargeRequest request, NetsEasyCheckoutSettings settings, string idempotencyKey);

    /// <summary>
    /// Refund a charged payment object on Nets Easy checkout.
    /// </summary>
    /// <param name="chargeId">Checkout charge id</param>
    /// <param name="request">Nets Easy request object</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <param name="idempotencyKey">Mandatory idempotency key for charge for request retries</param>
    /// <returns>Payment refunded</returns>
    Task<NetsEasyRefundResponse> RefundChargeAsync(string chargeId, NetsEasyRefundRequest request, NetsEasyCheckoutSettings settings, string idempotencyKey);

    /// <summary>
    /// Refunds the captured payment of a payment object on the Nets Easy checkout.
    /// </summary>
    /// <param name="paymentId">Checkout payment id</param>
    /// <param name="request">Nets Easy request object</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <param name="idempotencyKey">Mandatory idempotency key for refund for request retries</param>
    /// <returns>Payment refunded</returns>
    Task<NetsEasyRefundResponse> RefundPaymentAsync(string paymentId, NetsEasyRefundRequest request, NetsEasyCheckoutSettings settings, string idempotencyKey);

    /// <summary>
    /// Cancel a payment object on Nets Easy checkout.
    /// </summary>
    /// <param name="paymentId">Checkout payment id</param>
    /// <param name="request">Nets Easy request object</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    /// <returns>Payment cancelled</returns>
    Task CancelAsync(string paymentId, NetsEasyCancelRequest request, NetsEasyCheckoutSettings settings);

    /// <summary>
    /// Update the reference of an existing payment object on Nets Easy checkout.
    /// </summary>
    /// <param name="paymentId">Checkout payment id</param>
    /// <param name="request">Nets Easy request object</param>
    /// <param name="settings">Nets Easy checkout settings</param>
    Task UpdateReferenceInformationAsync(string paymentId, NetsEasyReferenceInformationRequest request, NetsEasyCheckoutSettings settings);
}

#endregion
