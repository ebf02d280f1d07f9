/*
 * Inputs for refreshing authentication: the current and refresh tokens, the user, and an optional
 * device id.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Services.Entities;

public sealed class GetAuthTokenRefreshData
{
  public string AuthToken
  {
    get;
    set;
  }

  public string RefreshToken
  {
    get;
    set;
  }

  public long UserId
  {
    get;
    set;
  }

  public long? DeviceId
  {
    get;
    set;
  }
}
