using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Интерфейс для работы с шарингом почтовых ящиков
/// </summary>
public interface IShareEmailService
{
    /// <summary>
    /// Поделиться доступом к почтовому ящику
    /// </summary>
    /// <param name="request">запрос на шаринг</param>
    void Share(ShareEmailRequest request);
}
