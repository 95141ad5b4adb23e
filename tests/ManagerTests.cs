/*
 * Tests the payment manager end to end against the local gateway. Orders are placed by the
 * platform's order processing, and payments are created and paid on the hosted page, then read
 * back and checked against the order. Each test opens a checkout scope with its own new customer,
 * cart and session. The API client is also called directly with the test merchant's settings, to
 * set up gateway state that the manager then has to reconcile with the order.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace NetsEasyCheckout.Tests;

[Collection("plugin")]
public class ManagerTests
{
    private readonly PluginHost _host;

    public ManagerTests(PluginHost host) => _host = host;

    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Settings for direct API calls to the test merchant. They use the same secret key as the
    /// host's checkout settings.
    /// </summary>
    private static readonly NetsEasyCheckoutSettings Gateway = new() { SecretKey = PluginHost.TestSecretKey };

    /// <summary>The order placed at checkout confirm (order before payment) with its payment created and paid.</summary>
    private async Task<Order> PaidOrderAsync(IServiceScope scope, Customer customer)
    {
        // The order is placed first, so its payment stays pending until the gateway payment is
        // created and paid.
        var placed = await Get<IOrderProcessingService>(scope).PlaceOrderAsync(new ProcessPaymentRequest
        {
            StoreId = _host.Store.Id, CustomerId = customer.Id, PaymentMethodSystemName = PluginLog.SystemName
        });
        Assert.Equal(PaymentStatus.Pending, placed.PlacedOrder.PaymentStatus);

        var manager = Get<INetsEasyPaymentManager>(scope);
        // Creating the payment stores the payment id on the order as its authorization transaction
        // id. The reloaded order below must carry it.
        var created = await manager.CreatePaymentForOrderAsync(placed.PlacedOrder, customer, _host.Store,
            "https://shop.test/return", "https://shop.test/cancel", "https://shop.test/embedded");
        await PluginHost.PayAsync(created.HostedPaymentPageUrl);

        var order = await Get<IOrderService>(scope).GetOrderByIdAsync(placed.PlacedOrder.Id);
        Assert.Equal(created.PaymentId, order.AuthorizationTransactionId);
        // Checking the fetched payment against the order updates the order, so the order is read
        // once more before it is returned.
        await manager.CheckPaymentAsync(await manager.GetPaymentAsync(created.PaymentId, order.StoreId), order);
        return await Get<IOrderService>(scope).GetOrderByIdAsync(order.Id);
    }

    /// <summary>
    /// Joins all the order's notes with newlines so tests can search them with Assert.Contains.
    /// </summary>
    private static async Task<string> NotesAsync(IServiceScope scope, Order order) =>
        string.Join("\n", (await Get<IOrderService>(scope).GetOrderNotesByOrderIdAsync(order.Id)).Select(n => n.Note));

    [Fact]
    public async Task PlaceOrderWithoutPayment_PlacesTheFreeOrder()
    {
        // The mode is order after payment and the cart holds only the zero-priced product. With
        // nothing to pay, the manager places the order directly and notes that it has no gateway
        // payment.
        var (scope, customer) = _host.CheckoutScope(PluginHost.Settings(CreateOrderMode.AfterPayment), product: _host.FreeProduct);
        using var _ = scope;
        var (order, warnings) = await Get<INetsEasyPaymentManager>(scope).PlaceOrderWithoutPaymentAsync(customer, _host.Store);
        Assert.Empty(warnings);
        Assert.Contains("without a Nets Easy payment", await NotesAsync(scope, order));
    }

    [Fact]
    public async Task PendingCheckout_RoundTrip_AndRecordsOfAnotherCustomerOrStore()
    {
        var (scope, customer) = _host.CheckoutScope(PluginHost.Settings(CreateOrderMode.AfterPayment));
        using var _ = scope;
        var manager = Get<INetsEasyPaymentManager>(scope);
        // The record is given CustomerId 999, yet reading it back gives the id of the customer it
        // was saved under.
        var pending = new NetsEasyPendingCheckout { OrderGuid = Guid.NewGuid(), StoreId = _host.Store.Id, CustomerId = 999 };
        await manager.SavePendingCheckoutAsync(customer, pending);

        Assert.Equal(customer.Id, (await manager.GetPendingCheckoutAsync(customer, _host.Store.Id)).CustomerId);
        var (found, foundPending) = await manager.FindPendingCheckoutByOrderGuidAsync(pending.OrderGuid);
        Assert.Equal((customer.Id, pending.OrderGuid), (found.Id, foundPending.OrderGuid));

        // A pending checkout is bound to its store and customer. Another store id or another
        // customer finds nothing, and an unknown order GUID gives a pair of nulls.
        Assert.Null(await manager.GetPendingCheckoutAsync(customer, _host.Store.Id + 1));
        var (other, otherCustomer) = _host.CheckoutScope(PluginHost.Settings(CreateOrderMode.AfterPayment));
        using var __ = other;
        Assert.Null(await manager.GetPendingCheckoutAsync(otherCustomer, _host.Store.Id));
        Assert.Equal((null, null), await manager.FindPendingCheckoutByOrderGuidAsync(Guid.NewGuid()));
    }

    [Fact]
    public void ResolveState_AndCompletedForOrder_FollowTheAmounts()
    {
        using var scope = _host.Services.CreateScope();
        var manager = Get<INetsEasyPaymentManager>(scope);
        // Only the amount summary and the termination time are set. Amounts are in minor units, as
        // the refund test's 30000 for 300.00 shows.
        NetsEasyPayment Payment(long reserved, long charged = 0, long refunded = 0, long cancelled = 0, DateTime? terminated = null) => new()
        {
            Summary = new NetsEasyPaymentSummary { ReservedAmount = reserved, ChargedAmount = charged, RefundedAmount = refunded, CancelledAmount = cancelled },
            Terminated = terminated
        };

        // Nothing reserved means not started, or expired once terminated. A partial cancel still
        // counts as reserved and a full cancel as cancelled. Payment(100, 100, 100), fully charged
        // and then fully refunded, still resolves to charged.
        Assert.Equal(NetsEasyPaymentState.NotFound, manager.ResolveState(null));
        Assert.Equal(NetsEasyPaymentState.NotStarted, manager.ResolveState(Payment(0)));
        Assert.Equal(NetsEasyPaymentState.Expired, manager.ResolveState(Payment(0, terminated: DateTime.UtcNow)));
        Assert.Equal(NetsEasyPaymentState.Reserved, manager.ResolveState(Payment(100, cancelled: 50)));
        Assert.Equal(NetsEasyPaymentState.Cancelled, manager.ResolveState(Payment(100, cancelled: 100)));
        Assert.Equal(NetsEasyPaymentState.Charged, manager.ResolveState(Payment(100, 100, 100)));

        // 100 reserved, or 100 charged with 40 refunded, counts as completed. 100 refunded back,
        // or nothing reserved, does not.
        Assert.True(manager.IsCompletedForOrder(Payment(100)));
        Assert.True(manager.IsCompletedForOrder(Payment(100, 100, 40)));
        Assert.False(manager.IsCompletedForOrder(Payment(100, 100, 100)));
        Assert.False(manager.IsCompletedForOrder(Payment(0)));
    }

    [Fact]
    public async Task Refund_RefusesTooMuchAndRoundsANearlyFullRefundToFull()
    {
        // The payment is captured when paid, so the order of three items at 100 is charged 300.00
        // in full and can be refunded.
        var settings = PluginHost.Settings(CreateOrderMode.BeforePayment, transact: TransactMode.AuthorizeAndCapture);
        var (scope, customer) = _host.CheckoutScope(settings, 3);
        using var _ = scope;
        var manager = Get<INetsEasyPaymentManager>(scope);
        var order = await PaidOrderAsync(scope, customer);

        // 300.05 is more than the 300.00 charged, so the refund is refused with a single error.
        var tooMuch = await manager.RefundAsync(new RefundPaymentRequest { Order = order, IsPartialRefund = true, AmountToRefund = 300.05m });
        Assert.Contains("exceeds the refundable amount", tooMuch.Errors.Single());

        // The order records 0.01 as already refunded, so 299.99 is exactly what remains. The
        // manager treats that as a full refund, and the gateway shows the whole 30000 refunded,
        // not 29999.
        order.RefundedAmount = 0.01m;
        await Get<IOrderService>(scope).UpdateOrderAsync(order);
        var nearlyAll = await manager.RefundAsync(new RefundPaymentRequest { Order = order, IsPartialRefund = true, AmountToRefund = 299.99m });
        Assert.Empty(nearlyAll.Errors);
        Assert.Equal(PaymentStatus.Refunded, nearlyAll.NewPaymentStatus);
        Assert.Equal(30000L, (await Get<INetsEasyApiClient>(scope).GetPaymentAsync(order.AuthorizationTransactionId, Gateway)).Refunded);

        // An order with no authorization transaction id has no payment to refund and gets the
        // missing-payment-id error.
        var none = await manager.RefundAsync(new RefundPaymentRequest { Order = new Order { OrderGuid = Guid.NewGuid() } });
        Assert.Equal(NetsEasyDefaults.RefundErrors.MissingPaymentId, none.Errors.Single());
    }

    [Fact]
    public async Task UnclaimedAndDoublePayments_AreOnlyNotedOnTheOrder()
    {
        var (scope, customer) = _host.CheckoutScope(PluginHost.Settings(CreateOrderMode.BeforePayment));
        using var _ = scope;
        var manager = Get<INetsEasyPaymentManager>(scope);
        var orders = Get<IOrderService>(scope);
        var placed = (await Get<IOrderProcessingService>(scope).PlaceOrderAsync(new ProcessPaymentRequest
        {
            StoreId = _host.Store.Id, CustomerId = customer.Id, PaymentMethodSystemName = PluginLog.SystemName
        })).PlacedOrder;
        // Two payments are created for the same order. The second becomes the order's payment and
        // leaves the first unclaimed.
        var stale = await manager.CreatePaymentForOrderAsync(placed, customer, _host.Store, "https://shop.test/r", "https://shop.test/c", null);
        var current = await manager.CreatePaymentForOrderAsync(await orders.GetOrderByIdAsync(placed.Id), customer, _host.Store, "https://shop.test/r", "https://shop.test/c", null);
        await PluginHost.PayAsync(current.HostedPaymentPageUrl);
        await manager.CheckPaymentAsync(await manager.GetPaymentAsync(current.PaymentId, placed.StoreId), placed);

        // Paying the stale payment later must not move the order. Its status and transaction id
        // stay with the current payment, and only a note names the stale one.
        await PluginHost.PayAsync(stale.HostedPaymentPageUrl);
        await manager.CheckPaymentAsync(await manager.GetPaymentAsync(stale.PaymentId, placed.StoreId), placed);
        var order = await orders.GetOrderByIdAsync(placed.Id);
        Assert.Equal((PaymentStatus.Authorized, current.PaymentId), (order.PaymentStatus, order.AuthorizationTransactionId));
        Assert.Contains($"Unclaimed payment PID={stale.PaymentId}", await NotesAsync(scope, order));

        // Charges 100.00 at the gateway directly while the order is marked paid under a different
        // capture id. The next check meets a charge the order does not account for and only adds a
        // possible-double-payment note.
        await Get<INetsEasyApiClient>(scope).ChargeAsync(current.PaymentId, new NetsEasyChargeRequest { Amount = 10000 }, Gateway, null);
        order.PaymentStatus = PaymentStatus.Paid;
        order.CaptureTransactionId = Guid.NewGuid().ToString("N");
        await orders.UpdateOrderAsync(order);
        await manager.CheckPaymentAsync(await manager.GetPaymentAsync(current.PaymentId, order.StoreId), order);
        Assert.Contains("possible double payment", await NotesAsync(scope, order));
    }
}
