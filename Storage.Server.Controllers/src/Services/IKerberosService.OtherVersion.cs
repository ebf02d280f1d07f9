/*
 * Validate takes the raw header, device uid and caller IP, returning an AuthTokenEntity.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Controllers.Services
{
  /// <summary>
  /// Валидация Kerberos-токена.
  /// </summary>
  public interface IKerberosService
  {
    AuthTokenEntity Validate(string header, string deviceUid, string ip);
  }
}
