/*
 * Stored trash-clearing settings for a customer, one full setting for the global trash and one for
 * user trash.
 */
using Storage.Server.Contracts.Models;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings;

public sealed class CustomerClearDirectorySettings
{
  public DirectoryRetentionPeriodSetting ClearGlobalTrashSettings { get; set; }

  public DirectoryRetentionPeriodSetting ClearUserTrashSettings { get; set; }
}
