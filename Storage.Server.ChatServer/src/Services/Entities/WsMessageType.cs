namespace Storage.Server.ChatServer.Services.Entities;

/// <summary>
/// Типы сообщений WebSocket
/// </summary>
public enum WsMessageType
{
    /// <summary>
    /// Авторизация
    /// </summary>
    Auth = 1,

    /// <summary>
    /// Привязать чат
    /// </summary>
    Bind,

    /// <summary>
    /// Получить список чатов или сообщений
    /// </summary>
    Lists,

    /// <summary>
    /// Отправить сообщение
    /// </summary>
    Message,

    /// <summary>
    /// Получить сообщение (внутреннее)
    /// </summary>
    Receive = 7,

    /// <summary>
    /// Доставлено (внутреннее)
    /// </summary>
    Received = 10,

    /// <summary>
    /// История сообщений (внутреннее)
    /// </summary>
    History,

    /// <summary>
    /// Открыли документ
    /// </summary>
    DocumentOpen,

    /// <summary>
    /// Закрыли документ
    /// </summary>
    DocumentClosed,

    /// <summary>
    /// Changed document
    /// </summary>
    DocumentChanged,

    /// <summary>
    /// Notify about something. Not open documents
    /// </summary>
    DocumentNotification,

    /// <summary>
    ///  Close Connections
    /// </summary>
    CloseConnection,

    /// <summary>
    /// Прервать редакторскую сессию после изменения прав доступа
    /// </summary>
    DocumentAccessChanged,

    /// <summary>
    /// Анонимный пользователь (внутреннее)
    /// </summary>
    AnonymousUser = 50,

    /// <summary>
    /// Не авторизован
    /// </summary>
    Unauthorized = 401,

    /// <summary>
    /// Некорректный запрос
    /// </summary>
    BadRequest = 400,

    /// <summary>
    /// Неподходящий, некорректный запрос
    /// </summary>
    NotAccept = 406,

    /// <summary>
    /// Успешное выполнение
    /// </summary>
    Ok = 200,

    /// <summary>
    /// Ошибка при выполнении сообщения
    /// </summary>
    InternalServerError = 500,
}
