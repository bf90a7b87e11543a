/*
 * Cache contract for authentication data: add with a default or explicit expiry, get, remove,
 * invalidate all, and expose an AzMan storage cache.
 */
namespace Galnelor.ValneLix.Core.Interfaces
{
    using System;

    using NetSqlAzMan.Cache;

    public interface IAuthenticationCacheProvider
    {
        void AddItem(string key, object value);

        void AddItem(string key, object value, DateTimeOffset expirationDate);

        object GetItem(string key);

        void RemoveItem(string key);

        StorageCache AzmanStorageCache { get; }

        void InvalidateCache();
    }
}
