namespace Storage.Server.Dal.Notifications.Entities;

/// <summary>
/// Wrapper holding only the update info of a product notification.
/// </summary>
public sealed class ProductNotification
{
    public ProductUpdateInfo UpdateInfo { get; set; }
}


/// <summary>
/// Stored row for a product notification. Json holds the serialized content and IsEnabled is kept
/// as a column beside it.
/// </summary>
public sealed class ProductNotificationContainer
{
    public long Id { get; set; }
    public string Key { get; set; }
    public string Json { get; set; }
    public bool IsEnabled { get; set; }
}


/// <summary>
/// Update announcement shown to users; UpdateDate controls when it becomes visible.
/// </summary>
public sealed class ProductUpdateInfo
{
    /// <summary>
    /// ID пуша об обновлении
    /// </summary>
    public string UpdateId { get; set; }

    /// <summary>
    /// Версия продукта
    /// </summary>
    public string Version { get; set; }

    /// <summary>
    /// Дата выхода созданного обновления
    /// Можно указать дату в прошлом.
    /// </summary>
    public DateTime ReleaseDate { get; set; }

    /// <summary>
    /// Дата выхода обновления,
    /// Пользователь будет оповещён сразу, если значения &lt; DateTime.Now
    /// </summary>
    public DateTime UpdateDate { get; set; }

    /// <summary>
    /// Ссылка на картинку c QR-кодом для перехода на страницу с подробной информацией
    /// </summary>
    public string ImageUrl { get; set; }

    /// <summary>
    /// Тема пуш-уведомления
    /// </summary>
    public string Topic { get; set; }

    /// <summary>
    /// Содержимое пуша
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// URL для перехода на страницу с подробной информацией
    /// </summary>
    public string UpdateUrl { get; set; }
    
    /// <summary>
    /// Активность уведомления
    /// </summary>
    public bool IsEnabled { get; set; }
}
