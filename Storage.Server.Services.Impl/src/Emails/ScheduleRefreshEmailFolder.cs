/*
 * Throttles folder-refresh requests per email account or per user. Only the first request for a
 * key in a 20-second window acts: it either refreshes at once over its own IMAP connection or is
 * published to the message bus. Repeats inside the window are dropped. The in-memory cache holds
 * the windows and is disposed with this object, after which Register does nothing.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using System.Globalization;

namespace Storage.Server.Services.Impl.Emails {
	public sealed class ScheduleRefreshEmailFolder : IScheduleRefreshEmailFolder, IDisposable {
		private readonly ISingleRmqBus _singleRmqBus;
		private readonly ILogger<ScheduleRefreshEmailFolder> _logger;
		private readonly IUserEmailRepository _userEmailRepository;
		private readonly IUserRepository _userRepository;
		private readonly IImapServiceProvider _imapServiceProvider;

		public ScheduleRefreshEmailFolder(ISingleRmqBus singleRmqBus, ILogger<ScheduleRefreshEmailFolder> logger
			, IUserEmailRepository userEmailRepository, IUserRepository userRepository
			, IImapServiceProvider imapServiceProvider) {
			_singleRmqBus = singleRmqBus;
			_logger = logger;
			_userEmailRepository = userEmailRepository;
			_userRepository = userRepository;
			_imapServiceProvider = imapServiceProvider;
			_memoryCache = new MemoryCache(new MemoryCacheOptions());
		}

		private TimeSpan _interval = new TimeSpan(0, 0, 20);
		private MemoryCache? _memoryCache;

		public void Register(RefreshEmailFoldersMessage refreshEmailFoldersMessage) {
			ArgumentNullException.ThrowIfNull(refreshEmailFoldersMessage);
			if (_memoryCache == null) return;


			if (_logger.IsEnabled(LogLevel.Information)) {
				_logger.LogInformation("Register: {EmailId}", refreshEmailFoldersMessage.EmailId);
			}

			// A message without a positive EmailId is keyed by user id, and by 0 when User is
			// null, so all user-less messages share one window.
			string key = refreshEmailFoldersMessage.EmailId <= 0
				? "u:" + (refreshEmailFoldersMessage.User?.Id ?? 0).ToString(CultureInfo.InvariantCulture)
				: "e:" + refreshEmailFoldersMessage.EmailId.ToString(CultureInfo.InvariantCulture);

			// Expiration is absolute, so a repeated request does not extend the window.
			if (!_memoryCache.TryGetValue(key, out _)) {
				_memoryCache.Set(key, refreshEmailFoldersMessage, new MemoryCacheEntryOptions {
					AbsoluteExpirationRelativeToNow = _interval
				});

				// An immediate refresh applies only when a specific account is named, and it skips
				// the bus entirely.
				if (refreshEmailFoldersMessage.SendImmediately
					&& refreshEmailFoldersMessage.EmailId > 0) {
					var userEmail = _userEmailRepository.GetById(refreshEmailFoldersMessage.EmailId);
					var user = _userRepository.Get(userEmail.UserId);
					// RefreshMailBoxInternal leaves a client it is given open, so these using
					// declarations close it here. The scope is disposed first because it is
					// declared later, so the client disconnects before it is disposed.
					using var imapClient = _imapServiceProvider.GetClient(userEmail);
					using var disconnectScope = new ImapClientDisconnectScope(imapClient, _logger);
					_imapServiceProvider.RefreshMailBoxInternal(user, userEmail, imapClient);
					return;
				}

				_singleRmqBus.Publish(refreshEmailFoldersMessage);
			}
		}

		public void Dispose() {
			_memoryCache?.Dispose();
			_memoryCache = null;
		}
	}
}
