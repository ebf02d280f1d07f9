using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов получения списка документов папки.
/// </summary>
public sealed class GetDocumentsUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Информация о папке, из которой грузим файлы.
    /// </summary>
    public DocumentDirectoryDataModel Directory { get; set; }
}
