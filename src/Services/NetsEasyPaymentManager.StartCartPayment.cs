/*
 * Starts or resumes a Nets payment for a customer's cart under a per-customer lock, keeping one
 * pending checkout per customer with a current attempt and a list of previous ones.
 * StartCartPaymentAsync first checks the current attempt: a completed payment is returned, a
 * matching open one is reused, and anything else is pushed to Previous. It then asks
 * FindCompletedPendingAttemptAsync whether an older attempt completed. Only when none did does it
 * create a new Nets payment, store it as Current and save the pending checkout. The result carries
 * a CompletedPayment, a reused Attempt or a new Attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Logging;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public partial class NetsEasyPaymentManager : INetsEasyPaymentManager
{
    #region Start cart payment

    /// <summary>
    /// Starts a Nets payment for the cart, reusing the current attempt or returning a completed payment when possible
    /// </summary>
    public virtual async Task<NetsEasyStartPaymentResult> StartCartPaymentAsync(
        Customer customer,
        Store store,
        IList<ShoppingCartItem> cart,
        Func<Guid, NetsEasyCheckoutUrls> buildUrls)
        {
            #region Start payment
            // Both arguments are checked before the lock is taken, so a null customer fails
            // without loading settings or calling Nets.
            if (customer is null) throw new ArgumentNullException(nameof(customer));
            if (store is null) throw new ArgumentNullException(nameof(store));
            #endregion
            
            #region Check integration type of the Nets payment flow
            var settings = await LoadSettingsAsync(store.Id);
            // This mode is compared with the attempt's stored IsEmbedded below, so a change of
            // integration type in settings forces a new attempt.
            var embedded = settings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout;
            #endregion

            // Serialize per customer.
            using var _ = await NetsEasyOrderLock.LockAsync(customer.CustomerGuid, 30000);

            #region Nets reservation (accumulate attempts)
            var pending = await GetPendingCheckoutAsync(customer, store.Id);
            var cartTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).Item1;
            // A cart total that cannot be calculated aborts with a localized NopException before
            // any payment is created.
            var total = cartTotal ?? throw new NopException(await _localizationService.GetResourceAsync(NetsEasyDefaults.LocaleKeys.CartTotalNotCalculatedMessage));
            // The fingerprint is computed from customer, store, cart and total, and any difference
            // from the stored CartHash prevents reuse.
            var hash = await ComputeCartFingerprintAsync(customer, store.Id, cart, total);
            var currentAttempt = pending?.Current;
            var checkoutUrl = embedded ? buildUrls?.Invoke(pending?.OrderGuid ?? Guid.Empty)?.EmbeddedPageUrl : null;
            NetsEasyPayment payment;
            // Reuse the current attempt only when cart hash, integration mode and embedded checkout URL match; otherwise push it to Previous and create a new attempt.
            if (currentAttempt is not null && IsValidGuid(currentAttempt.PaymentId) && !currentAttempt.IsReleased)
            {
                payment = null;
                // Stays true unless Nets rate-limits the read; other read errors are not caught
                // here and propagate to the caller.
                var readable = true;
                
                try
                {
                    payment = await GetPaymentAsync(currentAttempt.PaymentId, store.Id);
                }
                catch (NetsEasyException nex) when (nex.IsRateLimited)
                {
                    readable = false;
                    await _logger.WarningAsync(
                        $"[Nets:StartCartPayment] Reusing paymentId={currentAttempt.PaymentId} despite rate limit from Nets (customerId={customer.Id}, error={nex.Message})");
                }
                
                // For hosted checkout the URL is not compared, while for embedded checkout it must
                // match, ignoring case.
                var checkoutUrlMatches = !embedded || string.Equals(currentAttempt.CheckoutUrl, checkoutUrl, StringComparison.OrdinalIgnoreCase);
                var canReuseAttempt = hash == currentAttempt.CartHash
                    && currentAttempt.IsEmbedded == embedded
                    && checkoutUrlMatches;
                
                #region Check result of query payment status
                // When the payment was read, its live state decides; when it was not, the stored
                // expiry decides in the else branch.
                if (readable)
                {
                    var state = ResolveState(payment);

                    // This is checked before reuse, so a payment that completed while the cart
                    // changed is still returned rather than replaced.
                    if (IsCompletedForOrder(payment))
                    {
                        if (_debug)
                            await DebugAsync($"[Nets:StartCart] customerId={customer.Id} orderGuid={pending.OrderGuid} paymentId={currentAttempt.PaymentId} state={state}; returning completed payment");

                        return new NetsEasyStartPaymentResult
                        {
                            Pending = pending,
                            CompletedPayment = payment
                        };
                    }

                    if (canReuseAttempt && state == NetsEasyPaymentState.NotStarted)
                    {
                        var expiresAt = payment.ExpiresAt;
                        // A payment with no expiry is reused; otherwise more than
                        // ReuseAttemptMinMinutes must remain, e.g. with a 10-minute minimum, an
                        // expiry 6 minutes away forces a new attempt.
                        if (!expiresAt.HasValue || expiresAt.Value > DateTime.UtcNow.AddMinutes(NetsEasyDefaults.ReuseAttemptMinMinutes))
                        {
                            if (_debug)
                                await DebugAsync($"[Nets:StartCart] customerId={customer.Id} orderGuid={pending.OrderGuid} reusing paymentId={currentAttempt.PaymentId} (still open)");

                            return new NetsEasyStartPaymentResult
                            {
                                Pending = pending,
                                Attempt = currentAttempt,
                                Reused = true
                            };
                        }
                    }

                    if (_debug)
                    {
                        await DebugAsync(
                            $"[Nets:StartCart] customerId={customer.Id} orderGuid={pending.OrderGuid} paymentId={currentAttempt.PaymentId} pushed to Previous, creating a new attempt (state={state}, hashChanged={hash != currentAttempt.CartHash}, storedEmbedded={currentAttempt.IsEmbedded}, currentEmbedded={embedded}, cartChange={!checkoutUrlMatches})");
                    }
                }
                else if (canReuseAttempt && currentAttempt.IsOpenByStoredExpiry(DateTime.UtcNow))
                {
                    // With the payment unreadable, reuse rests on the stored expiry alone and
                    // completion cannot be checked.
                    return new NetsEasyStartPaymentResult
                    {
                        Pending = pending,
                        Attempt = currentAttempt,
                        Reused = true
                    };
                }
                #endregion
                
                // Moves the current attempt into Previous; pending is non-null here because the
                // attempt came from it.
                pending.PushCurrent();
            }
            else if (currentAttempt is not null)
            {
                // A released attempt, or one without a valid payment id, is archived without any
                // Nets read.
                pending.PushCurrent();
            }
            #endregion
            
            #region Check previous attempts for a completed payment
            // The Any check skips the Nets reads when no unreleased previous attempt besides the
            // one just read exists; currentAttempt still refers to that attempt after PushCurrent.
            if (pending is not null && pending.Previous.Any(a => !a.IsReleased && !AreMatchingGuids(a.PaymentId, currentAttempt?.PaymentId)))
            {
                (payment, var completedPreviousAttempt) = await FindCompletedPendingAttemptAsync(pending, store.Id, currentAttempt?.PaymentId);

                if (payment is not null)
                {
                    if (_debug)
                        await DebugAsync($"[Nets:StartCart] customerId={customer.Id} orderGuid={pending.OrderGuid} previous attempt paymentId={completedPreviousAttempt.PaymentId} state={ResolveState(payment)}; returning completed payment");

                    return new NetsEasyStartPaymentResult
                    {
                        Pending = pending,
                        CompletedPayment = payment
                    };
                }
            }
            #endregion

            #region Create NETS checkout flow
            var language = await _workContext.GetWorkingLanguageAsync();
            var currency = await _workContext.GetWorkingCurrencyAsync();
            // A new pending checkout, and with it a new OrderGuid, is created only when the
            // customer has none, so the OrderGuid stays the same across attempts.
            pending ??= new NetsEasyPendingCheckout
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = store.Id,
                CustomerId = customer.Id
            };

            // Language and currency are refreshed for every new attempt and fall back to 0 when
            // none is set.
            pending.LanguageId = language?.Id ?? 0;
            pending.CurrencyId = currency?.Id ?? 0;

            var urls = buildUrls?.Invoke(pending.OrderGuid);
            var (response, amountMinor, currencyCode, rate) = await CreatePaymentForCartAsync(
                cart,
                customer,
                store,
                pending.OrderGuid,
                urls);

            // The new attempt replaces Current; the earlier one was already pushed to Previous
            // above.
            pending.Current = new NetsEasyPendingAttempt
            {
                PaymentId = response.PaymentId.Trim(),
                AmountMinor = amountMinor,
                Currency = currencyCode,
                Rate = rate,
                CartHash = hash,
                HostedPageUrl = embedded ? string.Empty : (response.HostedPaymentPageUrl ?? string.Empty).Trim(),
                CheckoutUrl = embedded ? urls?.EmbeddedPageUrl : null,
                CreatedUtc = DateTime.UtcNow,
                ExpiresAtUtc = response.ExpiresAt
            };
            // The pending checkout, with its pushed attempts and the new Current, is persisted
            // only here.
            await SavePendingCheckoutAsync(customer, pending);

            if (_debug)
            {
                await DebugAsync(
                    $"[Nets:StartCart] customerId={customer.Id} orderGuid={pending.OrderGuid} new paymentId={response.PaymentId} amount={FormatAmount(amountMinor, currencyCode)} expires={FormatTimestamp(response.ExpiresAt)} previousAttempts={pending.Previous.Count}");
            }

            return new NetsEasyStartPaymentResult
            {
                Pending = pending,
                Attempt = pending.Current
            };
            #endregion
        }
    #endregion
    
    #region Payment query
    /// <summary>
    /// Find a completed previous attempt.
    /// </summary>
    public virtual async Task<(NetsEasyPayment payment, NetsEasyPendingAttempt attempt)> FindCompletedPendingAttemptAsync(
        NetsEasyPendingCheckout pending,
        int storeId,
        string skipPaymentId)
    {
        if (pending is null)
            return (null, null);

        // Counts Nets reads; the post-increment check lets exactly PendingAttemptReadsMax reads
        // through, e.g. with 3 the fourth eligible attempt breaks the loop, and skipped attempts
        // never count.
        var reads = 0;
        
        // Attempts are checked in the order stored in Previous, and the first completed one wins.
        foreach (var attempt in pending.Previous ?? [])
        {
            // The attempt the caller already read is skipped through skipPaymentId, along with
            // null, released and id-less attempts.
            if (attempt is null || attempt.IsReleased || !IsValidGuid(attempt.PaymentId) || AreMatchingGuids(attempt.PaymentId, skipPaymentId))
                continue;
            // Bounded number of Nets reads per call.
            if (reads++ >= NetsEasyDefaults.PendingAttemptReadsMax)
                break;

            NetsEasyPayment payment;
            try
            {
                payment = await GetPaymentAsync(attempt.PaymentId, storeId);
            }
            catch (Exception exc)
            {
                // Treat unreadable Nets payments as not completed.
                await _logger.WarningAsync(
                    $"[Nets:StartCart] Could not check history payment paymentId={attempt.PaymentId} orderGuid={pending.OrderGuid}: {exc.Message}",
                    exc);
                // Any read failure, including rate limits, moves on to the next attempt instead of
                // failing the checkout.
                continue;
            }

            if (IsCompletedForOrder(payment))
                return (payment, attempt);
        }

        return (null, null);
    }
    #endregion
}
