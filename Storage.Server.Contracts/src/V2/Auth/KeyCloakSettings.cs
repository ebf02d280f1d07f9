/*
 * Keycloak connection settings for a customer: realm, server URL, client id and secret, audience
 * and protocol.
 */
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.V2.Auth;

public sealed class KeyCloakSettings
{
  public string Realm
  {
    get;
    set;
  }

  public string KeyCloakUrl
  {
    get;
    set;
  }

  public string ClientId
  {
    get;
    set;
  }

  public string Audience
  {
    get;
    set;
  }

  public string ClientSecret
  {
    get;
    set;
  }

  public string Protocol
  {
    get;
    set;
  }

  public int CustomerId
  {
    get;
    set;
  }
}
