/*
 * Pairs a retention period with a notification period for one directory-clearing setting.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings
{
  public sealed class ClearDirectoryPeriodRequest
  {
    public ClearDirectoryPeriods RetentionPeriod { get; set; }
    public ClearDirectoryNotifyPeriods NotificationPeriod { get; set; }
  }
}
