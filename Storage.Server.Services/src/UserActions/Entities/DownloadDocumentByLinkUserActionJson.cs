using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов выкачивания документов по ссылкам
/// </summary>
public sealed class DownloadDocumentByLinkUserActionJson : DocumentUserActionJson
{
    /// <summary>
    /// Ссылка, по которой происходит скачивание
    /// </summary>
    public LinkItem Link { get; set; }

    /// <summary>
    /// Запрашиваемая версия документа
    /// </summary>
    public long Version { get; set; }
}
