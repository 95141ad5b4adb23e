// Stand-in of the platform's localization: languages, text resources per language (keys without case), and
// localized values of settings and entity properties, all kept in repositories.
using System.ComponentModel;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Localization;

public interface ILanguageService
{
    Task<Language> GetLanguageByIdAsync(int languageId);

    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

public class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languages;

    public LanguageService(IRepository<Language> languages) => _languages = languages;

    public Task<Language> GetLanguageByIdAsync(int languageId) => _languages.GetByIdAsync(languageId);

    /// <summary>
    /// showHidden and storeId are ignored, so every language comes back; the platform returns only
    /// published languages unless showHidden is set, and it filters by store when storeId is given.
    /// </summary>
    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        Task.FromResult<IList<Language>>(_languages.Table.OrderBy(l => l.Id).ToList());
}

public interface ILocalizationService
{
    /// <summary>The text in the working language, else in the first language, else the key itself.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>Adds or updates texts (key -> text) in one language, or in every language when none is given.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);

    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

    Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguagesToLoadLocalizedValue = true)
        where TSettings : ISettings, new();

    Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, string value) where TSettings : ISettings, new();

    /// <summary>The entity's property in the working language when a localized value is saved, else the property itself.</summary>
    Task<TProp> GetLocalizedAsync<TEntity, TProp>(TEntity entity, Expression<Func<TEntity, TProp>> keySelector, int? languageId = null)
        where TEntity : BaseEntity;
}

public class LocalizationService : ILocalizationService
{
    private const string SettingKeyGroup = "Setting";

    private readonly IRepository<LocaleStringResource> _resources;
    private readonly IRepository<LocalizedProperty> _localizedProperties;
    private readonly IRepository<Language> _languages;
    private readonly IWorkContext _workContext;

    public LocalizationService(IRepository<LocaleStringResource> resources, IRepository<LocalizedProperty> localizedProperties,
        IRepository<Language> languages, IWorkContext workContext)
    {
        _resources = resources;
        _localizedProperties = localizedProperties;
        _languages = languages;
        _workContext = workContext;
    }

    private int FirstLanguageId => _languages.Table.OrderBy(l => l.Id).Select(l => l.Id).FirstOrDefault();

    private static string MemberName<T, TProp>(Expression<Func<T, TProp>> keySelector) =>
        keySelector.Body is MemberExpression member
            ? member.Member.Name
            : throw new ArgumentException($"Expression '{keySelector}' does not name a property.", nameof(keySelector));

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        if (string.IsNullOrEmpty(resourceKey))
            return string.Empty;

        var key = resourceKey.Trim();
        var rows = _resources.Table.Where(r => string.Equals(r.ResourceName, key, StringComparison.OrdinalIgnoreCase)).ToList();
        var languageId = (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        // Language 0 holds texts saved while no language existed (see
        // AddOrUpdateLocaleResourceAsync). These fallbacks belong to this stub; the platform looks
        // only in the working language.
        var row = rows.FirstOrDefault(r => r.LanguageId == languageId)
                  ?? rows.FirstOrDefault(r => r.LanguageId == FirstLanguageId)
                  ?? rows.FirstOrDefault(r => r.LanguageId == 0);
        return row?.ResourceValue ?? key;
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        // With no languages, the texts go under language 0. The platform, given no language, adds
        // the texts once for each existing language, so it saves nothing when there is none.
        var languageIds = languageId.HasValue
            ? new List<int> { languageId.Value }
            : _languages.Table.Select(l => l.Id).DefaultIfEmpty(0).ToList();

        foreach (var id in languageIds)
        {
            var existing = _resources.Table.Where(r => r.LanguageId == id)
                .ToDictionary(r => r.ResourceName, StringComparer.OrdinalIgnoreCase);
            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue(name, out var row))
                {
                    row.ResourceValue = value;
                    await _resources.UpdateAsync(row);
                }
                else
                {
                    await _resources.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                }
            }
        }
    }

    public Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
    {
        var names = resourceNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _resources.DeleteAsync(_resources.Table
            .Where(r => names.Contains(r.ResourceName) && (languageId == null || r.LanguageId == languageId)).ToList());
    }

    public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null) =>
        _resources.DeleteAsync(_resources.Table
            .Where(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)
                        && (languageId == null || r.LanguageId == languageId)).ToList());

    private LocalizedProperty FindProperty(string keyGroup, int entityId, string key, int languageId) =>
        _localizedProperties.Table.FirstOrDefault(p => p.LocaleKeyGroup == keyGroup && p.EntityId == entityId
            && p.LanguageId == languageId && string.Equals(p.LocaleKey, key, StringComparison.OrdinalIgnoreCase));

    private async Task SaveLocalizedValueAsync(string keyGroup, int entityId, string key, int languageId, string value)
    {
        var property = FindProperty(keyGroup, entityId, key, languageId);
        if (string.IsNullOrEmpty(value))
        {
            if (property != null)
                await _localizedProperties.DeleteAsync(property);
        }
        else if (property == null)
        {
            await _localizedProperties.InsertAsync(new LocalizedProperty
            {
                LocaleKeyGroup = keyGroup, EntityId = entityId, LocaleKey = key, LanguageId = languageId, LocaleValue = value
            });
        }
        else
        {
            property.LocaleValue = value;
            await _localizedProperties.UpdateAsync(property);
        }
    }

    /// <summary>Localized settings are kept per language, shared by all stores (EntityId 0) unless saved for a store.</summary>
    public Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguagesToLoadLocalizedValue = true)
        where TSettings : ISettings, new()
    {
        var key = SettingService.GetKey(typeof(TSettings), MemberName(keySelector));
        string value = null;
        // Every language is counted here, published or not; the platform counts only published
        // languages.
        if (!ensureTwoPublishedLanguagesToLoadLocalizedValue || _languages.Table.Count() > 1)
            value = (FindProperty(SettingKeyGroup, storeId, key, languageId)
                     ?? FindProperty(SettingKeyGroup, 0, key, languageId))?.LocaleValue;

        if (string.IsNullOrEmpty(value) && returnDefaultValue)
            value = keySelector.Compile()(settings);
        return Task.FromResult(value);
    }

    public Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
        int languageId, string value) where TSettings : ISettings, new() =>
        SaveLocalizedValueAsync(SettingKeyGroup, 0, SettingService.GetKey(typeof(TSettings), MemberName(keySelector)), languageId, value);

    public async Task<TProp> GetLocalizedAsync<TEntity, TProp>(TEntity entity, Expression<Func<TEntity, TProp>> keySelector, int? languageId = null)
        where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);
        var id = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        // The localized value is looked up whatever the number of languages; the platform returns
        // the property itself when fewer than two published languages exist.
        var value = FindProperty(typeof(TEntity).Name, entity.Id, MemberName(keySelector), id)?.LocaleValue;
        if (string.IsNullOrEmpty(value))
            return keySelector.Compile()(entity);
        return typeof(TProp) == typeof(string)
            ? (TProp)(object)value
            : (TProp)TypeDescriptor.GetConverter(typeof(TProp)).ConvertFromInvariantString(value);
    }
}
