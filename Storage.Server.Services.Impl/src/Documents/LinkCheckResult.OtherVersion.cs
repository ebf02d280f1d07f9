namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Результат проверки доступности объекта по внешней ссылке и его метаданные.
/// </summary>
internal sealed class LinkCheckResult
{
    /// <summary>
    /// Имя объекта, если метод смог его определить.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// MIME-тип объекта, если метод смог его определить.
    /// </summary>
    public string MimeType { get; set; }
}
