using System;
using System.Collections.Generic;

namespace Storage.Server.Services
{
    /// <summary>
    /// Key-value cache. Implementations own resources and must be disposed.
    /// </summary>
    public interface ICache<TKey, TValue> : IDisposable
    {
        TValue this[TKey key] { get; set; }

        bool IsExists(TKey key);

        /// <summary>
        /// Returns false when the key is absent, so the caller does not need a separate IsExists
        /// call.
        /// </summary>
        bool TryGetValue(TKey key, out TValue value);

        /// <summary>
        /// Возвращает только существующие в кэше
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        List<TValue> GetExists(List<TKey> keys);

        /// <summary>
        /// Keys missing from the cache are returned in notExists, so the caller can load only those
        /// from storage.
        /// </summary>
        List<TValue> GetExists(List<TKey> keys, out List<TKey> notExists);

        /// <summary>
        /// The function gives each value's key. Values are stored under the keys it returns.
        /// </summary>
        void Update(List<TValue> values, Func<TValue, TKey> func);

        void SetValue(TKey key, TValue value);

        void Delete(TKey key);

        /// <summary>
        /// Устанавливает значение и время истечения
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="seconds"></param>
        void SetValue(TKey key, TValue value, int seconds);
        /// <summary>
        /// Удаляет все элементы кэша
        /// </summary>
        void Clear();
        /// <summary>
        /// Кол-во элементов
        /// </summary>
        /// <returns></returns>
        int Count();        
    }
}
