namespace Storage.Server.Controllers.Models.Links;

/// <summary>
/// Resolves a link by Uid, optionally with its secure value.
/// </summary>
public sealed class GetLinkRequest
{
    public string? Uid { get; set; }

    public string? Secure { get; set; }

    /// <summary>
    /// Получить специальную (не для скачивания) ссылку
    /// </summary>
    public bool Download { get; set; } = true;

    /// <summary>
    /// Получить ссылку на последнюю версию документа
    /// </summary>
    public bool LastVersion { get; set; }

    public string? Redirect { get; set; }
}
