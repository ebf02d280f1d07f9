namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailSettingsStruct
{
    /// <summary>
    /// Sign and Signs start non-null. Filters is not set and stays null until assigned.
    /// </summary>
    public EmailSettingsStruct()
    {
        Sign = new EmailSettingsSign();
        Signs = new List<EmailSettingsSign>();
    }

    /// <summary>
    ///     Составная подпись
    /// </summary>
    public EmailSettingsSign Sign { get; set; }

    /// <summary>
    /// All signatures of the mailbox; Sign above holds the composite one.
    /// </summary>
    public List<EmailSettingsSign> Signs { get; set; }
    public List<EmailSettingsFilter> Filters { get; set; }

    /// <summary>
    ///     Включена ли адаптивная фильтрация спама.
    /// </summary>
    public bool AdaptiveJunkEnabled { get; set; }

    /// <summary>
    ///     Порог срабатывания адаптивного спам-фильтра.
    /// </summary>
    public int JunkThreshold { get; set; }

    /// <summary>
    ///     Отображать письма цепочками.
    /// </summary>
    public bool ShowThreads { get; set; } = true;
}
