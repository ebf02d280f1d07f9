  using Storage.Server.Contracts.Entities;
  using Storage.Server.Contracts.Files;

namespace Storage.Server.Services.Documents.Entities
{
  /// <summary>
  /// Node of the folder tree sent to the client. Ids are strings, so the client can also use ids
  /// that are not numbers.
  /// </summary>
  public sealed class DocumentFolderTreeNodeDataModel
  {
    /// <summary>
    /// Индентификатор.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Идентификатор родительского узла.
    /// </summary>
    public string ParentId { get; set; }

    /// <summary>
    /// Display name of the folder.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Lets the client draw an expand control without loading the child nodes.
    /// </summary>
    public bool HasChildren { get; set; }

    /// <summary>
    /// Дочерние узлы.
    /// </summary>
    public List<DocumentFolderTreeNodeDataModel> Children { get; set; }

    /// <summary>
    /// Порядок.
    /// </summary>
    public int Order { get; set; }
  }
}
