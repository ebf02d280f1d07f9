/*
 * Retention settings for one directory as returned to callers, plus a string-keyed map of other
 * overlapping retention periods.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings;

public sealed class DirectoryRetentionPeriodSettingResponse
{
  public long DirectoryId { get; set; }

  public ClearDirectoryPeriods RetentionPeriod { get; set; }

  public ClearDirectoryNotifyPeriods NotificationPeriod { get; set; }

  public Dictionary<string, ClearDirectoryPeriods> OverlappingSettings { get; set; }
}
