using System.Security.Principal;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Контракт проверки kerberos-ticket из заголовка Authorization.
    /// </summary>
    public interface IKerberosService
    {
        /// <summary>
        /// Validates a Kerberos ticket from the Authorization header for the given device and IP,
        /// and returns an auth token.
        /// </summary>
        AuthTokenEntity Validate(string header, string deviceUid, string ip);
    }
}
