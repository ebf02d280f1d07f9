/*
 * One retention rule: the owner id and type, the directory id and type it applies to, and its
 * retention and notification periods.
 */
using Storage.Server.Contracts.Files;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings;

public sealed class DirectoryRetentionPeriodSetting
{
  public long OwnerId { get; set; }

  public EntityTypes OwnerType { get; set; }

  public long DirectoryId { get; set; }

  public DirectoryType DirectoryType { get; set; }
  public ClearDirectoryPeriods RetentionPeriod { get; set; }
  public ClearDirectoryNotifyPeriods NotificationPeriod { get; set; }
}
