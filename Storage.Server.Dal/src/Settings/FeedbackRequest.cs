namespace Storage.Server.Dal.Settings;

/// <summary>
/// Запрос обратной связи
/// </summary>
public sealed class FeedbackRequest
{
}
