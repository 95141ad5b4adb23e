/*
 * Writes one multi-line order note summarizing a Nets payment: identity, timestamps, amounts,
 * payment method, charges, refunds and consumer details. Optional lines appear only when their
 * source value is present.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using Nop.Services.Orders;
using System.Net.Http.Headers;
using System.Text;
namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
	/// <summary>
	/// Provides methods for managing Nets Easy payment transactions, including order synchronization and payment state
	/// updates.
	/// </summary>
	public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
	{
		public async Task SavePaymentSummaryNoteAsync(Order order, NetsEasyPayment payment)
		{
			// All amounts are formatted in the payment's currency, not the order's.
			string currency = payment.Currency;
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Nets Easy payment sync");
			// Shows the order's status at call time, so it reads as the new status only if the
			// caller updated the order first.
			sb.AppendLine($"New status: {order.PaymentStatus}");
			sb.AppendLine($"PaymentId: {payment.PaymentId}");
			sb.AppendLine($"Created: {FormatTimestamp(payment.Created)}");
			if (payment.ExpiresAt != null)
				sb.AppendLine($"ExpiresAt: {FormatTimestamp(payment.ExpiresAt)}");
			if (payment.Terminated != null)
				sb.AppendLine($"Terminated: {FormatTimestamp(payment.Terminated)}");
			if (payment.OrderDetails != null)
				sb.AppendLine($"Amount: {FormatAmount(payment.OrderDetails.Amount, currency)}, Reference: {payment.OrderDetails.Reference}");
			if (!string.IsNullOrWhiteSpace(payment.MyReference))
				sb.AppendLine($"MyReference: {payment.MyReference}");
			// The four totals are always written, so zero amounts still appear.
			sb.AppendLine($"Summary: Reserved {FormatAmount(payment.Reserved, currency)}, Charged {FormatAmount(payment.Charged, currency)}, Refunded {FormatAmount(payment.Refunded, currency)}, Cancelled {FormatAmount(payment.Cancelled, currency)}");
			if (!string.IsNullOrWhiteSpace(payment.PaymentDetails?.PaymentType))
				sb.AppendLine($"PaymentType: {payment.PaymentDetails.PaymentType}");
			if (!string.IsNullOrWhiteSpace(payment.PaymentDetails?.PaymentMethod))
				sb.AppendLine($"PaymentMethod: {payment.PaymentDetails.PaymentMethod}");
			// Only the masked card number reported by the gateway is written, together with its
			// expiry.
			if (!string.IsNullOrWhiteSpace(payment.PaymentDetails?.CardDetails?.MaskedPan))
				sb.AppendLine($"Card: {payment.PaymentDetails.CardDetails.MaskedPan} - Exp {payment.PaymentDetails.CardDetails.ExpiryDate}");
			// One line per charge and one per refund; a null list gives no lines.
			foreach (var ch in payment.Charges ?? [])
				sb.AppendLine($"Charge: {ch.ChargeId} | {FormatAmount(ch.Amount, currency)} ({FormatTimestamp(ch.Created)}");
			foreach (var re in payment.Refunds ?? [])
				sb.AppendLine($"Refund: {re.RefundId} | {FormatAmount(re.Amount, currency)} ({re.State}");
			// Each name and email part takes the shipping address value first and falls back to
			// billing, read as JSON paths from the consumer object.
			var firstName = payment.Consumer?.SelectToken("shippingAddress.firstName")?.ToString()
						?? payment.Consumer?.SelectToken("billingAddress.firstName")?.ToString();
			var lastName = payment.Consumer?.SelectToken("shippingAddress.lastName")?.ToString()
					?? payment.Consumer?.SelectToken("billingAddress.lastName")?.ToString();
			var email = payment.Consumer?.SelectToken("shippingAddress.email")?.ToString()
					 ?? payment.Consumer?.SelectToken("billingAddress.email")?.ToString();
			// The consumer's top-level email is read separately and shown in parentheses after the
			// address data.
			var consumerEmail = payment.Consumer?.SelectToken("email")?.ToString();
			// The Consumer line needs at least one of last name, address email or top-level email,
			// e.g. a last name alone gives a line with just that name; the first name gets its own
			// line.
			if (!string.IsNullOrWhiteSpace(lastName) || !string.IsNullOrWhiteSpace(email) || !string.IsNullOrWhiteSpace(consumerEmail))
			{
				sb.AppendLine($"Consumer: {$"{lastName} {email}".Trim()}{(string.IsNullOrWhiteSpace(consumerEmail) ? "" : $" ({consumerEmail})")}");
			}

			if (!string.IsNullOrWhiteSpace(firstName))
				sb.AppendLine($"Name: {firstName}");

			// Saved as a single note with the same flags as the other sync notes.
			await SaveOrderNoteAsync(order, sb.ToString(), false, false);
		}
	}
}
