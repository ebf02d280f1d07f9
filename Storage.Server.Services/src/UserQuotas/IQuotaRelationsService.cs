using Storage.Server.Common;
using Storage.Server.Services.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Services.UserQuotas
{
    /// <summary>
    /// Сервис связей сущностей с квотами
    /// </summary>
    public interface IQuotaRelationsService
    {
        /// <summary>
        /// Получить ссылку на квоту у сущности
        /// </summary>
        /// <param name="request">запрос с фильтрами</param>
        /// <param name="user">пользователь</param>
        BasePagedResponse<QuotaRelationModel> GetList(QuotaRelationsPagedRequest request, User user);

        /// <summary>
        /// Добавить сущности связь с квотой
        /// </summary>
        /// <param name="entityType">тип сущности</param>
        /// <param name="entityId">ид сущности</param>
        /// <param name="quotaId">ид квоты</param>
        /// <param name="user">пользователь</param>
        void Add(EntityTypes entityType, long entityId, long quotaId, User user);
        /// <summary>
        /// Добавить сущности связь с квотой
        /// </summary>
        /// <param name="relation">модель связи</param>
        /// <param name="user">пользователь</param>
        void Add(QuotaRelationAddModel relation, User user);

        /// <summary>
        /// Обновить сущности связь с квотой
        /// </summary>
        /// <param name="entityType">тип сущности</param>
        /// <param name="entityId">ид сущности</param>
        /// <param name="quotaId">ид квоты</param>
        /// <param name="user">пользователь</param>
        void Update(EntityTypes entityType, long entityId, long quotaId, User user);
        /// <summary>
        /// Обновить сущности связь с квотой
        /// </summary>
        /// <param name="relation">модель связи</param>
        /// <param name="user">пользователь</param>
        void Update(QuotaRelationAddModel relation, User user);

        /// <summary>
        /// Удалить связь сущности с квотой
        /// </summary>
        /// <param name="entityType">тип сущности</param>
        /// <param name="entityId">ид сущности</param>
        /// <param name="user">пользователь</param>
        void Delete(EntityTypes entityType, long entityId, User user);
    }
}
