using System.Runtime.Serialization;

namespace Storage.Server.Contracts.Exceptions;

/// <summary>
/// Базовый тип исключения для самописных эксепшенов
/// </summary>
public class BaseException : Exception
{
    /// <summary>
    /// Создание экземпляра исключения
    /// </summary>
    public BaseException()
    {
    }

    /// <summary>
    /// Создание экземпляра исключения
    /// </summary>
    /// <param name="message">Сообщение</param>
    public BaseException(string message) : base(message)
    {
    }

    /// <summary>
    /// Создание экземпляра исключения
    /// </summary>
    /// <param name="message">Сообщение</param>
    /// <param name="innerException">Внутреннее исключение</param>
    public BaseException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Создание экземпляра исключения
    /// </summary>
    /// <param name="info">Объект, который содержит информацию о сериализованном объекте</param>
    /// <param name="context">Потоковая информация</param>
    protected BaseException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
