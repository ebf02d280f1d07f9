/*
 * Keeps per-user event notification rows in UserEventNotifications: it inserts new ones, reads
 * them by event, owner, source, id or due time, and updates or deletes them. All reads share one
 * column list, whose aliases map the stored bell and mail notification columns to the
 * BellNotificationId and MailNotificationId members. Each query appends its own WHERE clause to
 * that list. Most methods take an optional session context and pass it to GetConnection, so they
 * can run on a connection the caller supplies. GetByIdForUpdate requires a transactional one so
 * that its row lock lasts. List arguments are bound as arrays and expanded with unnest.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Notifications;

namespace Storage.Dal.Postgre.Impl.Notifications;

public sealed class UserEventNotificationsRepository : RepositoryBase, IUserEventNotificationsRepository
{
	/// <summary>
	/// Callers append WHERE straight after the closing quote of the table name, which PostgreSQL
	/// accepts because the quote ends the identifier token.
	/// </summary>
	private readonly string _selectQuery = "SELECT \n" +
										   "    \t\t\t\t\"Id\", \n" +
										   "    \t\t\t\t\"EventId\",\n" +
										   "    \t\t\t\t\"OwnerId\",\n" +
										   "    \t\t\t\t\"Type\", \n" +
										   "    \t\t\t\t\"IntervalType\", \n" +
										   "    \t\t\t\t\"IntervalCount\", \n" +
										   "    \t\t\t\t\"BellNotificationsId\" AS \"BellNotificationId\", \n" +
										   "    \t\t\t\t\"EventNotificationsId\" AS \"MailNotificationId\", \n" +
										   "    \t\t\t\t\"NotifyAt\", \n" +
										   "    \t\t\t\t\"Source\", \n" +
										   "    \t\t\t\t\"LastModificationDate\", \n" +
										   "\t\t\t\t\t\"Status\",\n" +
										   "\t\t\t\t\t\"AllDayInterval\", \n" +
										   "\t\t\t\t\t\"Order\" FROM public.\"UserEventNotifications\"";

	public UserEventNotificationsRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Сохраняет оповещение
	/// </summary>
	/// <param name="notifications">Оповещение</param>
	public void Save(List<UserEventNotification> notifications)
	{
		ArgumentNullException.ThrowIfNull(notifications, nameof(notifications));
		const string saveQuery = @"INSERT INTO public.""UserEventNotifications"" (
                                               ""EventId"", 
                                               ""OwnerId"",
                                               ""Type"", 
                                               ""IntervalType"", 
                                               ""IntervalCount"", 
                                               ""BellNotificationsId"", 
                                               ""EventNotificationsId"", 
                                               ""NotifyAt"", 
                                               ""Source"", 
                                               ""Status"",
                                               ""AllDayInterval"",
                                               ""Order""
                                               ) 
								VALUES(
								       :EventId,
								       :OwnerId,
								       :Type, 
								       :IntervalType, 
								       :IntervalCount, 
								       :BellNotificationsId, 
								       :EventNotificationsId, 
								       :NotifyAt, 
								       :Source, 
								       :Status,
								       :AllDayInterval,
								       :Order);";

		// One connection is opened for the whole list, and one INSERT is run per item.
		using (var connection = GetConnection())
		{
			foreach (var item in notifications)
			{
				// Parameter names follow the column names, so the two id members are renamed back
				// from their in-memory names.
				var parameters = new
				{
					item.EventId,
					item.OwnerId,
					item.Type,
					item.IntervalType,
					item.IntervalCount,
					BellNotificationsId = item.BellNotificationId,
					EventNotificationsId = item.MailNotificationId,
					item.NotifyAt,
					item.Source,
					item.Status,
					item.AllDayInterval,
					item.Order
				};

				// Only items with Id 0 are inserted, and items that already have an Id are skipped
				// without any update. The new ids are not read back, so inserted items keep Id 0
				// in memory.
				if (item.Id == 0)
				{
					connection.Execute(saveQuery, parameters, commandType: CommandType.Text);
				}
			}
		}
	}

	/// <summary>
	/// Возвращает события, оповещения которых привязанны к пользователю
	/// </summary>
	/// <param name="eventsIds">Коллекция ид мероприятий</param>
	/// <param name="ownerId">Идентификатор пользоваьтеля</param>
	/// <param name="addFromSettings">Добавить оповещения, созданные с настроек календаря</param>
	/// <param name="sessionContext">Контекст сессии</param>
	/// <returns>Оповещения, связанные с событием</returns>
	public List<UserEventNotification> GetByEvent(List<long> eventsIds, long ownerId, bool addFromSettings, ISessionContext sessionContext = null)
	{
		// When FastAny reports no ids, an empty list is returned without opening a connection.
		if (!eventsIds.FastAny())
			return new List<UserEventNotification>(0);

		var query = new StringBuilder();
		// The source filter is opened in parentheses here and closed after the optional OR, so the
		// OR cannot widen the EventId and OwnerId conditions. With addFromSettings true the clause
		// becomes (Source = :source OR Source = n), where n is the integer value of FromSettings
		// written into the text.
		query.Append(_selectQuery + @"WHERE ""EventId"" IN (SELECT unnest(:ids)) AND ""OwnerId"" = :ownerId AND (""Source"" = :source ");

		if (addFromSettings)
			query.Append(CultureInfo.InvariantCulture, $"OR \"Source\" = {(int)UserEventNotificationSource.FromSettings}");

		query.Append(");");

		using (var connection = GetConnection(sessionContext))
		{
			return connection.Query<UserEventNotification>(query.ToString(), new
			{
				ids = eventsIds,
				source = (int)UserEventNotificationSource.Manual,
				ownerId
			}).ToList();
		}
	}

	/// <summary>
	/// Возвращает оповещения, привязанные к событиям
	/// </summary>
	/// <param name="eventsIds">Коллекция ид мероприятий которым нужно получить настройки оповещения</param>
	/// <param name="addFromSettings">Добавить оповещения, созданные с настроек календаря</param>
	/// <param name="sessionContext">Контекст сессии</param>
	/// <returns>Оповещения, связанные с событиями</returns>
	public List<UserEventNotification> GetByEvent(List<long> eventsIds, bool addFromSettings, ISessionContext sessionContext = null)
	{
		if (!eventsIds.FastAny())
			return new List<UserEventNotification>(0);

		var query = new StringBuilder();
		// Same filter as the owner overload, but across all owners of the given events.
		query.Append(_selectQuery + @"WHERE ""EventId"" IN (SELECT unnest(:ids)) AND (""Source"" = :source ");

		if (addFromSettings)
			query.Append(CultureInfo.InvariantCulture, $"OR \"Source\" = {(int)UserEventNotificationSource.FromSettings}");

		query.Append(");");

		using (var connection = GetConnection(sessionContext))
		{
			return connection.Query<UserEventNotification>(query.ToString(), new
			{
				ids = eventsIds,
				source = (int)UserEventNotificationSource.Manual
			}).ToList();
		}
	}

	/// <summary>
	/// Получает оповещения, созданные в настройках календаря для пользователей
	/// </summary>
	/// <param name="eventIds">Коллекция ид мероприятий которым нужно получить настройки оповещения</param>
	/// <param name="ownerId">Идентификатор владельца(пользователя), для которого составлены настройки</param>
	/// <param name="sessionContext">Контекст сессии</param> 
	/// <returns>Оповещения, созданные в настройках календаря для пользователей</returns>
	public List<UserEventNotification> GetFromSettings(List<long> eventIds, long ownerId,  ISessionContext sessionContext = null)
	{
		// Unlike GetByEvent, there is no guard for an empty list; rows are limited to the given
		// owner.
		string query = _selectQuery + @"WHERE ""EventId"" IN (SELECT unnest(:ids)) AND ""OwnerId"" = :ownerId AND ""Source"" = :source ";

		using (var connection = GetConnection(sessionContext))
		{
			// Only FromSettings rows are returned here, while GetByEvent adds them only when
			// asked.
			return connection.Query<UserEventNotification>(query, new { ids = eventIds, ownerId, source = (int)UserEventNotificationSource.FromSettings }).ToList();
		}
	}

	/// <summary>
	/// Получает оповещение
	/// </summary>
	/// <param name="id">Идентификатор оповещения</param>
	/// <returns>Оповещение</returns>
	public UserEventNotification Get(long id)
	{
		string query = _selectQuery + @"WHERE ""Id"" = :id";

		using (var connection = GetConnection())
		{
			// Null when no row has this id.
			return connection.Query<UserEventNotification>(query, new { id }).FirstOrDefault();
		}
	}

	public UserEventNotification GetByIdForUpdate(long id, ITransactionalSessionContext transaction)
	{
		ArgumentNullException.ThrowIfNull(transaction, nameof(transaction));

		// FOR UPDATE locks the row until the caller's transaction ends, which is why a transaction
		// context is required before any SQL runs. QuerySingleOrDefault returns null when there is
		// no row.
		string query = _selectQuery + @"WHERE ""Id"" = :id FOR UPDATE";

		using (var connection = GetConnection(transaction))
		{
			return connection.QuerySingleOrDefault<UserEventNotification>(query, new { id });
		}
	}
	
	/// <summary>
	/// Получает оповещения на текущий час с минутами, равными или выше чем 5 минут назад
	/// </summary>
	/// <returns>Список оповещений</returns>
	public List<UserEventNotification> Ongoing(ISessionContext sessionContext = null)
	{
		// Both bounds are truncated to the minute in UTC, and BETWEEN includes them: at 10:07:30
		// UTC the window runs from 10:02:00 to 11:07:00. Only rows with Status 0 are returned, so
		// rows set to another status through UpdateStatus or Update drop out of later calls.
		string query = _selectQuery + @"WHERE 
									""NotifyAt"" BETWEEN date_trunc('minute', (now() AT TIME ZONE 'UTC') - INTERVAL '5 minutes') 
				                                    AND date_trunc('minute', (now() AT TIME ZONE 'UTC') + INTERVAL '1 hour')
				    AND ""Status"" = 0;";

		using (var connection = GetConnection(sessionContext))
		{
			return connection.Query<UserEventNotification>(query).ToList();
		}
	}

	/// <summary>
	/// Удаляет оповещения по идентификаторам
	/// </summary>
	/// <param name="ids">Оповещения, которые нужно удалить</param>
	public void DeleteById(List<long> ids)
    {
		// The ids are bound as one array and expanded by unnest; an empty list deletes nothing.
		const string query = "DELETE FROM public.\"UserEventNotifications\" WHERE \"Id\" IN (SELECT unnest(:ids))";

        using(var connection = GetConnection())
        {
            connection.Execute(query, new { ids });
        }
	}

	/// <summary>
	/// Удаляет оповещения
	/// </summary>
	/// <param name="eventIds">Коллекция ид мероприятий, для которых необходимо удлаить оповещинив</param>
	/// <param name="sessionContext">Контекст сессии</param>
	public void DeleteByEvents(List<long> eventIds, ISessionContext sessionContext = null)
	{
		// Removes notifications of the listed events for every owner; the overload below limits
		// this to one owner.
		const string query = "DELETE FROM public.\"UserEventNotifications\" WHERE \"EventId\" IN (SELECT unnest(:ids))";

		using (var connection = GetConnection(sessionContext))
		{
			connection.Execute(query, new { ids = eventIds });
		}
	}

	/// <summary>
	/// Удаляет оповещения
	/// </summary>
	/// <param name="eventIds">Коллекция ид мероприятий, для которых необходимо удлаить оповещинив</param>
	/// <param name="ownerId">Идентификатор пользоваьтеля</param>
	/// <param name="sessionContext">Контекст сессии</param>
	public void DeleteByEvents(List<long> eventIds, long ownerId, ISessionContext sessionContext = null)
	{
		const string query = @"DELETE FROM public.""UserEventNotifications"" 
       				WHERE ""EventId"" IN (SELECT unnest(:ids)) 
       				AND ""OwnerId"" = :ownerId";

		using (var connection = GetConnection(sessionContext))
		{
			connection.Execute(query, new { ids = eventIds, ownerId = ownerId });
		}
	}

	/// <summary>
	/// Обновляет статус нотификации
	/// </summary>
	/// <param name="ids">Идентификаторы нотификаций</param>
	/// <param name="status">Статус</param>
	/// <param name="sessionContext">Контекст сессии</param>
	public void UpdateStatus(List<long> ids, UserEventNotificationStatus status, ISessionContext sessionContext = null)
	{
		string query = @"UPDATE public.""UserEventNotifications"" 
									SET 
										""Status""=:status WHERE ""Id"" IN (SELECT unnest(:ids))";

		using (var connection = GetConnection(sessionContext))
		{
			// Dapper binds the enum status as its underlying integer value.
			connection.Execute(query, new { status, ids });
		}
	}

	/// <summary>
	/// Обновляет оповещение
	/// </summary>
	/// <param name="notification">Оповещение</param>
	/// <param name="sessionContext">Контекст сессии</param>
	public void Update(UserEventNotification notification, ISessionContext sessionContext = null)
	{
		ArgumentNullException.ThrowIfNull(notification, nameof(notification));
		// Overwrites every listed column from the object, so any member the caller left unset is
		// written as it is. EventId and OwnerId are not touched, and a non-matching Id updates
		// nothing.
		const string query = @"UPDATE public.""UserEventNotifications"" SET 
                                             ""Type""=:type, 
                                             ""IntervalType""=:intervalType, 
                                             ""IntervalCount""=:intervalCount, 
                                             ""BellNotificationsId""=:bellId, 
                                             ""EventNotificationsId""=:eventNotificationId, 
                                             ""NotifyAt""= :notifyAt,
                                         	 ""Status""= :status,
                                         	 ""AllDayInterval"" = :AllDayInterval,
                                         	 ""Order"" = :Order,
                                         	 ""Source"" = :Source
                                         WHERE ""Id""=:id;";

		using (var connection = GetConnection(sessionContext))
		{
			connection.Execute(query, new
			{
				type = notification.Type,
				intervalType = notification.IntervalType,
				intervalCount = notification.IntervalCount,
				bellId = notification.BellNotificationId,
				eventNotificationId = notification.MailNotificationId,
				notifyAt = notification.NotifyAt,
				id = notification.Id,
				status = notification.Status,
				notification.AllDayInterval,
				notification.Order,
				notification.Source
			});
		}
	}
}
