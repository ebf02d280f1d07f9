using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов открытия документов
/// </summary>
public sealed class DocumentOpenUserActionJson : DocumentUserActionJson
{
    /// <summary>
    /// Данные для запроса на получения жетонов/адреса редактирования/пользовательских токенов из COOL
    /// </summary>
    public object Request { get; set; }

    /// <summary>
    /// Данные ответа
    /// </summary>
    public object Response { get; set; }

    /// <summary>
    /// Ссылка документа
    /// </summary>
    public LinkItem Link { get; set; }
}
