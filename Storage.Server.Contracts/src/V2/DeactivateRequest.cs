/*
 * Request to deactivate a device, identified by id, device id and push id, with its new status.
 */
using Storage.Server.Contracts.Models;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.V2;

public sealed class DeactivateRequest
{
  public long Id { get; set; }

  public string DeviceId { get; set; }

  public string PushId { get; set; }

  public DeviceStatus Status { get; set; }
}
