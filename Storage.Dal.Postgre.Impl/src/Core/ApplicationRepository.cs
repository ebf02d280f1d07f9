/*
 * Stores and reads application records (key, name, customer id) in the Postgres "Applications"
 * table through Dapper, and keeps an in-process cache of them keyed by key plus customer id. Find
 * looks in the cache first and adds a row to it only when the database returns one; GetAll adds
 * every row it reads. Upsert inserts when Id is zero and otherwise updates by Id, and Get reads
 * straight from the database; neither of them reads or changes the cache. Each call opens and
 * disposes its own connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Core;

namespace Storage.Dal.Postgre.Impl.Core
{
    public class ApplicationRepository : RepositoryBase, IApplicationRepository
    {
        /// <summary>
        /// Joins the key and the customer id with a colon, writing a missing customer id as the
        /// literal text "null": ("app", 42) gives "app:42" and ("app", null) gives "app:null". The
        /// invariant culture keeps the digits the same whatever the thread culture is.
        /// </summary>
        private static string BuildCacheKey(string key, long? customerId)
        {
          return key + ":" + (customerId.HasValue ? customerId.Value.ToString(CultureInfo.InvariantCulture) : "null");
        }

        /// <summary>
        /// Entries are only ever added with TryAdd, never replaced or removed, so the first
        /// instance stored for a cache key is the one later calls get back.
        /// </summary>
        private readonly ConcurrentDictionary<string, Application> _dictionary = new();
        
        public ApplicationRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.StorageServerConnection)
        {
        }

        public Application Upsert(Application application)
        {
            ArgumentNullException.ThrowIfNull(application);

            // An Id of zero marks a new row; the id generated by the database is written back into
            // the passed object, so the caller's instance now carries it.
            if (application.Id == 0)
            {
                string sql =
                    """
                    INSERT INTO public."Applications" ("Key", "Name", "CustomerId") VALUES (:Key, :Name, :CustomerId) RETURNING "Id";
                    """;
                using (var connection = GetConnection())
                {
                    application.Id = connection.QueryFirst<int>(sql, new
                    {
                        Key = application.Key,
                        Name = application.Name,
                        CustomerId = application.CustomerId
                    });
                }
            }
            else
            {
                string sql =
                    """
                    UPDATE public."Applications" SET "Key" = :Key, "Name" = :Name, "CustomerId" = :CustomerId WHERE "Id" = :Id RETURNING "Id", "Key", "Name";
                    """;
                using (var connection = GetConnection())
                {
                    // The rows returned by the update are not read; the method returns the same
                    // instance it was given, unchanged by the database.
                    connection.Query<int>(sql, new
                    {
                        Id = application.Id,
                        Key = application.Key,
                        Name = application.Name,
                        CustomerId = application.CustomerId
                    });
                }
            }

            return application;
        }

        public Application Get(int id)
        {
            const string sql =
                """
                SELECT "Id", "Key", "Name", "CustomerId" FROM public."Applications" WHERE "Id" = :id LIMIT 1
                """;
            var param = new { id };
            using (var connection = GetConnection())
            {
                // Returns null when no row has that id.
                return connection.QueryFirstOrDefault<Application>(sql, param);
            }
        }

        public Application Find(string key, long? customerId = null)
        {
            var cacheKey = BuildCacheKey(key, customerId);
            // On a cache hit the database is not queried at all.
            if (_dictionary.TryGetValue(cacheKey, out var item))
                return item;

            // Without a customer id the first row matching the key is taken, whatever customer it
            // belongs to, and it is cached under "key:null" rather than under its own customer id.
            string sql = customerId == null
                ? """SELECT "Id", "Key", "Name", "CustomerId" FROM public."Applications" WHERE "Key" = :key LIMIT 1"""
                : """SELECT "Id", "Key", "Name", "CustomerId" FROM public."Applications" WHERE "Key" = :key  AND "CustomerId" = :customerId LIMIT 1""";

            using (var connection = GetConnection())
            {
                var param = new { key, customerId  };
                item = connection.QueryFirstOrDefault<Application>(sql, param);
                // Misses are not cached, so looking up a key that is absent queries the database
                // every time.
                if (item != null)
                {
                    _dictionary.TryAdd(cacheKey, item);
                }

                return item;
            }
        }

        public List<Application> GetAll()
        {
            const string sql =
                """
                SELECT "Id", "Key", "Name", "CustomerId" FROM public."Applications"
                """;
            using (var connection = GetConnection())
            {
                var result = connection.Query<Application>(sql, null).ToList();
                foreach (var application in result)
                {
                    // TryAdd leaves an existing entry in place, so a row already cached by Find
                    // keeps its earlier instance.
                    _dictionary.TryAdd(BuildCacheKey(application.Key, application.CustomerId), application);
                }

                return result;
            }
        }
    }
}
