using Storage.Server.Contracts;

namespace Storage.Server.Controllers.UserHiddenEntities.Entities
{
    /// <summary>
    /// Запрос для работы со скрытыми сущностями.
    /// </summary>
    public sealed class UserHiddenEntitiesRequest
    {
        /// <summary>
        /// Gets or sets Идентификатор субьекта.
        /// </summary>
        public long EntityId { get; set; }

        /// <summary>
        /// Gets or sets тип сущности.
        /// </summary>
        public EntityTypes EntityType { get; set; }
    }
}
