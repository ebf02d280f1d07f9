using System.IO;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Интерфейс для работы с PST-архивом Outlook.
/// </summary>
public interface IPstArchiveService
{
    /// <summary>
    /// Извлекает список сообщений из PST-потока.
    /// Возвращает только метаданные, вложения в памяти не хранятся — вызывающая сторона
    /// имеет доступ к Stream через <see cref="PstMessage.Stream"/> до вызова Dispose.
    /// </summary>
    /// <param name="stream">Поток PST-файла</param>
    IEnumerable<PstMessage> ExtractMessages(Stream stream);
}
