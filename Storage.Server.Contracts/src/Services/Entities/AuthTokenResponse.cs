/*
 * Result of authentication, bundling the access token with the user and device it belongs to.
 */
using Storage.Server.Contracts.Models;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Services.Entities
{
  public sealed class AuthTokenResponse
  {
    public AccessToken Token { get; set; }
    public User User { get; set; }
    public Device Device { get; set; }
  }
}
