/*
 * Recomputes a user's storage metrics when a CalcUserMetricsDocumentMessage arrives, and merges
 * overlapping requests for the same user into repeated runs of a single calculation. A static
 * per-user counter is shared by every handler instance. The first request for a user runs
 * Calculate, and later requests only raise the counter and return. After each run the entry is
 * removed only if the counter has not changed; otherwise the run repeats. Calculate takes document
 * metrics from the user's MyDocument root, adds the user's file sizes and saves the result over
 * the existing metrics id.
 */
using System.Collections.Concurrent;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers;

/// <summary>
///     Handler. CalculateUserSpaceByEventMessage
/// </summary>
public sealed class CalculateUserSpaceByEventHandler :
	IMessageHandler<CalcUserMetricsDocumentMessage>
{
	/// <summary>
	/// Maps user id to the number of requests received since the current calculation for that user
	/// started; being static, it is shared across all instances.
	/// </summary>
	private static readonly ConcurrentDictionary<long, int> _pendingRequests = new();
	private readonly IDirectoryService _directoryService;
	private readonly ILogger _logger;
	private readonly IUserQuotasRepository _userQuotasRepository;
	private readonly IUserService _userService;

	public CalculateUserSpaceByEventHandler(ILoggerFactory loggerFactory,
		IUserQuotasRepository userQuotasRepository, IDirectoryService directoryService,
		IUserService userService)
	{
		_logger = loggerFactory.CreateLogger<CalculateUserSpaceByEventHandler>();
		_userQuotasRepository = userQuotasRepository;
		_directoryService = directoryService;
		_userService = userService;
	}

	public void Handle(CalcUserMetricsDocumentMessage message)
	{
		ArgumentNullException.ThrowIfNull(message, nameof(message));
		// User ids 0 and -1 are ignored without any calculation.
		if (message.UserId is 0 or -1)
		{
			return;
		}

		var requestsName = message.UserId;
		// AddOrUpdate returns the new count, and only a result of 1 makes this call the runner;
		// e.g. a second message for user 5 during a run turns 1 into 2 and returns here.
		if (_pendingRequests.AddOrUpdate(requestsName, 1, (_, count) => count + 1) > 1)
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation("Calculate space for {UserId} is in progress, request queued", requestsName);
			}

			return;
		}

		try
		{
			while (true)
			{
				// Snapshot taken before calculating, so requests arriving during Calculate make
				// the later conditional remove fail.
				var countRequest = _pendingRequests[requestsName];
				Calculate(requestsName, message.DocumentId);
				// полюбому документы за это время успели добавить, всего вытащить все добавленные документы страдаем фигней, 
				// поэтому вычисляем метрики и выявляем что не все добавленные документы попали в результат.
				if (_pendingRequests.TryRemove(new KeyValuePair<long, int>(requestsName, countRequest)))
				{
					// Reached only when the count still equals the snapshot; if it rose from 1 to
					// 3 meanwhile, the entry stays and the loop recalculates with 3 as the new
					// snapshot.
					break;
				}
			}
		}
		catch
		{
			// Removing the entry on failure lets the next message for this user start a fresh run;
			// requests counted so far are dropped.
			_pendingRequests.TryRemove(requestsName, out _);
			throw;
		}
	}


	private void Calculate(long userId, long documentId)
	{
		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("Start calc metrics UserId:{MessageUserId};DocumentId:{MessageDocumentId}", userId,
				documentId);
		}

		var currentUsage = _userQuotasRepository.GetMetricsByUser(userId);
		var user = _userService.GetByIds(new List<long> { userId }).FirstOrDefault();
		if (user is null)
		{
			// No metrics are saved for a missing user, but the caller's loop still removes its
			// entry normally.
			_logger.LogError("CalculateUserMetrics. User {MessageUserId} not found", userId);
			return;
		}

		//Берем id корневых папок
		var directoryIds = new List<long>(1);
		// Only the MyDocument root is used; if it is absent, an empty id list goes to
		// GetDocumentMetrics.
		var rootFolder = _directoryService.GetFolderByType(user, DirectoryType.MyDocument);
		if (rootFolder != null)
		{
			directoryIds.Add(rootFolder.Id);
		}

		var metrics = _userQuotasRepository.GetDocumentMetrics(userId, directoryIds);
		// File sizes looked up by user id are added on top of the document-based UsedMemory.
		metrics.UsedMemory += _userQuotasRepository.GetFilesSize(user.Id);
		if (currentUsage != null)
		{
			// Copies the id of the user's already stored metrics onto the new result before
			// saving; with no stored metrics the Id from GetDocumentMetrics is kept.
			metrics.Id = currentUsage.Id;
		}

		_userQuotasRepository.SaveMetrics(metrics);
		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation(
				"End calc metrics UserId:{MessageUserId};DocumentId:{MessageDocumentId}; UsedMemory:{MetricsUsedMemory};DocumentsCount:{MetricsDocumentsCount}",
				userId,
				documentId, metrics.UsedMemory, metrics.DocumentsCount);
		}
	}
}
