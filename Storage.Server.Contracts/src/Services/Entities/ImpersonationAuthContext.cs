/*
 * Identifies both sides of an impersonated login: the acting user and the target user with the
 * target's customer id.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Services.Entities;

public sealed class ImpersonationAuthContext
{
  public long ActorUserId { get; set; }
  public string ActorName { get; set; }
  public string ActorLogin { get; set; }
  public long TargetUserId { get; set; }
  public string TargetName { get; set; }
  public string TargetLogin { get; set; }
  public int TargetCustomerId { get; set; }
}
