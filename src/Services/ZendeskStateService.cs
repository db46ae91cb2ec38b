/*
 * Keeps named string values per store in the ZendeskState table, reading them through a per-store
 * static cache and falling back from a store to store 0. The first time a store's values are
 * loaded, matching setting values stored under the plugin's settings prefix are copied into the
 * table once, and a StateSettingsCopied row marks that the copy is done. Values are converted to
 * and from invariant-culture strings, with DateTime in round-trip "O" format. Writes and deletes
 * load the store's values first so the copy has already run, then drop that store's cache entry.
 */
#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using MelveVo.Plugin.Misc.Zendesk.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.Zendesk.Services;

public class ZendeskStateService(
    IRepository<ZendeskState> stateRepository,
    ISettingService settingService,
    IStaticCacheManager staticCacheManager) : IZendeskStateService
{
    #region Fields

    /// <summary>
    /// Static, so one lock is shared by every instance of the service in the process and only one
    /// settings copy runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim _copyLock = new(initialCount: 1, maxCount: 1);

    #endregion Fields

    #region Utilities

    /// <summary>
    /// Formats with invariant culture through the type's converter, so 1.5 becomes "1.5" whatever
    /// the current culture is.
    /// </summary>
    protected static string? ToStateValue<T>(T? value)
    {
        return value switch
        {
            null => null,
            string stringValue => stringValue,
            DateTime dateTimeValue => dateTimeValue.ToString("O", CultureInfo.InvariantCulture),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };
    }

    [return: MaybeNull]
    [return: NotNullIfNotNull(nameof(defaultValue))]
    protected static T FromStateValue<T>(
        string? value,
        [AllowNull] T defaultValue = default)
    {
        // Unwraps Nullable<T>, so int? is parsed the same way as int.
        var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);

        // Strings come back as stored, even when empty or whitespace; only null gives the default.
        if (targetType == typeof(string))
            return (T?)(object?)value ?? defaultValue;

        // For any non-string type, blank text gives the default instead of a conversion error.
        if (string.IsNullOrWhiteSpace(value))
            return defaultValue;

        if (targetType == typeof(DateTime))
        {
            // A value with no offset is taken as UTC, and one with an offset is converted to UTC,
            // so strings from ToStateValue round-trip as UTC times.
            if (!DateTime.TryParse(
                s: value,
                provider: CultureInfo.InvariantCulture,
                styles: DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                result: out var dateTimeValue))
            {
                return defaultValue;
            }

            return (T)(object)dateTimeValue;
        }

        try
        {
            // Malformed text or a type with no usable converter returns the default instead of
            // throwing.
            return (T)TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(value)!;
        }
        catch
        {
            return defaultValue;
        }
    }

    protected virtual async Task<Dictionary<string, string?>> LoadStoreValuesAsync(int storeId)
    {
        var states = await stateRepository.Table
            .Where(state => state.StoreId == storeId)
            .ToListAsync();

        // If a store has duplicate names, the first row returned wins; ordinal comparison makes
        // names case-sensitive.
        return states
            .GroupBy(state => state.Name, StringComparer.Ordinal)
            .ToDictionary(
                keySelector: group => group.Key,
                elementSelector: group => group.First().Value,
                comparer: StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns false only when the insert failed and a row with the same name and store now exists,
    /// as after a concurrent insert; any other failure is rethrown.
    /// </summary>
    protected virtual async Task<bool> TryInsertAsync(ZendeskState state)
    {
        try
        {
            await stateRepository.InsertAsync(state, publishEvent: false);
            return true;
        }
        catch
        {
            if (!await stateRepository.Table.AnyAsync(existingState =>
                existingState.Name == state.Name &&
                existingState.StoreId == state.StoreId))
            {
                throw;
            }

            return false;
        }
    }

    protected virtual async Task CopySettingsAsync(int storeId)
    {
        await _copyLock.WaitAsync();

        try
        {
            var names = await stateRepository.Table
                .Where(state => state.StoreId == storeId)
                .Select(state => state.Name)
                .ToListAsync();

            // Checked again inside the lock, so a caller that waited behind another copy does not
            // copy a second time.
            if (names.Contains(ZendeskDefaults.StateSettingsCopied))
                return;

            var now = DateTime.UtcNow;
            // Names already in the table are skipped, so existing state is never overwritten by
            // settings.
            var stateNames = ZendeskDefaults.StateNamesFromSettings
                .Where(name => !names.Contains(name));

            foreach (var name in stateNames)
            {
                // Only the store-specific setting is read, with no fallback to the shared value;
                // store 0's own copy brings over shared values, which GetAsync reaches by
                // fallback.
                var setting = await settingService.GetSettingAsync(
                    key: $"{ZendeskDefaults.SettingsPrefix}{name}",
                    storeId: storeId,
                    loadSharedValueIfNotFound: false);

                if (setting is null)
                    continue;

                await TryInsertAsync(new ZendeskState
                {
                    StoreId = storeId,
                    Name = name,
                    Value = setting.Value,
                    UpdatedOnUtc = now
                });
            }

            // The marker is written last, so a copy cut off partway is retried on the next load;
            // losing the insert race is fine because the marker then exists anyway.
            await TryInsertAsync(new ZendeskState
            {
                StoreId = storeId,
                Name = ZendeskDefaults.StateSettingsCopied,
                Value = ToStateValue(now),
                UpdatedOnUtc = now
            });
        }
        finally
        {
            _copyLock.Release();
        }
    }

    protected virtual async Task<Dictionary<string, string?>> GetStoreValuesAsync(int storeId, bool fromDatabase)
    {
        // Dropping the entry forces the factory below to run and read fresh rows.
        if (fromDatabase)
            await staticCacheManager.RemoveAsync(ZendeskCacheKeys.StateCacheKey, storeId);

        var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(ZendeskCacheKeys.StateCacheKey, storeId);
        return await staticCacheManager.GetAsync(cacheKey, async () =>
        {
            var values = await LoadStoreValuesAsync(storeId);
            if (values.ContainsKey(ZendeskDefaults.StateSettingsCopied))
                return values;

            await CopySettingsAsync(storeId);
            // Reloads so the result includes the rows just copied.
            return await LoadStoreValuesAsync(storeId);
        });
    }

    #endregion Utilities

    #region Methods

    public virtual async Task<T> GetAsync<T>(
        string name,
        int storeId,
        T defaultValue = default!,
        bool fromDatabase = false)
    {
        if (string.IsNullOrEmpty(name))
            return defaultValue;

        var values = await GetStoreValuesAsync(storeId, fromDatabase);
        if (values.TryGetValue(name, out var value))
            return FromStateValue(value, defaultValue);

        // Example: a name missing for store 3 is looked up in store 0; a store 3 row holding null
        // still wins and yields the default.
        if (storeId > 0)
        {
            var globalValues = await GetStoreValuesAsync(0, fromDatabase);
            if (globalValues.TryGetValue(name, out var globalValue))
                return FromStateValue(globalValue, defaultValue);
        }

        return defaultValue;
    }

    public virtual async Task SetAsync<T>(string name, int storeId, T value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // Runs any pending settings copy first, so the copy cannot add rows for this store after
        // the write.
        await GetStoreValuesAsync(storeId, false);
        var stringValue = ToStateValue(value);
        var state = await stateRepository.Table.FirstOrDefaultAsync(state =>
            state.Name == name &&
            state.StoreId == storeId);

        if (state is null)
        {
            state = new ZendeskState
            {
                StoreId = storeId,
                Name = name,
                Value = stringValue,
                UpdatedOnUtc = DateTime.UtcNow
            };

            // Another writer inserted the row first, so it is reloaded and overwritten with this
            // value instead.
            if (!await TryInsertAsync(state))
            {
                state = await stateRepository.Table.FirstOrDefaultAsync(state =>
                    state.Name == name &&
                    state.StoreId == storeId);

                state!.Value = stringValue;
                state.UpdatedOnUtc = DateTime.UtcNow;
                await stateRepository.UpdateAsync(state, publishEvent: false);
            }

            await staticCacheManager.RemoveAsync(ZendeskCacheKeys.StateCacheKey, storeId);
            return;
        }

        // An unchanged value causes no write and no cache invalidation.
        if (string.Equals(state.Value, stringValue, StringComparison.Ordinal))
            return;

        state.Value = stringValue;
        state.UpdatedOnUtc = DateTime.UtcNow;
        await stateRepository.UpdateAsync(state, publishEvent: false);
        await staticCacheManager.RemoveAsync(ZendeskCacheKeys.StateCacheKey, storeId);
    }

    public virtual async Task DeleteAsync(string name, int storeId)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // The copy must run before the delete, or a later copy would restore the deleted name from
        // settings.
        await GetStoreValuesAsync(storeId, false);
        await stateRepository.DeleteAsync(state =>
            state.Name == name &&
            state.StoreId == storeId);

        await staticCacheManager.RemoveAsync(ZendeskCacheKeys.StateCacheKey, storeId);
    }

    #endregion Methods
}
