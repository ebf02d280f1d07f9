using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Paged listing and search request for directories; most properties are optional filters, and
    /// a null value means that filter is off.
    /// </summary>
    public sealed class DocumentDirectoryRequest : PagingRequestBase
    {
        /// <summary>
        /// Идентификаторы каталогов.
        /// </summary>
        [Obsolete("Use id")]
        public List<long> Ids { get; set; }
        
        /// <summary>
        /// Id директории. По-умолчанию root.
        /// </summary>
        public long? Id { get; set; }

        /// <summary>
        /// Пользователь.
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Поиск вочреди директорию.
        /// </summary>
        /// <remarks>
        /// False - поиск среди дочерних элементов <see cref="Id"/>
        /// true - поиск среди всех дочерних каталогов.
        /// </remarks>
        public bool Recursive { get; set; }

        /// <summary>
        /// Фильтр. Тип каталога.
        /// </summary>
        /// <remarks><see cref="DirectoryType"/></remarks>
        public DirectoryType? Type { get; set; }
        
        /// <summary>
        /// Типы каталогов, документы которых не попадают в выборку.
        /// </summary>
        public DirectoryType[] ExcludedDirectoryTypes { get; set; }
        
        /// <summary>
        /// Ids корневых каталогов, документы которых не попадают в выборку.
        /// </summary>
        public long[] ExcludedDirectoryRootIds { get; set; }

        /// <summary>
        /// Фильтр. Название каталога.
        /// </summary>
        public string Like { get; set; }

        /// <summary>
        /// Optional filter by MIME type.
        /// </summary>
        public string MimeType { get; set; }

        /// <summary>
        /// Optional filter by file extension.
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// Set when the caller reaches the directory through a link rather than as a user.
        /// </summary>
        public LinkItem AccessByLink { get; set; }

        /// <summary>
        /// Passed through to the handling code; this class does not read it.
        /// </summary>
        public bool IsProcessingAction { get; set; }

        /// <summary>
        /// Запрошенный путь в случае запрос на просмотр дочерних каталогов.
        /// </summary>
        public List<string> RequestedPath { get; set; }

        /// <summary>
        /// Device the request came from.
        /// </summary>
        public Device Device { get; set; }

        /// <summary>
        /// Directory entity already loaded by the caller, so handlers do not have to load it again.
        /// </summary>
        public Dal.Files.Entities.DocumentDirectory Current { get; set; }

        /// <summary>
        /// Call context. Rights checks use it when User is not set.
        /// </summary>
        public ApiContext ApiContext { get; set; }

        /// <summary>
        /// В выборку попадают в том числе скрытые документы. По умолчанию - <see langword="false"/>.
        /// </summary>
        public bool IncludeHidden { get; set; }

        /// <summary>
        /// Фильтр. Область поиска.
        /// </summary>
        public DocumentDirectorySearchScope SearchScope { get; set; }

        /// <summary>
        /// Перечень каталогов, в которых нужно осуществлять поиск. Используется при указании соответствующего параметра <see cref="SearchScope"/>
        /// </summary>
        public List<DirectoryType> CustomScopesDirectory { get; set; }

        /// <summary>
        /// Optional filter by file kind; null or empty applies no filter.
        /// </summary>
        public List<SearchFileType> FileTypes { get; set; }

        /// <summary>
        /// Фильтр. Название каталога, файла.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Фильтр. Текст внутри файла.
        /// </summary>
        public string Contents { get; set; }

        /// <summary>
        /// Фильтр. Дата создания срока каталога, файла.
        /// </summary>
        public SearchDatePeriod CreationDate { get; set; }

        /// <summary>
        /// Нижняя граница периода создания каталога, файла.
        /// </summary>
        public DateTime? CreationDateFrom { get; set; }

        /// <summary>
        /// Верхняя граница периода создания каталога, файла.
        /// </summary>
        public DateTime? CreationDateTo { get; set; }

        /// <summary>
        /// Фильтр. Дата обновления срока каталога, файла.
        /// </summary>
        public SearchDatePeriod ModificationDate { get; set; }

        /// <summary>
        /// Нижняя граница периода обновления каталога, файла.
        /// </summary>
        public DateTime? ModificationDateFrom { get; set; }

        /// <summary>
        /// Верхняя граница периода обновления каталога, файла.
        /// </summary>
        public DateTime? ModificationDateTo { get; set; }

        /// <summary>
        /// Фильтр. Владельцы каталога, файла.
        /// </summary>
        public SearchOwnerFilter Owner { get; set; }

        /// <summary>
        /// Идентификаторы владельцев каталога, файла.
        /// </summary>
        public List<long> OwnerIds { get; set; }

        /// <summary>
        /// Идентификаторы пользователей, кому делегировали файл или папку.
        /// </summary>
        public List<long> AccessGivenToUserIds { get; set; }

        /// <summary>
        /// Идентификаторы пользователей, кто делегировал в виджете "Доступно мне".
        /// </summary>
        public List<long> AccessGrantedByUserIds { get; set; }

        /// <summary>
        /// Lets the handler skip counting the total when only the page itself is needed.
        /// </summary>
        public bool DoNotCalcCount { get; set; }

        /// <summary>
        /// Root directories keyed by type, filled in ahead of time so they are not looked up for
        /// every item.
        /// </summary>
        public Dictionary<DirectoryType, DocumentDirectory> Roots { get; set; }
        
        /// <summary>
        /// Optional filter by category ids.
        /// </summary>
        public List<long> CategoryIds { get; set; }
    }
}
