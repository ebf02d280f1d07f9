namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
///     Фильтр писем.
/// </summary>
public sealed class EmailSettingsFilter
{
    /// <summary>
    ///     Фильтр валиден (при случае ошибок), если фильтр невалиден - он отображается неактивным.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    ///     Имя фильтра.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Идентификатор папки, куда направить письмо (при фильтрации).
    /// </summary>
    public long FolderId { get; set; }

    /// <summary>
    ///     Фильтр включен/выключен (TRUE - выключен).
    /// </summary>
    public bool IsDisabled { get; set; }

    /// <summary>
    ///     Применять правила (все/при первом срабатывании)
    ///     TRUE - все (совпадает с любым условием)
    ///     FALSE - при совпадении первого (OR)
    /// </summary>
    public bool IsAny { get; set; }

    /// <summary>
    ///     Условия при которых фильтруются письма.
    /// </summary>
    public List<EmailSettingsFilterCondition> Conditions { get; set; }

    /// <summary>
    ///     Действие по добавлению письма.
    /// </summary>
    public EmailSettingsFilterAction Action { get; set; }

    /// <summary>
    ///     Применять все условия (TRUE - использует условие AND).
    /// </summary>
    public bool IsAllTrue { get; set; }
}
