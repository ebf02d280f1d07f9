/*
 * Avatar content as a stream or Base64 text, together with its stored record.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.V2.Users
{
  public sealed class AvatarData
  {
    public Stream Stream { get; set; }
    public AvatarEntity Avatar { get; set; }
    public string Base64 { get; set; }
  }
}
