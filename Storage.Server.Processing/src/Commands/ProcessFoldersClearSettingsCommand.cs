/*
 * Finds directories whose contents have outlived a retention period and queues their cleanup on
 * the RabbitMQ bus. Execute first pages through explicit retention settings, then processes user
 * trashes and customer global trashes. Each directory gets one setting: its owner's own, a
 * customer template or the configured default. That setting becomes an expiration cutoff, and an
 * expiration notice is published when a notification period is set. Each batch of candidates goes
 * to Flush, which uses stored cleanup state and oldest-item dates to decide which directories get
 * a delete message, and then records checked and scheduled states. Cleanup states of removed
 * directories are deleted last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Settings;

namespace Storage.Server.Processing.Commands;

public sealed class ProcessFoldersClearSettingsCommand : ICommand
{
  private readonly IDirectoriesRetentionPeriodSettingsRepository _directoriesRetentionPeriodSettingsRepository;
  private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
  private readonly IDirectoryCleanupStateRepository _cleanupStateRepository;
  private readonly ISingleRmqBus _singleRmqBus;
  private readonly ILogger<ProcessFoldersClearSettingsCommand> _logger;
  /// <summary>
  /// Read from the "batchSize" setting with a default of 100; it is the page size for settings and
  /// the chunk size for trashes, where it is raised to at least 1.
  /// </summary>
  private readonly int _batchSize;
  /// <summary>
  /// Used for user trashes that have neither an own setting nor a customer template; a missing or
  /// invalid configured value gives Month.
  /// </summary>
  private readonly ClearDirectoryPeriods _defaultTrashRetentionPeriod;
  private readonly ClearDirectoryPeriods _defaultGlobalTrashRetentionPeriod;

  /// <summary>
  /// A directory cleaned less than 24 hours ago is not checked again.
  /// </summary>
  private static readonly TimeSpan MinCleanupInterval = TimeSpan.FromHours(24);
  /// <summary>
  /// A scheduled cleanup with no later LastCleanupAt blocks rechecks for this long; after that the
  /// directory is eligible again.
  /// </summary>
  private static readonly TimeSpan PendingTimeout = TimeSpan.FromDays(3);
  /// <summary>
  /// Once this long has passed since the last cleanup, the directory is checked whatever else its
  /// state says.
  /// </summary>
  private static readonly TimeSpan FullCheckInterval = TimeSpan.FromDays(7);

  private const int WeekDays = 7;
  private const int TwoWeekDays = 14;

  public ProcessFoldersClearSettingsCommand(ISettings settings,
    IDirectoriesRetentionPeriodSettingsRepository directoriesRetentionPeriodSettingsRepository,
    IDocumentDirectoryRepository documentDirectoryRepository,
    IDirectoryCleanupStateRepository cleanupStateRepository,
    ISingleRmqBus singleRmqBus,
    ILoggerFactory loggerFactory)
  {
    _directoriesRetentionPeriodSettingsRepository = directoriesRetentionPeriodSettingsRepository;
    _documentDirectoryRepository = documentDirectoryRepository;
    _cleanupStateRepository = cleanupStateRepository;
    _singleRmqBus = singleRmqBus;
    _logger = loggerFactory.CreateLogger<ProcessFoldersClearSettingsCommand>();
    _batchSize = MessageHandlerSettingsHelper.GetAttIntValue(settings, "batchSize", 100);
    _defaultTrashRetentionPeriod = GetPeriodSetting(settings, "defaultTrashRetentionPeriod",
      ClearDirectoryPeriods.Month);
    _defaultGlobalTrashRetentionPeriod = GetPeriodSetting(settings, "defaultGlobalTrashRetentionPeriod",
      ClearDirectoryPeriods.Month);
  }

  public void Dispose()
  {
  }

  public void Execute()
  {
    _logger.LogInformation("Start CleanDirectoriesCommand");

    // The offset grows by the batch size each pass, and the loop stops only after a page comes
    // back empty, so the final GetBatch call always returns nothing.
    var offset = 0;
    ICollection<DirectoryRetentionPeriodSetting> settings;
    do
    {
      settings = _directoriesRetentionPeriodSettingsRepository.GetBatch(offset, _batchSize);
      ProcessSettings(settings);
      offset += _batchSize;
    } while (settings.Count > 0);

    // The passes run one after another, and each Flush writes cleanup states, so a directory
    // scheduled in an earlier pass is still pending when a later pass reaches it.
    ProcessUserTrashes();
    ProcessGlobalTrashes();

    // A failure here is only logged, so Execute still completes after all directories are
    // processed.
    DeleteOrphanStates();
  }

  private void DeleteOrphanStates()
  {
    try
    {
      var deleted = _cleanupStateRepository.DeleteOrphans();
      if (deleted > 0)
      {
        _logger.LogInformation("Deleted {Count} cleanup states of removed directories", deleted);
      }
    }
    catch (Exception e)
    {
      _logger.LogWarning(e, "Failed to delete cleanup states of removed directories");
    }
  }

  #region Explicit settings

  private void ProcessSettings(IEnumerable<DirectoryRetentionPeriodSetting> settings)
  {
    // A period of None disables cleanup, so those settings are dropped before any directory
    // lookup.
    var settingsList = settings.Where(s => s.RetentionPeriod != ClearDirectoryPeriods.None).ToList();
    if (settingsList.Count == 0)
    {
      return;
    }

    var directoryIds = settingsList
      .Select(s => s.DirectoryId)
      .Distinct()
      .ToList();

    // A null result counts as no directories; ToDictionary throws if the repository returns the
    // same Id twice.
    var directories = _documentDirectoryRepository.GetByIds(directoryIds)
                        ?? new List<DocumentDirectory>();
    var directoriesById = directories.ToDictionary(d => d.Id);

    var candidates = new List<CleanupCandidate>();

    foreach (var setting in settingsList)
    {
      // Settings whose directory was not returned are skipped.
      if (!directoriesById.TryGetValue(setting.DirectoryId, out var directory))
      {
        continue;
      }

      PublishMessages(setting, setting.OwnerId, setting.OwnerType, directory, candidates);
    }

    Flush(candidates);
  }

  #endregion

  #region User trashes

  private void ProcessUserTrashes()
  {
    // Customer templates for user trashes are the settings not bound to a directory (DirectoryId
    // 0), keyed by OwnerId and looked up by the trash's CustomerId; the first one per owner wins.
    var customerSettings = _directoriesRetentionPeriodSettingsRepository
                             .GetCustomerSettings(DirectoryType.Trash)
                             .Where(t => t.DirectoryId == 0)
                             .GroupBy(t => t.OwnerId)
                             .ToDictionary(g => g.Key, g => g.First());

    // Only trashes with a positive owner are processed; the list is materialized once and split
    // into chunks.
    var trashes = _documentDirectoryRepository.Get(DirectoryType.Trash)
                    .Where(d => d.OwnerId > 0);

    foreach (var batch in trashes.ToList().Chunk(Math.Max(_batchSize, 1)))
    {
      var ownerIds = batch
        .Select(d => d.OwnerId!.Value)
        .Distinct()
        .ToList();

      // Own settings are loaded once per chunk for the chunk's distinct owners rather than once
      // per trash.
      var userSettings = _directoriesRetentionPeriodSettingsRepository.GetUserTrashSettings(ownerIds)
                           .GroupBy(s => s.OwnerId)
                           .ToDictionary(g => g.Key, g => g.ToList());

      var candidates = new List<CleanupCandidate>();

      foreach (var dir in batch)
      {
        ProcessTrash(dir, dir.OwnerId!.Value, EntityTypes.User,
          userSettings.GetValueOrDefault(dir.OwnerId!.Value),
          customerSettings.GetValueOrDefault(dir.CustomerId),
          _defaultTrashRetentionPeriod,
          candidates);
      }

      Flush(candidates);
    }
  }

  private void ProcessGlobalTrashes()
  {
    // Global trash settings are keyed by owner and looked up by CustomerId; global trashes get no
    // template, so null is passed below.
    var globalCustomerSettings = _directoriesRetentionPeriodSettingsRepository
      .GetCustomerSettings(DirectoryType.GlobalTrash)
      .GroupBy(s => s.OwnerId)
      .ToDictionary(g => g.Key, g => g.ToList());

    var globalTrashes = _documentDirectoryRepository.Get(DirectoryType.GlobalTrash)
      .Where(d => d.CustomerId > 0);

    foreach (var batch in globalTrashes.Chunk(Math.Max(_batchSize, 1)))
    {
      var candidates = new List<CleanupCandidate>();

      foreach (var dir in batch)
      {
        ProcessTrash(dir, dir.CustomerId, EntityTypes.Customer,
          globalCustomerSettings.GetValueOrDefault(dir.CustomerId), null,
          _defaultGlobalTrashRetentionPeriod,
          candidates);
      }

      Flush(candidates);
    }
  }

  /// <summary>
  /// Picks one setting in the order: own settings, then template, then a default with no
  /// notification. A chosen setting whose period is None stops the directory here, and the later
  /// fallbacks are not tried.
  /// </summary>
  private void ProcessTrash(DocumentDirectory dir, long ownerId, EntityTypes ownerType,
    List<DirectoryRetentionPeriodSetting>? ownSettings,
    DirectoryRetentionPeriodSetting? template,
    ClearDirectoryPeriods defaultPeriod,
    List<CleanupCandidate> candidates)
  {
    if (ownSettings is { Count: > 0 })
    {
      // If an own setting names this exact directory, the trash is not scheduled here; otherwise
      // the first own setting applies, even when it names another directory.
      if (ownSettings.Any(s => s.DirectoryId == dir.Id))
      {
        return;
      }

      PublishIfEnabled(ownSettings[0], ownerId, ownerType, dir, candidates);
      return;
    }

    if (template != null)
    {
      PublishIfEnabled(template, ownerId, ownerType, dir, candidates);
      return;
    }

    var fallback = new DirectoryRetentionPeriodSetting
    {
      RetentionPeriod = defaultPeriod,
      NotificationPeriod = ClearDirectoryNotifyPeriods.None,
    };

    PublishIfEnabled(fallback, ownerId, ownerType, dir, candidates);
  }

  private void PublishIfEnabled(DirectoryRetentionPeriodSetting setting, long ownerId, EntityTypes ownerType,
    DocumentDirectory directory, List<CleanupCandidate> candidates)
  {
    if (setting.RetentionPeriod == ClearDirectoryPeriods.None)
    {
      return;
    }

    PublishMessages(setting, ownerId, ownerType, directory, candidates);
  }

  #endregion

  #region Helpers

  private ClearDirectoryPeriods GetPeriodSetting(ISettings settings, string name,
    ClearDirectoryPeriods defaultValue)
  {
    // Parsing ignores case; IsDefined rejects numeric strings such as "42" that TryParse would
    // accept.
    var raw = MessageHandlerSettingsHelper.GetAttStrValue(settings, name);
    if (string.IsNullOrWhiteSpace(raw))
    {
      return defaultValue;
    }

    if (Enum.TryParse<ClearDirectoryPeriods>(raw, true, out var value) && Enum.IsDefined(value))
    {
      return value;
    }

    _logger.LogWarning("Invalid value {Value} of setting {Name}, {Default} is used", raw, name, defaultValue);
    return defaultValue;
  }

  /// <summary>
  /// Turns the retention period into a cutoff counted back from now: items at or before it count as
  /// expired. For example, Week gives now minus 7 days and TwoMonths gives now minus two calendar
  /// months.
  /// </summary>
  private void PublishMessages(DirectoryRetentionPeriodSetting setting, long ownerId, EntityTypes ownerType,
    DocumentDirectory directory, List<CleanupCandidate> candidates)
  {
    var directoryId = directory.Id;
    DateTime expirationDate;

    switch (setting.RetentionPeriod)
    {
      case ClearDirectoryPeriods.Week:
        expirationDate = DateTime.UtcNow.AddDays(-WeekDays);
        break;

      case ClearDirectoryPeriods.TwoWeeks:
        expirationDate = DateTime.UtcNow.AddDays(-TwoWeekDays);
        break;

      case ClearDirectoryPeriods.Month:
        expirationDate = DateTime.UtcNow.AddMonths(-1);
        break;

      case ClearDirectoryPeriods.TwoMonths:
        expirationDate = DateTime.UtcNow.AddMonths(-2);
        break;

      case ClearDirectoryPeriods.ThreeMonths:
        expirationDate = DateTime.UtcNow.AddMonths(-3);
        break;

      default:
        // None is not handled here, so callers must filter it out first, as PublishIfEnabled and
        // ProcessSettings do.
        throw new ArgumentOutOfRangeException(nameof(setting.RetentionPeriod),
          $"Unsupported retention period: {setting.RetentionPeriod}");
    }

    candidates.Add(new CleanupCandidate(directoryId, directory.Type, directory.Timestamp, expirationDate));

    // With a notification period, the notice date is the cutoff plus N days. For example, TwoWeeks
    // with ThreeDays gives now minus 11 days, so items stamped at or before it reach the cutoff
    // within 3 days.
    if (setting.NotificationPeriod == ClearDirectoryNotifyPeriods.None)
    {
      return;
    }

    DateTime notificationDate;

    switch (setting.NotificationPeriod)
    {
      case ClearDirectoryNotifyPeriods.Day:
        notificationDate = expirationDate.AddDays(1);
        break;

      case ClearDirectoryNotifyPeriods.ThreeDays:
        notificationDate = expirationDate.AddDays(3);
        break;

      case ClearDirectoryNotifyPeriods.FiveDays:
        notificationDate = expirationDate.AddDays(5);
        break;

      case ClearDirectoryNotifyPeriods.Week:
        notificationDate = expirationDate.AddDays(7);
        break;

      default:
        throw new ArgumentOutOfRangeException(nameof(setting),
          $"Unsupported notification period: {setting.NotificationPeriod}");
    }

    var message = new DirectoryExpirationNotificationMessage
    {
      OwnerId = ownerId,
      OwnerType = ownerType,
      DirectoryId = directoryId,
      PeriodUntilExpiration = setting.NotificationPeriod,
      NotificationDate = notificationDate
    };

    // This notice is published on every run for every candidate, without the state checks that
    // Flush applies to delete messages.
    _singleRmqBus.Publish(message);
  }

  private sealed record CleanupCandidate(long DirectoryId, DirectoryType DirectoryType,
    DateTime? DirectoryTimestamp, DateTime ExpirationDate);

  /// <summary>
  /// For each directory type, Flush keeps one candidate per directory and skips directories whose
  /// state says no check is needed. It loads oldest item dates for the rest and publishes a delete
  /// message for each directory whose oldest item is at or before its cutoff. It then marks the
  /// others checked and the deleted ones scheduled.
  /// </summary>
  private void Flush(List<CleanupCandidate> candidates)
  {
    if (candidates.Count == 0)
    {
      return;
    }

    var now = DateTime.UtcNow;

    foreach (var typeGroup in candidates.GroupBy(c => c.DirectoryType))
    {
      // When several settings hit the same directory, the latest cutoff is kept. For example, Week
      // (now minus 7 days) beats Month (now minus one month), so the shortest period wins.
      var byId = typeGroup
        .GroupBy(c => c.DirectoryId)
        .Select(g => g.OrderByDescending(c => c.ExpirationDate).First())
        .ToList();

      var states = _cleanupStateRepository.Get(byId.Select(c => c.DirectoryId).ToList())
                     ?.ToDictionary(s => s.DirectoryId)
                   ?? new Dictionary<long, DirectoryCleanupState>();

      var needsCheck = byId.Where(c => NeedsCheck(c, states.GetValueOrDefault(c.DirectoryId), now)).ToList();
      if (needsCheck.Count == 0)
      {
        continue;
      }

      var oldest = _documentDirectoryRepository
                     .GetOldestItemDates(needsCheck.Select(c => c.DirectoryId).ToList())
                     ?.ToDictionary(o => o.DirectoryId, o => o.OldestItemAt)
                   ?? new Dictionary<long, DateTime?>();

      // A directory with no oldest item date, such as an empty one, is never treated as expired;
      // it is marked checked instead.
      var expired = needsCheck
        .Where(c => oldest.GetValueOrDefault(c.DirectoryId) is { } oldestAt && oldestAt <= c.ExpirationDate)
        .ToList();
      var expiredIds = expired.Select(c => c.DirectoryId).ToList();

      var checkedIds = needsCheck.Select(c => c.DirectoryId).Where(id => !expiredIds.Contains(id)).ToList();
      _cleanupStateRepository.MarkChecked(checkedIds, typeGroup.Key);

      foreach (var candidate in expired)
      {
        var msg = new DeleteSpecifiedDocumentsDirectoriesMessage
        {
          DirectoryId = candidate.DirectoryId,
          ExpirationDate = candidate.ExpirationDate
        };
        _singleRmqBus.Publish(msg);
      }

      // States are marked scheduled only after all delete messages have been published; if a
      // publish throws, these directories stay unmarked.
      _cleanupStateRepository.MarkScheduled(expiredIds, typeGroup.Key);

      _logger.LogInformation(
        "Directories of type {Type}: {Total} candidates, {Checked} checked, {Scheduled} scheduled for cleanup",
        typeGroup.Key, byId.Count, needsCheck.Count, expired.Count);
    }
  }

  /// <summary>
  /// The rules run in order and the first match decides. No state means check. A pending schedule
  /// younger than PendingTimeout means skip. No cleanup yet means check. A cleanup under 24 hours
  /// ago means skip, and one at least 7 days ago means check. Between those limits, the directory
  /// is checked only if it changed after the last cleanup or its stored oldest item is already past
  /// the cutoff.
  /// </summary>
  private static bool NeedsCheck(CleanupCandidate candidate, DirectoryCleanupState? state, DateTime now)
  {
    if (state is null)
    {
      return true;
    }

    // A schedule counts as pending while it is newer than the last cleanup, or no cleanup is
    // recorded at all.
    if (state.LastScheduledAt is not null
        && (state.LastCleanupAt is null || state.LastScheduledAt > state.LastCleanupAt)
        && now - state.LastScheduledAt.Value < PendingTimeout)
    {
      return false;
    }

    if (state.LastCleanupAt is null)
    {
      return true;
    }

    var sinceLast = now - state.LastCleanupAt.Value;
    if (sinceLast < MinCleanupInterval)
    {
      return false;
    }

    if (sinceLast >= FullCheckInterval)
    {
      return true;
    }

    // A directory timestamp later than the last cleanup means it changed since then.
    if (candidate.DirectoryTimestamp is { } dirTimestamp && dirTimestamp > state.LastCleanupAt.Value)
    {
      return true;
    }

    // Uses the oldest item date stored in the state, which avoids asking the repository again.
    if (state.OldestItemAt is { } oldestItemAt && oldestItemAt <= candidate.ExpirationDate)
    {
      return true;
    }

    return false;
  }

  #endregion
}
