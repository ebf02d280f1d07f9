/*
 * Incoming change to a customer's trash-clearing periods, with one period pair per trash kind.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.ServerSettings;

public sealed class CustomerClearDirectorySettingsRequest
{
  public ClearDirectoryPeriodRequest ClearGlobalTrashSettings { get; set; }

  public ClearDirectoryPeriodRequest ClearUserTrashSettings { get; set; }
}
