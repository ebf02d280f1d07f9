using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Emails;

/// <summary>
///     Сообщение на экспорт писем из указанной папки почтового ящика в PST архив.
/// </summary>
public sealed class ExportPstArchiveMessage
{
    /// <summary>
    ///     Идентификатор файла PST архива, куда необходимо будет собрать письма.
    ///     База и нумератор сервера.
    /// </summary>
    public long FileId { get; set; }

    /// <summary>
    ///     Идентификатор почтового ящика.
    ///     Идентификатор указывает, с какого почтового ящика необходимо выгружать письма.
    /// </summary>
    public long UserEmailId { get; set; }

    /// <summary>
    ///     Идентификатор папки.
    ///     Идентификатор указывает, какую папку нужно выгружать в PST архив.
    /// </summary>
    public long FolderId { get; set; }

    /// <summary>
    ///     Идентификатор пользователя, на которого мы заливаем письма,
    ///     по логике совпадает с UserEmail.OwnerId.
    /// </summary>
    public long OwnerUserId { get; set; }

    /// <summary>
    ///     Идентификатор пользователя, который инициировал выгрузку писем в PST.
    /// </summary>
    public long InitiatorUserId { get; set; }
    
    /// <summary>
    /// Задача пользователя.
    /// </summary>
    public UserTask Task { get; set; }
    
    /// <summary>
    /// Идентификатор корреляции заполняется для фоновых задач
    /// </summary>
    public string CorrelationId { get; set; }
}
