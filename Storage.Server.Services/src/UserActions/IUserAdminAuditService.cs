using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.UserActions
{
    /// <summary>
    /// Записывает изменения, вносимые администратором через API /api/UserAdmin
    /// (смена статуса, обновление профиля) в журнал действий пользователей,
    /// чтобы поддержка могла восстановить ход событий по данным аудита.
    /// </summary>
    public interface IUserAdminAuditService
    {
        /// <summary>Записывает смену статуса для каждой цели.</summary>
        void LogStatusChange(User actor, IEnumerable<User> targets, UserStatus status);

        /// <summary>Записывает обновление профиля (секция) цели.</summary>
        void LogProfileUpdate(User actor, User target, string section);
    }
}
