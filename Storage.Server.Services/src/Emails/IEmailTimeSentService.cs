namespace Storage.Server.Services.Emails;
/// <summary>
/// Отслеживание времени отправки писем, ипользуется при отправке, чтоб отменить отправку,
/// но время истекло и отменить нельзя
/// </summary>
public interface IEmailTimeSentService
{
    /// <summary>
    /// Добавить или обновить время отправки письма
    /// </summary>
    /// <param name="messageId"></param>
    /// <param name="userId"></param>
    /// <param name="time"></param>
    void Put(long messageId, long userId, DateTime time);

    /// <summary>
    /// Обновить данные времени отправки писем
    /// </summary>
    void Refresh();
}
