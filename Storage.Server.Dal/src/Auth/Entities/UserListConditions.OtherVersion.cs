using System.Collections.Generic;

namespace Storage.Server.Dal.Auth.Entities
{
    /// <summary>Условия для фильтрации пользователей.</summary>
    public class UserListConditions
    {
        /// <summary>Id пользователей.</summary>
        public ICollection<long> UserIds { get; set; }

        /// <summary>Id компаний, к которым пользователям пользоваетель имеет доступ.</summary>
        public ICollection<int> CustomerIds { get; set; }

        /// <summary>
        /// Id подразделений, к которым пользователь имеет доступ.
        /// </summary>
        public ICollection<int> DepartmentIds { get; set; }

        /// <summary>Строка поиска по вхождению подстроки в поля фильтрации.</summary>
        public string Query { get; set; }

        /// <summary>Id роли</summary>
        public long? RoleId { get; set; }

        /// <summary>Кол-во пользователей для получения.</summary>
        public int Count { get; set; }

        /// <summary>Какие пользователи должны быть получены.</summary>
        public bool NeedDeleted { get; set; }

        /// <summary>Кол-во пользователей, которое нужно пропустить.</summary>
        public int Offset { get; set; }
    }
}
