namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
///     Действие фильтрации.
/// </summary>
public sealed class EmailSettingsFilterAction
{
    /// <summary>
    ///     Тип действия.
    /// </summary>
    public EmailFilterAction Type { get; set; }

    /// <summary>
    ///     Идентификатор папки, куда нужно переместить письма
    /// </summary>
    public long? MoveToFolderId { get; set; }

    /// <summary>
    ///     Отметить как прочитанное.
    /// </summary>
    public bool MarkAsRead { get; set; }

    /// <summary>
    ///     Удалить письмо.
    /// </summary>
    public bool Remove { get; set; }

    /// <summary>
    ///     Проставить на письмо метку избранное.
    /// </summary>
    public bool MarkAsFavorite { get; set; }

    /// <summary>
    ///     Не проверять с помощью других фильтров.
    /// </summary>
    public bool IsStopCheckOtherFilters { get; set; }

    /// <summary>
    ///     Отправить копию на почтовый адрес.
    /// </summary>
    public List<string> SendCopyToEmails { get; set; }

    /// <summary>
    ///     Автоответ.
    /// </summary>
    public EmailSettingsFilterAutoReply AutoReply { get; set; }
}
