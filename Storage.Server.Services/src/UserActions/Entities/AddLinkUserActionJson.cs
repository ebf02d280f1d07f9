using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.UserActions.Entities;

/// <summary>
/// Добавленная ссылка
/// </summary>
public sealed class AddLinkUserActionJson : UserActionJsonBase
{
    /// <summary>
    /// Добавленная ссылка
    /// </summary>
    public LinkItem Link { get; set; }
    /// <summary>
    /// Для добавления вложенной ссылки
    /// </summary>
    public LinkItem ContextLink { get; set; }
    /// <summary>
    /// Информация о ссылке для внешнего действия
    /// </summary>
    public LinkDataModel LinkDataModel { get; set; }
    /// <summary>
    /// Имя, указанное при создании ссылки
    /// </summary>
    public string Name { get; set; }
}
