/*
 * Credentials, device and application details sent to log in, implementing ILoginCredentials and
 * serialized under a data contract.
 */
using Storage.Server.Contracts.Models;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Storage.Server.Contracts.V2.Auth
{
  /// <summary>
  /// With DataContract, only members marked DataMember take part in data-contract serialization, so
  /// Ip, ApiContext and UserActionType are left out of it.
  /// </summary>
  [DataContract]
  public sealed class LoginRequest : ILoginCredentials
  {
    [DataMember]
    public string LoginAs { get; set; }

    [DataMember]
    public string Login { get; set; }

    [DataMember]
    public string LoginLdap { get; set; }

    [DataMember]
    public string Password { get; set; }

    [DataMember]
    public string PasswordHash { get; set; }

    [DataMember]
    public string CryptedPassword { get; set; }

    [DataMember]
    public string DeviceId { get; set; }

    [DataMember]
    public string DeviceDescription { get; set; }

    [DataMember]
    public long? UserId { get; set; }

    [DataMember]
    public string[] Roles { get; set; }

    [DataMember]
    public string ApplicationType { get; set; }

    [DataMember]
    public string PushId { get; set; }

    [DataMember]
    public string VoipId { get; set; }

    [DataMember]
    public string OsVersion { get; set; }

    [DataMember]
    public string ApplicationVersion { get; set; }

    [DataMember]
    public string ApplicationStyle { get; set; }

    public string Ip { get; set; }

    [DataMember]
    public string SystemName { get; set; }


    [DataMember]
    public string CustomerCode { get; set; }

    public ApiContext ApiContext { get; set; }

    public int? UserActionType { get; set; }
    
    /// <summary>
    /// These four lower-case members carry values named like the parameters of an OAuth 2.0
    /// authorization request.
    /// </summary>
    [DataMember]
    public string response_type { get; set; }

    [DataMember]
    public string client_id { get; set; }

    [DataMember]
    public string redirect_uri { get; set; }

    [DataMember]
    public string scope { get; set; }
  }
}
