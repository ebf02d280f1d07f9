/*
 * Holds the current trash-retention settings returned for a customer and can turn them back into a
 * request.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings;

public sealed class CustomerClearDirectorySettingsResponse
{
  public DirectoryRetentionPeriodSettingResponse ClearGlobalTrashSettings { get; set; }

  public DirectoryRetentionPeriodSettingResponse ClearUserTrashSettings { get; set; }

  /// <summary>
  /// Returns null for a null response and converts each section on its own, so one missing section
  /// leaves only that request section null.
  /// </summary>
  public static CustomerClearDirectorySettingsRequest ToRequest(CustomerClearDirectorySettingsResponse response)
  {
    if (response == null)
    {
      return null;
    }

    return new CustomerClearDirectorySettingsRequest
    {
      ClearGlobalTrashSettings = ToPeriodInput(response.ClearGlobalTrashSettings),
      ClearUserTrashSettings = ToPeriodInput(response.ClearUserTrashSettings)
    };
  }

  /// <summary>
  /// Copies only the two periods; DirectoryId and OverlappingSettings are not carried into the
  /// request.
  /// </summary>
  private static ClearDirectoryPeriodRequest ToPeriodInput(DirectoryRetentionPeriodSettingResponse setting)
  {
    if (setting == null)
    {
      return null;
    }

    return new ClearDirectoryPeriodRequest
    {
      RetentionPeriod = setting.RetentionPeriod,
      NotificationPeriod = setting.NotificationPeriod
    };
  }
}
