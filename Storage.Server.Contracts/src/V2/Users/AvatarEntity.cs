/*
 * Stored avatar record: file name, MIME type, size, owning contact and extra JSON.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.V2.Users;

public class AvatarEntity
{
  public long Id
  {
    get;
    set;
  }

  public string MimeType
  {
    get;
    set;
  }

  public string FileName
  {
    get;
    set;
  }

  public string Json
  {
    get;
    set;
  }

  public long ContactId
  {
    get;
    set;
  }
  
  public long FileSize
  {
    get;
    set;
  }
}
