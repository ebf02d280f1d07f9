/*
 * Decides whether a stored file must be scanned by DLP/antivirus profiles for an action, records
 * one processing row per profile, and later turns those rows into access and upload-status
 * answers. Profiles come from the settings service and are filtered by enabled, active, customer,
 * action flag and reachable ICAP endpoints; the filtered lists are kept in `_cache`, which is the
 * only state shared between calls. Enqueue first runs CheckNeedScan, then writes one row per
 * profile: a copy of a final result cached under the file's SHA-256 and size, a Skipped row, or a
 * Pending row. GetAccessDecision and GetUploadStatus later read those rows, and EnsureAllowed
 * turns a denial into an ApiException.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;

namespace Storage.Server.Services.Impl.Dlp;

public sealed class FileDlpProcessingService : IFileDlpProcessingService, IDisposable
{
  /// <summary>
  /// Key under which `_cache` stores the full, unfiltered profile list from the settings service;
  /// it is also the key used when no customer id is given.
  /// </summary>
  private const string GlobalDlpCacheKey = "default";

  /// <summary>
  /// The dependencies are stored without null checks; only `_cacheRepository` is treated as
  /// optional, in GetCacheEntries and UpsertCache.
  /// </summary>
  public FileDlpProcessingService(IFileDlpProcessingRepository repository, IDlpSettingsService dlpSettingsService,
    IFileService fileService, IFileDlpCacheRepository cacheRepository, ILogger<FileDlpProcessingService> logger)
  {
    _repository = repository;
    _dlpSettingsService = dlpSettingsService;
    _fileService = fileService;
    _cacheRepository = cacheRepository;
    _logger = logger;
  }
  /// <summary>
  /// Writes one processing row per applicable profile for the file, document and action, and writes
  /// nothing for profiles that already have a row. It returns early when CheckNeedScan finds no
  /// profile or the file is missing. A row is never updated here, only inserted.
  /// </summary>
  public void Enqueue(long fileId, long? customerId, DlpScanActions action, long? documentId = null,
    long? initiatorUserId = null)
  {
    // Ids of zero or below are rejected before any repository or file lookup.
    if (fileId <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(fileId));
    }

    // A null document id becomes 0, so rows with no document share one key in
    // GetByDocumentAndAction.
    var resolvedDocumentId = ResolveDocumentId(documentId);
    // HasApplicableProfile is false only when ResolveProfiles returns no profiles. A file that
    // exists but needs no scan still continues, because Skipped rows may be recorded for it.
    if (!CheckNeedScan(fileId, customerId, action, resolvedDocumentId).HasApplicableProfile)
    {
      return;
    }

    // This second call is normally served from `_cache` for a customer id, since CheckNeedScan has
    // just filled it.
    var profiles = ResolveProfiles(customerId, action);
    var existingEntries = _repository.GetByDocumentAndAction(resolvedDocumentId, fileId, action);

    var fileInfo = _fileService.GetFileInfo(new FileRequest { Id = fileId });
    if (fileInfo == null)
    {
      return;
    }

    // Hashes the full file content. The signature is null when the stream cannot be read, and then
    // the cache lookup and cache writes below do nothing.
    var signature = ResolveSignature(fileInfo);
    var cacheEntries = GetCacheEntries(signature, action, customerId);
    var now = DateTime.UtcNow;
    foreach (var profile in profiles)
    {
      // Profiles with no Attempts, or with zero or a negative count, still get MaxAttempts 1. For
      // example, Attempts = 0 gives Math.Max(1, 0) = 1.
      var maxAttempts = Math.Max(1, profile?.Attempts ?? 1);
      var decision = DlpScanFilter.ShouldScanFile(profile, fileInfo);
      // The profile is ignored only when the filter neither wants a scan nor asks for a skip
      // record.
      if (!decision.ShouldScan && !decision.ShouldSkipWithRecord)
      {
        continue;
      }

      // Makes Enqueue idempotent per profile, so repeated calls for the same file, document and
      // action add no duplicate rows.
      if (existingEntries.Any(x => x.DlpSettingsId == profile.Id))
      {
        continue;
      }

      var cachedEntry = FindCachedEntry(cacheEntries, profile.Id);
      // A final status cached for identical content, customer, action and profile is copied into a
      // new row with Attempts 0. No scan is scheduled for that profile.
      if (cachedEntry is not null && IsFinalCachedStatus(cachedEntry.Status))
      {
        var cachedProcessing = new FileDlpProcessingEntity
        {
          DocumentId = resolvedDocumentId,
          FileId = fileId,
          CustomerId = customerId,
          Action = action,
          DlpSettingsId = profile.Id,
          InitiatorUserId = initiatorUserId,
          Status = cachedEntry.Status,
          Attempts = 0,
          MaxAttempts = maxAttempts,
          LastError = cachedEntry.LastError,
          CreatedAtUtc = now,
          UpdatedAtUtc = now
        };
        _repository.Insert(cachedProcessing);
        // Refreshes the cache entry's check time and keeps the cached status and error.
        UpsertCache(signature, cachedProcessing);
        continue;
      }

      // Records why the file was not scanned, using the filter's reason as LastError. Skipped is a
      // final status, so it is also written to the content cache.
      if (!decision.ShouldScan && decision.ShouldSkipWithRecord)
      {
          if (!existingEntries.Any(x => x.DlpSettingsId == profile.Id))
          {
              var skipEntity = new FileDlpProcessingEntity
              {
                  DocumentId = resolvedDocumentId,
                  FileId = fileId,
                  CustomerId = customerId,
                  Action = action,
                  DlpSettingsId = profile.Id,
                  InitiatorUserId = initiatorUserId,
                  Status = FileDlpProcessingStatus.Skipped,
                  Attempts = 0,
                  MaxAttempts = maxAttempts,
                  LastError = decision.Reason,
                  CreatedAtUtc = now,
                  UpdatedAtUtc = now
              };

              _repository.Insert(skipEntity);
              UpsertCache(signature, skipEntity);
          }
          continue;
      }

      // Only Pending rows lead to a scan. They are not written to the content cache, because
      // UpsertCache accepts final statuses only.
      var entity = new FileDlpProcessingEntity
      {
        DocumentId = resolvedDocumentId,
        FileId = fileId,
        CustomerId = customerId,
        Action = action,
        DlpSettingsId = profile.Id,
        InitiatorUserId = initiatorUserId,
        Status = FileDlpProcessingStatus.Pending,
        Attempts = 0,
        MaxAttempts = maxAttempts,
        CreatedAtUtc = now,
        UpdatedAtUtc = now
      };

      _repository.Insert(entity);
    }
  }
  /// <summary>
  /// Fills a caller-supplied result in place, like CheckNeedScan does. Passing null profiles makes
  /// it resolve them from the result's customer and action. IsAllowed is set to true on every path.
  /// </summary>
  public void FillCheckNeedScan(FileDlpScanCheckResult result, ICollection<DlpSettingsDto> profiles)
  {
    ArgumentNullException.ThrowIfNull(result);

    var fileId = result.FileId;
    if (fileId <= 0)
    {
      throw new ApiException(ApiStatusCode.BadRequest, "ArgumentOutOfRange file id");
    }

    if (profiles == null)
    {
      profiles = ResolveProfiles(result.CustomerId, result.Action);
    }

    // With no profile nothing applies, so HasApplicableProfile is false and nothing is enqueued.
    if (profiles.Count == 0)
    {
      result.NeedScan = false;
      result.HasApplicableProfile = false;
      result.ShouldEnqueue = false;
      result.IsAllowed = true;
      return;
    }

    var fileInfo = _fileService.GetFileInfo(new FileRequest { Id = fileId });
    // A missing file still counts as having an applicable profile, but it is neither scanned nor
    // enqueued.
    if (fileInfo == null)
    {
      result.NeedScan = false;
      result.HasApplicableProfile = true;
      result.ShouldEnqueue = false;
      result.Reason = "Файл не найден.";
      result.IsAllowed = true;
      return;
    }

    string? lastReason = null;
    // The first profile whose filter asks for a scan ends the loop with NeedScan and ShouldEnqueue
    // true.
    foreach (var profile in profiles)
    {
      var decision = DlpScanFilter.ShouldScanFile(profile, fileInfo);
      if (decision.ShouldScan)
      {
        result.NeedScan = true;
        result.HasApplicableProfile = true;
        result.ShouldEnqueue = result.NeedScan && result.HasApplicableProfile;
        result.IsAllowed = true;
        return;
      }

      // Keeps the first non-empty reason, not the last one. For example, reasons "", "too large",
      // "extension" give Reason = "too large".
      if (string.IsNullOrEmpty(lastReason) && !string.IsNullOrEmpty(decision.Reason))
      {
        lastReason = decision.Reason;
      }
    }

    result.NeedScan = false;
    result.HasApplicableProfile = true;
    result.Reason = lastReason;
    result.IsAllowed = true;
    result.ShouldEnqueue = result.NeedScan && result.HasApplicableProfile;
  }
  /// <summary>
  /// Same decision as FillCheckNeedScan, but it builds a new result. DocumentId is kept only when
  /// it is positive: 5 stays 5, while 0 or null become null.
  /// </summary>
  public FileDlpScanCheckResult CheckNeedScan(long fileId, long? customerId, DlpScanActions action, long? documentId = null)
  {
    if (fileId <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(fileId));
    }

    var profiles = ResolveProfiles(customerId, action);
    if (profiles.Count == 0)
    {
      return new FileDlpScanCheckResult
      {
        NeedScan = false,
        HasApplicableProfile = false,
        IsAllowed = true,
        ShouldEnqueue = false,
        Action = action,
        FileId = fileId,
        CustomerId = customerId,
        DocumentId = documentId > 0 ? documentId : null
      };
    }

    var fileInfo = _fileService.GetFileInfo(new FileRequest { Id = fileId });
    if (fileInfo == null)
    {
      return new FileDlpScanCheckResult
      {
        NeedScan = false,
        HasApplicableProfile = true,
        Reason = "Файл не найден.",
        IsAllowed = true,
        ShouldEnqueue = false,
        Action = action,
        FileId = fileId,
        CustomerId = customerId,
        DocumentId = documentId > 0 ? documentId : null
      };
    }

    string? lastReason = null;
    foreach (var profile in profiles)
    {
      var decision = DlpScanFilter.ShouldScanFile(profile, fileInfo);
      if (decision.ShouldScan)
      {
        var result = new FileDlpScanCheckResult
        {
          NeedScan = true,
          HasApplicableProfile = true,
          IsAllowed = true,
          Action = action,
          FileId = fileId,
          CustomerId = customerId,
          DocumentId = documentId > 0 ? documentId : null
        };
        result.ShouldEnqueue = result.NeedScan && result.HasApplicableProfile;
        return result;
      }

      if (string.IsNullOrEmpty(lastReason) && !string.IsNullOrEmpty(decision.Reason))
      {
        lastReason = decision.Reason;
      }
    }

    var uploadResult = new FileDlpScanCheckResult
    {
      NeedScan = false,
      HasApplicableProfile = true,
      Reason = lastReason,
      IsAllowed = true,
      Action = action,
      FileId = fileId,
      CustomerId = customerId,
      DocumentId = documentId > 0 ? documentId : null
    };
      // ShouldEnqueue is false here because NeedScan is false.
      uploadResult.ShouldEnqueue = uploadResult.NeedScan && uploadResult.HasApplicableProfile;
      return uploadResult;
  }


  /// <summary>
  /// Loads all rows for the file and action from the repository, because it passes null entries.
  /// DocumentId is carried along but is not used to filter those rows.
  /// </summary>
  public FileDlpAccessDecision GetAccessDecision(long fileId, long? customerId, DlpScanActions action, long? documentId = null)
  {
    return GetAccessDecision(new FileDlpScanCheckResult
    {
      FileId = fileId,
      CustomerId = customerId,
      Action = action,
      DocumentId = documentId
    }, null);
  }

  /// <summary>
  /// Walks the rows in order and returns at the first one that denies access. Rows are ignored when
  /// their profile is missing, belongs to another customer, does not scan this action, is disabled
  /// or inactive, or has no endpoint. A caller can pass preloaded entries to avoid a repository
  /// query.
  /// </summary>
  public FileDlpAccessDecision GetAccessDecision(FileDlpScanCheckResult result, ICollection<FileDlpProcessingEntity>? entries)
  {
    ArgumentNullException.ThrowIfNull(result);

    var fileId = result.FileId;
    if (fileId <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(fileId));
    }

    var action = result.Action;
    var customerId = result.CustomerId;

    // Rows are fetched by file id and action for every document, not only the given one.
    entries ??= _repository.GetByFileIds(new List<long>(1) { fileId }, action);
    if (entries.Count == 0)
    {
      return new FileDlpAccessDecision
      {
        IsAllowed = true,
        HasActiveScan = false
      };
    }

    var decision = new FileDlpAccessDecision
    {
      IsAllowed = true,
      HasActiveScan = false
    };

    // Memoises settings lookups for this call only, so rows that share a profile fetch it once.
    var settingsCache = new Dictionary<long, DlpSettingsDto?>();
    var activeEntries = new List<FileDlpProcessingEntity>();

    foreach (var entry in entries)
    {
      var profile = GetCachedSettings(entry.DlpSettingsId, settingsCache);
      // The row's own customer takes precedence over the requested one.
      var effectiveCustomerId = entry.CustomerId ?? customerId;

      if (!IsProfileRelevant(profile, effectiveCustomerId, action))
      {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
          _logger.LogDebug(
              "DLP entry {EntryId} skipped in access decision: profile {EntryDlpSettingsId} is not relevant for customer {EffectiveCustomerId} and action {DlpScanActions}.",
              entry.Id,
              entry.DlpSettingsId,
              effectiveCustomerId,
              action);
        }

        continue;
      }

      // Profiles that are still relevant but turned off no longer restrict access, even when their
      // rows are Blocked.
      if (!IsSettingsActive(profile))
      {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
          _logger.LogDebug(
              "DLP entry {EntryId} skipped in access decision: profile {EntryDlpSettingsId} disabled or inactive. Enabled={SettingsEnabled}, IsActive={SettingsIsActive}.",
              entry.Id,
              entry.DlpSettingsId,
              profile?.Enabled,
              profile?.IsActive);
        }

        continue;
      }

      if (profile is not null && !HasAvailableEndpoints(profile, action, out var endpointCount))
      {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
          _logger.LogDebug(
              "DLP entry {EntryId} skipped in access decision: profile {EntryDlpSettingsId} has no ICAP endpoints for action {DlpScanActions}. FileId={FileId}, CustomerId={EffectiveCustomerId}, Endpoints={EndpointCount}.",
              entry.Id,
              entry.DlpSettingsId,
              action,
              fileId,
              effectiveCustomerId,
              endpointCount);
        }

        continue;
      }

      activeEntries.Add(entry);
      // Blocked always denies access. Error denies it unless the profile sets SkipOnIcapErrors.
      // Pending or InProgress denies it with HasActiveScan true. Completed and Skipped allow it,
      // and any other status denies it.
      switch (entry.Status)
      {
        case FileDlpProcessingStatus.Blocked:
          decision.IsAllowed = false;
          decision.BlockingStatus = entry.Status;
          decision.Message = entry.LastError ?? "Доступ к файлу запрещён системой DLP/антивирусом.";
          return decision;

        case FileDlpProcessingStatus.Error:
          if (!(profile?.SkipOnIcapErrors ?? false))
          {
            decision.IsAllowed = false;
            decision.BlockingStatus = entry.Status;
            decision.Message = entry.LastError ?? "Файл заблокирован системой DLP из-за ошибки проверки.";
            return decision;
          }

          break;

        case FileDlpProcessingStatus.Pending:
        case FileDlpProcessingStatus.InProgress:
          decision.IsAllowed = false;
          decision.BlockingStatus = entry.Status;
          decision.HasActiveScan = true;
          decision.Message ??= "Проверка файла системой DLP/антивирусом ещё не завершена.";
          return decision;

        case FileDlpProcessingStatus.Completed:
        case FileDlpProcessingStatus.Skipped:
          break;

        default:
          decision.IsAllowed = false;
          decision.BlockingStatus = entry.Status;
          decision.Message ??= "Статус проверки файла не позволяет выполнить операцию.";
          return decision;
      }
    }

    decision.HasActiveScan = activeEntries.Any(x => x.Status is FileDlpProcessingStatus.Pending or FileDlpProcessingStatus.InProgress);
    if (_logger.IsEnabled(LogLevel.Debug))
    {
      _logger.LogDebug(
          "DLP access decision: FileId={FileId}, CustomerId={CustomerId}, IsAllowed={DecisionIsAllowed}, BlockingStatus={FileDlpProcessingStatus}, HasActiveScan={DecisionHasActiveScan}.",
          fileId,
          customerId,
          decision.IsAllowed,
          decision.BlockingStatus,
          decision.HasActiveScan);
    }

    return decision;
  }

  /// <summary>
  /// Does nothing when access is allowed, and otherwise throws ApiException NotAllowed with the
  /// decision message or a generic one.
  /// </summary>
  public void EnsureAllowed(long fileId, long? customerId, DlpScanActions action, long? documentId = null)
  {
    var decision = GetAccessDecision(fileId, customerId, action, documentId);
    if (decision is null || decision.IsAllowed)
    {
      return;
    }

    throw new ApiException(ApiStatusCode.NotAllowed,
      51006,
      decision.Message ?? "Статус проверки файла не позволяет выполнить операцию.");
  }
  /// <summary>
  /// Returns the rows for one document, where null means 0, together with the file and action,
  /// mapped field by field to DTOs.
  /// </summary>
  public List<FileDlpProcessingDto> GetByFileAndAction(long fileId, DlpScanActions action, long? documentId = null)
  {
    var resolvedDocumentId = ResolveDocumentId(documentId);
    return _repository.GetByDocumentAndAction(resolvedDocumentId, fileId, action).Select(x => new FileDlpProcessingDto
    {
        DocumentId = x.DocumentId,
        Id = x.Id,
        FileId = x.FileId,
        CustomerId = x.CustomerId,
        Action = x.Action,
        DlpSettingsId = x.DlpSettingsId,
        Status = x.Status,
        Attempts = x.Attempts,
        MaxAttempts = x.MaxAttempts,
        InitiatorUserId = x.InitiatorUserId,
        LastError = x.LastError,
        TaskId = x.TaskId,
        CreatedAtUtc = x.CreatedAtUtc,
        UpdatedAtUtc = x.UpdatedAtUtc
      }).ToList();
  }

  /// <summary>
  /// Multi-file variant. Unlike the single-file overload it does not filter by document.
  /// </summary>
  public ICollection<FileDlpProcessingDto> GetByFileAndAction(ICollection<long> fileIds, DlpScanActions action)
  {
    return GetByFileIds(fileIds, action).Select(x => new FileDlpProcessingDto
    {
      DocumentId = x.DocumentId,
      Id = x.Id,
      FileId = x.FileId,
      CustomerId = x.CustomerId,
      Action = x.Action,
      DlpSettingsId = x.DlpSettingsId,
      Status = x.Status,
      Attempts = x.Attempts,
      MaxAttempts = x.MaxAttempts,
      InitiatorUserId = x.InitiatorUserId,
      LastError = x.LastError,
      TaskId = x.TaskId,
      CreatedAtUtc = x.CreatedAtUtc,
      UpdatedAtUtc = x.UpdatedAtUtc
    }).ToArray();
  }

  public ICollection<FileDlpProcessingEntity> GetByFileIds(ICollection<long> fileIds, DlpScanActions action)
  {
    return _repository.GetByFileIds(fileIds, action);
  }

  /// <summary>
  /// Combines the Upload rows for one document into a single status. Blocked returns at once, and
  /// so does Error unless errors are skipped. Any Pending or InProgress row gives InProgress, at
  /// least one finished row gives Completed, and otherwise the result is Skipped. For example, rows
  /// [Completed, Pending] give InProgress, and [Completed] gives Completed. Unlike
  /// GetAccessDecision, it does not check whether the profile is active or has endpoints.
  /// </summary>
  public DlpUploadStatus GetUploadStatus(long fileId, long? customerId, long? documentId = null)
  {
    var resolvedDocumentId = ResolveDocumentId(documentId);
    var entries = _repository.GetByDocumentAndAction(resolvedDocumentId, fileId, DlpScanActions.Upload);
    if (entries.Count == 0)
    {
      if (_logger.IsEnabled(LogLevel.Debug))
      {
        _logger.LogDebug(
            "DLP upload status resolved as Skipped: queue entries not found. FileId={FileId}, DocumentId={ResolvedDocumentId}, CustomerId={CustomerId}.",
            fileId,
            resolvedDocumentId,
            customerId);
      }

      // No rows at all means no scan was required, which is reported as Skipped.
      return DlpUploadStatus.Skipped;
    }

    var settingsCache = new Dictionary<long, DlpSettingsDto?>();
    var hasRelevantProfile = false;
    var hasSkippedProfile = false;

    foreach (var entry in entries)
    {
      var profile = GetCachedSettings(entry.DlpSettingsId, settingsCache);
      var effectiveCustomerId = entry.CustomerId ?? customerId;
      if (!IsProfileRelevant(profile, effectiveCustomerId, DlpScanActions.Upload))
      {
        continue;
      }

      switch (entry.Status)
      {
        case FileDlpProcessingStatus.Pending:
        case FileDlpProcessingStatus.InProgress:
          hasRelevantProfile = true;
          break;

        case FileDlpProcessingStatus.Blocked:
          // Returns even if an earlier row was Pending, so a block outranks a scan that is still
          // running.
          return DlpUploadStatus.Blocked;

        case FileDlpProcessingStatus.Error:
          if (profile?.SkipOnIcapErrors != true)
          {
            return DlpUploadStatus.Error;
          }

          hasSkippedProfile = true;
          break;

        case FileDlpProcessingStatus.Completed:
        case FileDlpProcessingStatus.Skipped:
          hasSkippedProfile = true;
          break;
      }
    }

    if (hasRelevantProfile)
    {
      return DlpUploadStatus.InProgress;
    }

    // Also Skipped when every row was ignored as irrelevant.
    return hasSkippedProfile ? DlpUploadStatus.Completed : DlpUploadStatus.Skipped;
  }

  /// <summary>
  /// 0 is the key used for rows with no document.
  /// </summary>
  private static long ResolveDocumentId(long? documentId)
  {
    return documentId ?? 0L;
  }

  /// <summary>
  /// A profile that is missing or cannot be read (ApiException) is cached as null, and callers
  /// treat null as not relevant. Other exceptions propagate.
  /// </summary>
  private DlpSettingsDto? GetCachedSettings(long settingsId, Dictionary<long, DlpSettingsDto?> cache)
  {
    if (cache.TryGetValue(settingsId, out var cached))
    {
      return cached;
    }

    DlpSettingsDto? value;
    try
    {
      value = _dlpSettingsService.GetById(settingsId, null);
    }
    catch (ApiException)
    {
      value = null;
    }

    cache[settingsId] = value;
    return value;
  }

  /// <summary>
  /// Returns the enabled, active profiles owned by exactly this customer that scan on the action
  /// and have an ICAP endpoint. A null customer matches only profiles whose CustomerId is null.
  /// Filtered lists are cached only for a concrete customer id; for null the full list is filtered
  /// again on each call.
  /// </summary>
  public ICollection<DlpSettingsDto> ResolveProfiles(long? customerId, DlpScanActions action)
  {
    var cacheKey = customerId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? GlobalDlpCacheKey;
    if (customerId.HasValue)
    {
      // A null value from `_cache` is treated as a miss.
      var cached = _cache[cacheKey];
      if (cached is not null)
      {
        return cached;
      }
    }

    var result = new List<DlpSettingsDto>();
    // Fills the shared "default" entry with the unfiltered list. A null result from GetList
    // becomes an empty list, which is then cached too.
    var allProfiles = _cache[GlobalDlpCacheKey] ??= _dlpSettingsService.GetList(null) ?? new List<DlpSettingsDto>();

    foreach (var x in allProfiles.Where(x => x.Enabled && x.IsActive && customerId == x.CustomerId && IsActionEnabled(x, action)))
    {
      if (!HasAvailableEndpoints(x, action, out var endpointCount))
      {
        if (_logger.IsEnabled(LogLevel.Information))
        {
          _logger.LogInformation(
            "DLP profile {ProfileId} skipped: no ICAP endpoints for action {DlpScanActions}. CustomerId={CustomerId}, Enabled={ProfileEnabled}, IsActive={ProfileIsActive}, Endpoints={EndpointCount}.",
            x.Id,
            action,
            customerId,
            x.Enabled,
            x.IsActive,
            endpointCount);
        }

        continue;
      }

      result.Add(x);
    }

    // After the equality filter every profile has the same CustomerId, so the effective order is
    // by ascending Id. Enqueue and the CheckNeedScan loop rely on that order.
    var orderedProfiles = result
      .OrderByDescending(x => x.CustomerId)
      .ThenBy(x => x.Id)
      .ToList();
    if (customerId.HasValue)
    {
      _cache[cacheKey] = orderedProfiles;
    }

    return orderedProfiles;
  }

  /// <summary>
  /// Maps the action to the profile's matching ScanOn flag. A null profile or an unmapped action
  /// gives false.
  /// </summary>
  private static bool IsActionEnabled(DlpSettingsDto? settings, DlpScanActions action)
  {
    return action switch
    {
      DlpScanActions.Upload => settings?.ScanOnUpload == true,
      DlpScanActions.Download => settings?.ScanOnDownload == true,
      DlpScanActions.ShareInternal => settings?.ScanOnShareInternal == true,
      DlpScanActions.ShareGuest => settings?.ScanOnShareGuest == true,
      DlpScanActions.ExternalLink => settings?.ScanOnExternalLink == true,
      _ => false
    };
  }

  private static bool IsProfileRelevant(DlpSettingsDto? settings, long? customerId, DlpScanActions action)
  {
    if (settings is null)
    {
      return false;
    }

    // Exact match, where null equals null. A global profile is therefore not relevant to a
    // customer-specific request.
    if (customerId != settings.CustomerId)
    {
      return false;
    }

    return IsActionEnabled(settings, action);
  }

  private static bool IsSettingsActive(DlpSettingsDto? settings)
  {
    return settings is not null && settings.Enabled && settings.IsActive;
  }

  /// <summary>
  /// Counts the per-server entries that have a host and a service path for the action. Only when
  /// none qualifies is the profile's main Server tried, adding at most 1. For example, two servers,
  /// one without a host, give 1; an empty Servers list with a complete main Server also gives 1.
  /// </summary>
  private static bool HasAvailableEndpoints(DlpSettingsDto? settings, DlpScanActions action, out int endpointCount)
  {
    endpointCount = 0;
    if (settings is null)
    {
      return false;
    }

    var hasEndpoints = false;
    var servers = settings.Servers ?? new List<IcapServerDto>();
    foreach (var server in servers)
    {
      var service = ResolveServicePath(server.ReqmodService, server.RespmodService, settings.Server?.Name, action);
      if (string.IsNullOrWhiteSpace(server.Host) || string.IsNullOrWhiteSpace(service))
      {
        continue;
      }

      hasEndpoints = true;
      endpointCount++;
    }

    if (endpointCount == 0)
    {
      var fallbackService = ResolveServicePath(settings.Server?.ReqmodService, settings.Server?.RespmodService,
        settings.Server?.Name, action);
      if (!string.IsNullOrWhiteSpace(settings.Server?.Host) && !string.IsNullOrWhiteSpace(fallbackService))
      {
        endpointCount++;
        hasEndpoints = true;
      }
    }

    return hasEndpoints;
  }

  /// <summary>
  /// Upload uses the REQMOD path and Download the RESPMOD path, each falling back to the default
  /// service name when blank. All other actions use only the default name.
  /// </summary>
  private static string? ResolveServicePath(string? reqmod, string? respmod, string? defaultService, DlpScanActions action)
  {
    return action switch
    {
      DlpScanActions.Upload => string.IsNullOrWhiteSpace(reqmod) ? defaultService : reqmod,
      DlpScanActions.Download => string.IsNullOrWhiteSpace(respmod) ? defaultService : respmod,
      DlpScanActions.ShareInternal => defaultService,
      DlpScanActions.ShareGuest => defaultService,
      DlpScanActions.ExternalLink => defaultService,
      _ => defaultService
    };
  }

  /// <summary>
  /// Any failure while reading or hashing gives null, which turns off the content cache for this
  /// call.
  /// </summary>
  private FileContentSignature? ResolveSignature(FileEntity fileInfo)
  {
    if (fileInfo is null)
      return null;

    try
    {
      var file = _fileService.GetByRequest(new FileRequest { Id = fileInfo.Id });
      var stream = file?.Stream;
      if (stream is null)
        return null;

      // Disposal covers the stream returned here, which is the file stream itself when it is
      // seekable.
      using var seekable = EnsureSeekableStream(stream);
      // Prefers the size reported with the content and falls back to the metadata size.
      return ComputeSignature(seekable, file?.File?.Size ?? fileInfo.Size);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// A non-seekable stream is buffered whole into memory so it can be rewound.
  /// </summary>
  private static Stream EnsureSeekableStream(Stream source)
  {
    if (source.CanSeek)
    {
      source.Position = 0;
      return source;
    }

    var ms = new MemoryStream();
    source.CopyTo(ms);
    ms.Position = 0;
    return ms;
  }

  /// <summary>
  /// Hashes from position 0 and rewinds afterwards. The hash is the Base64 form of the 32-byte
  /// SHA-256 digest, which is 44 characters.
  /// </summary>
  private static FileContentSignature? ComputeSignature(Stream? stream, long size)
  {
    if (stream is null)
      return null;

    stream.Position = 0;
    using var sha = SHA256.Create();
    var hashBytes = sha.ComputeHash(stream);
    var hash = Convert.ToBase64String(hashBytes);
    stream.Position = 0;
    return new FileContentSignature(hash, size);
  }

  /// <summary>
  /// Returns an empty list when there is no signature or no cache repository, so every profile
  /// misses the cache.
  /// </summary>
  private List<FileDlpCacheEntity> GetCacheEntries(FileContentSignature? signature, DlpScanActions action, long? customerId)
  {
    if (signature is null || _cacheRepository is null)
      return new List<FileDlpCacheEntity>();

    return _cacheRepository.Get(signature.Hash, signature.Size, action, customerId);
  }

  /// <summary>
  /// Returns the first entry for the profile, or null if none matches.
  /// </summary>
  private static FileDlpCacheEntity? FindCachedEntry(IEnumerable<FileDlpCacheEntity>? entries, long dlpSettingsId)
  {
    if (entries is null)
      return null;

    foreach (var entry in entries)
    {
      if (entry.DlpSettingsId == dlpSettingsId)
        return entry;
    }

    return null;
  }

  /// <summary>
  /// Pending and InProgress are excluded, so only finished outcomes are reused across files with
  /// identical content.
  /// </summary>
  private static bool IsFinalCachedStatus(FileDlpProcessingStatus status)
  {
    return status is FileDlpProcessingStatus.Completed
      or FileDlpProcessingStatus.Blocked
      or FileDlpProcessingStatus.Error
      or FileDlpProcessingStatus.Skipped;
  }

  private void UpsertCache(FileContentSignature? signature, FileDlpProcessingEntity entity)
  {
    // Non-final rows are never cached.
    if (signature is null || _cacheRepository is null || !IsFinalCachedStatus(entity.Status))
      return;

    // The key fields are hash, size, customer, action and profile, matching the lookup in
    // GetCacheEntries and FindCachedEntry.
    var cacheEntry = new FileDlpCacheEntity
    {
      Hash = signature.Hash,
      Size = signature.Size,
      CustomerId = entity.CustomerId,
      Action = entity.Action,
      DlpSettingsId = entity.DlpSettingsId,
      Status = entity.Status,
      LastError = entity.LastError,
      LastCheckedAtUtc = DateTime.UtcNow
    };
    _cacheRepository.Upsert(cacheEntry);
  }

  /// <summary>
  /// Value equality over the hash and size of a file's content.
  /// </summary>
  private sealed record FileContentSignature(string Hash, long Size);

  public void Dispose()
  {
    _cache?.Dispose();
  }

  private readonly IFileDlpProcessingRepository _repository;
  private readonly IDlpSettingsService _dlpSettingsService;
  private readonly IFileService _fileService;
  private readonly IFileDlpCacheRepository? _cacheRepository;
  private readonly ILogger _logger;
  /// <summary>
  /// Shared by every ResolveProfiles call on this instance and released in Dispose.
  /// </summary>
  private readonly Cache<List<DlpSettingsDto>> _cache = new(60);
}
