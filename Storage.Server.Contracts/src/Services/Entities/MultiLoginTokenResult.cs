/*
 * Token produced by a multi-login, with impersonation details attached when present.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.Services.Entities;

public sealed class MultiLoginTokenResult
{
  public AuthTokenEntity Token { get; set; }
  public ImpersonationAuthContext Impersonation { get; set; }
}
