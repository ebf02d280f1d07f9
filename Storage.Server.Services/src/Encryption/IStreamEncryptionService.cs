using System.IO;
using System.Threading;

namespace Storage.Server.Services.Encryption;

/// <summary>
/// Контракт шифрования и расшифровки потоков данных с использованием промежуточной памяти HSM.
/// </summary>
public interface IStreamEncryptionService
{
    /// <summary>
    /// Шифрует входной поток и возвращает метаданные для последующей расшифровки.
    /// </summary>
    /// <param name="input">Входной поток (обязательный, перемотан в начало)</param>
    /// <param name="options">Параметры шифрования</param>
    /// <param name="metadata">
    /// Метаданные о шифровальных данных файла
    /// </param>
    /// <param name="cancellationToken">Токен отмены</param>
    Stream Encrypt(Stream input, EncryptOptions options, out EncryptionMetadata? metadata, CancellationToken cancellationToken);

    /// <summary>
    /// Расшифровывает входной поток, используя метаданные.
    /// Ошибка аутентификации/целостности — <see cref="ContentCipherException"/>,
    /// недоступность ключа (в том числе после рестарта HSM) —
    /// <see cref="KeyProviderException"/>.
    /// </summary>
    /// <param name="input">Зашифрованный поток</param>
    /// <param name="metadata">Метаданные. null — вернуть входной поток без изменений.</param>
    /// <param name="cancellationToken">Токен отмены</param>
    Stream Decrypt(Stream input, EncryptionMetadata? metadata, CancellationToken cancellationToken);
}
