/*
 * Wraps an in-process MemoryCache as a keyed store whose entries expire at an absolute time, by
 * default a fixed number of seconds after being set (2 unless a constructor passes another value).
 * Every write ends in one of the SetValue overloads, and each of them treats a null value as
 * removing the key. The indexer setter, Update and the two-argument SetValue all go through the
 * seconds-based overload. Reads return null for missing or expired entries. The batch lookups
 * separate the requested keys into hits and misses.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Storage.Server.Services.Impl;

using System;
using System.Collections.Generic;

public class Cache<TKey, TValue> : ICache<TKey, TValue> where TValue : class
{
    /// <summary>
    /// Default lifetime in seconds, used by the indexer setter, Update, the two-argument SetValue
    /// and the priority overload.
    /// </summary>
    private readonly int _seconds;
    private readonly MemoryCache _cache;
    private readonly MemoryCacheEntryOptions _policy;

    public Cache() : this(2)
    {
    }

    public Cache(int seconds)
    {
        _seconds = seconds;
        _cache = new MemoryCache(new MemoryCacheOptions());
        _policy = new MemoryCacheEntryOptions();
        _policy.SetAbsoluteExpiration(TimeSpan.FromSeconds(_seconds));
    }

    public TValue this[TKey key]
    {
        get
        {
            // A null key yields null instead of reaching MemoryCache; a missing or expired entry
            // also yields null.
            if (key is null)
            {
                return null;
            }

            return _cache.Get<TValue>(key);
        }
        // Assigning goes through SetValue, so assigning null removes the key.
        set => SetValue(key, value);
    }

    public void SetValue(TKey key, TValue value)
    {
        SetValue(key, value, _seconds);
    }

    public void Delete(TKey key)
    {
        _cache.Remove(key);
    }

    public void SetValue(TKey key, TValue value, int seconds)
    {
        // A null value means removal, so a caller can clear an entry through any setter without a
        // separate Delete call.
        if (value == null)
        {
            Delete(key);
            return;
        }

        // Expiration is absolute: the entry is dropped that many seconds after this call, whether
        // or not it is read in the meantime.
        var policy2 = new MemoryCacheEntryOptions();
        policy2.SetAbsoluteExpiration(TimeSpan.FromSeconds(seconds));

        policy2.AbsoluteExpiration = new DateTimeOffset(DateTime.Now.AddSeconds(seconds));

        _cache.Set(key, value, policy2);
    }

    /// <summary>
    /// Sets the entry for the default lifetime, with the eviction priority given.
    /// </summary>
    public void SetValue(TKey key, TValue value, ReplacementPriorityLevel priority)
    {
        if (value == null)
        {
            Delete(key);
            return;
        }

        var policy = new MemoryCacheEntryOptions();
        policy.SetAbsoluteExpiration(TimeSpan.FromSeconds(_seconds));
        policy.SetPriority(priority switch
        {
            ReplacementPriorityLevel.Medium => CacheItemPriority.Normal,
            _ => CacheItemPriority.Normal
        });

        _cache.Set(key, value, policy);
    }

    public bool IsExists(TKey key)
    {
        // Null values are never stored, so a null result means the key is absent or expired.
        return _cache.Get(key) != null;
    }

    public List<TValue> GetExists(List<TKey> keys)
    {
        // A null key list gives an empty list. Missing keys are skipped, so the result can be
        // shorter than the input and does not line up with it by position.
        if (keys == null)
        {
            return new List<TValue>(0);
        }

        var output = new List<TValue>(keys.Count);
        foreach (var key in keys)
        {
            var item = _cache.Get<TValue>(key);
            if (item != null)
            {
                output.Add(item);
            }
        }

        return output;
    }

    public List<TValue> GetExists(List<TKey> keys, out List<TKey> notExists)
    {
        // Unlike the other overload, a null list throws here. Every key ends up either in the
        // result or in notExists, in input order.
        ArgumentNullException.ThrowIfNull(keys);
        notExists = new List<TKey>();
        var output = new List<TValue>(keys.Count);
        foreach (var key in keys)
        {
            var item = _cache.Get<TValue>(key);
            if (item != null)
            {
                output.Add(item);
            }
            else
            {
                notExists.Add(key);
            }
        }

        return output;
    }

    public void Update(List<TValue> values, Func<TValue, TKey> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        ArgumentNullException.ThrowIfNull(values);

        // Each value is stored under the key that func returns, with the default lifetime; a later
        // value with the same key overwrites an earlier one.
        foreach (var value in values)
        {
            var key = func(value);
            this[key] = value;
        }
    }

    public void Clear()
    {
        // A percentage of 100 targets more entries than the cache holds, so every entry is
        // evicted.
        _cache.Compact(100);
    }

    public int Count()
    {
        return _cache.Count;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        var val = _cache.TryGetValue(key, out value);
        return val;
    }

    public void Dispose()
    {
        _cache?.Dispose();
    }
}
