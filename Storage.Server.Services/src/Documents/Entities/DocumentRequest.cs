using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Contacts;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Paged document search request; most properties are optional filters, and a null value means
    /// that filter is off.
    /// </summary>
    public sealed class DocumentRequest : PagingRequestBase
    {
        /// <summary>
        /// Restricts results to these document ids when set.
        /// </summary>
        public List<long> Ids { get; set; }

        public User User { get; set; }

        /// <summary>
        /// Фильтр. Название каталога.
        /// </summary>
        /// <remarks>Устарело.Использовать свойство <see cref="Name"/></remarks>
        public string Like { get; set; }

        /// <summary>
        /// Restricts the search to this directory when set.
        /// </summary>
        public long? DirectoryId { get; set; }

        /// <summary>
        /// Типы каталогов, документы которых не попадают в выборку.
        /// </summary>
        public DirectoryType[] ExcludedDirectoryTypes { get; set; }

        /// <summary>
        /// Ids корневых каталогов, документы которых не попадают в выборку.
        /// </summary>
        public long[] ExcludedDirectoryRootIds { get; set; }

        /// <summary>
        /// Нужно дополнительно проверять наличие прав, даже при наличии ApiContext.Bypass.
        /// </summary>
        public bool NeedCheckRights { get; set; }

        /// <summary>
        /// Поле по которому будет осуществлен поиск.
        /// </summary>
        public SearchField Field { get; set; }

        /// <summary>
        /// Passed through to the handling code; this class does not read it.
        /// </summary>
        public bool IsProcessingAction { get; set; }

        /// <summary>
        /// Asks for preview data to be included in the results.
        /// </summary>
        public bool NeedPreview { get; set; }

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
        /// Optional filter by file kind.
        /// </summary>
        public List<SearchFileType> FileTypes { get; set; }

        /// <summary>
        /// Фильтр. Название каталога, файла.
        /// </summary>
        public string Name { get; set; }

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
        /// Фильтр. Текст внутри файла.
        /// </summary>
        public string Contents { get; set; }

        /// <summary>
        /// Фильтр. Фильтр полного соответствия
        /// </summary>
        public bool ExactMatch { get; set; }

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
        /// Optional filter by category ids.
        /// </summary>
        public List<long> CategoryIds { get; set; }
    }
}
