using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Documents.Entities
{
    /// <summary>
    /// Parameters for building a folder tree within one section; Id, ParentId and ExpandToId choose
    /// where the tree starts.
    /// </summary>
    public sealed class DocumentFolderTreeRequest
    {
        /// <summary>
        /// Тип (раздела) дерева каталогов.
        /// </summary>
        public DirectoryType SectionType { get; set; }

        /// <summary>
        /// Id корневого узла, если указан - то будет построено дерево начиная с этого узла (его свойство Parent будет заполнено, если есть родитель).
        /// </summary>
        public long? Id { get; set; }

        /// <summary>
        /// Id родительского узла, если указан - то в дерево попадут все дочерние узлы.
        /// </summary>
        public long? ParentId { get; set; }

        /// <summary>
        /// Глубина построения дерева:
        /// <para>- 0 - получение только запрошенного каталога и его свойств.</para>
        /// <para>- 1 - получение только дочерних узлов и документов запрошенного каталога (включая заполнение свойств Parent).</para>
        /// <para>- n - полное построение дерева вглубь</para>
        /// </summary>
        public int? Depth { get; set; }

        /// <summary>
        /// Id каталога, если требуется построить от него путь к корню и все его дочерние составляющие.
        /// </summary>
        public long? ExpandToId { get; set; }

        /// <summary>
        /// Фильтр по пользователю (или null, если ищем для системы).
        /// </summary>
        public User User { get; set; }

        /// <summary>
        /// Поле сортировки.
        /// </summary>
        public string SortField { get; set; }

        /// <summary>
        /// Порядок сортировки.
        /// </summary>
        /// <remarks><see cref="Contracts.SortMode.Desc"/></remarks>
        public int? SortOrder { get; set; }
    }
}
