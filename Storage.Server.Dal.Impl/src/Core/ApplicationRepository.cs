using System.Collections.Concurrent;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Core;

// ReSharper disable InconsistentlySynchronizedField

namespace Storage.Server.Dal.Impl.Core;

/// <summary>
/// Application lookups keyed by application key, with a process-wide cache of every key that was
/// found once.
/// </summary>
public sealed partial class ApplicationRepository : RepositoryBase, IApplicationRepository
{
	private ConcurrentDictionary<string, Application> _dictionary = new();

	public ApplicationRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	public Application Get(int id)
	{
		const string query = @"SELECT [Id], [Key], [Name], [CustomerId] FROM [dbo].[Applications] WHERE [Id] = @id";

		using var c = GetConnection();

		return c.QueryFirstOrDefault<Application>(query, new { id }, commandType: System.Data.CommandType.Text);
	}

	public Application? Find(string key, long? customerId = null)
	{
		// A cached entry is returned only when no customerId is given or it matches the entry's owner;
		// otherwise the database is queried with the filter.
		if (_dictionary.TryGetValue(key, out var val) && (customerId == null || val.CustomerId == customerId))
		{
			return val;
		}

		var query = "SELECT [Id], [Key], [Name], [CustomerId] FROM [dbo].[Applications] WHERE [Key] = @key";

		if (customerId != null)
		{
			query += " AND [CustomerId] = @customerId";
		}

		using var c = GetConnection();

		var v = c.QueryFirstOrDefault<Application>(query, new { key, customerId }, commandType: System.Data.CommandType.Text);

		// Misses are not cached, so an unknown key queries the database on every call.
		if (v != null)
		{
			_dictionary.TryAdd(key, v);
		}

		return v;
	}
}
