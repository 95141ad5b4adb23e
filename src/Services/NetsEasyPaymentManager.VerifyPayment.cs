/*
 * Checks a Nets payment against its order before the payment is accepted: first the currency, then
 * the amount, compared in minor units. A currency mismatch or an underpayment is written as an
 * error order note and then thrown as a NopException. An overpayment is only noted, and an exact
 * match returns quietly.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager {
  /// <summary>
  /// Verifies that the currency and amount of a Nets payment match the order
  /// </summary>
  /// <param name="order">Current order</param>
  /// <param name="observedMinor">Amount reported by Nets, in minor units</param>
  /// <param name="payment">Nets payment to verify</param>
  /// <returns>Task</returns>
  /// <exception cref="NopException"></exception>
  public virtual async Task VerifyPaymentAsync(Order order, long observedMinor, NetsEasyPayment payment) {
    var convertedOrderMinor = await GetMinorAmountFromOrderAsync(order);
    var orderCurrency = await GetCurrencyCodeAsync(order);

    if (_debug) {
      await DebugAsync($"Verifying Nets payment for order {order.Id}: order total {order.OrderTotal} ({FormatAmount(convertedOrderMinor, orderCurrency)}), Nets amount {FormatAmount(observedMinor, payment.Currency)}. Payment: {payment}");
    }

    // The currency check applies only when both codes are non-blank; the payment code is trimmed
    // and compared case-insensitively, so "nok " matches "NOK".
    if (!string.IsNullOrWhiteSpace(orderCurrency) && !string.IsNullOrWhiteSpace(payment.Currency) &&
        !string.Equals(orderCurrency, payment.Currency.Trim(), StringComparison.OrdinalIgnoreCase)) {
      var mismatchDetail = $"Nets payment {payment.PaymentId} currency mismatch: payment currency {payment.Currency}, order currency {orderCurrency}, order {order.Id}.";
      await SaveOrderNoteAsync(order, mismatchDetail, true, false);
      throw new NopException(mismatchDetail);
    }

    // Both amounts are whole minor units, so equality is exact with no tolerance, and being short
    // by 1 already fails below.
    if (observedMinor == convertedOrderMinor) {
      return;
    }

    if (observedMinor > convertedOrderMinor) {
      // An overpayment passes verification and is recorded as a plain note, not logged as an
      // error.
      await SaveOrderNoteAsync(order, $"Nets payment {payment.PaymentId} paid {FormatAmount(observedMinor, payment.Currency)}, more than the expected {FormatAmount(convertedOrderMinor, orderCurrency ?? payment.Currency)}.", false, false);
      return;
    }

    var mismatchMessage = $"Nets payment {payment.PaymentId} paid {FormatAmount(observedMinor, payment.Currency)}, less than the expected {FormatAmount(convertedOrderMinor, orderCurrency ?? payment.Currency)} (order total {order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)}), order {order.Id}.";
    await SaveOrderNoteAsync(order, mismatchMessage, true, false);
    throw new NopException(mismatchMessage);
  }
}
