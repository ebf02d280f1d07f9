using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Allows the address only if it matches the user's list of permitted IPs.
    /// </summary>
    public interface IIpFilterService
    {
        /// <summary>
        /// Проверяет пользовательский IP на вхождение в список доступных IP-адресов.
        /// </summary>
        /// <param name="user">Данные пользователя.</param>
        /// <param name="ip">IP-адрес пользователя.</param>
        /// <returns>Результат проверки.</returns>
        bool CheckIp(User user, string ip);
    }
}
