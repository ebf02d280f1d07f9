using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Input for a single rights check of one user on one directory.
    /// </summary>
    public sealed class DocumentDirectoryRightsRequest
    {
        /// <summary>
        /// Каталог, для которого проверяем наличие прав.
        /// </summary>
        public DocumentDirectory Directory { get; set; }

        /// <summary>
        /// Пользователь, для которого проверяем наличие прав.
        /// <para>Если пользователь не задан, используется ApiContext.</para>
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Тип прав, наличие которых проверяем.
        /// </summary>
        public AccessType Type { get; set; }

        /// <summary>
        /// Родительский каталог <see cref="Directory"/>.
        /// </summary>
        public DocumentDirectory ParentDirectory { get; set; }

        /// <summary>
        /// Флаг, указывающий, является ли <see cref="User"/> администратором.
        /// </summary>
        public bool? IsAdmin { get; set; }
        
        /// <summary>
        /// Набор Id каталогов, для которых у пользователя есть право.
        /// </summary>
        public HashSet<long> HasRights { get; set; }
    }
}
