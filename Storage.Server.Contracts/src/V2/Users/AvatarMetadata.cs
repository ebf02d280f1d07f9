/*
 * Pairs an id with an avatar record.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.V2.Users;

public sealed class AvatarMetadata
{
  public long Id
  {
    get;
    set;
  }

  public AvatarEntity Avatar
  {
    get;
    set;
  }
}
