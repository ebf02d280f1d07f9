using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Репозиторий истории операций авторизации.
    /// </summary>
    public interface IAuthUserActionsRepository
    {
        /// <summary>
        /// Создать запись в истории.
        /// </summary>
        /// <param name="action">Запись.</param>
        void Add(AuthUserAction action);

        /// <summary>Список</summary>
        /// <param name="request">Запрос</param>
        /// <returns>Список</returns>
        IEnumerable<AuthUserAction> GetList(AuthUserActionsConditions request);

        /// <summary>Количество</summary>
        /// <param name="request">Запрос</param>
        int GetListCount(AuthUserActionsConditions request);
    }
}
