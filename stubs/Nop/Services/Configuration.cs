// Stand-in for the nopCommerce host: settings stored per store, a store's value falling back to store 0.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        Task DeleteSettingAsync<T>() where T : ISettings, new();

        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);

        Task<IList<Setting>> GetAllSettingsAsync();

        Task DeleteSettingsAsync(IList<Setting> settings);

        Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

        Task ClearCacheAsync();
    }

    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        static SettingService() =>
            TypeDescriptor.AddAttributes(typeof(List<string>), new TypeConverterAttribute(typeof(StringListConverter)));

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        private static string GetKey<T>(string propertyName) => (typeof(T).Name + "." + propertyName).ToLowerInvariant();

        /// <summary>
        /// A selector that is not a plain member access fails here with an InvalidCastException,
        /// where the host's service throws an ArgumentException.
        /// </summary>
        private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            GetKey<T>(((MemberExpression)keySelector.Body).Member.Name);

        private static IEnumerable<PropertyInfo> SettingProperties<T>() =>
            typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && TypeDescriptor.GetConverter(p.PropertyType).CanConvertFrom(typeof(string)));

        private static string ToValue(object value) =>
            value == null ? string.Empty
            : value is DateTime date ? date.ToString("O", CultureInfo.InvariantCulture)
            : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in SettingProperties<T>())
            {
                var setting = await GetSettingAsync(GetKey<T>(property.Name), storeId, true);
                if (setting == null)
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (string.IsNullOrEmpty(setting.Value) && type != typeof(string))
                    continue;
                // A stored value the converter cannot read throws here, while the host's service
                // skips such a property and leaves its default value.
                property.SetValue(settings, type == typeof(DateTime)
                    ? DateTime.Parse(setting.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                    : TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(setting.Value));
            }

            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in SettingProperties<T>())
                await SetSettingAsync(GetKey<T>(property.Name), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            await GetSettingAsync(GetKey(keySelector), storeId) != null;

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            // Every key with this prefix is removed, even one matching no current property of T,
            // where the host's service deletes only the keys built from T's properties.
            var prefix = (typeof(T).Name + ".").ToLowerInvariant();
            await _settingRepository.DeleteAsync(setting => setting.Name.StartsWith(prefix));
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var key = GetKey(keySelector);
            await _settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
        }

        public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            key = key?.Trim().ToLowerInvariant();
            var settings = await _settingRepository.Table
                .Where(setting => setting.Name == key && (setting.StoreId == storeId || (loadSharedValueIfNotFound && setting.StoreId == 0)))
                .ToListAsync();
            return settings.FirstOrDefault(setting => setting.StoreId == storeId) ?? settings.FirstOrDefault();
        }

        public async Task<IList<Setting>> GetAllSettingsAsync() =>
            await _settingRepository.Table.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId).ToListAsync();

        public async Task DeleteSettingsAsync(IList<Setting> settings) => await _settingRepository.DeleteAsync(settings);

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            key = key.Trim().ToLowerInvariant();
            var setting = await GetSettingAsync(key, storeId);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = ToValue(value), StoreId = storeId });
            else
            {
                setting.Value = ToValue(value);
                await _settingRepository.UpdateAsync(setting);
            }
        }

        /// <summary>
        /// No cache is kept, so this does nothing and every clearCache argument above is ignored;
        /// the host's service caches all settings and this call empties that cache.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }

    /// <summary>Stores a list of strings (e.g. the active widgets) as one comma-separated value</summary>
    internal sealed class StringListConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            ((string)value).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is List<string> list ? string.Join(",", list) : base.ConvertTo(context, culture, value, destinationType);
    }
}
