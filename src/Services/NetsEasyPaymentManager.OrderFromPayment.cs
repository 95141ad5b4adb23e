/*
 * Handles payments that are not applied to an order in the normal way. One path reports a payment
 * that has no local order: it logs the details and the reasons to both loggers and returns no
 * order, together with the reasons plus a localized message naming the payment. The other path
 * re-reads an order and voids it offline when it is authorized, voiding is allowed, and the
 * payment does not cover the order.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
    {
        public async Task<(Order Order, IList<string> Reasons)> ReportPaymentWithoutOrderAsync(NetsEasyPayment payment, Customer customer, NetsEasyPendingCheckout pending, IList<string> reasons)
        {
            // The caller's list is copied, so adding to it below leaves the original unchanged; a
            // null list starts empty.
            var allReasons = new List<string>(reasons ?? new List<string>());
            var state = ResolveState(payment);
            var message = new StringBuilder();
            
            message.AppendLine($"Nets Easy fallback payment={payment.PaymentId} state={state} amount={FormatAmount(GetChargeableAmount(payment), payment.Currency)} reference={payment.MyReference} customer={customer.Id} orderGuid={pending.OrderGuid} store={pending.StoreId}");
            
            foreach (var reason in allReasons)
                message.AppendLine($"- {reason}");
            
            message.AppendLine("No Nop order is created until the frontend return creates it from the Easy checkout original paymentCreation. Keep Payment.Capture.Enabled=false or false-capture this payment if setting needs changing.");
            
            // The message goes to the error log, tied to the customer, and then to the second
            // logger as well.
            await _logger.ErrorAsync(message.ToString(), null, customer);
            
            await _zendatraLogger.LogMessageAsync(message.ToString());
            
            allReasons.Add(string.Format(await _localizationService.GetResourceAsync("Customer.Account.Orders.NotYetFound.PaymentFound"), payment.PaymentId));
            // The order slot is always null here; only the reasons list carries information back.
            return (null, allReasons);
        }
        
        public async Task VoidOrderIfNotCoveredAsync(Order order, NetsEasyPayment payment, bool changed)
        {
            // Re-read so the payment status checked below is current.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            
            if (changed)
                await SaveOrderNoteAsync(order, $"Nets Easy payment {payment.PaymentId} state changed to {FormatAmount(payment.Reserved, payment.Currency)}", displayToCustomer: false);
            
            // All three conditions must hold; an order in any status other than Authorized is
            // never voided here.
            if (order.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order) && !await PaymentCoversOrderAsync(order))
            {
                await _orderProcessingService.VoidOfflineAsync(order);
                
                await SaveOrderNoteAsync(order, "Nets Easy payment " + payment.PaymentId + " voided because configured string amount does not match Nop order total", displayToCustomer: false);
            }
        }
    }
}
