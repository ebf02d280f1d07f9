namespace Storage.Server.Contracts.Emails;

/// <summary>
///     Пометить письмо как прочитанное.
/// </summary>
public sealed class EmailMarkAsRead
{
    /// <summary>
    ///     Уникальный идентификатор письма.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    ///     Уникальный идентификатор пользователя.
    /// </summary>
    public long OwnerId { get; set; }

    /// <summary>
    ///     Уникальный идентификатор папки.
    /// </summary>
    public long FolderId { get; set; }

    /// <summary>
    ///     Просмотрено или нет.
    /// </summary>
    public bool WasRead { get; set; }

    /// <summary>
    ///     Контрольная сумма.
    /// </summary>
    public string CsMd5 { get; set; }

    /// <summary>
    ///     Контрольная сумма письма.
    /// </summary>
    public string CsUid { get; set; }

    /// <summary>
    ///     Дата создания письма со стороннего сервера.
    /// </summary>
    public DateTime? Date { get; set; }

    /// <summary>
    ///     Массив получателей.
    /// </summary>
    public List<string> To { get; set; }
}
