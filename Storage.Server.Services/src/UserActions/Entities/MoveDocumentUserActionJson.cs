using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов действия перемещения документов
/// </summary>
public sealed class MoveDocumentUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Перемещаемый документ
    /// </summary>

    public DocumentInfo Document { get; set; }
    /// <summary>
    /// В случае перемещения с заменой имя заменяемого документа
    /// </summary>
    public string OriginDocumentName { get; set; }

    /// <summary>
    /// Папка-источник.
    /// </summary>
    public DocumentDirectory OldDirectory { get; set; }
    /// <summary>
    /// Папка-получатель.
    /// </summary>
    public DocumentDirectory NewDirectory { get; set; }
}
