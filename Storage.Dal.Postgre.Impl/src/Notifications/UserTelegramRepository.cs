/*
 * Stores which Telegram chat is linked to each user in UserTelegram, with one row per UserId as
 * the conflict target of the upsert requires. An IsEnabled flag controls which links are read back
 * and can be toggled per user.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;

namespace Storage.Dal.Postgre.Impl.Notifications;

public sealed class UserTelegramRepository : RepositoryBase, IUserTelegramRepository
{
	public UserTelegramRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public List<UserTelegram> GetAll()
	{
		using var connection = GetConnection();
		// Disabled links are left out.
		return connection.Query<UserTelegram>(
			"SELECT \"UserId\",\"ChatId\",\"LinkedAt\",\"IsEnabled\" FROM public.\"UserTelegram\" WHERE \"IsEnabled\"=true;",
			commandType: CommandType.Text)
			.ToList();
	}

	public void Save(UserTelegram item)
	{
		using var connection = GetConnection();
		// A new user gets a row with IsEnabled true and LinkedAt left to the column default. An
		// existing user has ChatId replaced and LinkedAt reset to now(), and is re-enabled even if
		// disabled.
		connection.Execute(
			"INSERT INTO public.\"UserTelegram\" (\"UserId\",\"ChatId\",\"IsEnabled\") VALUES (:UserId,:ChatId,true) " +
			"ON CONFLICT (\"UserId\") DO UPDATE SET \"ChatId\"=:ChatId, \"LinkedAt\"=now(), \"IsEnabled\"=true;",
			item,
			commandType: CommandType.Text);
	}

	/// <summary>
	/// Включает или отключает Telegram для пользователя
	/// </summary>
	/// <param name="userId">Устанавливает новое значение переключателя для указанного пользователя</param>
	/// <param name="isEnabled">Включить(true) или отключить(false) указанного пользователя</param>
	public void SetEnabled(long userId, bool isEnabled)
	{
		using var connection = GetConnection();
		// A user with no row is left as is, since nothing is inserted here.
		connection.Execute(
			"UPDATE public.\"UserTelegram\" SET \"IsEnabled\" = @isEnabled WHERE \"UserId\" = @userId;",
			new
			{
				userId,
				isEnabled
			},
			commandType: CommandType.Text);
	}
}
