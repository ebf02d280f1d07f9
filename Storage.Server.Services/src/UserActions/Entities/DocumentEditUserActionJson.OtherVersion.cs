using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Параметры атрибутов редактирования документов
/// </summary>
public sealed class DocumentEditUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Данные для запроса на получения жетонов/адреса редактирования/пользовательских токенов из COOL для совместного редактирования документа
    /// </summary>
    public object Request { get; set; }

    /// <summary>
    /// Ссылка по которой открывают редактирование
    /// </summary>
    public LinkItem Link { get; set; }

    /// <summary>
    /// Перечень идентификаторов пользователей на которых получено разделение
    /// </summary>
    public string Users { get; set; }
    /// <summary>
    /// Идентификатор документа
    /// </summary>
    public long DocumentId { get; set; }
    /// <summary>
    /// Название документа
    /// </summary>
    public string DocumentName { get; set; }
}
