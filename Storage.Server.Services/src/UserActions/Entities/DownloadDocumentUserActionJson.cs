using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры действий выкачивания документов в десктоп-приложении
/// </summary>
public sealed class DownloadDocumentUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Идентификатор ссылки
    /// </summary>
    public LinkItem Link { get; set; }

    /// <summary>
    /// Запрашиваемая версия документа
    /// </summary>
    public long Version { get; set; }
    /// <summary>
    /// Данные документа
    /// </summary>
    public DocumentInfo Document { get; set; }
}
