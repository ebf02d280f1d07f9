using System;
using Storage.Server.Contracts.EnititiesEventsSubscription.Entities;
using Storage.Server.Services.Settings;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Общие настройки подписок организации: получение, интерпретация, применение глобального флага и окна агрегации.
	/// </summary>
	internal static class SubscriptionOrgSettings
	{
		/// <summary>
		/// Окно агрегации событий по умолчанию — 5 минут.
		/// </summary>
		private static readonly TimeSpan DefaultAggregationWindow = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Получает настройки подписок организации; при недоступности отдаёт <c>null</c> (сработают дефолты).
		/// </summary>
		public static UsersEntitiesEventsSubscriptionSetting Get(ICustomerSettingsService customerSettingsService, int customerId, ILogger logger)
		{
			try
			{
				// Both a missing customer record and a failing settings service yield null, which
				// the other methods treat as defaults.
				return customerSettingsService.Get(customerId)?.UsersEntitiesEventsSubscriptionSetting;
			}
			catch (Exception exception)
			{
				logger.LogWarning(exception, "Не удалось получить настройки подписок организации {CustomerId}.", customerId);
				return null;
			}
		}

		/// <summary>
		/// Определяет глобальное включение системы подписок (NULL трактуется как включено).
		/// </summary>
		public static bool IsEnabled(UsersEntitiesEventsSubscriptionSetting orgSettings)
		{
			// A null setting or a null flag both mean enabled, so subscriptions work for
			// organisations that never configured them.
			return orgSettings?.IsEnabled ?? true;
		}

		/// <summary>
		/// Получает окно агрегации: 10 или 15 минут — из настроек, иначе 5 минут.
		/// </summary>
		public static TimeSpan GetAggregationWindow(UsersEntitiesEventsSubscriptionSetting orgSettings)
		{
			// Null settings and any unlisted enum value fall to the 5-minute default; for example
			// FifteenMinutes gives 15 minutes, anything else besides TenMinutes gives 5.
			return orgSettings?.NotificationAggregationWindow switch
			{
				Contracts.EnititiesEventsSubscription.Enums.NotificationAggregationWindowPeriods.TenMin => TimeSpan.FromMinutes(10),
				Contracts.EnititiesEventsSubscription.Enums.NotificationAggregationWindowPeriods.FifteenMin => TimeSpan.FromMinutes(15),
				_ => DefaultAggregationWindow
			};
		}
	}
}
