using System;

namespace Storage.Server.Dal.Auth.Entities
{
    /// <summary>Сущность для получения ролей пользователей</summary>
    [Serializable]
    public class RoleInfo
    {
        /// <summary>Id роли</summary>
        public long Id { get; set; }

        /// <summary>Имя роли</summary>
        public string Name { get; set; }

        /// <summary>Описание роли</summary>
        public string Description { get; set; }

        /// <summary>Кол-во привязанных сущностей к роли</summary>
        public long EntityCount { get; set; }

        /// <summary>Кол-во привязанных пользователей к роли</summary>
        public long UserCount { get; set; }
    }
}
