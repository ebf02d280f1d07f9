using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// Шаблон текста пуша в Telegram: заголовок и описание.
/// </summary>
public sealed class TelegramTemplate
{
    /// <summary>
    /// The JSON names are lower-case, so the template text must use "title" and "description".
    /// </summary>
    [JsonProperty("title")]
    public string? Title { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }
}
