// Stand-in of the platform's orders: order and cart entities, and the order, cart, totals and order-processing
// services, done plainly (item price x quantity; shipping from the selected shipping option; no tax).
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Payments;

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int CustomerLanguageId { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; } = 1;
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public OrderStatus OrderStatus { get; set; } = OrderStatus.Pending;
        public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Pending;
        public string PaymentMethodSystemName { get; set; }
        public decimal OrderSubtotal { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public decimal PaymentMethodAdditionalFee { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? PaidDateUtc { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public bool AnonymousCheckoutAllowed { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }

    public class CustomValue
    {
        public CustomValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; set; }
    }

    /// <summary>Named values shown with an order, kept in Order.CustomValuesXml.</summary>
    public class CustomValues
    {
        private readonly Dictionary<string, CustomValue> _values = new(StringComparer.Ordinal);

        public string this[string name]
        {
            get => _values.TryGetValue(name, out var value) ? value.Value : null;
            set => _values[name] = new CustomValue(name, value);
        }

        public bool TryGetValue(string name, out CustomValue value) => _values.TryGetValue(name, out value);

        public IEnumerable<CustomValue> Values => _values.Values;

        public void FillByXml(string xml)
        {
            _values.Clear();
            if (string.IsNullOrWhiteSpace(xml))
                return;
            foreach (var item in XElement.Parse(xml).Elements("item"))
                this[(string)item.Attribute("name") ?? ""] = item.Value;
        }

        public string SerializeToXml() =>
            new XElement("CustomValues", _values.Values.Select(v => new XElement("item", new XAttribute("name", v.Name), v.Value ?? "")))
                .ToString(SaveOptions.DisableFormatting);
    }
}

namespace Nop.Services.Orders
{
    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => Errors.Count == 0;
        public Order PlacedOrder { get; set; }
        public void AddError(string error) => Errors.Add(error);
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);

        Task<Order> GetOrderByGuidAsync(Guid orderGuid);

        Task InsertOrderAsync(Order order);

        Task UpdateOrderAsync(Order order);

        /// <summary>Orders that are not deleted, newest first.</summary>
        Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, List<int> psIds = null,
            int pageIndex = 0, int pageSize = int.MaxValue);

        Task InsertOrderNoteAsync(OrderNote orderNote);

        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orders;
        private readonly IRepository<OrderNote> _notes;

        public OrderService(IRepository<Order> orders, IRepository<OrderNote> notes)
        {
            _orders = orders;
            _notes = notes;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orders.GetByIdAsync(orderId);

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(orderGuid == Guid.Empty ? null : _orders.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task InsertOrderAsync(Order order) => _orders.InsertAsync(order);

        public Task UpdateOrderAsync(Order order) => _orders.UpdateAsync(order);

        public Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, List<int> psIds = null,
            int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _orders.Table.Where(o => !o.Deleted
                && (storeId == 0 || o.StoreId == storeId)
                && (customerId == 0 || o.CustomerId == customerId)
                && (psIds == null || psIds.Count == 0 || psIds.Contains((int)o.PaymentStatus)));
            var page = query.OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id)
                .Skip(pageIndex * Math.Max(pageSize, 1)).Take(pageSize).ToList();
            return Task.FromResult<IList<Order>>(page);
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _notes.InsertAsync(orderNote);

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
            Task.FromResult<IList<OrderNote>>(_notes.Table.Where(n => n.OrderId == orderId).OrderBy(n => n.Id).ToList());
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);

        /// <summary>Problems of the cart as a whole: items whose product is missing or whose quantity is not positive.</summary>
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml,
            bool validateCheckoutAttributes);

        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
            int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null,
            DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
            bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true,
            bool getRequiredProductWarnings = true, bool getRentalWarnings = true);

        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);

        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _items;
        private readonly IRepository<Product> _products;

        public ShoppingCartService(IRepository<ShoppingCartItem> items, IRepository<Product> products)
        {
            _items = items;
            _products = products;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(customer);
            var cart = _items.Table.Where(i => i.CustomerId == customer.Id
                    && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType)
                    && (storeId == 0 || i.StoreId == storeId))
                .OrderBy(i => i.Id).ToList();
            return Task.FromResult<IList<ShoppingCartItem>>(cart);
        }

        public async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml,
            bool validateCheckoutAttributes)
        {
            // checkoutAttributesXml and validateCheckoutAttributes are ignored; the platform also
            // validates checkout attributes when asked and warns about carts that mix recurring
            // and standard products.
            var warnings = new List<string>();
            foreach (var item in shoppingCart)
            {
                if (await _products.GetByIdAsync(item.ProductId) == null)
                    warnings.Add($"The product {item.ProductId} does not exist.");
                if (item.Quantity <= 0)
                    warnings.Add($"The quantity of the product {item.ProductId} must be positive.");
            }

            return warnings;
        }

        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product,
            int storeId, string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null,
            DateTime? rentalEndDate = null, int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0,
            bool getStandardWarnings = true, bool getAttributesWarnings = true, bool getGiftCardWarnings = true,
            bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
        {
            // A warning comes only from a missing product or a non-positive quantity, and every
            // other argument is ignored. The platform also checks publishing, stock, minimum and
            // maximum quantities, attributes, gift cards, rentals and required products.
            var warnings = new List<string>();
            if (product == null)
                warnings.Add("The product does not exist.");
            else if (quantity <= 0)
                warnings.Add($"The quantity of {product.Name} must be positive.");
            return Task.FromResult<IList<string>>(warnings);
        }

        public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var productIds = shoppingCart.Select(i => i.ProductId).ToHashSet();
            return Task.FromResult(_products.Table.Any(p => productIds.Contains(p.Id) && p.IsShipEnabled));
        }

        public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart)
        {
            var productIds = shoppingCart.Select(i => i.ProductId).ToHashSet();
            return Task.FromResult(_products.Table.Any(p => productIds.Contains(p.Id) && p.IsRecurring));
        }
    }

    public interface IOrderTotalCalculationService
    {
        /// <summary>Sum of item price x quantity (the price the customer entered, when there is one).</summary>
        Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);

        /// <summary>The rate of the customer's selected shipping option when the cart needs shipping, else 0; no tax.</summary>
        Task<(decimal? shippingTotal, decimal? shippingTotalInclTax, decimal taxRate, decimal discountAmount)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart);

        /// <summary>Subtotal + shipping + tax (0) + the additional fee of the customer's selected payment method.</summary>
        Task<(decimal? shoppingCartTotal, decimal subTotal, decimal shippingTotal, decimal taxTotal, decimal paymentMethodAdditionalFee, decimal discountAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);

        /// <summary>A fixed fee, or a percentage of the cart's subtotal.</summary>
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IRepository<Product> _products;
        private readonly IRepository<Customer> _customers;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ShoppingCartSettings _shoppingCartSettings;

        public OrderTotalCalculationService(IRepository<Product> products, IRepository<Customer> customers,
            IGenericAttributeService genericAttributeService, IShoppingCartService shoppingCartService,
            IPriceCalculationService priceCalculationService, IPaymentPluginManager paymentPluginManager,
            ShoppingCartSettings shoppingCartSettings)
        {
            _products = products;
            _customers = customers;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _priceCalculationService = priceCalculationService;
            _paymentPluginManager = paymentPluginManager;
            _shoppingCartSettings = shoppingCartSettings;
        }

        private async Task<decimal> RoundAsync(decimal value) =>
            _shoppingCartSettings.RoundPricesDuringCalculation ? await _priceCalculationService.RoundPriceAsync(value) : value;

        public async Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = 0m;
            foreach (var item in cart)
            {
                var product = await _products.GetByIdAsync(item.ProductId);
                // The product's own price is used, without the attribute adjustments, tier prices
                // and discounts the platform applies, and a missing product counts as 0. Example:
                // price 9.99 and quantity 3 add 29.97 before any rounding.
                var price = item.CustomerEnteredPrice > 0 ? item.CustomerEnteredPrice : product?.Price ?? 0;
                subTotal += await RoundAsync(price * item.Quantity);
            }

            return subTotal;
        }

        public async Task<(decimal? shippingTotal, decimal? shippingTotalInclTax, decimal taxRate, decimal discountAmount)>
            GetShoppingCartShippingTotalsAsync(IList<ShoppingCartItem> cart)
        {
            var shipping = 0m;
            var customer = cart.Count == 0 ? null : await _customers.GetByIdAsync(cart[0].CustomerId);
            if (customer != null && await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
            {
                var option = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                    NopCustomerDefaults.SelectedShippingOptionAttribute, cart[0].StoreId);
                // With no selected option the rate here is 0; in that case the platform leaves the
                // shipping total null (not calculated), which also leaves the order total null.
                shipping = await RoundAsync(option?.Rate ?? 0);
            }

            return (shipping, shipping, 0m, 0m);
        }

        public async Task<(decimal? shoppingCartTotal, decimal subTotal, decimal shippingTotal, decimal taxTotal, decimal paymentMethodAdditionalFee, decimal discountAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            var subTotal = await GetShoppingCartSubTotalAsync(cart);
            var (shipping, _, _, _) = await GetShoppingCartShippingTotalsAsync(cart);

            var fee = 0m;
            var customer = cart.Count == 0 ? null : await _customers.GetByIdAsync(cart[0].CustomerId);
            if (usePaymentMethodAdditionalFee && customer != null)
            {
                var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer,
                    NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                var paymentMethod = string.IsNullOrEmpty(systemName) ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
                if (paymentMethod != null)
                    fee = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            }

            // Reward points, gift cards and order discounts, which the platform subtracts here,
            // play no part. The result is the three sums, floored at 0 and rounded again when
            // rounding is on. Example: subtotal 20, shipping 5 and fee 1.50 give 26.50.
            var total = Math.Max(subTotal + (shipping ?? 0) + fee, 0);
            return (await RoundAsync(total), subTotal, shipping ?? 0, 0m, fee, 0m);
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (fee == 0)
                return 0;
            if (!usePercentage)
                return fee;
            // The platform takes the percentage of the order total without the fee, so shipping
            // counts, and it rounds only when RoundPricesDuringCalculation is on. Here the
            // percentage is of the subtotal and is always rounded, while a fixed fee is never
            // rounded. Example: subtotal 80 and fee 2.5 give 2.00.
            var subTotal = await GetShoppingCartSubTotalAsync(cart);
            return await _priceCalculationService.RoundPriceAsync(subTotal * fee / 100);
        }
    }

    public interface IOrderProcessingService
    {
        /// <summary>Builds the order from the customer's cart, asks the payment method, saves the order and clears the cart.</summary>
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);

        /// <summary>Keeps the payment request of the checkout in the session (null removes it).</summary>
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);

        Task<bool> IsPaymentWorkflowRequiredAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null);

        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);

        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

        bool CanMarkOrderAsAuthorized(Order order);

        Task MarkAsAuthorizedAsync(Order order);

        bool CanMarkOrderAsPaid(Order order);

        Task MarkOrderAsPaidAsync(Order order);

        bool CanRefundOffline(Order order);

        Task RefundOfflineAsync(Order order);

        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);

        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);

        bool CanVoidOffline(Order order);

        Task VoidOfflineAsync(Order order);

        /// <summary>Captures through the order's payment method; returns its errors.</summary>
        Task<IList<string>> CaptureAsync(Order order);

        Task<IList<string>> RefundAsync(Order order);

        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);

        Task<IList<string>> VoidAsync(Order order);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        public const string ProcessPaymentRequestSessionKey = "OrderPaymentInfo";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWorkContext _workContext;
        private readonly IRepository<Customer> _customers;
        private readonly IRepository<ShoppingCartItem> _cartItems;
        private readonly IOrderService _orderService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly OrderSettings _orderSettings;

        public OrderProcessingService(IHttpContextAccessor httpContextAccessor, IWorkContext workContext,
            IRepository<Customer> customers, IRepository<ShoppingCartItem> cartItems, IOrderService orderService,
            IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService,
            IPaymentPluginManager paymentPluginManager, OrderSettings orderSettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _customers = customers;
            _cartItems = cartItems;
            _orderService = orderService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _paymentPluginManager = paymentPluginManager;
            _orderSettings = orderSettings;
        }

        private ISession Session => _httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;

        private Task AddNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);
            var result = new PlaceOrderResult();

            var customer = await _customers.GetByIdAsync(processPaymentRequest.CustomerId);
            if (customer == null || customer.Deleted)
            {
                result.AddError("The customer is not known.");
                return result;
            }

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (cart.Count == 0)
            {
                result.AddError("The cart is empty.");
                return result;
            }

            foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart, null, false))
                result.AddError(warning);
            var totals = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (totals.shoppingCartTotal == null)
                result.AddError("The order total could not be calculated.");
            if (!result.Success)
                return result;

            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            processPaymentRequest.OrderTotal = totals.shoppingCartTotal.Value;

            var paymentStatus = PaymentStatus.Paid;
            if (processPaymentRequest.OrderTotal > 0)
            {
                var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
                if (paymentMethod == null)
                {
                    result.AddError($"The payment method '{processPaymentRequest.PaymentMethodSystemName}' could not be loaded.");
                    return result;
                }

                var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest) ?? new ProcessPaymentResult();
                foreach (var error in paymentResult.Errors)
                    result.AddError(error);
                if (!result.Success)
                    return result;
                paymentStatus = paymentResult.NewPaymentStatus;
            }

            var currency = await _workContext.GetWorkingCurrencyAsync();
            var language = await _workContext.GetWorkingLanguageAsync();
            // Unlike the platform, the order gets no items, no copied addresses and no custom
            // values. The payment result's transaction ids and results are not stored, and no
            // order-placed event or notification follows.
            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                CustomerLanguageId = customer.LanguageId ?? language?.Id ?? 0,
                CustomerCurrencyCode = currency?.CurrencyCode,
                CurrencyRate = currency?.Rate ?? 1,
                BillingAddressId = customer.BillingAddressId ?? 0,
                ShippingAddressId = customer.ShippingAddressId,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                PaymentStatus = paymentStatus,
                OrderSubtotal = totals.subTotal,
                OrderShippingInclTax = totals.shippingTotal,
                PaymentMethodAdditionalFee = totals.paymentMethodAdditionalFee,
                OrderTotal = totals.shoppingCartTotal.Value,
                CreatedOnUtc = DateTime.UtcNow,
                PaidDateUtc = paymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : null
            };
            // The order stays Pending even when paid, whereas the platform moves a paid or
            // authorized order to Processing after placing it.
            await _orderService.InsertOrderAsync(order);
            order.CustomOrderNumber = order.Id.ToString();
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order placed");

            await _cartItems.DeleteAsync(cart);
            result.PlacedOrder = order;
            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
        {
            if (processPaymentRequest != null && useNewOrderGuid)
                processPaymentRequest.OrderGuid = Guid.NewGuid();

            var session = Session;
            if (session == null)
                return;
            await session.LoadAsync();
            if (processPaymentRequest == null)
                session.Remove(ProcessPaymentRequestSessionKey);
            else
                session.SetString(ProcessPaymentRequestSessionKey, JsonSerializer.Serialize(processPaymentRequest));
        }

        public async Task<bool> IsPaymentWorkflowRequiredAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null) =>
            (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, useRewardPoints)).shoppingCartTotal > 0;

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            cart.Count == 0 || _orderSettings.MinOrderSubtotalAmount <= 0
            || await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart) >= _orderSettings.MinOrderSubtotalAmount;

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) =>
            cart.Count == 0 || _orderSettings.MinOrderTotalAmount <= 0
            || (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal >= _orderSettings.MinOrderTotalAmount;

        /// <summary>
        /// Only the payment status, the paid date and a note change. The platform also rechecks the
        /// order status (for instance Pending to Processing once paid) and publishes events such as
        /// order paid or refunded.
        /// </summary>
        private async Task SetPaymentStatusAsync(Order order, PaymentStatus status, string note)
        {
            order.PaymentStatus = status;
            if (status == PaymentStatus.Paid)
                order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, note);
        }

        private static void Require(bool allowed, string action, Order order)
        {
            if (!allowed)
                throw new NopException($"Order {order?.Id} ({order?.PaymentStatus}) cannot be {action}.");
        }

        /// <summary>
        /// These offline checks look only at the payment status and the amounts; the platform's
        /// checks also refuse cancelled orders.
        /// </summary>
        public bool CanMarkOrderAsAuthorized(Order order) => order is { PaymentStatus: PaymentStatus.Pending };

        public Task MarkAsAuthorizedAsync(Order order)
        {
            Require(CanMarkOrderAsAuthorized(order), "marked as authorized", order);
            return SetPaymentStatusAsync(order, PaymentStatus.Authorized, "Order has been marked as authorized");
        }

        public bool CanMarkOrderAsPaid(Order order) => order is { PaymentStatus: PaymentStatus.Pending or PaymentStatus.Authorized };

        public Task MarkOrderAsPaidAsync(Order order)
        {
            Require(CanMarkOrderAsPaid(order), "marked as paid", order);
            return SetPaymentStatusAsync(order, PaymentStatus.Paid, "Order has been marked as paid");
        }

        public bool CanRefundOffline(Order order) => order is { PaymentStatus: PaymentStatus.Paid, OrderTotal: > 0 };

        public Task RefundOfflineAsync(Order order)
        {
            Require(CanRefundOffline(order), "refunded", order);
            var amount = order.OrderTotal - order.RefundedAmount;
            order.RefundedAmount += amount;
            return SetPaymentStatusAsync(order, PaymentStatus.Refunded, $"Order has been marked as refunded. Amount = {amount:0.00}");
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) =>
            order is { PaymentStatus: PaymentStatus.Paid or PaymentStatus.PartiallyRefunded }
            && amountToRefund > 0 && order.RefundedAmount + amountToRefund <= order.OrderTotal;

        public Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            Require(CanPartiallyRefundOffline(order, amountToRefund), "partially refunded", order);
            order.RefundedAmount += amountToRefund;
            var status = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            return SetPaymentStatusAsync(order, status, $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");
        }

        public bool CanVoidOffline(Order order) => order is { PaymentStatus: PaymentStatus.Authorized };

        public Task VoidOfflineAsync(Order order)
        {
            Require(CanVoidOffline(order), "voided", order);
            return SetPaymentStatusAsync(order, PaymentStatus.Voided, "Order has been marked as voided");
        }

        private async Task<IPaymentMethod> LoadPaymentMethodAsync(Order order, IList<string> errors)
        {
            ArgumentNullException.ThrowIfNull(order);
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            if (paymentMethod == null)
                errors.Add($"The payment method '{order.PaymentMethodSystemName}' could not be loaded.");
            return paymentMethod;
        }

        public async Task<IList<string>> CaptureAsync(Order order)
        {
            var errors = new List<string>();
            // The payment method is asked directly. The platform first checks that capture is
            // possible (order authorized, method supporting capture), and on failure it adds an
            // order note and a log entry, neither of which happens here. RefundAsync and VoidAsync
            // work the same way.
            var paymentMethod = await LoadPaymentMethodAsync(order, errors);
            if (paymentMethod == null)
                return errors;

            var result = await paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order });
            if (!result.Success)
                return result.Errors;
            if (!string.IsNullOrEmpty(result.CaptureTransactionId))
                order.CaptureTransactionId = result.CaptureTransactionId;
            await SetPaymentStatusAsync(order, result.NewPaymentStatus, "Order has been captured");
            return errors;
        }

        public Task<IList<string>> RefundAsync(Order order) =>
            RefundAsync(order, order.OrderTotal - order.RefundedAmount, false);

        public Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund) =>
            RefundAsync(order, amountToRefund, true);

        private async Task<IList<string>> RefundAsync(Order order, decimal amount, bool isPartial)
        {
            var errors = new List<string>();
            if (amount <= 0 || order.RefundedAmount + amount > order.OrderTotal)
            {
                errors.Add($"The amount {amount:0.00} cannot be refunded from order {order.Id}.");
                return errors;
            }

            var paymentMethod = await LoadPaymentMethodAsync(order, errors);
            if (paymentMethod == null)
                return errors;

            var result = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = isPartial });
            if (!result.Success)
                return result.Errors;
            order.RefundedAmount += amount;
            await SetPaymentStatusAsync(order, result.NewPaymentStatus, $"Order has been refunded. Amount = {amount:0.00}");
            return errors;
        }

        public async Task<IList<string>> VoidAsync(Order order)
        {
            var errors = new List<string>();
            var paymentMethod = await LoadPaymentMethodAsync(order, errors);
            if (paymentMethod == null)
                return errors;

            var result = await paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order });
            if (!result.Success)
                return result.Errors;
            await SetPaymentStatusAsync(order, result.NewPaymentStatus, "Order has been voided");
            return errors;
        }
    }
}
