/*
 * Recomputes a user's storage metrics when a CalcUserMetricsDocumentMessage arrives, as published
 * for example after a document conversion. A per-user entry in an in-memory cache guards the work,
 * so a message for a user whose key is still present is skipped. The metrics come from the
 * documents in the user's home folder plus the size of the user's files. They are saved over the
 * user's existing metrics record when there is one.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers;

public sealed class CalculateUserSpaceByEventHandler :
    IMessageHandler<CalcUserMetricsDocumentMessage>
{
    private readonly IUserQuotasRepository _userQuotasRepository;
    private readonly ILogger _logger;
    private readonly IDirectoryService _directoryService;
    private readonly IUserService _userService;
    /// <summary>
    /// Holds per-user marker keys; the stored value is the key itself, and only its presence is
    /// checked.
    /// </summary>
    private readonly Cache<string, string> _cache = new(60);
    
    /// <summary>
    /// Builds the marker key, e.g. user 42 gives "calcmetrics_42".
    /// </summary>
    private readonly Func<long, string> _getKey = userId => $"calcmetrics_{userId}";

    public CalculateUserSpaceByEventHandler(ILoggerFactory loggerFactory, IUserQuotasRepository userQuotasRepository,
        IDirectoryService directoryService, IUserService userService)
    {
        _logger = loggerFactory.CreateLogger<CalculateUserSpaceByEventHandler>();
        _userQuotasRepository = userQuotasRepository;
        _directoryService = directoryService;
        _userService = userService;
    }
    
    public void Handle(CalcUserMetricsDocumentMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // User ids 0 and -1 are ignored outright.
        if (message.UserId == 0 || message.UserId == -1) return;

        var userId = message.UserId;
        var cacheKey = _getKey(userId);

        if (_cache.IsExists(cacheKey))
        {
            if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Skip calculate space for {UserId}", userId);
            return;
        }
        // The marker is set before any repository call and removed only after the save, so while
        // it is present, later messages for the same user return at the check above.
        _cache[cacheKey] = cacheKey;

        if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Start calc metrics UserId:{MessageUserId};DocumentId:{MessageDocumentId}", message.UserId, message.DocumentId);
        
        // Read before the recalculation so that its Id can be carried onto the new metrics.
        var oldMetrics = _userQuotasRepository.GetMetricsByUser(userId);
        
        var user = _userService.GetByIds([message.UserId]).FirstOrDefault();
        
        if(user == null) {
            _logger.LogError("CalculateUserMetrics. User {MessageUserId} not found", message.UserId);
            return;
        }
        
        // Only the home folder is counted; if the user has none, the list stays empty and is still
        // passed to GetDocumentMetrics.
        var folders = new List<long>(1);
        var personalFolder = _directoryService.GetFolderByType(user, DirectoryType.Home);

        if (personalFolder != null)
            folders.Add(personalFolder.Id);
        
        var metrics = _userQuotasRepository.GetDocumentMetrics(userId, folders);
        
        // Adds the size of the user's files on top of the document usage.
        metrics.UsedMemory += _userQuotasRepository.GetFilesSize(user.Id);

        // Copying the old Id makes the saved metrics carry the existing record's Id; with no
        // previous metrics the new object keeps the Id it came with.
        if (oldMetrics != null) 
            metrics.Id = oldMetrics.Id;
        
        _userQuotasRepository.SaveMetrics(metrics);
        
        _cache.Delete(cacheKey);

        if (_logger.IsEnabled(LogLevel.Information)) 
            _logger.LogInformation("End calc metrics UserId:{MessageUserId};DocumentId:{MessageDocumentId}; UsedMemory:{MetricsUsedMemory};DocumentsCount:{MetricsDocumentsCount}", 
                message.UserId, message.DocumentId, metrics.UsedMemory, metrics.DocumentsCount);
    }
}
