using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Directory model handed to callers, carrying its children, documents, parent and the access
    /// the current context has to it.
    /// </summary>
    public sealed class DocumentDirectoryDataModel
    {
        /// <summary>
        /// Kept alongside Id so a directory can be matched to its customer without another lookup.
        /// </summary>
        public int CustomerId { get; set; }

        public long Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Null for a directory that has no parent.
        /// </summary>
        public long? ParentId { get; set; }

        public long? IconId { get; set; }

        public DirectoryType Type { get; set; }

        public bool SendNotification { get; set; }

        /// <summary>
        /// Position among sibling directories.
        /// </summary>
        public int Order { get; set; }

        public string Color { get; set; }

        public DateTime? Timestamp { get; set; }

        public bool IsFavorite { get; set; }

        /// <summary>
        /// Nullable, so a directory built here may have no owner set.
        /// </summary>
        public long? OwnerId { get; set; }

        /// <summary>
        /// The user who created the directory; nullable, like OwnerId.
        /// </summary>
        public long? AuthorId { get; set; }

        /// <summary>
        /// Sort field name kept as a raw string.
        /// </summary>
        public string OrderedBy { get; set; }


        /// <summary>
        /// Дочерние подкаталоги.
        /// </summary>
        public IEnumerable<DocumentDirectoryDataModel> Children { get; set; }

        /// <summary>
        /// Документы каталога.
        /// </summary>
        public IEnumerable<DocumentDataModel> Documents { get; set; }

        /// <summary>
        /// Родительский каталог.
        /// </summary>
        public DirectoryShortParent Parent { get; set; }

        /// <summary>
        /// Флаг принадлежности документа разделу "Доступно мне".
        /// </summary>
        public bool IsShared { get; set; }

        /// <summary>
        /// Уровень доступа, выданный контексту.
        /// </summary>
        /// <remarks>В случае, если юзер равен автору документа доступ равен Admin.</remarks>
        public AccessType AccessType { get; set; }

        /// <summary>
        /// Права доступа к документу, назначенные контексту.
        /// <para>
        /// Если документ был расшарен контексту напрямую, то поле равно null.
        /// Если контекст получил доступ к документу по пользователю, то список AccessTypes будет содержать уровни доступа,
        /// выданные этому пользователю (контексту), через роли, в которые он входит.
        /// </para>
        /// </summary>
        public List<AccessType> AccessTypes { get; set; }

        /// <summary>
        /// Размер.
        /// </summary>
        public long? Size { get; set; }

        /// <summary>
        /// Счетчики событий контекста по документу.
        /// </summary>
        public Counters Counters { get; set; }

        /// <summary>
        /// В каталоге есть хотя бы 1 внешняя ссылка
        /// </summary>
        public bool IsEnabledExternalLinks { get; set; }
        
        /// <summary>
        /// Дата последнего изменения Документа.
        /// </summary>
        public DateTime? Date { get; set; }

        /// <summary>
        /// Индикатор того, что каталог был отвязан пользователем.
        /// </summary>
        public bool IsExcludedByUser { get; set; }

        /// <summary>
        /// Индикатор того, что каталог был скрыт пользователем.
        /// </summary>
        public bool IsHiddenByUser { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Name, Id and Type joined by semicolons, for example "Reports;42;<Type>"; used for
            // logs and debugging.
            return $"{Name};{Id};{Type}";
        }
    }
}
