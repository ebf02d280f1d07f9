namespace Storage.Server.Dal.Settings;

/// <summary>
/// Обратная связь
/// </summary>
public sealed class Feedback
{
    /// <summary>
    /// Id записи
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Заголовок
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Сообщение
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Контакт для связи
    /// </summary>
    public string Contact { get; set; }

    /// <summary>
    /// Имя контакта
    /// </summary>
    public string ContactName { get; set; }

    /// <summary>
    /// Id пользователя
    /// </summary>
    public long? UserId { get; set; }

    /// <summary>
    /// Оценка
    /// </summary>
    public int? Rating { get; set; }

    /// <summary>
    /// IP-адрес
    /// </summary>
    public string Ip { get; set; }

    /// <summary>
    /// Версия приложения
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Версия ОС
    /// </summary>
    public string OsVersion { get; set; }

    /// <summary>
    /// Лицензия
    /// </summary>
    public string License { get; set; }

    /// <summary>
    /// Тип обращения
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// Источник обращения
    /// </summary>
    public string From { get; set; }

    /// <summary>
    /// Id приложенных файлов
    /// </summary>
    public long[] FileIds { get; set; }
}
