#nullable enable

using System;
using System.IO;
using Storage.Server.Services;

namespace Storage.Server.Controllers.Services
{
  /// <summary>
  /// Частичная загрузка файлов editor-сессии.
  /// </summary>
  public interface IDocumentPartialUploadService
  {
    /// <summary>
    /// Файл editor-сессии существует.
    /// </summary>
    bool IsExists(string session, string fileName);

    /// <summary>
    /// Записать батч в файл-версию.
    /// </summary>
    bool WriteBatch(string session, string fileName, Stream from, long size, long? offset,
      Action<Stream> action);

    /// <summary>
    /// Полный размер файла-версии.
    /// </summary>
    long GetSize(string session, string fileName);

    /// <summary>
    /// Открытый поток чтения файла-версии.
    /// </summary>
    Stream GetStream(string session, string fileName);
  }
}
