// Stand-in of the platform's settings: settings classes stored property by property as named values,
// shared (store 0) or per store; a per-store value overrides the shared one when loaded.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Configuration;

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }

    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static Nop.Core.Caching.CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings;
        Task SaveSettingAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task SaveSettingOverridablePerStoreAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings;
        Task<bool> SettingExistsAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0) where T : ISettings;
        Task DeleteSettingAsync<T>() where T : ISettings;
        Task<IList<Setting>> GetAllSettingsAsync();
        Task DeleteSettingsAsync(IList<Setting> settings);
        Task ClearCacheAsync();
    }

    public class SettingService : ISettingService
    {
        private readonly List<Setting> _settings = new();
        private readonly object _lock = new();

        public static string GetKey(Type type, string propertyName) => (type.Name + "." + propertyName).ToLowerInvariant();

        private static string GetKey<T, TProp>(Expression<Func<T, TProp>> keySelector) =>
            GetKey(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private static string ToText(object value) => value switch
        {
            null => "",
            string text => text,
            IEnumerable list => string.Join(",", list.Cast<object>()),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };

        private static object FromText(string text, Type type)
        {
            if (type == typeof(List<string>))
                return text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private Setting Find(string key, int storeId) =>
            _settings.FirstOrDefault(s => s.StoreId == storeId && s.Name.Equals(key, StringComparison.OrdinalIgnoreCase));

        public void SetSetting(string key, object value, int storeId)
        {
            lock (_lock)
            {
                var setting = Find(key, storeId);
                if (setting == null)
                    _settings.Add(setting = new Setting { Id = _settings.Count + 1, Name = key.ToLowerInvariant(), StoreId = storeId });
                setting.Value = ToText(value);
            }
        }

        public object LoadSetting(Type type, int storeId)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                Setting setting;
                lock (_lock)
                    setting = (storeId > 0 ? Find(GetKey(type, property.Name), storeId) : null) ?? Find(GetKey(type, property.Name), 0);
                // Unlike the platform, which skips a property whose stored text its type converter
                // cannot read, a value that does not convert throws here and stops the whole load.
                if (setting != null)
                    property.SetValue(settings, FromText(setting.Value, property.PropertyType));
            }

            return settings;
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            Task.FromResult((T)LoadSetting(typeof(T), storeId));

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings
        {
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
                SetSetting(GetKey(typeof(T), property.Name), property.GetValue(settings), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings
        {
            SetSetting(GetKey(keySelector), keySelector.Compile()(settings), storeId);
            return Task.CompletedTask;
        }

        public Task SaveSettingOverridablePerStoreAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings
        {
            if (overrideForStore || storeId == 0)
                return SaveSettingAsync(settings, keySelector, storeId, clearCache);
            lock (_lock)
                _settings.RemoveAll(s => s.StoreId == storeId && s.Name == GetKey(keySelector));
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TProp>(T settings, Expression<Func<T, TProp>> keySelector, int storeId = 0) where T : ISettings
        {
            lock (_lock)
                return Task.FromResult(Find(GetKey(keySelector), storeId) != null);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            lock (_lock)
                _settings.RemoveAll(s => s.Name.StartsWith(prefix));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The list is new but holds the stored Setting objects themselves, so changing a Value on
        /// it changes the setting at once, without a save.
        /// </summary>
        public Task<IList<Setting>> GetAllSettingsAsync()
        {
            lock (_lock)
                return Task.FromResult<IList<Setting>>(_settings.ToList());
        }

        public Task DeleteSettingsAsync(IList<Setting> settings)
        {
            // Matching is by reference, not by Id, so only Setting objects taken from
            // GetAllSettingsAsync are removed; the platform deletes by entity.
            lock (_lock)
                _settings.RemoveAll(settings.Contains);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is cached in this stub, so there is nothing to clear, and the clearCache
        /// arguments above are ignored.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}
