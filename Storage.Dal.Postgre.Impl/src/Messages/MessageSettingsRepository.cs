/*
 * Reads, upserts and deletes rows of the MessageSettings table, where a setting is identified by
 * Key plus Lang. Each call opens its own connection through the base class and disposes it when
 * done. Lookups go by one key, a set of keys or the whole table, and GetDefault builds on the
 * single-key lookup. Save and Delete both turn a null language into an empty string, so they match
 * the same rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Dal.Messages;

namespace Storage.Dal.Postgre.Impl.Messages;

public sealed class MessageSettingsRepository : RepositoryBase, IMessageSettingsRepository
{
	private const string _select = @"SELECT ""Id"",""Key"",""Value"",""Lang"",""Host"",""Timestamp"",""IsCustom"" FROM public.""MessageSettings"" ";

	public MessageSettingsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Получает значение параметра
	/// </summary>
	/// <param name="key">Ключ параметра</param>
	/// <returns>Значение</returns>
	public IEnumerable<MessageSettingsData> Get(string key)
	{
		using (IDbConnection connection = GetConnection())
		{
			return connection.Query<MessageSettingsData>(@"SELECT ""Id"",""Key"",""Value"",""Lang"",""Host"",""Timestamp"",""IsCustom"" FROM public.""MessageSettings""  where ""Key""=:key", new { key = key }, commandType: CommandType.Text);
		}
	}

	public string GetDefault(string key, string def)
	{
		IEnumerable<MessageSettingsData> list = Get(key);
		// A key may have rows for several languages; the first row returned wins, and with no
		// ORDER BY the database decides which one that is. No rows or a null Value yield def, e.g.
		// GetDefault("k", "x") returns "x" when "k" is absent.
		return list?.FirstOrDefault()?.Value ?? def;
	}

	public List<MessageSettingsData> Get(IEnumerable<string> keys)
	{
		// The keys are copied into an array so they bind as one array parameter for = ANY; an
		// empty sequence gives an empty list.
		var arrayKeys = keys.ToArray();
		using (IDbConnection connection = GetConnection())
		{
			return connection.Query<MessageSettingsData>(
				"SELECT \"Id\",\"Key\",\"Value\",\"Lang\",\"Host\",\"Timestamp\",\"IsCustom\" FROM public.\"MessageSettings\" WHERE  \"Key\" = ANY (:KeysTable)"
				, new { KeysTable = arrayKeys}
				, commandType: CommandType.Text).ToList();
		}
	}

	/// <summary>
	/// Получает все параметры
	/// </summary>
	/// <returns>Коллекция параметров</returns>
	public IEnumerable<MessageSettingsData> GetAll()
	{
		using (var connection = GetConnection())
		{
			return connection.Query<MessageSettingsData>(_select, commandType: CommandType.Text);
		}
	}

	/// <summary>
	/// Сохраняет значение параметра
	/// </summary>
	/// <param name="data">Данные для сохранения</param>
	public void Save(MessageSettingsData data)
	{
		ArgumentNullException.ThrowIfNull(data, nameof(data));
		// The insert runs only when no row has this Key and Lang, and the update then always runs,
		// so a new row is written twice with the same values. A null Host or IsCustom keeps the
		// stored value on update, while IsCustom becomes false on insert.
		const string query = @"INSERT INTO public.""MessageSettings"" (""Key"",""Value"",""Lang"",""Timestamp"",""Host"",""IsCustom"") " +
							 @" SELECT :Key, :Value, :Lang, :Timestamp, :Host, COALESCE(:IsCustom, false) " +
							 @" WHERE NOT EXISTS(SELECT ""Id"" FROM public.""MessageSettings"" " +
							 @" where ""Key""=:Key AND ""Lang""=:Lang); " +
							 @" UPDATE public.""MessageSettings""  "  +
							 @" SET ""Value""=:Value,""Lang""=:Lang,""Timestamp""=:Timestamp,""Host""=COALESCE(:Host, ""Host""),""IsCustom""=COALESCE(:IsCustom, ""IsCustom"") " +
							 @" WHERE " +
							 @" ""Key""= :Key AND " + 
							 @" ""Lang""=:Lang;";

		using (IDbConnection connection = GetConnection())
		{
			// Timestamp always comes from DateTime.UtcNow at the moment of the call.
			connection.Execute(query, new { Key = data.Key, data.Value, Lang = data.Lang ?? string.Empty, data.Host, data.IsCustom, Timestamp = DateTime.UtcNow }, commandType: CommandType.Text);
		}
	}

	public void Delete(string key, string lang)
	{
		const string query = @"DELETE FROM public.""MessageSettings"" WHERE ""Key""=:Key and ""Lang""=:Lang";

		using (IDbConnection connection = GetConnection())
		{
			// Lang is normalised as in Save, so a null language removes the row that was saved
			// with an empty one.
			connection.Query(query, new { Key = key, Lang = lang ?? string.Empty }, commandType: CommandType.Text);
		}
	}
}
