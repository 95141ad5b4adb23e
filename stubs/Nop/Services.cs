// Stand-in of the platform's smaller services: stores, topics, admin notifications, enum select lists, and the
// security, affiliate and other namespaces the plug-in imports (with the little it takes from them).
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The enum's values as a select list (value = number, text = the localized text "Enums.{type}.{value}", or the
        /// value's name where there is none), the given value selected.
        /// </summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<object>();
            foreach (var value in Enum.GetValues<TEnum>())
            {
                var key = $"Enums.{typeof(TEnum).FullName}.{value}";
                var text = await localizationService.GetResourceAsync(key);
                items.Add(new { ID = Convert.ToInt32(value), Name = text == key ? value.ToString() : text });
            }

            return new SelectList(items, "ID", "Name", markCurrentAsSelected ? Convert.ToInt32(enumObj) : null);
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _stores;

        public StoreService(IRepository<Store> stores) => _stores = stores;

        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult<IList<Store>>(_stores.Table.OrderBy(s => s.Id).ToList());
    }
}

namespace Nop.Services.Topics
{
    public interface ITopicService
    {
        Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0);
    }

    public class TopicService : ITopicService
    {
        private readonly IRepository<Topic> _topics;

        public TopicService(IRepository<Topic> topics) => _topics = topics;

        public Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0) =>
            Task.FromResult(string.IsNullOrEmpty(systemName) ? null : _topics.Table
                .FirstOrDefault(t => string.Equals(t.SystemName, systemName, StringComparison.OrdinalIgnoreCase)));
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Warning,
        Error
    }

    public record NotifyData(NotifyType Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);

        void WarningNotification(string message, bool encode = true);

        void ErrorNotification(string message, bool encode = true);

        /// <summary>The notifications not shown yet; they are removed.</summary>
        IList<NotifyData> TakeNotifications();
    }

    /// <summary>Keeps notifications in the session (so they outlive a redirect), or in this scope when there is none.</summary>
    public class NotificationService : INotificationService
    {
        public const string SessionKey = "Notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly List<NotifyData> _notifications = new();

        public NotificationService(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private ISession Session => _httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;

        private List<NotifyData> Load()
        {
            var json = Session?.GetString(SessionKey);
            return string.IsNullOrEmpty(json) ? _notifications : JsonSerializer.Deserialize<List<NotifyData>>(json);
        }

        private void Store(List<NotifyData> notifications)
        {
            if (Session is { } session)
                session.SetString(SessionKey, JsonSerializer.Serialize(notifications));
            else if (!ReferenceEquals(notifications, _notifications))
                _notifications.AddRange(notifications);
        }

        private void Add(NotifyType type, string message, bool encode)
        {
            var notifications = Load();
            notifications.Add(new NotifyData(type, message, encode));
            Store(notifications);
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        public IList<NotifyData> TakeNotifications()
        {
            var notifications = Load().ToList();
            _notifications.Clear();
            Session?.Remove(SessionKey);
            return notifications;
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }

    /// <summary>Encryption of stored secrets; the plug-in takes this service but calls nothing on it.</summary>
    public interface IEncryptionService
    {
    }

    public class EncryptionService : IEncryptionService
    {
    }
}

namespace Nop.Services.Affiliates
{
    /// <summary>Affiliates; the plug-in takes this service but calls nothing on it.</summary>
    public interface IAffiliateService
    {
    }

    public class AffiliateService : IAffiliateService
    {
    }
}

namespace Nop.Services.Attributes
{
    // The plug-in imports this namespace but names nothing from it.
    /// <summary>Parses the attributes XML of cart items and checkouts.</summary>
    public interface IAttributeParser
    {
    }
}

namespace Nop.Services.Helpers
{
    // The plug-in imports this namespace but names nothing from it.
    /// <summary>Converts dates to the user's time zone.</summary>
    public interface IDateTimeHelper
    {
    }
}

namespace Nop.Services.Shipping
{
    // The plug-in imports this namespace but names nothing from it.
    /// <summary>Shipping rates and shipments.</summary>
    public interface IShippingService
    {
    }
}
