/*
 * Tracks which Easy payments belong to an order, keeps a customer's pending checkout, and
 * fingerprints the cart. An order points at its current payment through
 * AuthorizationTransactionId, and its earlier attempts come from GetPreviousPaymentsAsync.
 * IsPaymentOfOrderAsync checks both. FindActivePreviousAttemptAsync reads each earlier attempt
 * from the API and moves the pointer back to the first usable one through the per-order lock in
 * RestorePaymentAttemptAsync. The pending checkout is a customer generic attribute per store: Get
 * validates it and deletes unreadable rows, Save inserts or updates it and removes duplicates, and
 * Clear deletes it.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services
{
    /// <summary>
    /// NetsEasyPaymentManager implementation
    /// </summary>
    public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
    {
        public virtual async Task<bool> IsPaymentOfOrderAsync(Order order, string paymentId)
        {
            // Returns false for a null order or an id that fails IsValidGuid, before any lookup.
            if (order == null || !IsValidGuid(paymentId))
                return false;

            // Parent's current pointer - cheap, no network.
            if (AreMatchingGuids(order.AuthorizationTransactionId, paymentId))
                return true;

            // Reached only when the current pointer does not match, so the attempt history is read
            // only for ids that may have been replaced.
            var attempts = await GetPreviousPaymentsAsync(order);

            return attempts.Any(a => AreMatchingGuids(a.PaymentId, paymentId));
        }

        /// <summary>
        /// Yields an empty string, never null, for a null order or a missing attribute; a stored
        /// value is trimmed.
        /// </summary>
        public virtual async Task<string> GetHostedPageUrlAsync(Order order)
        {
            if (order == null)
                return "";

            return (await _genericAttributeService.GetAttributeAsync<string>(
                order, NetsEasyDefaults.HostedPageUrlAttribute))?.Trim() ?? "";
        }

        /// <summary>
        /// Restores <see cref="Order.AuthorizationTransactionId"/> to <paramref name="paymentId"/>,
        /// serialised per order.
        /// </summary>
        public virtual async Task<bool> RestorePaymentAttemptAsync(Order order, string paymentId)
        {
            if (order == null || !IsValidGuid(paymentId))
                return false;

            // The lock is keyed by the order GUID, so concurrent restores of one order run one
            // after another.
            using (await NetsEasyOrderLock.LockAsync(order.OrderGuid, 30000))
            {
                // The id is trimmed before it is written, and the result of
                // UpdateOrderWithPaymentIdIfPossibleAsync is passed straight back.
                return await UpdateOrderWithPaymentIdIfPossibleAsync(order, paymentId.Trim());
            }
        }

        /// <summary>
        /// Finds an Easy payment attempt of this order that is worth continuing: charged or reserved.
        /// <paramref name="includeOpen"/> also accepts not-started attempts.
        /// Other attempts are skipped.
        /// </summary>
        public virtual async Task<NetsEasyPayment> FindActivePreviousAttemptAsync(Order order, bool includeOpen = true)
        {
            if (order == null)
                return null;

            // Reloads the order by id so the status check uses the stored row rather than the
            // caller's copy. A deleted order or any status other than Pending ends the search with
            // null.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            if (order == null || order.PaymentStatus != PaymentStatus.Pending)
                return null;

            // Attempts are checked in the order the history returns them, and the first acceptable
            // one wins.
            foreach (var attempt in await GetPreviousPaymentsAsync(order))
            {
                NetsEasyPayment payment;
                try
                {
                    payment = await GetPaymentAsync(attempt.PaymentId, order.StoreId);
                }
                catch (Exception ex)
                {
                    // An attempt whose read throws is logged and skipped, so one unreadable id
                    // does not stop the search over the rest.
                    await _logger.WarningAsync(
                        $"Nets Easy: ignoring unreadable previous payment {attempt.PaymentId} for order {order.Id}: {ex.Message}", ex);
                    continue;
                }
                if (payment == null)
                    continue;

                var state = ResolveState(payment);
                // With includeOpen false, a NotStarted attempt is passed over and the loop moves
                // on; Charged and Reserved are accepted either way.
                if (state == NetsEasyPaymentState.Charged || state == NetsEasyPaymentState.Reserved ||
                    (includeOpen && state == NetsEasyPaymentState.NotStarted))
                {
                    // The pointer is moved back to this attempt before the payment is returned,
                    // and the restore result is not checked.
                    await RestorePaymentAttemptAsync(order, attempt.PaymentId);
                    return payment;
                }
            }

            return null;
        }

        public virtual async Task<NetsEasyPendingCheckout> GetPendingCheckoutAsync(Customer customer, int storeId)
        {
            if (customer == null)
                return null;

            var attributes = await GetPendingCheckoutAttributesAsync(customer.Id, storeId);
            var attribute = attributes.FirstOrDefault();
            if (attribute == null)
                return null;

            // A null from Parse is treated as an unreadable value below.
            var pending = NetsEasyPendingCheckout.Parse(attribute.Value);
            // A row naming another store, or a different non-zero customer, is handled like an
            // unreadable one. A CustomerId of 0 passes, so customer 7 reading such a row gets it
            // back stamped with 7.
            if (pending != null)
            {
                //defend against rows written for another store or customer
                if (pending.StoreId != storeId ||
                    (pending.CustomerId > 0 && pending.CustomerId != customer.Id))
                    pending = null;
            }

            if (pending == null)
            {
                //corrupt attribute value - clean it up rather than breaking every replay forever
                var raw = attribute.Value ?? "";
                // Logs at most the first 1000 characters of the raw value; a null value logs as
                // empty.
                await _logger.WarningAsync(
                    $"Nets Easy: discarding unreadable pending-checkout attribute for customer {customer.Id} store {storeId}: {raw[..Math.Min(1000, raw.Length)]}");
                // Every matching row is deleted, not only the first, so the next read starts clean
                // instead of failing again.
                await _genericAttributeRepository.DeleteAsync(attributes, true);
                return null;
            }

            // a pending attribute can only describe the checkout of THIS customer anyway
            pending.CustomerId = customer.Id;
            return pending;
        }

        public virtual async Task SavePendingCheckoutAsync(Customer customer, NetsEasyPendingCheckout pending)
        {
            if (customer == null)
                throw new ArgumentNullException(nameof(customer));
            if (pending == null)
                throw new ArgumentNullException(nameof(pending));

            // The owner is stamped before serialising, so the stored value always carries this
            // customer's id; the caller's object is changed too.
            pending.CustomerId = customer.Id;
            var value = NetsEasyPendingCheckout.Serialize(pending);

            // The row is looked up under pending.StoreId, so the store named by the pending
            // checkout decides where it is written.
            var attributes = await GetPendingCheckoutAttributesAsync(customer.Id, pending.StoreId);
            var attribute = attributes.FirstOrDefault();

            if (attribute == null)
            {
                await _genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = customer.Id,
                    KeyGroup = NetsEasyDefaults.CustomerAttributesKeyGroup,
                    Key = NetsEasyDefaults.PendingCheckoutAttribute,
                    Value = value,
                    StoreId = pending.StoreId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                }, true);
            }
            else
            {
                // The first row found is the one overwritten and kept.
                attribute.Value = value;
                attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                await _genericAttributeRepository.UpdateAsync(attribute, true);

                //collapse duplicates, keeping the updated one
                if (attributes.Count > 1)
                    await _genericAttributeRepository.DeleteAsync(attributes.Skip(1).ToList(), true);
            }
        }

        public virtual async Task ClearPendingCheckoutAsync(Customer customer, int storeId)
        {
            if (customer == null)
                return;

            var attributes = await GetPendingCheckoutAttributesAsync(customer.Id, storeId);
            if (attributes.Any())
                await _genericAttributeRepository.DeleteAsync(attributes, true);
        }

        /// <summary>
        /// True when a payment can be honestly marked paid: reserved,
        /// or charged with funds that have not been fully refunded.
        /// </summary>
        public virtual bool IsCompletedForOrder(NetsEasyPayment payment)
        {
            // Reserved counts as completed whatever the amounts. Charged needs Charged above
            // Refunded: 10000 charged with 4000 refunded gives true, and 10000 refunded gives
            // false. Any other state gives false.
            var state = ResolveState(payment);
            if (state == NetsEasyPaymentState.Reserved)
                return true;
            return state == NetsEasyPaymentState.Charged && payment.Charged > payment.Refunded;
        }

        /// <summary>
        /// Recomputes <see cref="NetsEasyCartFingerprint"/> over the cart items, checkout attributes, selected
        /// shipping option and pickup point, addresses, coupon codes, reward points choice and order total.
        /// </summary>
        public virtual async Task<string> ComputeCartFingerprintAsync(Customer customer, int storeId,
            IList<ShoppingCartItem> cart, decimal orderTotal)
        {
            // Numbers are formatted with the invariant culture, so the same cart yields the same
            // parts under any request culture.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The first three parts name the owner: the Customer owner type, the store and the
            // customer id.
            var parts = new List<string> { ((int)NetsEasyCartOwnerType.Customer).ToString(inv), storeId.ToString(inv), customer.Id.ToString(inv) };

            // Items are sorted by Id so list order does not change the result, and a null cart
            // adds no item parts.
            foreach (var item in (cart ?? new List<ShoppingCartItem>()).OrderBy(i => i.Id))
                parts.Add(string.Format(inv, "{0}|{1}|{2}|{3}|{4}|{5}|{6}",
                    item.Id, item.ProductId, item.Quantity, item.AttributesXml,
                    item.CustomerEnteredPrice, item.RentalStartDateUtc, item.RentalEndDateUtc));

            parts.Add(await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, storeId) ?? "");

            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
                customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
            // A missing shipping option or pickup point still adds an empty part, which keeps the
            // later parts in fixed positions.
            parts.Add(shippingOption == null ? "" : shippingOption.Name + "|" + shippingOption.ShippingRateComputationMethodSystemName);

            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
                customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId);
            parts.Add(pickupPoint == null ? "" : pickupPoint.Id + "|" + pickupPoint.ProviderSystemName);

            parts.Add(customer.BillingAddressId?.ToString(inv) ?? "");
            parts.Add(customer.ShippingAddressId?.ToString(inv) ?? "");

            // Coupon codes are read with store id 0, while checkout attributes, shipping choice,
            // pickup point and reward points use storeId.
            parts.Add(await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute, 0) ?? "");
            parts.Add(await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.GiftCardCouponCodesAttribute, 0) ?? "");

            var usePoints = await _genericAttributeService.GetAttributeAsync<bool>(
                customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);
            parts.Add(usePoints.ToString(inv));

            // The total is written with two decimals, so 199.5 becomes 199.50.
            parts.Add(orderTotal.ToString("0.00", inv));

            return NetsEasyCartFingerprint.Compute(parts);
        }
    }
}
