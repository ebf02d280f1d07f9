using System;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.Settings;
using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription
{
	/// <summary>
	/// Кэш в памяти часового пояса и организации владельцев подписок.
	/// </summary>
	public sealed class SubscriptionScheduleCache : ISubscriptionScheduleCache, IDisposable
	{
		/// <summary>
		/// Срок хранения данных об организации и часовом поясе владельца подписки (5 минут).
		/// </summary>
		private const int OwnerInfoCacheSeconds = 300;

		private readonly IUserRepository _userRepository;
		private readonly IUserSettingsService _userSettingsService;
		private readonly ILogger _logger;
		private readonly Cache<long, SubscriptionOwnerInfo> _ownerInfoCache =
			new(OwnerInfoCacheSeconds);

		/// <param name="userRepository">Репозиторий пользователей.</param>
		/// <param name="userSettingsService">Сервис настроек пользователя.</param>
		/// <param name="loggerFactory">Фабрика логгеров.</param>
		public SubscriptionScheduleCache(
			IUserRepository userRepository,
			IUserSettingsService userSettingsService,
			ILoggerFactory loggerFactory)
		{
			_userRepository = userRepository;
			_userSettingsService = userSettingsService;
			_logger = loggerFactory.CreateLogger(GetType());
		}

		/// <summary>
		/// Получает организацию и смещение часового пояса владельца подписки.
		/// </summary>
		public SubscriptionOwnerInfo GetOwnerInfo(long ownerId)
		{
			var cached = _ownerInfoCache[ownerId];

			if (cached != null)
			{
				return cached;
			}

			var user = _userRepository.Get(ownerId);

			// An unknown user is not cached, so it is looked up again on every call.
			if (user == null)
			{
				return null;
			}

			try
			{
				var ownerInfo = new SubscriptionOwnerInfo(
					user.CustomerId,
					_userSettingsService.GetTimeZone(user)?.UtcOffsetMinutes ?? 0);

				_ownerInfoCache[ownerId] = ownerInfo;
				return ownerInfo;
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception, "Не удалось получить часовой пояс пользователя {UserId}, используется UTC.", ownerId);
				// On failure the UTC fallback is not cached, so the next call retries the
				// time-zone lookup instead of keeping UTC for 5 minutes.
				return new SubscriptionOwnerInfo(user.CustomerId, 0);
			}
		}

		/// <summary>
		/// Освобождает кэш организаций и часовых поясов владельцев подписок.
		/// </summary>
		public void Dispose()
		{
			_ownerInfoCache.Dispose();
		}
	}
}
