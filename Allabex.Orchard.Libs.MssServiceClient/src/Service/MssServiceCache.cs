/*
 * Caches contract and notification lists in IMemoryCache, keyed by the kind of key (snils or ogrn)
 * and its value, for HttpMemoryCacheLifeTimeMinutes minutes. A get returns null on a miss or after
 * expiry, and a caller then fetches the list and stores it with the matching set. The work is
 * synchronous and wrapped in completed tasks.
 */
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient.Options;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Libs.MssServiceClient.Service;

/// <summary>
///     Кэш договоров и писем по виду ключа (snils, ogrn) и его значению
/// </summary>
public interface IMssServiceCache
{
    Task<IList<Contract>> GetContractsAsync(string keyKind, string key);
    Task SetContractsAsync(string keyKind, string key, IList<Contract> contracts);
    Task<IList<Notification>> GetNotificationsAsync(string keyKind, string key);
    Task SetNotificationsAsync(string keyKind, string key, IList<Notification> notifications);
}

/// <summary>
///     Кэш в памяти на HttpMemoryCacheLifeTimeMinutes минут; null - промах
/// </summary>
public class MssServiceCache : IMssServiceCache
{
    private readonly IMemoryCache memoryCache;
    private readonly MssServiceConfig mssServiceConfig;

    public MssServiceCache(IMemoryCache memoryCache, IOptions<MssServiceConfig> options)
    {
        this.memoryCache = memoryCache;
        mssServiceConfig = options.Value;
    }

    /// <summary>
    /// Contracts and notifications use different key prefixes, so lists for the same person never
    /// overwrite each other.
    /// </summary>
    public Task<IList<Contract>> GetContractsAsync(string keyKind, string key) =>
        Task.FromResult(memoryCache.Get<IList<Contract>>($"mss-contracts:{keyKind}:{key}"));

    public Task SetContractsAsync(string keyKind, string key, IList<Contract> contracts) =>
        set($"mss-contracts:{keyKind}:{key}", contracts);

    public Task<IList<Notification>> GetNotificationsAsync(string keyKind, string key) =>
        Task.FromResult(memoryCache.Get<IList<Notification>>($"mss-notifications:{keyKind}:{key}"));

    public Task SetNotificationsAsync(string keyKind, string key, IList<Notification> notifications) =>
        set($"mss-notifications:{keyKind}:{key}", notifications);

    /// <summary>
    /// Entries expire at a fixed time after being set, not after last use: with 5, a list set now
    /// is gone five minutes later whether read or not.
    /// </summary>
    private Task set(string cacheKey, object value)
    {
        // With 0 or less nothing is stored, so every get misses and each call goes to the service.
        if (mssServiceConfig.HttpMemoryCacheLifeTimeMinutes > 0)
            memoryCache.Set(cacheKey, value, TimeSpan.FromMinutes(mssServiceConfig.HttpMemoryCacheLifeTimeMinutes));
        return Task.CompletedTask;
    }
}
