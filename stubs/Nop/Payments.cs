// Stand-in of the platform's payments: payment statuses and settings, the payment-method contract a plug-in
// implements, its requests and results, and the manager that finds a payment method by its system name.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
        public bool SkipPaymentInfoStepForRedirectionPaymentMethods { get; set; }
    }
}

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    /// <summary>What every payment result has: its errors; it succeeded when there are none.</summary>
    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => Errors.Count == 0;
        public void AddError(string error) => Errors.Add(error);
    }

    /// <summary>
    /// The platform's request also carries card details and custom values, which this stub leaves
    /// out.
    /// </summary>
    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }

        /// <summary>The first order of a recurring payment (null for an ordinary one).</summary>
        public Order InitialOrder { get; set; }
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string CaptureTransactionId { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);

        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);

        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);

        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);

        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);

        Task<bool> CanRePostProcessPaymentAsync(Order order);

        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);

        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);

        Type GetPublicViewComponent();

        Task<string> GetPaymentMethodDescriptionAsync();

        bool SupportCapture { get; }

        bool SupportPartiallyRefund { get; }

        bool SupportRefund { get; }

        bool SupportVoid { get; }

        RecurringPaymentType RecurringPaymentType { get; }

        PaymentMethodType PaymentMethodType { get; }

        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        /// <summary>The registered payment method whose plug-in descriptor has this system name, or null.</summary>
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);

        /// <summary>Whether the payment method is listed in PaymentSettings.ActivePaymentMethodSystemNames.</summary>
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>Finds the payment methods among the IPaymentMethod services of the current scope, when asked.</summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public PaymentPluginManager(IServiceProvider serviceProvider, ISettingService settingService, IStoreContext storeContext)
        {
            _serviceProvider = serviceProvider;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        private static string SystemNameOf(IPaymentMethod paymentMethod) =>
            (paymentMethod as BasePlugin)?.PluginDescriptor?.SystemName;

        /// <summary>
        /// This stub only scans the IPaymentMethod services of the service provider and picks the
        /// first whose descriptor system name matches case-insensitively, with no customer or store
        /// arguments. The platform's manager looks among the plug-ins its plug-in service loads
        /// (installed ones by default) and can filter them by customer and store.
        /// </summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
                return Task.FromResult<IPaymentMethod>(null);
            var paymentMethod = _serviceProvider.GetServices<IPaymentMethod>()
                .FirstOrDefault(m => string.Equals(SystemNameOf(m), systemName, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(paymentMethod);
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod)
        {
            var systemName = paymentMethod == null ? null : SystemNameOf(paymentMethod);
            if (string.IsNullOrEmpty(systemName))
                return false;
            var storeId = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
            var settings = _settingService.LoadSettingAsync<PaymentSettings>(storeId).GetAwaiter().GetResult();
            return settings.ActivePaymentMethodSystemNames.Contains(systemName, StringComparer.OrdinalIgnoreCase);
        }
    }
}
