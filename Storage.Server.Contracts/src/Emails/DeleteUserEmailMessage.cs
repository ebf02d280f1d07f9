namespace Storage.Server.Contracts.Emails;

/// <summary>
/// Сообщение удаление почтового ящика
/// </summary>
public sealed class DeleteUserEmailMessage
{
    /// <summary>
    /// Идентификатор удаляемого почтового ящика.
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>
    /// Пользователь инициатор удаления.
    /// </summary>
    public Models.User User { get; set; }
}
