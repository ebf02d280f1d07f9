namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
///     Автоответ для фильтрации,
///     в случае если такой автоответ установлен для фильтра почтового сервера.
/// </summary>
public sealed class EmailSettingsFilterAutoReply
{
    /// <summary>
    ///     Дата начала действия (если не указано, то действует сразу, после сохранения).
    /// </summary>
    public DateTime? StartDate { get; set; }

    /// <summary>
    ///     Дата окончания действия (если не указано, действует до удаления этого фильтра).
    /// </summary>
    public DateTime? TillDate { get; set; }

    /// <summary>
    ///     Текст автоответа.
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    ///     Текст темы сообщения.
    /// </summary>
    public string Subject { get; set; }

    /// <summary>
    /// Сообщение отсылать, только в случае, если получатель отсутствует в адресной книге.
    /// </summary>
    public bool IsAddressNotExists { get; set; }
}
