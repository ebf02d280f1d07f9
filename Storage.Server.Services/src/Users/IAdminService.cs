using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Users
{
    /// <summary>
    /// Сервис для работы с администраторами
    /// </summary>
    public interface IAdminService
    {
        /// <summary>
        /// Является ли пользователь администратором
        /// </summary>
        /// <param name="roles">Роли пользователя</param>
        /// <param name="customerId">Id клиента в котором проверяется является ли пользователь администратором</param>
        bool IsAdmin(IEnumerable<Role> roles, int customerId);

        /// <summary>
        /// Является ли пользователь администратором
        /// </summary>
        /// <param name="user">Пользователь</param>
        /// <param name="customerId">Id клиента в котором проверяется является ли пользователь администратором</param>
        bool IsAdmin(User user, int customerId);
    }
}
